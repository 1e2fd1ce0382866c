using System;
using System.IO;

namespace Zalmevan.Configurations
{
    /// <summary>
    /// Fixed facts of this installation: product and version names, the IIS site and app pool the
    /// installer creates, and the tools the product starts. Paths are built with Path.Combine so
    /// they also hold on Linux.
    /// </summary>
    public static class InstallationConfig
    {
        /// <summary>
        /// The version this build is; patch classes are named "..._Version_{patchSupported}_to_{productVersion}"
        /// with the dots removed, so the two must name the newest patch step in the code.
        /// </summary>
        public static string productVersion = "6.0.0.9";

        /// <summary>
        /// The version an upgrade to productVersion starts from.
        /// </summary>
        public static string patchSupported = "6.0.0.8";

        /// <summary>
        /// Catalogue items released at or after this version are labelled new.
        /// </summary>
        public static string baseVersionForNewLabel = productVersion;

        /// <summary>
        /// Set by ProductFolder from config/essentials/appliedPatches.info when a hotfix of this
        /// version is applied; null otherwise.
        /// </summary>
        public static string hotfixPatchVersion;

        public static string companyName = "ZalmeVan";
        public static string productName = companyName;

        /// <summary>
        /// The product name this installation stores in its Office 365 links and search facets
        /// ("O365/Reports/1"); ProductNameConstants.ProductNameOffice365 is the public name that
        /// is mapped to it.
        /// </summary>
        public static string ProductNameOffice365 = ProductNameConstants.ProductNameO365;

        public static string siteName = companyName;
        public static string appPoolName = companyName + "AppPool";

        /// <summary>
        /// IIS "serviceAutoStartProvider" type that the installer registers: the class whose
        /// Perform runs the product start.
        /// </summary>
        public static string autoStatClassName = "Zalmevan.ProductCore.AutoStart";
        public static string autoStatAssemblyName = "Zalmevan.Server";

        /// <summary>
        /// Install root used when no other source gives one: the folder named by the
        /// installation-folder environment variable, else the parent of the application's base
        /// folder (the web app sits one level below the install root).
        /// </summary>
        public static string defaultInstallLocation
        {
            get
            {
                // The variable ProductFolder sets to the install root (ProductFolder.installedRootMacroName).
                string fromEnvironment = Environment.GetEnvironmentVariable("ZalmeVan_Installation_Folder");
                if (!string.IsNullOrEmpty(fromEnvironment))
                    return Path.GetFullPath(fromEnvironment);
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            }
        }

        public static string appCmdLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv");
        public static string appCmdFileName = "appcmd.exe";

        public static string PowershellExePath = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")
            : "pwsh";
    }
}

/*
 * Resolves the product's installation root and derives every product folder path from it as static
 * fields. The HttpContext overload finds the root from the hosting environment, falling back
 * through several sources, and passes it to the string overload. That overload assigns all paths,
 * reads the hotfix patch version, empties and recreates temp, ensures exports exists, runs
 * ProductFile.Initialize and writes the root to a machine environment variable. Both overloads are
 * guarded by hasInitialized, which only the string overload sets, after all its steps finish.
 */
using System;
using System.IO;
using Microsoft.Web.Administration;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Configurations
{
    public class ProductFolder
    {
        public static string installedRoot;

        public static string configRoot;

        public static string toolsRoot;

        public static string logRoot;

        public static string binRoot;

        public static string tempRoot;

        public static string exportsRoot;

        public static string webappRoot;

        public static string webappBinRoot;

        public static string packagesRoot;

        public static string pgsqlRoot;

        public static string imagesRoot;
        public static string backupRoot;

        /// <summary>
        /// Set last in the string overload; an exception before that leaves it false, so a later
        /// call repeats the whole setup.
        /// </summary>
        private static bool hasInitialized = false;

        public static string installedRootMacroName = "ZalmeVan_Installation_Folder";
        /// <summary>
        /// The variable name wrapped in percent signs, the form Windows uses for environment
        /// variable references.
        /// </summary>
        public static string installedRootMacro = "%" + installedRootMacroName + "%";

        public static void Initialize(HttpContext httpContext = null)
        {
            try
            {

                if(!hasInitialized)
                {
                    Log.Enabled("Initializing Product Folder...");
                    // The root is the parent of the content root, so a content root of
                    // D:\Prod\webapp gives D:\Prod. If the content root has no parent, Parent is
                    // null and the outer catch logs the resulting exception.
                    string parentDir = new DirectoryInfo(AppHostedEnvironment.HostEnvironment.ContentRootPath).Parent.FullName;
                    try
                    {
                        if(parentDir == null)
                        {
                            Log.Info("Getting Product root using ServerManager...");
                            var serverManager = new ServerManager();
                            // Reads the physical path of the site's root virtual directory in its
                            // root application, and GetFullPath resolves the appended "\.." to
                            // that folder's parent.
                            var webAppPath = serverManager.Sites[InstallationConfig.siteName].Applications["/"].VirtualDirectories["/"].PhysicalPath;
                            Log.Enabled($"WebAppPath: {webAppPath}");
                            parentDir = Path.GetFullPath(webAppPath + @"\..");
                        }
                    }
                    catch (Exception e1)
                    {
                        var message = "";
                        Log.Exception(e1, fatal: true);
                        try
                        {
                            parentDir = new DirectoryInfo(AppHostedEnvironment.HostEnvironment.ContentRootPath).Parent.FullName;
                        }
                        catch (Exception e2)
                        {
                            Log.Exception(e2, message, true);
                            Log.Info("Getting Product root using Server.MapPath...");
                        
                            try
                            {
                                parentDir = new DirectoryInfo(AppHostedEnvironment.HostEnvironment.WebRootPath).Parent.FullName;
                            }
                            catch (Exception e)
                            {
                                 if(Directory.Exists(InstallationConfig.defaultInstallLocation))
                                {
                                    parentDir = InstallationConfig.defaultInstallLocation;
                                }
                                else
                                {
                                    parentDir = "\\";
                                }

                                Log.Exception(e, "FATAL ERROR : FAILED TO GET INSTALLED LOCATION", true);
                            }
                        }
                    }

                    Log.Info($"InstalledRoot : {parentDir}");
                    Initialize(parentDir);
                    Log.Info("ProductInfo Initialized");
                    
                }
                else
                {
                    Log.Enabled("Already Initialized ProductInfo " + InstallationConfig.productVersion);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e, fatal : true);
            }
        }

        /// <summary>
        /// Takes the folder as given without checking that it exists; only temp and exports are
        /// created here.
        /// </summary>
        public static void Initialize(string installationFolder)
        {
            try
            {
                Log.Enabled("Initializing ProductFolder");
                if(!hasInitialized)
                {
                    Log.Info("Product Version " + InstallationConfig.productVersion);
                    installedRoot = installationFolder;

                    Log.Info($"Product Root Location : {installedRoot}");
                   
                    // Each root is installedRoot plus a fixed subfolder, so D:\Prod gives
                    // D:\Prod\tools and D:\Prod\Backup.
                    toolsRoot = installedRoot + "\\tools";
                    logRoot = installedRoot + "\\log";
                    configRoot = installedRoot + "\\config";
                    binRoot = installedRoot + "\\bin";
                    tempRoot = installedRoot + "\\temp";
                    packagesRoot = installedRoot + "\\packages";
                    webappRoot = installedRoot + "\\webapp";
                    pgsqlRoot = installedRoot + "\\pgsql";
                    backupRoot = installedRoot + "\\Backup";

                    imagesRoot = installedRoot + "\\images";

                    // webappBinRoot points at the same folder as webappRoot, not at a bin
                    // subfolder.
                    webappBinRoot = webappRoot;

                    ExceptionUtil.Try(() => {
                        if (File.Exists(configRoot + "\\essentials\\appliedPatches.info"))
                        {
                            // Takes the last space-separated token of the file's last line and
                            // keeps it only if its first four characters equal productVersion with
                            // the dots removed; a version a.b.c.d matches a token starting with
                            // abcd.
                            var patchVersion = File.ReadAllLines(configRoot + "\\essentials\\appliedPatches.info").Last().Split(' ').Last();
                            if (patchVersion.Substring(0, 4).Equals(InstallationConfig.productVersion.Replace(".", "")))
                                InstallationConfig.hotfixPatchVersion = patchVersion;
                        }
                    });
                    if (InstallationConfig.hotfixPatchVersion != null)
                        Log.Info("Hotfix Patch Version : " + InstallationConfig.hotfixPatchVersion);

                    // temp is removed with all its contents and then recreated, so a successful
                    // first initialization starts with an empty temp folder.
                    ExceptionUtil.Try(() => {
                        if (Directory.Exists(tempRoot))
                            Directory.Delete(tempRoot, true);
                    });

                    ExceptionUtil.Try(() => {
                            Directory.CreateDirectory(tempRoot);
                    });

                    // Unlike temp, exports is only created when missing, so its contents survive
                    // restarts.
                    exportsRoot = installedRoot + "\\exports";
                    ExceptionUtil.Try(() => {
                        if (!Directory.Exists(exportsRoot))
                            Directory.CreateDirectory(exportsRoot);
                    });

                    // Must run after configRoot is assigned above, because ProductFile builds its
                    // paths from it.
                    ProductFile.Initialize();
                    SetInstalledLocationMacro();
                    hasInitialized = true;
                }
                else
                {
                    Log.Enabled("ProductFolder is Initialized Already!");
                }
               
            }
            catch(Exception e)
            {
                Log.Exception(e, " ", true);
            }
        }


        /// <summary>
        /// Returns the upper-cased first character of installedRoot, so d:\Prod gives D. When
        /// installedRoot is null or empty, the call throws, the exception is logged and C is
        /// returned.
        /// </summary>
        public static string GetProductInstalledDrive()
        {
            try
            {
                return installedRoot.Substring(0, 1).ToUpper();
            }
            catch (Exception e)
            {
                Log.Exception(e, fatal: true);
                // Default to C drive if any exception was occured
            }
            return "C";
        }

        /// <summary>
        /// This method will set the Product installation root location to Machine Level environment variable
        /// </summary>
        private static void SetInstalledLocationMacro()
        {
            try
            {
                // Machine-level variables need permission to change the system environment; a
                // refusal throws and is logged in the catch below.
                Environment.SetEnvironmentVariable(installedRootMacroName, installedRoot, EnvironmentVariableTarget.Machine);
                // Reads the value back to confirm it was stored; null means it was not.
                string val = Environment.GetEnvironmentVariable(installedRootMacroName, EnvironmentVariableTarget.Machine);
                if (val != null)
                {
                    Log.Info($"Environment variable '{installedRootMacroName}' is set to '{val}'.");
                }
                else
                {
                    Log.Error("Failed to set environment variable '" + installedRootMacroName + "'.");
                }
            }
            catch(Exception e)
            {
                Log.Exception(e, "An error occurred while setting the " + installedRootMacroName + " environment variable.", fatal : true);
            }
        }
    }
}

/*
 * Entry point of the installer executable. It hides its console, sets up logging, and chooses a
 * branch from the first command-line argument: bootstrap, install, update, reinstall,
 * troubleshoot, restart, open the product in a browser, or change portal settings. Most branches
 * first call InitializeInstallationRoot with a relative depth, which sets up the ProductFolder
 * paths that later steps use. Bootstrap and /runonce start another installer.exe with /install or
 * /reinstall and wait for it. Exceptions from any branch reach a single catch in Main.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using System;
using System.Configuration;
using System.Diagnostics;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AppEnvironment;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.Essentials.Settings;
using Polly;
using System.Runtime.InteropServices;
using Microsoft.Web.Administration;
using Zalmevan.ProductCore.Essentials.Google;

namespace Zalmevan.Installer
{

    class Program
    {
        /// <summary>
        /// ShowWindow command values; only SW_HIDE is passed, at the start of Main.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        /// <summary>
        /// Native calls used to find this process's console window and hide it.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        static void Main(string[] args)
        {
            // Registered before the try block, so the catch can log any startup failure.
            Log.RegisterLoggingService(new Log());
            try
            {
                ShowWindow(GetConsoleWindow(), SW_HIDE);
                // Sets TLS 1.2 for web requests made through ServicePointManager later in this
                // run.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // The temp-folder log name includes month, day, year and time, so each run writes
                // its own file.
                LogUtil.SetupFileLogger("{0}\\adm-installer-{1}.txt".FormatWith(Path.GetTempPath(), DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                bool hasSecretArgs = args.Length > 0 && args[0].ToLower() == "/portalsettings";
                // For /portalsettings the later arguments carry values such as the certificate
                // password, so at most the first two are logged. For example, "/portalsettings
                // updatecertificate Site 443 c.pfx pw host url" logs only "/portalsettings ||
                // updatecertificate".
                Log.Info(string.Join(" || ", hasSecretArgs ? args[..Math.Min(args.Length, 2)] : args));
                var clientGaCode = ExceptionUtil.JustTry(()=>ConfigurationManager.AppSettings["GoogleAnalyticsAccountCodeForApp"]);
                var clientGaSecret = ExceptionUtil.JustTry(() => ConfigurationManager.AppSettings["GoogleAnalyticsApisecretForApp"]);
                GoogleAnalyticsModel.LoadFromInstaller(clientGaCode, clientGaSecret);
                if (args.Length > 0)
                {
                    // Lowercased, so the switches match regardless of letter case.
                    string action = args[0].ToLower();
                    switch (action)
                    {
                        case "/open":
                            // Uses ProductFolder.Initialize without a path instead of
                            // InitializeInstallationRoot; OpenApplication resolves the root itself
                            // only on its fallback path.
                            ProductFolder.Initialize();
                            OpenApplication();
                            break;
                        case "/bootstrap":
                            {
                                SplashUpdater.InvokeSplashScreen();
                                SplashUpdater.UpdateStatus("Downloading Plugins");
                                // Three levels: for an executable at C:\P\a\b\installer.exe,
                                // "\..\..\..\" resolves to C:\P, because the first ".." drops the
                                // file name.
                                InitializeInstallationRoot("\\..\\..\\..\\");
                                Installer.InstallStaticFiles();
                                SplashUpdater.UpdateStatus("Extracting Installation Files");
                                Log.Info(ProductFolder.installedRoot);
                                try
                                {
                                    // Any existing pgsql folder is removed first, because
                                    // Directory.Move throws when the destination already exists.
                                    if (Directory.Exists(ProductFolder.pgsqlRoot))
                                        DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.pgsqlRoot);
                                    // Renames the staged "pgsql-" folder under the installed root
                                    // into its final place.
                                    Directory.Move(ProductFolder.installedRoot+"\\pgsql-", ProductFolder.pgsqlRoot);
                                }
                                catch (Exception e)
                                {
                                    Log.Exception(e);
                                    Installer.ErrorTracker(e);
                                    // If the move failed, for example across volumes where
                                    // Directory.Move throws IOException, the folder is copied and
                                    // the staged copy deleted instead.
                                    DirectoryUtil.CopyDirectories(ProductFolder.installedRoot + "\\pgsql-", ProductFolder.pgsqlRoot);
                                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.installedRoot + "\\pgsql-", 3);
                                }
                                Log.Info("Pgsql move done");
                                if (Directory.Exists(ProductFolder.webappRoot)) {
                                    Log.Info("Deleting existing webapp folder...");
                                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.webappRoot);
                                }
                                // Runs after the old webapp folder has been deleted, so that
                                // folder holds only what this copy puts there.
                                DirectoryUtil.CopyDirectories(ProductFolder.packagesRoot, ProductFolder.installedRoot);
                                try
                                {
                                    if (File.Exists(ProductFolder.webappRoot + "\\ember.zip"))
                                        File.Delete(ProductFolder.webappRoot + "\\ember.zip");

                                }
                                catch (Exception e)
                                {
                                    // A failure to delete the archive is logged and tracked but
                                    // does not stop the bootstrap.
                                    Installer.ErrorTracker(e);
                                    Log.Exception(e);
                                }
                                // This process stops driving the splash before handing over to the
                                // child installer.
                                SplashUpdater.Disconnect();
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = ProductFolder.webappBinRoot + "\\installer.exe";
                               
                                // The child runs the /install branch. This process blocks until
                                // the child exits, so its final flush happens only after the
                                // install ends.
                                startInfo.Arguments = "/install";
                                using (var exeProcess = Process.Start(startInfo))
                                {
                                    exeProcess.WaitForExit();
                                }
                                break;

                            }
                        case "/install":
                            // Two levels: an executable at C:\P\a\b\installer.exe resolves to
                            // C:\P\a.
                            InitializeInstallationRoot("\\..\\..\\");
                            Console.WriteLine(ProductFolder.installedRoot);
                            // Set up after the root is resolved, because the log path lies under
                            // logRoot.
                            LogUtil.SetupConsoleLogger(ProductFolder.logRoot + "\\installer.log");
                            Installer.RemoveCloudFiles();
                            Installer.Proceed();
                            break;
                        case "/uninstall":
                            LogUtil.SetupConsoleLogger("{0}\\adm-uninstall{1}.txt".FormatWith(Path.GetTempPath(), DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                            Uninstaller.Proceed();
                            break;

                        case "/update":
                            {
                                InitializeInstallationRoot("\\..\\..\\");
                                Proxy.Initialize();
                               
                                string updateLogRoot = ProductFolder.logRoot + "\\updates\\";
                                if (!Directory.Exists(updateLogRoot))
                                {
                                    Directory.CreateDirectory(updateLogRoot);
                                }
                                LogUtil.SetupFileLogger("{0}updater-{1}-{2}.txt".FormatWith(updateLogRoot, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                                Log.Info(ProductFolder.installedRoot);
                                // Needs at least four arguments: args[2] is the old version and
                                // args[3] the update archive path. Fewer arguments throw
                                // IndexOutOfRangeException, which Main's catch handles.
                                var startVersion = args[1];
                                var zipPath = args[3];
                                var oldVersion = args[2];
                                AutoUpdater.Proceed(zipPath, oldVersion, false);
                                break;
                            }
                        case "/updatefiles":
                            {
                                InitializeInstallationRoot("\\..\\..\\..\\");
                                Proxy.Initialize();

                                // Needs at least three arguments; args[2] becomes UpdateFiles'
                                // first parameter and args[1] its second.
                                var resumeEndpoint = args[1];
                                UpdateFiles(args[2], resumeEndpoint);
                                break;
                            }
                        case "/runonce":
                            {
                                InitializeInstallationRoot("\\..\\..\\");
                                Tracker.Notify("Installation", "Installer invoked at startup");
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = ProductFolder.webappBinRoot + "\\installer.exe";
                                startInfo.Arguments = "/reinstall";
                                // The runas verb asks for elevation and is honored only when
                                // UseShellExecute is true.
                                startInfo.UseShellExecute = true;
                                startInfo.Verb = "runas";
                                // Blocks until the elevated reinstall exits, then continues to the
                                // final flush.
                                using (var exeProcess = Process.Start(startInfo))
                                {
                                    exeProcess.WaitForExit();
                                }
                                break;
                            }
                        case "/reinstall":
                            InitializeInstallationRoot("\\..\\..\\");
                            Console.WriteLine(ProductFolder.installedRoot);
                            SplashUpdater.InvokeSplashScreen();
                            Thread.Sleep(1000);
                            LogUtil.SetupConsoleLogger(ProductFolder.logRoot + "\\reinstall.log");
                            // Set before Proceed, so the same install path runs in reinstall mode.
                            Installer.IsReinstall = true;
                            Installer.Proceed();
                            break;
                        case "/troubleshoot":
                            InitializeInstallationRoot("\\..\\..\\");
                            Console.WriteLine(ProductFolder.installedRoot);
                            SplashUpdater.InvokeSplashScreen();
                            Thread.Sleep(1000);
                            LogUtil.SetupConsoleLogger(ProductFolder.logRoot + "\\installer.log");
                            Installer.HandleIISError();
                            SplashUpdater.CloseSplash();
                            break;
                        case "/test":
                            InitializeInstallationRoot("\\..\\..\\");
                            Console.WriteLine(ProductFolder.installedRoot);
                            Log.Info("Ver Latest");
                            Tracker.UpdateAppEvent("Proxy-Test", "ONE");
                            new InstallStat().PostMetrics("one");
                            Proxy.Initialize();
                            new InstallStat().PostMetrics("two");
                            Tracker.UpdateAppEvent("Proxy-Test", "TWO");
                            break;
                        case "/restart":
                            // A restart is a stop followed by a start of the configured app pool;
                            // this branch resolves no installation root.
                            WebServerUtil.StopAppPool(InstallationConfig.appPoolName);
                            WebServerUtil.StartAppPool(InstallationConfig.appPoolName);
                            break;
                        case "/portalsettings":
                            if (args.Length > 1)
                            {
                                string actionName = args[1];
                                // Assuming the remaining arguments are parameters for the portal settings action
                                string[] parameters = args.Length > 2 ? args[2..] : new string[0];

                                PortalSettingsHelper.ExecutePortalSettingsAction(actionName, parameters);
                            }
                            else
                            {
                                Log.Error("Invalid or missing action name for portal settings actions.");
                            }
                            break;
                        default:
                            Log.Error("Invalid action '{0}' provided.".FormatWith(action));
                            break;
                    }
                }
                else
                {
                    // With no arguments the root is resolved two levels up, and patch mode runs
                    // only when the AutoUpdater plugin is initialized.
                    InitializeInstallationRoot("\\..\\..\\");
                    Console.WriteLine("IL : " + ProductFolder.installedRoot);
                    if (Plugin.Essentials.IsInitialized("AutoUpdater"))
                    {
                        string updateLogRoot = ProductFolder.logRoot + "\\updates\\";
                        if (!Directory.Exists(updateLogRoot))
                        {
                            Directory.CreateDirectory(updateLogRoot);
                        }
                        LogUtil.SetupConsoleLogger("{0}patch-{1}-{2}.txt".FormatWith(updateLogRoot, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                        Log.Info("No arguments found. but patch mode detected");
                        // Patch mode passes no archive path and no old version.
                        AutoUpdater.Proceed(null, null, isPatch: true);
                    }
                    else
                    {
                        Log.Error("No argumentns found");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Closes any splash screen that a failing branch may have left open.
                SplashUpdater.CloseSplash();
                Installer.ErrorTracker(e);
            }
            // Tracked events are flushed whether or not the chosen branch failed.
            ExceptionUtil.JustTry(() => Tracker.Flush());
            Log.Info("Application is ending...");
        }

        public static void OpenApplication()
        {
            List<string> adUrl = new List<string>();
            string willBeOpenedUrl = "http://localhost:8000";
            try
            {
                using (ServerManager iisManager = ServerManager.OpenRemote("localhost"))
                {
                    foreach (Microsoft.Web.Administration.Binding binding in iisManager.Sites[InstallationConfig.siteName].Bindings)
                    {
                        string hostName = binding?.Host.IsNullOrEmpty() == false ? binding?.Host :"localhost";
                        string url = $"{binding?.Protocol}://{hostName}:{binding?.EndPoint.Port}";
                        adUrl.Add(url);
                    }
                }
                // Only the first binding, in IIS order, is used. A missing site or an empty
                // binding list throws, which sends control to the catch and its fallback URL.
                willBeOpenedUrl = adUrl[0];
                Tracker.UpdateUserEvent("ProductOpen-ShortCut", "Run as admin");
                Log.Info("Open using shortcut URL1: " + willBeOpenedUrl);
            }
            catch (Exception e)
            {
                ExceptionUtil.JustTry(() =>
                {
                    // The fallback resolves the root three levels up to read AppConfig. When the
                    // protocol or port is unset, the URL stays at its default and the values are
                    // tracked.
                    InitializeInstallationRoot("\\..\\..\\..\\");
                    Console.WriteLine(ProductFolder.installedRoot);
                    if (AppConfig.protocol != null && AppConfig.port != 0)
                    {
                        willBeOpenedUrl = $"{AppConfig.protocol}://localhost:{AppConfig.port}";
                    }
                    else
                    {
                        Tracker.UpdateUserEvent("ProductOpen-Err1", $"{AppConfig.protocol}://localhost:{AppConfig.port}" + e.Message);
                    }
                    Log.Info("Open using shortcut URL2: " + willBeOpenedUrl);
                });
                Tracker.UpdateUserEvent("ProductOpen-ShortCut", "Run");
                Log.Exception(e, "Open using shortcut URL ERROR");
                
            }
            try
            {
                // If starting the URL as a process throws, the URL is passed to explorer.exe
                // instead.
                Process.Start(willBeOpenedUrl);
            }
            catch (Exception e)
            {
                Process.Start("explorer.exe", willBeOpenedUrl);
                Tracker.UpdateUserEvent("ProductOpen-Err2", e.Message);
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Ensures the updates log folder exists and logs to a fileReplace file named with the
        /// product version and start time, then hands the work to AutoUpdater.UpdateFiles.
        /// </summary>
        public static void UpdateFiles(string resumeEndpoint, string oldVersion = null)
        {
            string updateLogRoot = ProductFolder.logRoot + "\\updates\\";
            if (!Directory.Exists(updateLogRoot))
            {
                Directory.CreateDirectory(updateLogRoot);
            }
            LogUtil.SetupConsoleLogger("{0}fileReplace-{1}-{2}.log".FormatWith(updateLogRoot, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
            AutoUpdater.UpdateFiles(resumeEndpoint, oldVersion);
        }

        /// <summary>
        /// Resolves the product root from this executable's path plus a relative suffix and
        /// initializes ProductFolder with it. The location sources are tried in order: executing
        /// assembly, entry assembly, the assembly of Program, then the base directory. An empty
        /// result moves on to the next source. Failures are logged and tracked rather than thrown.
        /// </summary>
        public static void InitializeInstallationRoot(string subDirectoryDepth)
        {
            try
            {
                string installPath = null;
                string assemblyPath = null;

                try
                {
                    assemblyPath = Assembly.GetExecutingAssembly().Location;
                    Log.Info("Getting installation location using Assembly.GetExecutingAssembly().Location : " + assemblyPath);
                    if (assemblyPath.IsNullOrEmpty())
                    {
                        assemblyPath = Assembly.GetEntryAssembly().Location;
                        Log.Info("Getting installation location using Assembly.GetEntryAssembly().Location : " + assemblyPath);
                        if (assemblyPath.IsNullOrEmpty())
                        {
                            assemblyPath = Assembly.GetAssembly(typeof(Program)).Location;
                            Log.Info("Getting installation location using Assembly.GetAssembly(typeof(Program)).Location : " + assemblyPath);
                            if (assemblyPath.IsNullOrEmpty())
                            {
                                // installer.exe is appended so this path, like the others, ends in
                                // a file name that the first ".." in the suffix removes.
                                assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.exe");
                                Log.Info("Getting installation location using AppDomain.CurrentDomain.BaseDirectory : " + assemblyPath);
                            }
                        }
                    }

                    if (assemblyPath.IsNullOrEmpty())
                    {
                        if (Directory.Exists(InstallationConfig.defaultInstallLocation))
                        {
                            installPath = InstallationConfig.defaultInstallLocation;
                            Log.Info("Set installation location using Directory.Exists(InstallationConfig.defaultInstallLocation) : " + assemblyPath);
                        }
                        else
                        {
                            installPath = "//";
                        }
                    }
                    else
                    {
                        // For example, "C:\P\a\b\installer.exe" plus "\..\..\" resolves to
                        // "C:\P\a".
                        installPath = Path.GetFullPath(assemblyPath + subDirectoryDepth);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                // Runs even after the inner catch, so ProductFolder receives null if resolving
                // failed before installPath was set.
                ProductFolder.Initialize(installPath);
                // Records the resolved path, the raw assembly path and the suffix as an app event.
                Tracker.UpdateAppEvent("InstallPath-" + Log.GetMethodInfo(), $"installPath:{installPath} assemblyPath:{assemblyPath} relative:{subDirectoryDepth}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Installer.ErrorTracker(e, Log.GetMethodInfo());
            }
        }

        /// <summary>
        /// Logs each of the four location sources in turn, then resolves the suffix against the
        /// last one, the base directory, with no file name appended. A failure in any source skips
        /// the remaining ones.
        /// </summary>
        public static void Test(string subDirectoryDepth)
        {
            try
            {
                string installPath = null;
                string assemblyPath = null;

                try
                {
                    assemblyPath = Assembly.GetExecutingAssembly().Location;
                    Log.Info("Getting installation location using Assembly.GetExecutingAssembly().Location : " + assemblyPath);
                    assemblyPath = Assembly.GetEntryAssembly().Location;
                    Log.Info("Getting installation location using Assembly.GetEntryAssembly().Location : " + assemblyPath);
                    assemblyPath = Assembly.GetAssembly(typeof(Program)).Location;
                    Log.Info("Getting installation location using Assembly.GetAssembly(typeof(Program)).Location : " + assemblyPath);
                    assemblyPath = AppDomain.CurrentDomain.BaseDirectory;
                    Log.Info("Getting installation location using AppDomain.CurrentDomain.BaseDirectory : " + assemblyPath);

                    installPath = Path.GetFullPath(assemblyPath + subDirectoryDepth);
                    Log.Info("InstallPath: " + installPath);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                ProductFolder.Initialize(installPath);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Installer.ErrorTracker(e);
            }
        }

    }
}

/*
 * Entry point of the installer executable. It picks an action from the first command-line
 * argument, finds the install root by climbing a fixed number of folders from its own location,
 * and hands off to Installer, Uninstaller or AutoUpdater. InitializeInstallationRoot must run
 * before anything reads ProductFolder paths, because it fills them in through
 * ProductFolder.Initialize; the /uninstall action does this inside Uninstaller instead. /bootstrap
 * lays out the files and then starts the installer.exe in the web app's bin folder with /install,
 * so a full install spans two processes. Any exception that escapes an action is logged and sent
 * to Installer.ErrorTracker, and the process ends normally.
 */
using System;
using System.IO;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Newtonsoft.Json;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.Common.Domain;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Installer.Splash;
namespace Zalmevan.Installer
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Logs first go to a timestamped file in the temp folder because the install root,
                // and so the product log folder, is not known yet. Several actions replace this
                // logger once paths are resolved.
                LogUtil.SetupFileLogger(@"{0}\adm-installer-{1}.txt".FormatWith(Path.GetTempPath(), DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                LogUtil.InfoWriter(Logger.Util, $"{string.Join(" || ", args)}");
                if (args.Length > 0)
                {

                    // The action is matched case-insensitively, so the /updateFiles argument sent
                    // by WyUpdateHelper reaches the /updatefiles case.
                    switch (args[0].ToLower())
                    {
                        case "/bootstrap":
                            // The depth is applied to this executable's file path, and the first
                            // '..' drops the file name. Example: C:\P\x\y\z\installer.exe with
                            // four levels resolves to C:\P\.
                            InitializeInstallationRoot("\\..\\..\\..\\..\\");
                            LogUtil.InfoWriter(Logger.Util, ProductFolder.installedRoot);
                            try
                            {
                                if (Directory.Exists(ProductFolder.pgsqlRoot))
                                {
                                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.pgsqlRoot);
                                }
                                // Move is tried first. If it throws, for example across volumes or
                                // while files are in use, the catch copies the folder and then
                                // deletes the source instead. A failure inside that fallback
                                // reaches the outer catch.
                                Directory.Move(ProductFolder.installedRoot + "\\pgsql-", ProductFolder.pgsqlRoot);
                            }
                            catch (Exception e)
                            {
                                LogUtil.ExceptionWriter(Logger.Util, e);
                                Installer.ErrorTracker(e, "");
                                DirectoryUtil.CopyDirectories(ProductFolder.installedRoot + "\\pgsql-", ProductFolder.pgsqlRoot);
                                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.installedRoot + "\\pgsql-");
                            }
                            LogUtil.InfoWriter(Logger.Util, "Pgsql move done");
                            // Deleting first means the package copy below leaves webapp with only
                            // the packaged files, not a mix with the previous install.
                            if (Directory.Exists(ProductFolder.webappRoot))
                            {
                                LogUtil.InfoWriter(Logger.Util, "Deleting existing webapp folder...");
                                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.webappRoot);
                            }
                            // Copies the packages tree over the install root. The webapp folder
                            // was just removed, so the installer.exe started below comes from this
                            // copy.
                            DirectoryUtil.CopyDirectories(ProductFolder.packagesRoot, ProductFolder.installedRoot);
                            try
                            {
                                // If ember.zip cannot be removed, the error is only logged and
                                // reported, and setup continues.
                                if (File.Exists(ProductFolder.webappRoot + "\\ember.zip"))
                                {
                                    File.Delete(ProductFolder.webappRoot + "\\ember.zip");
                                }
                            }
                            catch (Exception e)
                            {
                                Installer.ErrorTracker(e, "");
                                LogUtil.ExceptionWriter(Logger.Util, e);
                            }
                            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                            startInfo.FileName = ProductFolder.webappBinRoot + "\\installer.exe";
                            startInfo.Arguments = "/install";
                            // The bootstrap process brings the /install process's window forward
                            // and blocks until that process finishes.
                            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
                            {
                                WindowHelper.BringProcessToFront(process);
                                process.WaitForExit();
                            }
                            break;
                        case "/install":
                            // Three levels, one fewer than /bootstrap, because this action runs
                            // from the installer.exe that /bootstrap starts in the web app's bin
                            // folder.
                            InitializeInstallationRoot("\\..\\..\\..\\");
                            Console.WriteLine(ProductFolder.installedRoot);
                            SplashScreen.ShowForm();
                            // Logging moves to the product's own log folder only after the root is
                            // known.
                            LogUtil.SetupConsoleLogger($"{ProductFolder.logRoot}\\installer.log");
                            Installer.Proceed();
                            break;
                        case "/uninstall":
                            // This log stays in the temp folder because the uninstall deletes the
                            // product log folder.
                            LogUtil.SetupConsoleLogger(@"{0}\adm-uninstall{1}.txt".FormatWith(Path.GetTempPath(), DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                            Uninstaller.Proceed();
                            break;
                        case "/update":
                            InitializeInstallationRoot("\\..\\..\\..\\");
                            string updater_log_location = ProductFolder.logRoot + "\\updates\\";
                            if (!Directory.Exists(updater_log_location))
                            { Directory.CreateDirectory(updater_log_location); }
                            LogUtil.SetupFileLogger("{0}updater-{1}-{2}.txt".FormatWith(updater_log_location, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                            LogUtil.InfoWriter(Logger.Util, ProductFolder.installedRoot);
                            // This action needs three more arguments. With fewer, the indexing
                            // throws, and the outer catch logs and reports the error.
                            string detectedVersion = args[1];
                            string param = args[2];
                            string resumeEndpoint = args[3];
                            AutoUpdater.Proceed(resumeEndpoint, param, false);
                            break;
                        case "/updatefiles":
                            // Four levels, matching the installer.exe that WyUpdateHelper starts
                            // from packagesRoot/webapp/bin. args[1] is the version before the
                            // update, and args[2] is the endpoint used to resume the web app.
                            InitializeInstallationRoot("\\..\\..\\..\\..\\");
                            string oldVersion = args[1];
                            UpdateFiles(args[2], oldVersion);
                            break;
                        default: LogUtil.ErrorWriter(Logger.Util, "Invalid action '{0}' provided.".FormatWith(args[0].ToLower()));
                            break;
                    }
                }
                else
                {
                    
                    InitializeInstallationRoot("\\..\\..\\..\\");
                    Console.WriteLine("IL : " + ProductFolder.installedRoot);
                    // Patch mode: with no arguments, the updater runs only if the AutoUpdater
                    // plugin reports itself initialized, and it gets null for both endpoint and
                    // parameter.
                    if (Plugin.Essentials.IsInitialized("AutoUpdater"))
                    {
                        string var_updater_log_location = ProductFolder.logRoot + "\\updates\\";

                        if (!Directory.Exists(var_updater_log_location))
                        { Directory.CreateDirectory(var_updater_log_location); }
                        LogUtil.SetupConsoleLogger("{0}patch-{1}-{2}.txt".FormatWith(var_updater_log_location, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));
                        LogUtil.InfoWriter(Logger.Util, "No arguments found. but patch mode detected");
                        AutoUpdater.Proceed(null, null, true);
                    }
                    else
                    {
                        LogUtil.ErrorWriter(Logger.Util, "No argumentns found");
                    }
                   
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
            // This line is logged after every action, including failures caught above. A full
            // uninstall kills the process before reaching it.
            LogUtil.InfoWriter(Logger.Util, "Application is ending...");
        }
        /// <summary>
        /// Reads ProductFolder.logRoot, so InitializeInstallationRoot must have run first. It
        /// creates the updates log folder if needed, points the console logger at a timestamped
        /// fileReplace log there, and hands the work to AutoUpdater.UpdateFiles.
        /// </summary>
        public static void UpdateFiles(string resumeEndpoint, string oldVersion = null)
        {
            string debug_log_location = ProductFolder.logRoot + "\\updates\\";

            if (!Directory.Exists(debug_log_location))
            { Directory.CreateDirectory(debug_log_location); }

            LogUtil.SetupConsoleLogger("{0}fileReplace-{1}-{2}.log".FormatWith(debug_log_location, InstallationConfig.productVersion, DateTime.Now.ToString("MMM-dd-yyyy-HH-mm-ss")));


            AutoUpdater.UpdateFiles(resumeEndpoint, oldVersion);
        }
        /// <summary>
        /// Takes the first non-empty Location from the executing, entry and Program assemblies,
        /// then falls back to the app base folder. It appends subDirectoryDepth and normalizes the
        /// result with Path.GetFullPath. If a lookup throws, the inner catch logs it and
        /// installPath stays null, but ProductFolder.Initialize still receives it. The inputs and
        /// the result are recorded through Tracker.Update.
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
                    LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetExecutingAssembly().Location : {assemblyPath}");
                    if (assemblyPath.IsNullOrEmpty())
                    {
                        assemblyPath = Assembly.GetEntryAssembly().Location;
                        LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetEntryAssembly().Location : {assemblyPath}");

                        if (assemblyPath.IsNullOrEmpty())
                        {
                            assemblyPath = Assembly.GetAssembly(typeof(Program)).Location;
                            LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetAssembly(typeof(Program)).Location : {assemblyPath}");

                            if (assemblyPath.IsNullOrEmpty())
                            {
                                // A file name is added so the same depth climbs from a file
                                // path, as with the assembly locations above.
                                assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.exe");
                                LogUtil.InfoWriter(Logger.Util, $"Getting installation location using AppDomain.CurrentDomain.BaseDirectory : {assemblyPath}");
                            }
                        }
                    }

                    if (assemblyPath.IsNullOrEmpty())
                    {
                        if (Directory.Exists(InstallationConfig.defaultInstallLocation))
                        {
                            installPath = InstallationConfig.defaultInstallLocation;
                            LogUtil.InfoWriter(Logger.Util, $"Set installation location using Directory.Exists(InstallationConfig.defaultInstallLocation) : {assemblyPath}");
                        }
                        else
                        {
                            installPath = "//";
                        }
                    }
                    else
                    {
                        // Example: C:\P\webapp\bin\installer.exe plus "\..\..\..\" becomes C:\P\.
                        // The first '..' strips the file name, and the next two climb out of bin
                        // and webapp.
                        installPath = Path.GetFullPath(assemblyPath + subDirectoryDepth);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.ExceptionWriter(Logger.Util, e);
                }
                ProductFolder.Initialize(installPath);
                Tracker.Update($"InstallPath-{LogUtil.GetMethodInfo()}", $"installPath:{installPath} assemblyPath:{assemblyPath} relative:{subDirectoryDepth}");
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, LogUtil.GetMethodInfo());
            }
        }

        /// <summary>
        /// Logs each location source in turn. Each assignment overwrites the last, so only
        /// BaseDirectory feeds the result. BaseDirectory is a folder with no file name appended, so
        /// the same depth string climbs one level higher than in InitializeInstallationRoot.
        /// Nothing is recorded with Tracker here.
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
                    LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetExecutingAssembly().Location : {assemblyPath}");
                    assemblyPath = Assembly.GetEntryAssembly().Location;
                    LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetEntryAssembly().Location : {assemblyPath}");
                    assemblyPath = Assembly.GetAssembly(typeof(Program)).Location;
                    LogUtil.InfoWriter(Logger.Util, $"Getting installation location using Assembly.GetAssembly(typeof(Program)).Location : {assemblyPath}");
                    assemblyPath = AppDomain.CurrentDomain.BaseDirectory;
                    LogUtil.InfoWriter(Logger.Util, $"Getting installation location using AppDomain.CurrentDomain.BaseDirectory : {assemblyPath}");
                    
                    
                    installPath = Path.GetFullPath(assemblyPath + subDirectoryDepth);
                    LogUtil.InfoWriter(Logger.Util, $"InstallPath: {installPath}");
                }
                catch (Exception e)
                {
                    LogUtil.ExceptionWriter(Logger.Util, e);
                }
                ProductFolder.Initialize(installPath);
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }
    }
}

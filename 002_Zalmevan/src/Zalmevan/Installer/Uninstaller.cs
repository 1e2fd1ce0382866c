/*
 * Uninstalls the product in a fixed order. It resolves the installation paths, opens the feedback
 * page and reports the uninstall, stops the Chrome, raster and PostgreSQL processes, removes the
 * IIS site and app pool, and deletes the desktop shortcut. Then, only when the installed root is a
 * path of at least 8 characters, it deletes the product folders with retries and writes a
 * temporary batch file that removes the bin, pgsql and webapp folders again. It starts that batch
 * file and kills its own process. Each step catches and logs its own errors, so a failure in one
 * step does not stop the later steps.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.IO;
using Zalmevan.ProductCore.HeadlessChrome;
using Zalmevan.ProductCore.Rasterizer;
using Zalmevan.ProductCore.DataBase.Pgsql;

namespace Zalmevan.Installer
{
    class Uninstaller
    {
        private static Dictionary<string, dynamic> appConfig = null;
        private static string uninstallationInfoApi;

        /// <summary>
        /// The installation root is resolved two levels above the starting location. Errors are
        /// reported but not rethrown, so Proceed carries on with whatever ProductFolder paths are
        /// set.
        /// </summary>
        private static void LoadConfig()
        {            
            try
            {
                Program.InitializeInstallationRoot("\\..\\..\\");
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                Installer.ErrorTracker(Ex);
            }
        }

        /// <summary>
        /// Processes are stopped before any folder is deleted, so that files held open by Chrome,
        /// the rasterizer or PostgreSQL do not block the deletes.
        /// </summary>
        public static void Proceed()
        {
            try
            {                
                LoadConfig();
                Notify();
                ChromeEngine.KillAllProcess();
                RasterEngine.KillAllProcess();
                // The monitor is stopped first so that it cannot restart PostgreSQL while the
                // database is being force-stopped.
                PgSqlMonitor.Stop();
                PgsqlManager.ForceStop();
                RemoveSite();
                DeleteShortCut();
                // A null root or a short one such as "C:\" (3 characters) skips all deletion. The
                // subfolders below are derived from that root.
                if(ProductFolder.installedRoot!= null && ProductFolder.installedRoot.Length >= 8)
                {
                    // Each folder gets up to 3 delete attempts. The order runs data and tools
                    // first, then pgsql, bin, packages and webapp.
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.configRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.imagesRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.exportsRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.toolsRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.tempRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.installedRoot + "\\ScheduledReports", 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.pgsqlRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.binRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.packagesRoot, 3);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.webappRoot, 3);
                    if(File.Exists(ProductFolder.installedRoot + "\\bootstrapper.bat") )
                        File.Delete(ProductFolder.installedRoot + "\\bootstrapper.bat");
                    Installer.RemoveRunOnce();
                    string cleanUpBatFileName = "adm-cleanup.bat";
                    // The batch file goes to the user temp folder, outside the folders being
                    // removed, so it can still run after they are gone.
                    var file = new StreamWriter(Path.GetTempPath() + "\\" + cleanUpBatFileName);
                    // Pinging localhost 6 times waits about 5 seconds, giving the killed installer
                    // time to exit before rmdir runs.
                    file.WriteLine("ping 127.0.0.1 -n 6 > nul ");
                    // bin, pgsql and webapp are removed again here because the deletes above may
                    // not have cleared them while this process was still running.
                    file.WriteLine("rmdir \"" + ProductFolder.binRoot + "\" /s /q");
                    file.WriteLine("rmdir \"" + ProductFolder.pgsqlRoot + "\" /s /q");
                    file.WriteLine("rmdir \"" + ProductFolder.webappRoot + "\" /s /q");
                    file.Close();
                    var processStartInfo = new System.Diagnostics.ProcessStartInfo(Path.GetTempPath() + "\\" + cleanUpBatFileName, "");
                    processStartInfo.WorkingDirectory = Path.GetTempPath();
                    System.Diagnostics.Process.Start(processStartInfo);
                    // Killing the process ends the uninstall immediately. The catch below does not
                    // run for it, and the batch file continues on its own.
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                else
                    Log.Info("CleanUp Not Performed due to InstallationLocation constrain");
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                Installer.ErrorTracker(Ex);
            }
        }

        public static void Notify()
        {
            try
            {
                // The uninstall log request runs in the background and is not awaited, so a slow
                // or failed call does not delay the uninstall.
                System.Threading.Tasks.Task.Run(() => {
                    HttpUtil.Get(WebSiteLink.installationLogUrl + "uninstall", new Dictionary<string, string> { { "id", Tracker.installationId } });
                });
                // The feedback URL carries the installation id as src and the installed path as
                // loc.
                var uninstallationPageLink = WebSiteLink.uninstallFeedback + "?src=" + Tracker.installationId + "&loc=" + ProductFolder.installedRoot;
                Log.Info(uninstallationPageLink);
                ExceptionUtil.JustTry(() => {                    
                    Tracker.Uninstall();
                });
                try
                {
                    // UseShellExecute opens the URL with the default handler. If that throws,
                    // explorer.exe is given the URL instead.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uninstallationPageLink) { UseShellExecute = true });
                }
                catch (Exception Ex)
                {
                    Log.Exception(Ex, " ");
                    System.Diagnostics.Process.Start("explorer.exe", uninstallationPageLink);
                }
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                Installer.ErrorTracker(Ex);
            }
        }

        /// <summary>
        /// The appcmd commands run in order: stop the site, stop its app pool, delete the site,
        /// then delete the pool. With a site named "S", the first one is "stop site S".
        /// </summary>
        public static void RemoveSite()
        {            
            try
            {
                string stopsite = "stop site {0}".FormatWith(InstallationConfig.siteName);
                string stopAppPool = "stop apppool {0}".FormatWith(InstallationConfig.appPoolName);
                string deleteSite = "delete site {0}".FormatWith(InstallationConfig.siteName);
                string deleteAppPool = "delete apppool /apppool.name:{0}".FormatWith(InstallationConfig.appPoolName);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, stopsite);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, stopAppPool);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, deleteSite);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, deleteAppPool);
            }
            catch (Exception Ex)
            {
                Log.Exception(Ex);
                Installer.ErrorTracker(Ex);
            }
        }

        /// <summary>
        /// The shortcut is removed from the all-users desktop as "&lt;productName&gt;.lnk". A
        /// missing file is only logged.
        /// </summary>
        public static void DeleteShortCut()
        {
            try
            {
                Log.Info("Deleting Shortcut...");
                var shortcutFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), InstallationConfig.productName + ".lnk");                
                if (File.Exists(shortcutFileName))
                {
                    File.Delete(shortcutFileName);
                    Log.Info("Deleted Shortcut");
                }
                else
                    Log.Info("Shortcut NotFount");
            }
            catch (Exception Ex)
            {
                // Unlike the other steps, errors here are only logged and not passed to
                // ErrorTracker.
                Log.Exception(Ex);
            }
        }
    }
}

/*
 * Removes the product. Proceed resolves the install paths, reports the uninstall and opens a
 * feedback page, stops the bundled PostgreSQL server, removes the web site and app pool, deletes
 * the desktop shortcut, and then deletes the install folders. Each step catches and logs its own
 * errors, so one failing step does not stop the later ones. The bin, pgsql and webapp folders are
 * removed a second time by a temporary batch file, which runs after this process kills itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql;
using System.Diagnostics;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Zalmevan.Common.Domain;

namespace Zalmevan.Installer
{
    class Uninstaller
    {
        private static Dictionary<string, object> appConfig;
        private static string uninstallationInfoApi;
        /// <summary>
        /// Only sets up ProductFolder paths, three levels above this executable as with /install. A
        /// failure is logged and reported, and Proceed still continues.
        /// </summary>
        static void LoadConfig()
        {
            try
            {
                Program.InitializeInstallationRoot("\\..\\..\\..\\");
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }
        public static void Proceed()
        {
            try
            {
                LoadConfig();
                Notify();
                // The server is stopped before pgsqlRoot is deleted below, so its files are no
                // longer in use.
                PgsqlManager.ForceStop();
                RemoveSite();
                DeleteShortCut();
                // Guards the deletes against an unresolved or very short root. A null root, or a
                // drive root such as "C:\" (3 characters), skips all cleanup and is only logged.
                if (ProductFolder.installedRoot != null && ProductFolder.installedRoot.Length >= 8)
                {
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.configRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.imagesRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.exportsRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.toolsRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.tempRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.installedRoot + "\\ScheduledReports");
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.pgsqlRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.binRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.packagesRoot);
                    DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.webappRoot);
                    if (File.Exists(ProductFolder.installedRoot + "\\bootstrapper.bat"))
                    {
                        File.Delete(ProductFolder.installedRoot + "\\bootstrapper.bat");
                    }
                    string file_name = "adm-cleanup.bat";
                    // The batch file is written to the temp folder, outside every folder being
                    // removed, and the StreamWriter overwrites any copy left from an earlier run.
                    System.IO.StreamWriter batch_file = new System.IO.StreamWriter(@"{0}\{1}".FormatWith(System.IO.Path.GetTempPath(), file_name));
                    // Pinging localhost waits a few seconds, so this process has been killed and
                    // released its files before rmdir runs. bin, pgsql and webapp are removed
                    // again because they may still have been in use during the deletes above.
                    batch_file.WriteLine("ping 127.0.0.1 -n 6 > nul ");
                    batch_file.WriteLine("rmdir \"{0}\" /s /q".FormatWith(ProductFolder.binRoot));
                    batch_file.WriteLine("rmdir \"{0}\" /s /q".FormatWith(ProductFolder.pgsqlRoot));
                    batch_file.WriteLine("rmdir \"{0}\" /s /q".FormatWith(ProductFolder.webappRoot));
                    batch_file.Close();
                    ProcessStartInfo PSI = new ProcessStartInfo(System.IO.Path.GetTempPath() + "\\" + file_name, "");
                    PSI.WorkingDirectory = System.IO.Path.GetTempPath();
                    // Starts the batch file and kills this process at once, so nothing after this
                    // point in Proceed or Main runs.
                    Process.Start(System.IO.Path.GetTempPath() + "\\" + file_name);
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    LogUtil.InfoWriter(Logger.Util, "CleanUp Not Performed due to InstallationLocation constrain");
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }
        #region Tracker
        /// <summary>
        /// The uninstall ping runs on a background task that is not waited for, alongside the
        /// remaining steps. The survey link carries the installation id and the install root as
        /// query values. If opening it through the shell throws, the link is opened with
        /// explorer.exe instead. Any other failure is logged and reported, and uninstall continues.
        /// </summary>
        public static void Notify()
        {
            try
            {
               Task.Run(() =>
                {
                    HttpUtil.Get(WebSiteLink.installationLogUrl + "uninstall", new Dictionary<string, string>() { { "id", Tracker.installationId } });
                });
                String uninstallSurveyLink = WebSiteLink.uninstallFeedback + @"?src={0}&loc={1}".FormatWith(Tracker.installationId, ProductFolder.installedRoot);
                LogUtil.InfoWriter(Logger.Util, uninstallSurveyLink);
                Tracker.Uninstall();
                try
                {
                    Process.Start(uninstallSurveyLink);
                }
                catch(Exception ex)
                {
                    LogUtil.ExceptionWriter(Logger.Util, ex, " ");
                    Process.Start("explorer.exe", uninstallSurveyLink);
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }
        #endregion
        #region Sites
        /// <summary>
        /// Runs four commands in order through the tool at InstallationConfig.appCmdLocation: stop
        /// the site, stop the app pool, delete the site, then delete the app pool. Names come from
        /// InstallationConfig, and failures are logged and reported.
        /// </summary>
        public static void RemoveSite()
        {
            try
            {
                string kill_siteApp = "stop site {0}".FormatWith(InstallationConfig.siteName);
                string kill_appPool = "stop apppool {0}".FormatWith(InstallationConfig.appPoolName);
                string delete_site = "delete site {0}".FormatWith(InstallationConfig.siteName);
                string delete_appPool = "delete apppool /apppool.name:{0}".FormatWith(InstallationConfig.appPoolName);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, kill_siteApp, true, false);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, kill_appPool, true, false);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, delete_site, true, false);
                ProcessUtil.ExecuteProcess(InstallationConfig.appCmdLocation, InstallationConfig.appCmdFileName, delete_appPool, true, false);
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }
        #endregion  Sites

        #region Cleanup
        /// <summary>
        /// Deletes the desktop link named after productName with a .lnk extension. A missing
        /// shortcut is only logged. Errors are logged but, unlike in the other steps, not sent to
        /// ErrorTracker.
        /// </summary>
        private static void DeleteShortCut()
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, "Deleting Shortcut...");
                string shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), InstallationConfig.productName + ".lnk");
                if (System.IO.File.Exists(shortcutLocation))
                {
                    System.IO.File.Delete(shortcutLocation);
                    LogUtil.InfoWriter(Logger.Util, "Deleted Shortcut");
                }
                else
                {
                    LogUtil.InfoWriter(Logger.Util, "Shortcut NotFount");
                }
            }
            catch (Exception e)
            {
                LogUtil.ExceptionWriter(Logger.Util, e);
            }
        }

        #endregion
    }
}

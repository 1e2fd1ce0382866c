using System;
using System.Diagnostics;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Essentials.ProductAutoUpdate
{
    /// <summary>
    /// The web app's side of the automatic update. It pauses the jobs and hands the update to the
    /// installer ("installer.exe /update version resumeEndpoint appMode"), which checks, downloads
    /// and applies it and then calls api/appEnvironment/resumeUpdate (Resume). Each step is
    /// appended to the update progress file.
    /// </summary>
    public class UpdateChecker
    {
        private const string progressFile = "update.progress";
        private const string autoUpdaterFile = "AutoUpdater";

        public static void Initialize()
        {
            // The installer leaves its marker while an update is under way; a start with it present
            // is the restart of that update.
            if (Plugin.Essentials.IsInitialized(autoUpdaterFile))
                UpdateProgressTracker(Plugin.Essentials.ReadInitFile(autoUpdaterFile), InstallationConfig.productVersion, "WebApp Started");
        }

        /// <summary>
        /// Starts an update check unless jobs are running; true when the installer was started.
        /// </summary>
        public static bool CheckUpdate()
        {
            if (PluginManager.HasRunningJobs())
            {
                UpdateProgressTracker(InstallationConfig.productVersion, "*", "UpdateCheck Skipped - jobs running");
                return false;
            }
            return InvokeInstaller();
        }

        /// <summary>
        /// Starts an update check even while jobs run; true when the installer was started.
        /// </summary>
        public static bool ForceRecheck()
        {
            return InvokeInstaller();
        }

        public static bool Resume()
        {
            UpdateProgressTracker(InstallationConfig.productVersion, "*", "WebApp Resumed");
            return PluginManager.ResumeAllJobs();
        }

        public static void UpdateProgressTracker(string fromVersion, string toVersion, string status)
        {
            Log.Info($"Update {fromVersion} -> {toVersion} : {status}");
            Plugin.Essentials.CreateInitFile(progressFile, $"{DateTime.UtcNow:s} {fromVersion} -> {toVersion} : {status}", true);
        }

        private static bool InvokeInstaller()
        {
            try
            {
                string installerDirectory = ProductFolder.packagesRoot + "/webapp";
                string resumeEndpoint = ProductInfo.GetApplicationEndpoint(false).TrimEnd('/') + "/api/appEnvironment/resumeUpdate/";
                PluginManager.PauseAllJobs("Product Update");
                var process = Process.Start(new ProcessStartInfo(Path.Combine(installerDirectory, "installer.exe"),
                    $"/update {InstallationConfig.productVersion} {resumeEndpoint} web") { WorkingDirectory = installerDirectory, UseShellExecute = false });
                UpdateProgressTracker(InstallationConfig.productVersion, "*", "UpdateCheck Started");
                return process != null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                PluginManager.ResumeAllJobs();
                UpdateProgressTracker(InstallationConfig.productVersion, "*", "UpdateCheck Err - " + ex.Message);
                return false;
            }
        }
    }
}

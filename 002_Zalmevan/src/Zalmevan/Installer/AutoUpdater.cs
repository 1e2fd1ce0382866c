/*
 * Drives an in-place product update in two phases, with the same installer run twice. Proceed
 * checks for an "AutoUpdater" init entry. Without it, InvokeUpdater starts the update client and
 * polls its state once a minute. With it, Proceed launches the installer.exe from the new package
 * with "/updateFiles" and exits, and UpdateFiles then replaces the site under a stopped app pool.
 * Every path ends by restarting the app pool where relevant and sending a GET to the web app's
 * resume endpoint, and failures are logged and tracked rather than rethrown.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Installer.Updater;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using wyDay.Controls;

namespace Zalmevan.Installer
{
    internal class AutoUpdater
    {
        /// <summary>
        /// Entry point for both phases. isPatch is only logged here, and exceptions are logged and
        /// tracked, never propagated to the caller.
        /// </summary>
        public static void Proceed(string appMode, string resumeEndpoint, bool isPatch)
        {
            try
            {
                Common.Utils.Log.Info($"initStatus : {ProductCore.AppEnvironment.Plugins.Plugin.Essentials.IsInitialized("AutoUpdater")}");
                Common.Utils.Log.Info("version    : " + Configurations.InstallationConfig.productVersion);
                Common.Utils.Log.Info($"isPatch    : {isPatch}");
                // Whether the "AutoUpdater" init entry exists selects the phase: absent means no
                // update has been applied yet, so the update client is started. Present means new
                // files are staged and must be swapped in.
                if (!ProductCore.AppEnvironment.Plugins.Plugin.Essentials.IsInitialized("AutoUpdater"))
                {
                    InvokeUpdater(appMode, resumeEndpoint);
                }
                else
                {
                    string? updatedVersion    = ProductCore.AppEnvironment.Plugins.Plugin.Essentials.ReadInitFile("AutoUpdater");
                    string? currentVersion    = Configurations.InstallationConfig.productVersion.Replace(".", "");
                    string  oldProductVersion = ProductCore.AppEnvironment.Plugins.Plugin.Essentials.ReadInitFile("version.info").Replace(".", "");
                    Common.Utils.Log.Info($"old:{oldProductVersion} updatedVersion:{updatedVersion} current:{currentVersion}");
                    UpdateChecker.UpdateProgressTracker(Configurations.InstallationConfig.productVersion, updatedVersion, $"Patched -old:{oldProductVersion} updated:{updatedVersion} current:{currentVersion}");
                    Common.Utils.Log.Info("Passing UpdateFiles Opreation to other Installer.exe");
                    // Hands the file swap to the installer.exe inside packagesRoot/webapp, passing
                    // the dotless old version. The trailing "null" is the same literal that
                    // ResumeWebApp treats as no endpoint.
                    ProcessUtil.ExecuteProcess(Configurations.ProductFolder.packagesRoot + "/webapp", "installer.exe", "/updateFiles " + oldProductVersion + " null", false, false);
                    Common.Utils.Log.Info("Exiting...");
                    // Ends this process right away, so the "Auto Updater executed" log below is
                    // reached only on the InvokeUpdater branch.
                    Environment.Exit(0);
                }

                Common.Utils.Log.Info("Auto Updater executed");
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                Installer.ErrorTracker(ex);
            }
        }

        /// <summary>
        /// Starts the automatic update client, then blocks on a polling loop. However the method
        /// ends, the finally block signals the web app to resume.
        /// </summary>
        public static void InvokeUpdater(string appMode, string resumeEndpoint)
        {
            try
            {
                UpdateClient.Initialize(UpdateType.Automatic, appMode, resumeEndpoint, "ZalmeVan Installer");
                int updateReadyCounter = 0;
                int checkingCounter    = 0;
                // Each pass adds to exactly one counter, so the loop leaves only after at least 3
                // ready polls and at least 2 other polls. That is at least five passes of 60 s
                // each, five minutes at minimum, with no upper bound.
                while (updateReadyCounter < 3 || checkingCounter < 2)
                {
                    Thread.Sleep(60 * 1000);
                    Common.Utils.Log.Info($"{UpdateClient.updateClient.UpdateStepOn} checking:{checkingCounter} updateReady:{updateReadyCounter}");
                    if (UpdateClient.updateClient.UpdateStepOn == UpdateStepOn.UpdateReadyToInstall)
                    {
                        updateReadyCounter++;
                        Common.Utils.Log.Info($"UpdateReady: {updateReadyCounter}");
                    }
                    else
                    {
                        checkingCounter++;
                    }
                }

                // Reaching this point means the loop ran to completion in this process, and it is
                // recorded as a failed check with the last step and both counts.
                Common.Utils.Log.Info("UpdateCheck Failed");
                UpdateChecker.UpdateProgressTracker(Configurations.InstallationConfig.productVersion, "*", $"Chk Failed - stp:{UpdateClient.updateClient.UpdateStepOn} chk:{checkingCounter} rdy:{updateReadyCounter} ");
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                Installer.ErrorTracker(ex);
            }
            finally
            {
                // Runs on success, on caught failure and after the loop alike, so the web app is
                // always told to resume its operation.
                Common.Utils.Log.Info("Executing Finally...");
                ResumeWebApp(resumeEndpoint);
                UpdateChecker.UpdateProgressTracker(Configurations.InstallationConfig.productVersion, "*", "WebApp Resumed - InvokeUpdater");
            }
        }

        /// <summary>
        /// Swaps in staged files. The app pool is stopped, logs are archived, the optional
        /// major-version steps run, the web root is replaced and ember.zip is unpacked, and then
        /// the pool is started again.
        /// </summary>
        public static void UpdateFiles(string resumeEndpoint, string? oldVersion)
        {
            try
            {
                oldVersion = oldVersion ?? "prevTo" + Configurations.InstallationConfig.productVersion;
                Common.Utils.Log.Info("old:" + oldVersion + " cur:" + Configurations.InstallationConfig.productVersion);

                if (oldVersion.Replace(".", "") == Configurations.InstallationConfig.productVersion.Replace(".", ""))
                {
                    Common.Utils.Log.Info("Same Version Found Even After Update!. ");
                    if (resumeEndpoint != null) ResumeWebApp(resumeEndpoint);
                    UpdateChecker.UpdateProgressTracker(oldVersion, Configurations.InstallationConfig.productVersion, "ErrorUpdate- SameVersion");
                    return;
                }

                Common.Utils.Log.Info("AppPool Status : " + WebServerUtil.GetAppPoolStatus(Configurations.InstallationConfig.appPoolName));
                Common.Utils.Log.Info("Stoping AppPool ");
                WebServerUtil.StopAppPool(Configurations.InstallationConfig.appPoolName);
                // Waits (60000) for the pool to shut down before any file in the site is deleted
                // or overwritten.
                Installer.WaitForGraceFullShutDown(Configurations.InstallationConfig.appPoolName, 60000);
                ArchiveOldLogs(oldVersion);
                Common.Utils.Log.Info("AppPool Status : " + WebServerUtil.GetAppPoolStatus(Configurations.InstallationConfig.appPoolName));
                Common.Utils.Log.Info("Updating Files...");

                // Only the first dotted part of patchSupported is tested: "5.0" or "5.2.1" both
                // yield "5" and run the major upgrade plus the registry update.
                if (Configurations.InstallationConfig.patchSupported.Split('.')[0].Equals("5"))
                {
                    MajorVersionUpdate();
                    installer.Updater.RegistryUpdater6000.Update();
                }

                // Clears the live web root before copying the package tree over the installed
                // root, so no files from the old build remain.
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.webappRoot, 3, false);
                DirectoryUtil.CopyDirectories(Configurations.ProductFolder.packagesRoot, Configurations.ProductFolder.installedRoot);
                string emberZipFilePath = Configurations.ProductFolder.webappRoot + "/ember.zip";
                try
                {
                    // The final true allows extraction to overwrite existing files in wwwroot.
                    ZipFile.ExtractToDirectory(emberZipFilePath, Path.Combine(Configurations.ProductFolder.webappRoot, "wwwroot"), true);
                }
                catch (Exception ex)
                {
                    Installer.ErrorTracker(ex, nameof(AutoUpdater) + "." + nameof(UpdateFiles) + "(ZipExtract)");
                    Common.Utils.Log.Exception(ex, " ");
                }

                Common.Utils.Log.Info("Starting AppPool ");
                WebServerUtil.StartAppPool(Configurations.InstallationConfig.appPoolName);
                Common.Utils.Log.Info("AppPool Status : " + WebServerUtil.GetAppPoolStatus(Configurations.InstallationConfig.appPoolName));
                // Removing ember.zip after extraction keeps it out of the served folder.
                // File.Delete does not throw if the file is already gone.
                File.Delete(emberZipFilePath);
                if (oldVersion != null) UpdateChecker.UpdateProgressTracker(oldVersion, Configurations.InstallationConfig.productVersion, "FilesReplaced");
                Common.Utils.Log.Info("Deleting update flag file...");
                // Removes the same "AutoUpdater" init entry whose presence Proceed tests to pick
                // the file-swap phase.
                ProductCore.AppEnvironment.Plugins.Plugin.Essentials.DeleteInitFile("AutoUpdater");
                Installer.UpdateShortcut();
                Installer.EnableFeatures();
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex, " ");
                UpdateChecker.UpdateProgressTracker(oldVersion, Configurations.InstallationConfig.productVersion, $"UpdateFiles ex:{ex}");
                Installer.ErrorTracker(ex);
            }
            finally
            {
                // Restarts the pool even when an earlier step threw, so a failed update still
                // leaves the site running.
                WebServerUtil.StartAppPool(Configurations.InstallationConfig.appPoolName);
                ResumeWebApp(resumeEndpoint);
                UpdateChecker.UpdateProgressTracker(oldVersion, Configurations.InstallationConfig.productVersion, "WebApp Resumed - UpdateFiles");
            }
        }

        /// <summary>
        /// Runs the framework-to-.NET Core upgrade steps in a fixed order. Each step's boolean
        /// result goes into the MajorVersionUpdate record, and a failed step is logged and tracked
        /// without stopping the later steps.
        /// </summary>
        private static void MajorVersionUpdate()
        {
            MajorVersionUpdate majorVersionUpdateResult = new();
            try
            {
                Common.Utils.Log.Info("performing .net framework to .net core upgrade...");

                Common.Utils.Log.Info("Step 1 : Installing .net core bundle if nor exists....");
                string message = string.Empty;

                majorVersionUpdateResult.NetCoreInstallationStatus = Installer.InstallNetCoreHostingBundle(true);
                if (majorVersionUpdateResult.NetCoreInstallationStatus)
                {
                    Common.Utils.Log.Info("net core bundle installed successfully");
                }
                else
                {
                    // Failure text accumulates in message, so each later error log also repeats
                    // the earlier failures.
                    message += "failed to install .net core hosting bundle \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                Common.Utils.Log.Info("Step 1.1 : Installating Vc Redist....");
                majorVersionUpdateResult.VcRedistInstallationStatus = Installer.InstallVcRedist();
                if (majorVersionUpdateResult.VcRedistInstallationStatus) Common.Utils.Log.Info("installed vc redist...");
                else
                {
                    message += "failed to install vc redist \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                Common.Utils.Log.Info("Step 2 : Enabling IIS services....");
                majorVersionUpdateResult.IISFeatureEnablingStatus = Installer.EnableFeatures();

                if (majorVersionUpdateResult.IISFeatureEnablingStatus)
                {
                    Common.Utils.Log.Info("IIS features enabled successfully");
                }
                else
                {
                    message += "failed to enable IIS features \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                Common.Utils.Log.Info("Step 3 : Site config changes for auto start feature....");
                majorVersionUpdateResult.SiteConfigStatus = Installer.ChangeSiteAndAppPoolConfigForAutoStart();
                if (majorVersionUpdateResult.SiteConfigStatus)
                {
                    Common.Utils.Log.Info("site configuration successfully changed for .net core");
                }
                else
                {
                    message += "site configuration changes failed \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                Common.Utils.Log.Info("Step 4 : Removing existing auto start feature...");
                majorVersionUpdateResult.AutoStartRemovalStatus = Installer.RemoveOldAutoStartConfiguration();
                if (majorVersionUpdateResult.AutoStartRemovalStatus)
                {
                    Common.Utils.Log.Info("old auto start feature removed successfully...");
                }
                else
                {
                    message += "old auto start feature removing failed... \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                Common.Utils.Log.Info("Step 5 :Installing static files...");
                majorVersionUpdateResult.StaticFilesInstallationStatus = Installer.InstallStaticFiles();

                if (majorVersionUpdateResult.StaticFilesInstallationStatus)
                {
                    Common.Utils.Log.Info("static files installed successfully...");
                }
                else
                {
                    message = "failed to install static files... \n";
                    Common.Utils.Log.Error(message);
                    Installer.ErrorTracker(new(message), "MajorVersionUpdate");
                }

                // The record is written as indented JSON to updateStatus.config next to the
                // running executable. Any previous file is deleted first.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateStatus.config");

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.WriteAllText(filePath, majorVersionUpdateResult.ToJsonString(true));
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Moves the current webapp, pgsql and updates logs into a single zip under logRoot/archive
        /// and then empties those folders. The new version's logs therefore start fresh.
        /// </summary>
        private static void ArchiveOldLogs(string? oldVersion)
        {
            try
            {
                Common.Utils.Log.Info("Zipping Old Log Files...");
                // Labels the zip with the old version, or the current version plus ".prior" when
                // none is given. The GUID keeps each name unique, e.g. "log-5100-<guid>.zip".
                var oldVerSion         = (oldVersion ?? (Configurations.InstallationConfig.productVersion + ".prior"));
                var logArchiveFileName = $"log-{oldVerSion}-{Guid.NewGuid()}.zip";

                // The archive folder is cleared and recreated before each run, so only the zip
                // made by this call remains in it.
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/archive", 2, false);
                DirectoryUtil.CreateDirectoryIfNotExist(Configurations.ProductFolder.logRoot + "/archive");
                if (Configurations.InstallationConfig.productVersion == "5.1.0.0")
                {
                    DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/pgsql/", 3, true);
                    DirectoryUtil.CreateDirectoryIfNotExist(Configurations.ProductFolder.logRoot + "/pgsql/cleanup5100");
                }

                // Staging goes under a folder named after the current productVersion, not the old
                // version used in the zip name.
                DirectoryUtil.CopyDirectories(Configurations.ProductFolder.logRoot + "/webapp/", Configurations.ProductFolder.logRoot + "/archive/" + Configurations.InstallationConfig.productVersion + "/webapp");
                DirectoryUtil.CopyDirectories(Configurations.ProductFolder.logRoot + "/pgsql/", Configurations.ProductFolder.logRoot + "/archive/" + Configurations.InstallationConfig.productVersion + "/pgsql");
                DirectoryUtil.CopyDirectories(Configurations.ProductFolder.logRoot + "/updates/", Configurations.ProductFolder.logRoot + "/archive/" + Configurations.InstallationConfig.productVersion + "/updates");


                ZipFile.CreateFromDirectory(Configurations.ProductFolder.logRoot + "/archive/" + Configurations.InstallationConfig.productVersion, Configurations.ProductFolder.logRoot + "/archive/" + logArchiveFileName);
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/webapp/", 2, true);
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/pgsql/", 2, true);
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/updates/", 1, true);
                // Removes the staging copy once the zip exists, leaving only the zip in the
                // archive folder.
                DirectoryUtil.DeleteDirectoryWithRetry(Configurations.ProductFolder.logRoot + "/archive/" + Configurations.InstallationConfig.productVersion, 2, false);
                Common.Utils.Log.Info("Archived logs into " + logArchiveFileName);
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                Installer.ErrorTracker(ex);
            }
        }

        private static bool UpdateIISRecycleSetting()
        {
            try
            {
                Common.Utils.Log.Info("Updating IIS Recycle Setting...");
                if (Configurations.InstallationConfig.productVersion == "3.6.0.0")
                {
                    Common.Utils.Log.Info("Starting Depending Job for Patch -" + Configurations.InstallationConfig.productVersion);
                    string args   = "set AppPool " + Configurations.InstallationConfig.appPoolName + " /recycling.periodicRestart.time:00:00:00";
                    int    status = ProcessUtil.ExecuteProcess(Configurations.InstallationConfig.appCmdLocation!, Configurations.InstallationConfig.appCmdFileName, args, true, true);

                    ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("Patch-3500-AutoUpdater-IISRecycle", status.ToJsonString(false), status);
                    Common.Utils.Log.Info($" Response: {status}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex, "", true);
                ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("Patch-3500-AutoUpdater-IISRecycle-Err", ex.Message);
            }

            // Reached only after an exception has been logged and recorded as an app event.
            return false;
        }

        /// <summary>
        /// Sends a GET to tell the web app to resume. An empty endpoint or the literal "null" is
        /// replaced with one built from IIS settings, and errors are logged and tracked, never
        /// rethrown.
        /// </summary>
        public static void ResumeWebApp(string resumeEndpoint)
        {
            try
            {
                Common.Utils.Log.Enabled($"{"resumeEndpoint"}:{resumeEndpoint} {resumeEndpoint.IsNullOrEmpty() || resumeEndpoint == "null"}");
                if (resumeEndpoint.IsNullOrEmpty() || resumeEndpoint == "null")
                {
                    string host = NetworkUtil.GetComputerNetworkName() ?? "localhost";
                    var    port = WebServerUtil.GetSitePortInIIS(Configurations.InstallationConfig.siteName, 8000);
                    string protocol = WebServerUtil.GetSiteProtocoltInIIS(Configurations.InstallationConfig.siteName, "http");
                    resumeEndpoint = $"{protocol}://{host}:{port}/" +
                                     "api/appEnvironment/resumeUpdate/";
                }

                Common.Utils.Log.Info("Signaling WebApp to Resume its Operation... " + resumeEndpoint);
                var statusMessage = HttpUtil.Get(resumeEndpoint);
                Common.Utils.Log.Info("Resume operation initiated with '" + statusMessage + "' status.");
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
                Installer.ErrorTracker(ex);
            }
        }
    }
}

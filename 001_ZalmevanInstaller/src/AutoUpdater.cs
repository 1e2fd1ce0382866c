/*
 * Runs a product update in two stages, each in its own installer process. Proceed checks for an
 * "AutoUpdater" init flag. Without the flag, InvokeUpdater starts the update client and polls its
 * step once a minute, then resumes the web app. With the flag, Proceed records progress and starts
 * installer.exe from the packaged webapp bin folder with /updateFiles, then exits. UpdateFiles
 * stops the app pool, archives logs, replaces the installed files, extracts ember.zip, restarts
 * the pool, removes the flag and resumes the web app; each method logs and reports exceptions
 * through Installer.ErrorTracker instead of throwing.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Installer.Updater;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System;
using System.IO;
using System.IO.Compression;

namespace Zalmevan.Installer {

    internal class AutoUpdater {

        public static void Proceed(string appMode, string resumeEndpoint, bool isPatch) {
            try {
                LogUtil.InfoWriter(Logger.Util, string.Format("initStatus : {0}", Plugin.Essentials.IsInitialized("AutoUpdater")));
                LogUtil.InfoWriter(Logger.Util, string.Format("version    : {0}", InstallationConfig.productVersion));
                LogUtil.InfoWriter(Logger.Util, string.Format("isPatch    : {0}", isPatch));

                // With no "AutoUpdater" flag, the update client runs in this process; otherwise
                // the files stage is handed to another installer.exe process.
                if (!Plugin.Essentials.IsInitialized("AutoUpdater")) {
                    InvokeUpdater(appMode, resumeEndpoint);
                } else {
                    string updatedVersion = Plugin.Essentials.ReadInitFile("AutoUpdater");

                    // Dots are stripped from both versions, so "1.2.3" becomes "123"; the logged
                    // values and the argument passed on are digit-only strings.
                    string currVersion = InstallationConfig.productVersion.Replace(".", "");
                    string oldVersion = Plugin.Essentials.ReadInitFile("version.info").Replace(".", "");

                    LogUtil.InfoWriter(Logger.Util, string.Format("old:{0} updatedVersion:{1} current:{2}", oldVersion, updatedVersion, currVersion));
                    ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, updatedVersion, string.Format("Patched -old:{0} updated:{1} current:{2}", oldVersion, updatedVersion, currVersion));
                    LogUtil.InfoWriter(Logger.Util, "Passing UpdateFiles Opreation to other Installer.exe");

                    // Launches the packaged installer.exe with "/updateFiles", the dot-stripped
                    // old version and the literal text "null" as its arguments.
                    ProcessUtil.ExecuteProcess(ProductFolder.packagesRoot + "/webapp/bin", "installer.exe", string.Format("/updateFiles {0} null", oldVersion), false, false);

                    LogUtil.InfoWriter(Logger.Util, "Exiting...");
                    // Exit(0) ends the process at once, so the "Auto Updater executed" line below
                    // is logged only after InvokeUpdater returns.
                    Environment.Exit(0);
                }
                LogUtil.InfoWriter(Logger.Util, "Auto Updater executed");
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                Installer.ErrorTracker(ex, "");
            }

        }

        public static void InvokeUpdater(string appMode, string resumeEndpoint) {
            try {
                UpdateClient.Initialize(wyDay.Controls.UpdateType.Automatic, appMode, resumeEndpoint, "ZalmeVan Installer");
                int updateReadytoInstall = 0;
                int checkPatchStatus = 0;
                // The loop continues while either limit is unmet, so it ends only after at least
                // three ready samples and at least two other samples. For example, the sequence
                // other, other, ready, ready, ready ends it after five minutes.
                while (updateReadytoInstall < 3 || checkPatchStatus < 2) {
                    System.Threading.Thread.Sleep(1000 * 60);
                    LogUtil.InfoWriter(Logger.Util, string.Format("{0} checking:{1} updateReady:{2}", UpdateClient.updateClient.UpdateStepOn, checkPatchStatus, updateReadytoInstall));
                    if (UpdateClient.updateClient.UpdateStepOn == wyDay.Controls.UpdateStepOn.UpdateReadyToInstall) {
                        updateReadytoInstall += 1;
                        LogUtil.InfoWriter(Logger.Util, string.Format("UpdateReady: {0}", updateReadytoInstall));
                    } else {
                        checkPatchStatus += 1;
                    }
                }
                // Leaving the loop is logged and tracked as a failed check, with "*" recorded as
                // the updated version.
                LogUtil.InfoWriter(Logger.Util, "UpdateCheck Failed");
                ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, "*", string.Format("Chk Failed - stp:{0} chk:{1} rdy:{2} ", UpdateClient.updateClient.UpdateStepOn, checkPatchStatus, updateReadytoInstall));
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                Installer.ErrorTracker(ex, "");
            } finally {
                LogUtil.InfoWriter(Logger.Util, "Executing Finally...");
                // Runs in finally, so the web app gets the resume signal even when initialization
                // or polling throws.
                ResumeWebApp(resumeEndpoint);
                ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(InstallationConfig.productVersion, "*", "WebApp Resumed - InvokeUpdater");
            }
        }

        public static void UpdateFiles(string resumeEndpoint, string oldVersion) {
            try {
                // A null old version becomes, for example, "prevTo1.2.3"; once its dots are
                // stripped it is "prevTo123", which can never equal the stripped current version
                // "123".
                if (oldVersion == null) { oldVersion = "prevTo" + InstallationConfig.productVersion; }
                LogUtil.InfoWriter(Logger.Util, string.Format("old:{0} cur:{1}", oldVersion, InstallationConfig.productVersion));

                // Here oldVersion has had its dots stripped by Proceed, so both sides are compared
                // without dots.
                if (oldVersion.Replace(".", "") == InstallationConfig.productVersion.Replace(".", "")) {
                    LogUtil.InfoWriter(Logger.Util, "Same Version Found Even After Update!. ");
                    if (resumeEndpoint != null) {
                        ResumeWebApp(resumeEndpoint);
                    }
                    ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(oldVersion, InstallationConfig.productVersion, "ErrorUpdate- SameVersion");
                    // The return still runs the finally block below, so the pool is started and
                    // ResumeWebApp is called there as well.
                    return;
                }

                LogUtil.InfoWriter(Logger.Util, "AppPool Status : " + WebServerUtil.GetAppPoolStatus(InstallationConfig.appPoolName));
                LogUtil.InfoWriter(Logger.Util, "Stoping AppPool ");
                // The pool is stopped before the webapp folder is deleted and recopied; if any
                // later step throws, the finally block starts it again.
                WebServerUtil.StopAppPool(InstallationConfig.appPoolName);

                ArchiveOldLogs(oldVersion);
                LogUtil.InfoWriter(Logger.Util, "AppPool Status : " + WebServerUtil.GetAppPoolStatus(InstallationConfig.appPoolName));

                LogUtil.InfoWriter(Logger.Util, "Updating Files...");
                // Deletion is retried up to 3 times before the packaged tree is copied over the
                // installed root.
                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.webappRoot, 3, false);

                DirectoryUtil.CopyDirectories(ProductFolder.packagesRoot, ProductFolder.installedRoot);

                //Extract EmberJs Zip
                string latestZipFile = ProductFolder.webappRoot + "/ember.zip";
                // A failed extraction is reported but does not stop the update; the pool is still
                // started and the zip is still deleted.
                try {
                    ZipFile.ExtractToDirectory(latestZipFile, ProductFolder.webappRoot);
                } catch (Exception ex) {
                    Installer.ErrorTracker(ex, "AutoUpdater.UpdateFiles(ZipExtract)");
                    LogUtil.ExceptionWriter(Logger.Util, ex, " ", true);
                }

                LogUtil.InfoWriter(Logger.Util, "Starting AppPool ");
                WebServerUtil.StartAppPool(InstallationConfig.appPoolName);
                LogUtil.InfoWriter(Logger.Util, "AppPool Status : " + WebServerUtil.GetAppPoolStatus(InstallationConfig.appPoolName));

                // File.Delete does not throw if the zip is absent, so a missing ember.zip does not
                // fail this step.
                File.Delete(latestZipFile);

                if (oldVersion != null) {
                    ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(oldVersion, InstallationConfig.productVersion, "FilesReplaced");
                }

                LogUtil.InfoWriter(Logger.Util, "Deleting update flag file...");
                // The flag is removed only if every step above succeeded. If an earlier step
                // throws, the flag stays, and a later Proceed call takes the files path again.
                Plugin.Essentials.DeleteInitFile("AutoUpdater");
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex, " ", true);
                ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(oldVersion, InstallationConfig.productVersion, string.Format("UpdateFiles ex:{0}", ex));
                Installer.ErrorTracker(ex, "");
            } finally {
                // On the success path the pool was already started above; it is started again here
                // so that an exception cannot leave it stopped.
                WebServerUtil.StartAppPool(InstallationConfig.appPoolName);
                ResumeWebApp(resumeEndpoint);
                ProductCore.Essentials.ProductAutoUpdate.UpdateChecker.UpdateProgressTracker(oldVersion, InstallationConfig.productVersion, "WebApp Resumed - UpdateFiles");
            }
        }

        /// <summary>
        /// Copies the webapp, pgsql and updates log folders into a staging folder,
        /// archive/&lt;current version&gt;, and zips that folder into
        /// archive/log-&lt;old&gt;-&lt;guid&gt;.zip. It then deletes the source folders and the
        /// staging folder. With old version "123", the archive is named "log-123-&lt;guid&gt;.zip";
        /// the GUID keeps repeated runs from colliding. Exceptions are caught, so a failed archive
        /// does not stop UpdateFiles.
        /// </summary>
        private static void ArchiveOldLogs(string oldVersion) {
            try {
                LogUtil.InfoWriter(Logger.Util, "Zipping Old Log Files...");

                string archiveVersion = (oldVersion != null) ? oldVersion : InstallationConfig.productVersion + ".prior";
                string logFile = string.Format("log-{0}-{1}.zip", archiveVersion, Guid.NewGuid());

                DirectoryUtil.CreateDirectoryIfNotExist(ProductFolder.logRoot + "/archive");

                DirectoryUtil.CopyDirectories(ProductFolder.logRoot + "/webapp/", ProductFolder.logRoot + string.Format("/archive/{0}/webapp", InstallationConfig.productVersion));
                DirectoryUtil.CopyDirectories(ProductFolder.logRoot + "/pgsql/", ProductFolder.logRoot + string.Format("/archive/{0}/pgsql", InstallationConfig.productVersion));
                DirectoryUtil.CopyDirectories(ProductFolder.logRoot + "/updates/", ProductFolder.logRoot + string.Format("/archive/{0}/updates", InstallationConfig.productVersion));

                ZipFile.CreateFromDirectory(ProductFolder.logRoot + string.Format("/archive/{0}", InstallationConfig.productVersion), ProductFolder.logRoot + string.Format("/archive/{0}", logFile));

                // The live log folders are removed only after the zip has been created; the retry
                // counts differ per folder.
                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + "/webapp/", 2, true);
                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + "/pgsql/", 2, true);
                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + "/updates/", 1, true);
                // Removing the staging folder leaves the zip as the only copy of the archived
                // logs.
                DirectoryUtil.DeleteDirectoryWithRetry(ProductFolder.logRoot + string.Format("/archive/{0}", InstallationConfig.productVersion), 2, false);

                LogUtil.InfoWriter(Logger.Util, string.Format("Archived logs into {0}", logFile));
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                Installer.ErrorTracker(ex, "");
            }
        }

        /// <summary>Resume WebApp</summary>
        public static void ResumeWebApp(string resumeEndpoint) {
            try {
                LogUtil.DebugWriter(Logger.Util, string.Format("{0}:{1} {2}", "resumeEndpoint", resumeEndpoint, resumeEndpoint.IsNullOrEmpty() || resumeEndpoint == "null"));
                // The literal text "null", which Proceed passes on the command line, counts the
                // same as a missing endpoint.
                if (resumeEndpoint.IsNullOrEmpty() || resumeEndpoint == "null") {
                    string gatewayHostName = NetworkUtil.GetComputerNetworkName() ?? "localhost";
                    int sitePort = WebServerUtil.GetSitePortInIIS(InstallationConfig.siteName, 8000);
                    string siteProtocol = WebServerUtil.GetSiteProtocoltInIIS(InstallationConfig.siteName, "http");
                    string appRoot = string.Format("{0}://{1}:{2}/", siteProtocol, gatewayHostName, sitePort);
                    resumeEndpoint =string.Format("{0}api/appEnvironment/resumeUpdate/", appRoot);
                }
              
                LogUtil.InfoWriter(Logger.Util, string.Format("Signaling WebApp to Resume its Operation... {0}", resumeEndpoint));
                // The response is only logged; a failed request is caught below and reported, not
                // rethrown.
                string responseCode = HttpUtil.Get(resumeEndpoint, null, null, true);

                LogUtil.InfoWriter(Logger.Util, string.Format("Resume operation initiated with '{0}' status.", responseCode));
            } catch (Exception e) {
                LogUtil.ExceptionWriter(Logger.Util, e);
                Installer.ErrorTracker(e, "");
            }
        }

    }


}

/*
 * Measures how much of the install drive the product, its database, its backups and its scheduled
 * report output use, and reacts when free space runs short. VerifyFreeSpace adds up directory
 * sizes and the two cached storage helpers, then checks free space against the warning and
 * critical percentages from DiskWatcherConfig. It can store a ProductDriveConsumption row, and it
 * sends template emails and pauses or resumes plugin jobs through a cache flag.
 * GetEstimatedSizeRequired projects growth from stored rows. A separate background loop pauses
 * entity sync jobs when space is low, and EvaluateInstalledDiskUsageAndManageSync re-enables them
 * and restarts the loop. The static _cts keeps a second loop from being registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using AppConfig = Zalmevan.ProductCore.AppEnvironment.AppConfig;
using FileUtil = Zalmevan.Common.Utils.FileUtil;
using Plugins = Zalmevan.ProductCore.AppEnvironment.Plugins;
using ProductInfo = Zalmevan.ProductCore.AppEnvironment.ProductInfo;
using Zalmevan.ProductCore.Essentials.Configurations;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Maintenance
{
    public class DiskWatcher
    {
        /// <summary>
        /// Source for the single background monitor. Non-null means a loop is registered, and Start
        /// and Stop use it as their guard.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Backup sizes as [external, total] in bytes, reused while younger than cacheDuration
        /// after backupStorageSizeLastComputedTime (UTC). It stays null until the first successful
        /// scan.
        /// </summary>
        private static List<long> backupStorageSizeCache = null;
        private static DateTime backupStorageSizeLastComputedTime = DateTime.MinValue;
        /// <summary>
        /// The same [external, total] pair and UTC timestamp, kept for scheduled report folders.
        /// </summary>
        private static List<long> scheduleStorageSizeCache = null;
        private static DateTime scheduleStorageSizeLastComputedTime = DateTime.MinValue;
        /// <summary>
        /// Each lock guards only its own cache and timestamp, so backup and report scans do not
        /// wait on each other.
        /// </summary>
        private static readonly object backupLock = new object();
        private static readonly object scheduleLock = new object();
        private static readonly TimeSpan cacheDuration = TimeSpan.FromMinutes(30); // Cache duration of 30 minutes

        /// <summary>
        /// With auditDiskMetrics the new row is stored, and mails are turned off unless in debug or
        /// dev mode. recomputeStats first removes today's stored row so a rerun replaces it.
        /// </summary>
        public static void VerifyFreeSpace(bool auditDiskMetrics = false, bool recomputeStats = false)
        {
            Log.Info("Starting disk space verification.");
            try
            {
                string installedDrive = ProductFolder.GetProductInstalledDrive();
                DriveInfo driveInfo = WindowsUtil.GetDriveInfo(installedDrive);
                string dbLocation = PgsqlManager.dbRoot;

                // Get drive free space
                long freeSpace = WindowsUtil.GetDriveFreeSpace(installedDrive);

                // Get Directory size
                long productSize = DirectoryUtil.GetDirectorySize(ProductFolder.installedRoot);
                // The database size is recorded on its own and is not added into productSize.
                long dbSize = DirectoryUtil.GetDirectorySize(dbLocation);

                // Get report scheduled sizes
                List<long> backupInfo = GetBackUpStorageSize();
                // Only the external part ([0]) is added, because backups inside installedRoot are
                // already counted by the directory size above. The full figure ([1]) goes into the
                // record as the backup size.
                productSize += backupInfo[0];
                long scheduledBackupSize = backupInfo[1];

                // The same external/total split, for scheduled report folders.
                List<long> scheduledReportInfo = GetScheduledReportStorageSize();
                productSize += scheduledReportInfo[0];
                long scheduledReportSize = scheduledReportInfo[1];

                // Get warning percentages status
                DiskWatcherConfig warningNotificationConfig = DiskWatcherConfig.GetWarningNotificationConfig();
                DiskWatcherConfig criticalNotificationConfig = DiskWatcherConfig.GetCriticalNotificationConfig();

                double warningSizePercent = warningNotificationConfig.NotifyPercent; // in percent e.g: 40 percent
                double criticalSizePercent = criticalNotificationConfig.NotifyPercent;

                // Both thresholds are percentages of the product's own storage, not of the drive.
                // With productSize 200 GB, a 25% warning and a 10% critical give 50 GB and 20 GB.
                // With 40 GB free, warning is reached (50 > 40) but critical is not (20 < 40).
                double warningSize =  ((double)productSize * warningSizePercent) / 100; // in bytes
                double criticalSize =  ((double)productSize * criticalSizePercent) / 100; // in bytes

                bool hasReachedWarning = (warningSize > freeSpace);
                bool hasReachedCritical = (criticalSize > freeSpace);

                // A null DriveInfo gives 0 consumed, while totalDriveSize below records -1 for the
                // same case.
                long totalSpaceConsumed = (driveInfo?.TotalSize??0) - (driveInfo?.TotalFreeSpace??0);

                // sizeRequired holds the formatted estimate for 30 ×
                // ProductDriveConsumption.months days, computed twice. It is left empty when that
                // text is "0 Byte".
                var newSummary = new ProductDriveConsumption
                {
                    collectedDate = DateTime.Now,
                    installationDrive = installedDrive,
                    totalDriveSize = driveInfo?.TotalSize ?? -1,
                    totalDriveConsumed = totalSpaceConsumed,
                    totalFreeSpace = driveInfo?.TotalFreeSpace ?? 0,
                    availableFreeSpace = driveInfo?.AvailableFreeSpace ?? 0,
                    productSize = productSize,
                    productDBSize = dbSize,
                    productDbBackupSize = scheduledBackupSize,
                    productSchedulerSize = scheduledReportSize,
                    reachedWarningPercent = hasReachedWarning,
                    reachedStopPercent = hasReachedCritical,
                    sizeRequired = GetEstimatedSizeRequired(30*ProductDriveConsumption.months).ConvertByteToKbMbGbTb(2)=="0 Byte"?"":GetEstimatedSizeRequired(30*ProductDriveConsumption.months).ConvertByteToKbMbGbTb(2)
                };

                if (auditDiskMetrics)
                {
                    Log.Info($"Disk Usage Config -- warning%: {warningSizePercent} {hasReachedWarning}" +
                             $"-- critical%: {criticalSizePercent} {hasReachedCritical}");

                    // Recompute stats except for the first time DB is empty
                    if (recomputeStats)
                    {
                        // Fetching evaluation result for refraining from duplicate data update
                        ProductDriveConsumption productDriveConsumption = ProductDriveConsumption.GetDriveConsumptions(1)[0];
                        // GetDriveConsumptions(1)[0] needs at least one stored row; with none it
                        // throws, and the outer catch ends the run before anything is saved. Only
                        // a row collected today with a nonzero totalDriveSize is deleted, so a row
                        // whose totalDriveSize is 0 stays and the new summary is added beside it.
                        if (productDriveConsumption.collectedDate.Date == DateTime.Now.Date && productDriveConsumption.totalDriveSize != 0)
                        {
                            Log.Info("Disk Usage Config -- Deleting recent record -- \nproductDriveConsumption: " + productDriveConsumption.ToJsonString(true));
                            DBService.Delete(productDriveConsumption);
                        }
                    }

                    // Saved on every audit run, whether or not a row was deleted.
                    ProductDriveConsumption.SaveConsumptionData(newSummary);
                }
                else
                {
                    // Without auditing, the summary is only logged and never stored.
                    Log.Info($"Disk Usage Config -- warning%: {warningSizePercent} -- critical%: {criticalSizePercent} -- \nproductDriveConsumption: {newSummary.ToJsonString(true)}");
                }

                // This functionality must not be a part in demo mode
                if (AppConfig.IsDemoMode)
                {
                    // The row has already been saved or logged. Demo mode skips only the mails and
                    // the job pausing and resuming below.
                    return;
                }

                #region InsertEmailNotification

                // No audit gives true; an audit in debug mode gives true; an audit outside debug
                // mode gives false unless dev mode forces true. The flag is also passed to the
                // templates as a token.
                bool canSendEmailNotification = !(auditDiskMetrics && !AppConfig.IsDebugMode) || AppConfig.IsDevMode;
                var monthsCount = 6; // as y axis data contains 6 months
                long productRequiredSize = GetEstimatedSizeRequired(forDays: 30*monthsCount);
                var retentionLink = ProductInfo.GetConfiguredEndpoint() + "#/product/retention";

                // Static values on ProductDriveConsumption, truncated to whole numbers, so 25.9
                // becomes 25.
                ProductDriveConsumption.warningPercentage = (int)warningSizePercent;
                ProductDriveConsumption.StopPercent = (int)criticalSizePercent;
                var tokenReplacement = new Dictionary<string,object>();
                // The summary is stored as a token under the persistent model name of
                // ProductDriveConsumption.
                tokenReplacement.Add(PersistentModelInfo.Items[typeof(ProductDriveConsumption).FullName].name, newSummary);
                tokenReplacement["canSendEmailNotification"]= canSendEmailNotification ? 1 : 0;

                int parentTemplateProfileId = 0;
                int DefaultETBaseTemplateId = 101;
                // Looks for a customised copy of base template 101, meaning one whose profileId is
                // above the custom profile start range, reading at most 1000 rows. The first
                // match's profileId is used; with no match, 101 itself is used as the profile id.
                var parentEmailTemplateInfo = DBService.FetchDatabaseItems<EmailTemplateInfo>(Restrictions.And(Restrictions.Eq("baseId", DefaultETBaseTemplateId), Restrictions.Gt("profileId", Configurations.ConfigurationProfile.ConfigurationProfileInfo.CustomProfileIdStartRange)), null,1000).ToList();
                if (parentEmailTemplateInfo.Count <= 0)
                {
                    parentTemplateProfileId = DefaultETBaseTemplateId;
                }
                else
                {
                    EmailTemplateInfo firstTemplateInfo = parentEmailTemplateInfo.First();
                    parentTemplateProfileId = firstTemplateInfo.profileId;
                }
                
                // The warning mail needs the warning state, permission to send and at least one
                // recipient. With no recipients, nothing is sent.
                if (hasReachedWarning && canSendEmailNotification)
                {
                    var warningEmails = warningNotificationConfig.GetNotifyEmailList();
                    if (warningEmails.Count > 0)
                    {
                        var toEmail = String.Join(",", warningEmails);
                        tokenReplacement["hasWarningPercentReached"]= hasReachedWarning ? 1 : 0;
                        EmailTemplateHandler.SendMail(MailType.Product, toEmail, parentTemplateProfileId, tokenReplacement);
                    }
                }

                // Pausing jobs and setting the cache flag happen only when
                // canSendEmailNotification is true. An audit run outside debug or dev mode
                // therefore records the critical state without pausing. Jobs are paused even when
                // the critical recipient list is empty.
                if (hasReachedCritical)
                {
                    if (canSendEmailNotification)
                    {
                        var criticalEmails = criticalNotificationConfig.GetNotifyEmailList();

                        Plugins.PluginManager.PauseAllJobs(
                            "The job has been paused due to low disk space. Please free up space and restart the system."
                        );
                        CacheManager.Put("status.jobs_paused_due_to_critical_space", true);

                        if (criticalEmails.Count > 0)
                        {
                            var toEmail = String.Join(",", criticalEmails);
                            // DotLiquid variable will be put to use on templates supporting the mailing.
                            tokenReplacement["hasCriticalPercentReached"]= hasReachedCritical ? 1 : 0;
                            // The same dictionary was used for the warning mail, so the warning
                            // flag is reset to 0 and this mail carries only the critical flag.
                            tokenReplacement["hasWarningPercentReached"]= 0;
                            EmailTemplateHandler.SendMail(MailType.Product, toEmail, parentTemplateProfileId, tokenReplacement);
                        }
                    }
                }else if (CacheManager.Get<bool>("status.jobs_paused_due_to_critical_space"))
                {
                    // Restore: resume paused jobs and clear the flag
                    Plugins.PluginManager.ResumeAllJobs();
                    // Resuming happens on any run that is not critical, including audit runs where
                    // mail is not allowed, but only if an earlier run set the flag.
                    CacheManager.Put("status.jobs_paused_due_to_critical_space", false);
                }

                #endregion
            }
            catch (Exception e)
            {
                // Any failure in sizing, saving or mailing is logged here, and the method still
                // returns normally.
                Log.Exception(e);
            }

            Log.Info("Disk space verification complete..");
        }

        /// <summary>
        /// Estimates growth as a per-day rate times forDays, using up to six rows from
        /// GetDriveConsumptions. With more than four rows, the rate is the size at index 0 minus
        /// the size at index 4, divided by 5 with integer truncation. For example, 1,600 MB and
        /// 1,100 MB give 100 MB per day, and forDays 180 gives 18,000 MB. With four or fewer rows
        /// the result is 0, and a shrinking size gives a negative result. isDbSizeOnly switches the
        /// calculation to productDBSize.
        /// </summary>
        public static long GetEstimatedSizeRequired(int forDays, bool isDbSizeOnly = false)
        {
            long sizeRequiredPerDay = 0;
            int rowsCount = 6;
            var report = ProductDriveConsumption.GetDriveConsumptions(rowsCount);
            Log.Enabled(report.ToJsonString());
            
            if (report.Count > 4)
            {
                var latest = isDbSizeOnly?report[0].productDBSize:report[0].productSize ;
                var oldest =isDbSizeOnly? report[4].productDBSize : report[4].productSize;
                sizeRequiredPerDay = (latest - oldest)/5;
            }
            Log.Enabled($"sizeRequiredPerDay: {sizeRequiredPerDay}");
            
            var approx = sizeRequiredPerDay * forDays;
            Log.Enabled($"size required for {forDays}: {approx}");
            return approx;
        }

        /// <summary>
        /// Saves a placeholder consumption row dated one minute before now. Only the drive letter
        /// is set, taken from the first character of installedRoot and upper-cased; other fields
        /// keep their defaults.
        /// </summary>
        public static void InsertEmptyProductSubscriptionInfo()
        {
            ExceptionUtil.Try(() =>
            {
                ProductDriveConsumption initialEval = new ProductDriveConsumption
                {
                    collectedDate = DateTime.Now.Subtract(new TimeSpan(0, 1, 0)),
                    installationDrive =
                        ProductFolder.installedRoot.Substring(0, 1).ToUpper(),

                };
                ProductDriveConsumption.SaveConsumptionData(initialEval);
            });
        }

        /// <summary>
        /// The same sum VerifyFreeSpace uses for productSize: the install folder plus the external
        /// parts of backup and report storage, so folders inside installedRoot are counted once.
        /// </summary>
        public static long GetZalmeVanUsedStorage()
        {
            long productSize = DirectoryUtil.GetDirectorySize(ProductFolder.installedRoot);
            productSize += GetBackUpStorageSize()[0];
            productSize += GetScheduledReportStorageSize()[0];

            return productSize;
        }

        /// <summary>
        /// Returns [external, total] bytes for backup folders on the install drive, served from the
        /// cache for up to 30 minutes. The cached list itself is returned, so all callers share one
        /// instance.
        /// </summary>
        public static List<long> GetBackUpStorageSize()
        {
            try
            {
                lock (backupLock)
                {
                    // Age is checked in UTC, which matches how the timestamp is stored.
                    if (backupStorageSizeCache != null && DateTime.UtcNow - backupStorageSizeLastComputedTime < cacheDuration)
                    {
                        return backupStorageSizeCache;
                    }

                    long totalExternalSize = 0;
                    long totalSize = 0;
                    var backUpItems = DBService.GetSession().QueryOver<PgsqlBackupConfig>().List();
                    var uniqueBackups = new HashSet<string>();
                    foreach (var backup in backUpItems)
                    {
                        // Each config's location plus "Backup". Only paths whose text starts with
                        // the install drive are kept, and the set drops exact duplicates.
                        string localPath = Path.Combine(backup.getbackupLocation, "Backup");
                        if (localPath.StartsWith(ProductFolder.GetProductInstalledDrive()))
                        {
                            uniqueBackups.Add(localPath);
                        }
                    }

                    foreach (var backup in uniqueBackups)
                    {
                        // Folders that do not exist yet add nothing.
                        if (Directory.Exists(backup))
                        {
                            var backupSize = DirectoryUtil.GetDirectorySize(backup);
                            Log.Info("Backup Directory (" + backup + ") Size: " + FileUtil.GetFileSystemSizeAsString(backupSize));

                            totalSize += backupSize;
                            // External means outside installedRoot, compared while ignoring case.
                            // These bytes are not included in the installedRoot directory size.
                            if (!backup.StartsWith(ProductFolder.installedRoot, true, CultureInfo.CurrentCulture))
                            {
                                totalExternalSize += backupSize;
                            }
                        }
                    }

                    backupStorageSizeCache = new List<long> { totalExternalSize, totalSize };
                    backupStorageSizeLastComputedTime = DateTime.UtcNow;

                    return backupStorageSizeCache;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "An error occurred while computing backup storage size.");

                // A failure result is not cached, so the next call scans again.
                return new List<long> { 0, 0 };
            }
        }

        /// <summary>
        /// Returns the same [external, total] result with the same 30-minute cache, for scheduled
        /// report output folders. Nested folders are collapsed so no bytes are counted twice.
        /// </summary>
        public static List<long> GetScheduledReportStorageSize()
        {
            try
            {
                lock (scheduleLock)
                {
                    if (scheduleStorageSizeCache != null && DateTime.UtcNow - scheduleStorageSizeLastComputedTime < cacheDuration)
                    {
                        return scheduleStorageSizeCache;
                    }

                    long totalExternalSize = 0;
                    long totalSize = 0;
                    var scheduledReports = DBService.GetSession().QueryOver<ScheduledReportInfo>().List();
                    var uniqueDirectories = new List<string>();

                    foreach (var report in scheduledReports)
                    {
                        // Upper-casing makes the later prefix comparisons between folders ignore
                        // case.
                        string scheduledResultFolder = SchedulerUtil.GetScheduledResultFolder(report).ToUpper();
                        if (scheduledResultFolder.StartsWith(ProductFolder.GetProductInstalledDrive()))
                        {
                            uniqueDirectories.Add(scheduledResultFolder);
                        }
                    }

                    // Remove subdirectories from the list
                    for (int i = 0; i < uniqueDirectories.Count; i++)
                    {
                        string dirI = uniqueDirectories[i];
                        for (int j = 0; j < uniqueDirectories.Count; j++)
                        {
                            string dirJ = uniqueDirectories[j];
                            // Any entry whose text starts with another entry's text is dropped,
                            // which also removes repeats of the same folder. For example, [C:\R,
                            // C:\R\A, C:\R] with i=0 first removes C:\R\A and then the second
                            // C:\R, leaving [C:\R].
                            if (dirJ.StartsWith(dirI) && i != j)
                            {
                                uniqueDirectories.RemoveAt(j);
                                if (j < i) i--; // Adjust outer loop index if necessary
                                // j steps back so the element that shifted into slot j is still
                                // tested.
                                j--;
                            }
                        }
                    }

                    // Calculate sizes for unique directories
                    foreach (var directory in uniqueDirectories)
                    {
                        if (Directory.Exists(directory))
                        {
                            var reportSize = DirectoryUtil.GetDirectorySize(directory);
                            Log.Info("Scheduled Directory (" + directory + ") Size: " + FileUtil.GetFileSystemSizeAsString(reportSize));

                            totalSize += reportSize;
                            if (!directory.StartsWith(ProductFolder.installedRoot, true, CultureInfo.CurrentCulture))
                            {
                                totalExternalSize += reportSize;
                            }
                        }
                    }

                    // Stored with a fresh UTC time only after a full successful scan.
                    scheduleStorageSizeCache = new List<long> { totalExternalSize, totalSize };
                    scheduleStorageSizeLastComputedTime = DateTime.UtcNow;

                    return scheduleStorageSizeCache;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "An error occurred while computing scheduled report storage size.");

                // As with backups, a failure returns zeros and leaves the cache untouched.
                return new List<long> { 0, 0 };
            }
        }

        // Periodically monitors disk usage while the app is active
        public static void StartInstalledDiskMonitorAndUpdateSyncStatus()
        {
            // A second call while a loop is registered only logs a warning.
            if (_cts != null)
            {
                Log.Warn("Installed disk usage monitor is already running.");
                return;
            }

            // Kept in a local so the task's finally block can tell whether _cts still belongs to
            // this run after a Stop and a new Start.
            var cts = new CancellationTokenSource();
            _cts = cts;
            var token = cts.Token;

            // Start background monitoring task
            Task.Run(() =>
            {
                try
                {
                    Log.Info("Installed disk usage monitoring started...");
                    while (!token.IsCancellationRequested)
                    {
                        // The limit is read again on every pass, so a config change takes effect
                        // at the next check.
                        double warningLimitInPercent = GetDiskWarningLimit();
                        bool isBelowLimit = IsDiskBelowLimit(warningLimitInPercent);
                        // Check every 10 minutes
                        if (isBelowLimit)
                        {
                            Log.Info("Disk space limit reached, pausing all entity sync jobs.");
                            // Low space pauses entity sync jobs and ends the loop. Monitoring then
                            // stays off until something starts it again, such as
                            // EvaluateInstalledDiskUsageAndManageSync.
                            ETService.UpdateAllEntitySyncJobs(true, "Disk space is low");
                            
                            break;
                        }
                        else
                        {
                            // 600000 ms is 10 minutes. The sleep does not watch the token, so
                            // cancellation is noticed only at the next loop test.
                            Thread.Sleep(600000);
                        }                        
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Error in disk usage monitor");
                }
                finally
                {
                    // The finally block clears _cts, if it still belongs to this task, so the monitor
                    // can be started again, whether the loop broke, was cancelled, or threw.
                    if (ReferenceEquals(_cts, cts))
                    {
                        CleanupMonitor();
                    }
                }
            }, token);
        }

        // Stops the background monitoring if running
        public static void StopInstalledDiskMonitoring()
        {
            if (_cts == null)
            {
                Log.Warn("Disk usage monitor is not running.");
                return;
            }

            // Cancel only flags the token; a sleeping loop exits after its current sleep ends.
            _cts.Cancel();
            // Cleanup runs here. The task's finally block then finds _cts no longer its own and
            // does nothing.
            CleanupMonitor();
            Log.Info("Disk usage monitor has been stopped.");
        }

        // Evaluates disk usage once and updates sync jobs based on disk space status
        public static string EvaluateInstalledDiskUsageAndManageSync()
        {
            try
            {
                var response = string.Empty;

                double warningLimitInPercent = GetDiskWarningLimit();
                bool isBelowLimit = IsDiskBelowLimit(warningLimitInPercent);
                
                // While space is still low, nothing changes and the message is returned to the
                // caller.
                if (isBelowLimit)
                {
                    response = "Disk space still low.";
                    Log.Info(response);
                    return response;
                }
                response = "Disk has available space, enabling all sync jobs.";
                Log.Info(response);
                // Sync jobs are re-enabled before the loop starts. If a loop is already
                // registered, Start only logs a warning.
                ETService.UpdateAllEntitySyncJobs(false);
                StartInstalledDiskMonitorAndUpdateSyncStatus();
                
                return response;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                // Errors are returned as text rather than thrown.
                return "Unexpected error, Message:" + ex.Message;
            }
        }

        // Determines if the disk usage has crossed the warning/critical limit
        public static bool IsDiskBelowLimit(double warningLimit)
        {
            // Calculate disk usage limit (warning limit % of total size)
            double totalSize = GetZalmeVanUsedStorage();
            // Returns true when warningLimit percent of the product's used storage is larger than
            // the drive's free space. For example, 100 GB used with a limit of 25 gives 25 GB;
            // with 20 GB free the result is true.
            double diskUsageLimit = (totalSize * warningLimit) / 100;

            // Check if the disk usage limit is greater than the free space
            return diskUsageLimit > WindowsUtil.GetDriveFreeSpace(ProductFolder.GetProductInstalledDrive());
        }

        // Retrieves the configured or environment-specific disk usage warning limit
        public static double GetDiskWarningLimit()
        {    // Get free space threshold from config
            // In dev mode, the config key ETdiskUsageLimit overrides the limit. Outside dev mode,
            // or when the key is absent, the stored warning percent is used.
            return AppConfig.IsDevMode && AppConfig.HasConfig("ETdiskUsageLimit")
                ? AppConfig.ReadConfig<double>("ETdiskUsageLimit")
                : DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent;
        }

        // Handles cleanup logic when monitoring stops
        private static void CleanupMonitor()
        {
            // Disposes and clears the shared source so a new monitor can be started.
            _cts?.Dispose();
            _cts = null;
        }
    }
}

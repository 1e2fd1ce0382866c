/*
 * Exposes super-admin HTTP endpoints for configuring scheduled PostgreSQL backups, running one on
 * demand, checking a stored backup's health and preparing a restore. Most write endpoints refuse
 * in demo mode and check the DbBackup license feature. They then read or write the backup
 * configuration through PgsqlBackupConfig and PgsqlBackupJob and record an audit entry. Encryption
 * keys arrive in plain form only inside a request. They are encrypted with SecurityHelper before
 * storage and blanked when the overview is returned. When an edit leaves the key empty, the stored
 * key is kept.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup
{
    [Route("api/backupRestore")]
    [ApiController]
    [AllowSuperAdminOnly]
    public class BackupRestoreController : ControllerBase
    {
        [HttpGet, Route("restore/availableBackups")]
        public object getAvailableBackups()
        {
            // Lists the backups known for the stored config, returned as-is for serialization.
            var Config = PgsqlBackupConfig.GetConfig();
            var backups = BackupHelper.GetAvailableBackups(Config);
            return backups;
        }
        [HttpGet, Route("restore/removeConfig")]
        public ApiResponse removeRestoreConfig()
        {
            PgsqlRestoreManager.RemoveRestoreConfig();
            return ApiResponse.Success();
        }
        [HttpPost, Route("restore/prepareRestoreConfig")]
        public ApiResponse prepareRestoreConfig([FromBody] Dictionary<string, object> Data)
        {
            if (AppConfig.IsDemoMode)
                return ApiResponse.Error("This functionality is restricted in demo!");


            // In recovery mode the license check is skipped and the most recent full backup is
            // chosen. Otherwise the client picks a backup by the date in Data["stat"]. A missing
            // "stat" or "key" entry makes the dictionary indexer throw.
            bool isRecoveryMode = AppConfig.IsRecoveryMode;

            if (!isRecoveryMode && !LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, ""))
                return ApiResponse.Error("DB Backup/Restore is not available for Current Edition");

            PgsqlBackupStat stat = isRecoveryMode ? PgsqlBackupStat.GetLatestBackupStat(BackupType.Full) : 
                PgsqlBackupStat.GetStatByDate(Convert.ToDateTime(Data["stat"]));

            // Without a stat record there is no file, size or key to check against, so the request
            // stops here.
            if (stat == null)
                return ApiResponse.Error("Facing unexpected error...");

            // Only backups whose recorded build equals the installed product version may be
            // restored. For any other build the error carries that build and the support address.
            if (stat.buildVersion != InstallationConfig.productVersion)
                return ApiResponse.Error("Restore is allowed only for backups from the current build.", new Dictionary<string, string>() {
                    { "info", $"To restore this backup to build {stat.buildVersion} (the version it was created on), Please contact {WebSiteLink.supportEmail}." }
                });

            string key = Convert.ToString(Data["key"]);

            // For an encrypted backup the supplied key must equal the stored key after
            // SecurityHelper decrypts it. Unencrypted backups accept any key, including an empty
            // one.
            if (stat.isEncrypted)
            {
                if (key.IsNullOrEmpty())
                    return ApiResponse.Error("Key should not be empty");
                else if (SecurityHelper.Decrypt(stat.key) != key)
                    return ApiResponse.Error("Key does not match");
            }

            // The drive holding the backup file must have at least the backup's size free. For
            // example, a 4 GB backup with 3 GB free on that drive is refused, and the message
            // shows the formatted 4 GB figure.
            if (WindowsUtil.GetDriveFreeSpace(stat.backupFile) < stat.fileSize)
            {
                string requiredSpace = FileUtil.GetFileSystemSizeAsString(stat.fileSize);
                return ApiResponse.Error("Insufficient Space. Atleast " + requiredSpace + " temporarily needed until completion of restore");
            }

            // The plain key the user supplied is handed over with the stat. A false result yields
            // a null response body and skips the audit and restart.
            bool result = PgsqlRestoreManager.CreateRestoreConfig(stat, key, true);
            if (!result)
                return null;

            // The audit entry names the chosen stat's backup type and its id, and is written
            // before the restart below.
            long LoggedInUserId = DelegationContext.GetCurrentContext().userId;
            AccountAuditTracker.AddAccountAuditTrack(LoggedInUserId, Zalmevan.Configurations.Enums.ModulesEnum.System, Zalmevan.Configurations.Enums.SubModulesEnum.DatabaseRestore,
                Zalmevan.Configurations.Enums.ActionName.Create, ((BackupType)stat.backupType).ToString(), stat.id);

            // Restarting through PgsqlController is the last step, taken only after the restore
            // config was created.
            PgsqlController appController = new PgsqlController();
            appController.Restart();
            return ApiResponse.Success();
        }
        [HttpGet, Route("backup/overview")]
        public object getBackupOverview()
        {
            var config = PgsqlBackupConfig.GetConfig();
            // The stored key is nulled on the returned object, so the encrypted key is not sent to
            // the client. Edit relies on this by treating an empty key as "keep the current one".
            if (config is not null)
                config.encryption.Key = null;

            // thresholdLimit is the estimated size of one dump: create multiplies it by the
            // retention limit, and triggerNow uses it alone. dbGrowthPerDay asks DiskWatcher for a
            // one-day estimate.
            var result = new Dictionary<string, object> {
                { "backupConfig", config },
                { "thresholdLimit", BackupHelper.approxDumpSize() },
                { "dbGrowthPerDay", DiskWatcher.GetEstimatedSizeRequired(1, true) },
                { "drivesInfo", WindowsUtil.GetAllDrivesFreespace() },
                { "lastUpdated", DateTime.Now.AddDays(-5) }
            };

            return result;
        }

        [HttpPost, Route("backup/create")]
        public ApiResponse create(PgsqlBackupConfig config)
        {
            try
            {
                if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, ""))
                    return ApiResponse.Error("DB Backup/Restore is not available for Current Edition ");

                // Free space must cover one dump per retained copy. For example, a 500 MB estimate
                // with retentionLimit 4 needs 2 GB free at the expanded backup location.
                long approxSize = BackupHelper.approxDumpSize() * config.retentionLimit;

                if (WindowsUtil.GetDriveFreeSpace(config.getbackupLocation) < approxSize)
                    return ApiResponse.Error("Storage not sufficient");


                Account user = DelegationContext.GetCurrentContext().user;
                // The plain key is kept before encryption so the notification below can carry it;
                // only the encrypted form is stored.
                string rawKey = config.encryption?.Key;
                if (config.encryption.isEnabled)
                {
                    config.encryption.Key = SecurityHelper.EncryptToString(rawKey);
                    config.encryption.UpdatedDate = DateTime.UtcNow;
                }

                // A fresh Full, non-data-only config is built from the request, so its id and name
                // come from BackupType.Full, not from any id the client sent. The notify fields
                // are copied across one by one afterwards.
                var backupConfig = new PgsqlBackupConfig(BackupType.Full, false, config.retentionLimit, config.frequency,
                    config.encryption, config.backupLocation);
                backupConfig.sendMailOnlyForFailure = config.sendMailOnlyForFailure;
                backupConfig.NotifyId = config.NotifyId;
                backupConfig.IsNotifyEnabled = config.IsNotifyEnabled;
                backupConfig.NotifyStatusAndRecipientsInfo = config.NotifyStatusAndRecipientsInfo;
                backupConfig.NotifyVersion = config.NotifyVersion;
                backupConfig.RecipientsString = config.RecipientsString;


                // The key notification uses the notify settings held on the encryption info, not
                // those of the backup config, with notification type 3002.
                if (backupConfig.encryption.IsNotifyEnabled)
                    BackupHelper.ExecuteNotify(backupConfig.encryption, 3002, new Dictionary<string, object>() { { "encryptionkey", rawKey } });

                // A failed insert yields a null response body. Tracking, audit and usage updates
                // run only after a successful insert.
                bool result = PgsqlBackupJob.AddNew(backupConfig);
                if (!result)
                    return null;


                Tracker.UpdateUserEvent("DatabaseBackup-Create", $"id:{backupConfig.configId}");
                AccountAuditTracker.AddAccountAuditTrack(user.id, Zalmevan.Configurations.Enums.ModulesEnum.System, Zalmevan.Configurations.Enums.SubModulesEnum.DatabaseBackupandRestore,
                    Zalmevan.Configurations.Enums.ActionName.Create, backupConfig.configName, backupConfig.configId, detail: backupConfig);


                // Usage monitoring receives the request object, marked as added.
                Notify.UpdateObjectUsageMonitoring(config, Essentials.ObjectUsageMonitor.Schema.ChangeType.Added);

                return ApiResponse.Success("Successfully created DB backup");
            }
            catch (Exception ex)
            {
                // Any exception, including from the license, space or notify calls, is logged and
                // turned into a generic failure message.
                Log.Exception(ex);
                return ApiResponse.Error("Failed to create DB backup");
            }
        }

        [HttpPost, Route("backup/statusUpdate")]
        public ApiResponse statusUpdate(bool status)
        {

            if (AppConfig.IsDemoMode)
                return ApiResponse.Error("This functionality is restricted in demo!");
            // Only enabling needs the license, so an unlicensed installation can still turn
            // backups off.
            if (status && !LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, ""))
                return ApiResponse.Error("DB Backup/Restore is not available for Current Edition");
            // Toggles the flag on the stored config (id 1 by default) and persists it through
            // PgsqlBackupJob.Update, which reports success as a bool.
            PgsqlBackupConfig config = PgsqlBackupConfig.GetConfig();
            config.isEnabled = status;
            bool result = PgsqlBackupJob.Update(config);

            if (result)
            {
                long LoggedInUserId = AppAuthenticator.GetLoggedInUserId();
                // A status of false is audited as Disable, and true as Enable.
                AccountAuditTracker.AddAccountAuditTrack(LoggedInUserId, Zalmevan.Configurations.Enums.ModulesEnum.System, Zalmevan.Configurations.Enums.SubModulesEnum.DatabaseBackupandRestore,
                    !status ? Zalmevan.Configurations.Enums.ActionName.Disable : Zalmevan.Configurations.Enums.ActionName.Enable, config.configName, config.configId, detail: config);
                return ApiResponse.Success("Backup is " + (status ? "enabled" : "disabled") + " successfully.");
            }

            return ApiResponse.Error("Some Error occurred. Please try again later.");
        }

        [HttpGet, Route("backup/verifyBackup")]
        public int verifyBackup(DateTime backupDate)
        {
            try
            {
                // Recomputes and saves the health of the backup with the given date. A missing
                // stat or any failure is logged and reported as 0 instead of a health value.
                PgsqlBackupStat stat = PgsqlBackupStat.GetStatByDate(backupDate);
                stat.UpdateBackupHealth();
                DBService.Update(stat);
                return stat.fileHealth;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return 0;
        }

        [HttpPost, Route("backup/edit")]
        public ApiResponse edit(PgsqlBackupConfig config)
        {
            try
            {
                if (AppConfig.IsDemoMode)
                    return ApiResponse.Error("This functionality is restricted in demo!");
                if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, ""))
                    return ApiResponse.Error("DB Backup/Restore is not available for Current Edition");

                PgsqlBackupConfig existingConfig = PgsqlBackupConfig.GetConfig();
                // A non-empty key means a new one was set: it is encrypted and stamped. The
                // notification is type 3003 when the incoming encryption info already had an
                // UpdatedDate, and 3002 otherwise.
                if (!config.encryption.Key.IsNullOrEmpty())
                {
                    string rawKey = config.encryption.Key;
                    int notificationType = config.encryption.UpdatedDate.HasValue ? 3003 : 3002;
                    config.encryption.Key = SecurityHelper.EncryptToString(config.encryption.Key);
                    config.encryption.UpdatedDate = DateTime.UtcNow;
                    BackupHelper.ExecuteNotify(config.encryption, notificationType, new Dictionary<string, object>() { { "encryptionkey", rawKey } });
                }
                else
                {
                    // An empty key keeps the stored encrypted key, since the overview endpoint
                    // sends the config with its key removed.
                    config.encryption.Key = existingConfig.encryption.Key;
                }


                bool result = PgsqlBackupJob.Update(config);

                if (!result) { return null; }

                long LoggedInUserId = AppAuthenticator.GetLoggedInUserId();
                Tracker.UpdateUserEvent("DatabaseBackup-Edit", $"id:{config.configId}");
                AccountAuditTracker.AddAccountAuditTrack(LoggedInUserId,
                    Zalmevan.Configurations.Enums.ModulesEnum.System,
                    Zalmevan.Configurations.Enums.SubModulesEnum.DatabaseBackupandRestore,
                    Zalmevan.Configurations.Enums.ActionName.Modify,
                    config.configName,
                    config.configId, detail: config);


                // For a config on hold the validator runs, with true passed only when the hold
                // reason equals the Trial value.
                if (config.onHold)
                    BackupHelper.ExecuteOnHoldValidator(config.onHoldReason == (int)BackupHelper.OnHoldReason.Trial);

                // Usage monitoring compares the new config with the one read before the update.
                Notify.UpdateObjectUsageMonitoring((ProductCore.Essentials.Notification.Config.INotify)config, (ProductCore.Essentials.Notification.Config.INotify)existingConfig);

                return ApiResponse.Success("DB backup updated sucessfully");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ApiResponse.Error("Failed to update DB backup.");
            }
        }

        [HttpPost, Route("backup/triggerNow")]
        public ApiResponse triggerNow([FromBody] Dictionary<string, object> obj)
        {
            if (AppConfig.IsDemoMode)
                return ApiResponse.Error("This functionality is restricted in demo!");
            if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, ""))
                return ApiResponse.Error("DB Backup/Restore is not available for Current Edition");
            // Besides the base DbBackup feature, an instant backup needs its own InstantBackup
            // sub-feature.
            if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, FeatureNames.InstantBackup))
                return ApiResponse.Error("Instant backup is not available for Current Edition");

            long userId = AppAuthenticator.GetLoggedInUserId();

            PgsqlBackupConfig config = PgsqlBackupConfig.GetConfig();

            if (!config.isEnabled)
                return ApiResponse.Error("Can't trigger While status is disabled");

            // Unlike create, only one dump's estimated size has to be free here.
            long approxSize = BackupHelper.approxDumpSize();
            if (WindowsUtil.GetDriveFreeSpace(config.getbackupLocation) < approxSize)
            {
                string requiredSpace = FileUtil.GetFileSystemSizeAsString(approxSize);
                return ApiResponse.Error("Insufficient storage for database backup,At least " + requiredSpace + " of free space is recommended.");
            }


            TaskInfo taskInfo = TaskInfo.Get<PgsqlBackupJob>(config.configId);

            // A task whose run status is 2 or 3 is treated as already running and is not started
            // again.
            if (taskInfo.runStatus.EqualsAnyOf(2, 3))
                return ApiResponse.Error("Backup is already running!");

            // The request body is passed unchanged to the job as its run arguments. The audit
            // entry is written whether or not the run succeeded, and on failure the task's message
            // becomes the error text.
            TaskResult result = TaskManager.Run<PgsqlBackupJob>(config.configId, userId, config.configName, 0, obj);

            Tracker.UpdateUserEvent("DatabaseBackup-TriggerNow", $"id:{config.configId}");
            AccountAuditTracker.AddAccountAuditTrack(userId, Zalmevan.Configurations.Enums.ModulesEnum.System, Zalmevan.Configurations.Enums.SubModulesEnum.DatabaseBackupandRestore,
                Zalmevan.Configurations.Enums.ActionName.Trigger, BackupType.Full.ToString(), config.configId, detail: config);

            return result.isSuccess ? ApiResponse.Success("Backup triggered Successfully") : ApiResponse.Error(result.message);
        }
    }
}

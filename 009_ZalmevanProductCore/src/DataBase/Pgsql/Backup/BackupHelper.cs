/*
 * Static helpers for the PostgreSQL backup feature, each opening its own session or calling shared
 * services. Queries over PgsqlBackupStat rows list restorable backups and prune old ones by a
 * retention count, and a size estimate scales pg_database_size. ExecuteNotify builds email and
 * Teams notices for a backup template id, taking the Teams text from GetTeamsNotificationContent
 * and gating each channel on licensed features. IsConfigContainsPremium compares a backup config
 * with the DbBackup feature pack, and ExecuteOnHoldValidator uses that check to put config 1 on
 * hold or release it. Most public methods catch and log exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using System.Dynamic;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup
{
    public class BackupHelper
    {
        /// <summary>
        /// Ids of the mail templates that ExecuteNotify sends for backups (3002 and 3003 are the
        /// encryption key mails that BackupRestoreController sends).
        /// </summary>
        public enum MailTemplates
        {
            RestoreSyncKeyRequested = 3002,
            RestoreSyncKeyChangeRequested = 3003,
            BackupSuccess = 3005,
            BackupFailed = 3006
        }

        /// <summary>
        /// PgsqlBackupConfig.onHoldReason: 1 and 2 as for alert policies (trial, licence).
        /// </summary>
        public enum OnHoldReason
        {
            /// <summary>
            /// Clear is written when a held config is released, and Unknown is used for every hold
            /// that is not a trial.
            /// </summary>
            Clear = 0,
            Trial = 1,
            Unknown = 2
        }

        /// <summary>
        /// Estimates the dump size as 15% of the live database size, rounded down. pg_database_size
        /// reports bytes, so 2,000,000,000 bytes gives 300,000,000. Returns 0 when the query or the
        /// cast fails.
        /// </summary>
        public static long approxDumpSize()
        {
            try
            {
                long dbSize;
                // The database name comes from PgsqlManager.dbName and is bound as a parameter.
                using (var session = DBService.GetSession())
                    dbSize = (long)session.CreateSQLQuery("SELECT pg_database_size(:dbName) ").SetParameter("dbName", PgsqlManager.dbName).UniqueResult();
                long approxDumpSize = (long)Math.Floor(0.15 * dbSize);
                return approxDumpSize;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return 0;
        }

        /// <summary>
        /// Returns a list of ExpandoObjects with backupDate, description, isEncrypted and
        /// lastVerified for successful, healthy backups of the config's type, newest report first.
        /// A null config or any failure yields an empty list.
        /// </summary>
        public static dynamic GetAvailableBackups(PgsqlBackupConfig config)
        {
            List<dynamic> availablebackups = new List<dynamic>();
            try
            {
                if (config != null)
                {
                    using (var session = DBService.GetSession())
                    {
                        // Only four columns are projected, so each row is an object array whose
                        // indexes follow the Add order below.
                        var res = session
                            .CreateCriteria<PgsqlBackupStat>()
                            .SetProjection(
                                Projections.ProjectionList()
                                    .Add(Projections.Property("reportDate"))
                                    .Add(Projections.Property("description"))
                                    .Add(Projections.Property("isEncrypted"))
                                    .Add(Projections.Property("lastVerified"))
                            ).Add(Restrictions.Eq("resultStatus", true))
                            .Add(Restrictions.Eq("backupType", config.configId))
                            .Add(Restrictions.Eq("fileHealth", (int)BackupHealth.Healthy))
                            .AddOrder(Order.Desc("reportDate")).List<object[]>();

                        foreach (var backup in res)
                        {
                            dynamic backupInfo = new ExpandoObject();
                            backupInfo.backupDate = backup[0];
                            backupInfo.description = backup[1];
                            backupInfo.isEncrypted = backup[2];
                            backupInfo.lastVerified = backup[3];
                            availablebackups.Add(backupInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return availablebackups;
        }

        /// <summary>
        /// Walks successful, healthy backups of this config's type, newest id first. It deletes
        /// manual backups whose expiry has passed and scheduled ones beyond the retention count,
        /// then saves each row.
        /// </summary>
        public static void CleanUpOldBackup(PgsqlBackupConfig config, bool skipHealthCheck = false)
        {
            try
            {
                // Counts only non-manual backups, so manual ones never use up retention slots.
                int numberOfSuccessBackup = 0;
                using (var session = DBService.GetSession())
                {
                    var pgsqlBackupStats = session
                        .CreateCriteria<PgsqlBackupStat>()
                        .Add(Restrictions.Eq("resultStatus", true))
                        .Add(Restrictions.Eq("backupType", config.configId))
                        .Add(Restrictions.Eq("fileHealth", (int)BackupHealth.Healthy))
                        .AddOrder(Order.Desc("id")).List<PgsqlBackupStat>();

                    foreach (var pgsqlBackupStat in pgsqlBackupStats)
                    {
                        // With retentionLimit 3, the first three non-manual rows raise the counter
                        // to 1, 2 and 3 and are kept. The fourth makes it 4 and is deleted, as is
                        // every later one.
                        if (pgsqlBackupStat.backupMethod == (int)BackupMethod.Manual)
                        {
                            if (pgsqlBackupStat.expiryDate <= DateTime.UtcNow)
                                pgsqlBackupStat.DeleteBackup();
                        }
                        else if (++numberOfSuccessBackup > config.retentionLimit)
                            pgsqlBackupStat.DeleteBackup();

                        // skipHealthCheck lets a caller skip re-checking health and re-registering
                        // the latest stat. The row is still updated below either way.
                        if(!skipHealthCheck)
                        {
                            pgsqlBackupStat.UpdateBackupHealth();
                            pgsqlBackupStat.RegisterLatestBackupStat();
                        }

                        // Runs for every row, deleted or kept, after its DeleteBackup or health
                        // calls.
                        DBService.Update(pgsqlBackupStat);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Maps a template id to the Teams subject and message lines. Both encryption key templates
        /// put the value of values["encryptionkey"] on a line of its own, or an empty string when
        /// the key is absent. Ids not in the map give default, a tuple of two nulls.
        /// </summary>
        private static (string subject, string[] messages) GetTeamsNotificationContent(int id, Dictionary<string, object> values)
        {
            var encyptionKey = values.ContainsKey("encryptionkey") ? $"{values["encryptionkey"]}" : string.Empty;
            var templateContent = new Dictionary<int, (string subject, string[] messages)>
            {
                {(int)MailTemplates.BackupSuccess, ("Database Backup Successful", new string[]{"The backup of the database has been successfully completed."}) },
                {(int)MailTemplates.BackupFailed , ("Database Backup Failed", new string[]{"The backup of the database has failed."})},
                {(int)MailTemplates.RestoreSyncKeyRequested, ("Encryption key for Database Backup" , new string[]{
                    "Please find the key as you requested.",
                    encyptionKey
                    })
                },
                {(int)MailTemplates.RestoreSyncKeyChangeRequested, ("Encryption key for Database Backup" ,new string[]{
                    "Here is your new encryption key for upcoming ZalmeVan backups",
                    encyptionKey,
                    "Note: Backups created using the old encryption key still requires the old key during the restoration process."
                    })
                },
            };
            return templateContent.ContainsKey(id) ? templateContent[id] : default;
        }

        /// <summary>
        /// Sends one notification through the given notify settings. Nothing happens when notify is
        /// disabled; otherwise one NotifyExecutor fills and runs both the email and the Teams
        /// parts.
        /// </summary>
        public static void ExecuteNotify(INotify notify, int templateId, Dictionary<string, object> values)
        {
            try
            {
                if (!Notify.IsNotifyEnabled(notify))
                    return;

                // Written into the caller's dictionary before SetTemplateContent so the template
                // can use it, which means the caller's values gain this key.
                values["configuredEmail"] = Zalmevan.ProductCore.Essentials.EmailHandler.MailOperations.GetMailSendingUser();
                NotifyExecutor notifyExecutor = new NotifyExecutor(notify, new InternalTaskExecutionLogInfo());
                EmailNotifyInfo emailNotifyInfo = notifyExecutor.GetNotifyObject<EmailNotifyInfo>();
                emailNotifyInfo.TemplateId = templateId;
                emailNotifyInfo.MailContentType = MailContentType.Advanced;
                emailNotifyInfo.SetTemplateContent(new EmailTemplateRequest()
                {
                    ObjectValues = values,
                });
                // Overrides the stored setting: email is enabled only if the licence allows both
                // DbBackup and Mail.
                emailNotifyInfo.IsEnabled = LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, FeatureNames.Mail);

                var teamsNotifyInfo = notifyExecutor.GetNotifyObject<TeamsNotifyInfo>();
                var (subject, messages) = GetTeamsNotificationContent(templateId, values);
                teamsNotifyInfo.Content.Name = subject;
                // Teams follows the same rule as email, needing DbBackup together with TeamsBot.
                teamsNotifyInfo.IsEnabled = LicenseManagement.CheckIsFeatureAllowed(FeatureNames.DbBackup, FeatureNames.TeamsBot);
                foreach (var message in messages)
                {
                    teamsNotifyInfo.Content.AddMessage(message);
                }

                notifyExecutor.Execute();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while sending notification.");
            }
        }

        /// <summary>
        /// Returns true when the config uses anything the DbBackup feature pack does not grant. It
        /// checks, in order, the retention count, encryption, email, Teams and the schedule type,
        /// and stops at the first hit. A pack that is not allowed counts as premium outright.
        /// </summary>
        public static bool IsConfigContainsPremium(PgsqlBackupConfig config)
        {
            var fp = LicenseManagement.GetFeaturePack(FeatureNames.DbBackup);
            if (!fp.isAllowed)
                return true;
            try
            {
                // With usageLimit 7, a retentionLimit of 7 passes and 8 is premium.
                if (config.retentionLimit > fp.featureIncludes["retentionLimit"].usageLimit)
                {
                    return true;
                }
                if (config.encryption.isEnabled && !LicenseManagement.CheckIsFeatureAllowed(fp, FeatureNames.Encryption))
                {
                    return true;
                }
                // Channel checks apply only when notify is enabled on the config, so disabled
                // notify cannot make it premium.
                if (config.IsNotifyEnabled)
                {
                    EmailNotifyInfo emailNotifyInfo = Notify.GetNotifyInfo<EmailNotifyInfo>(config);
                    TeamsNotifyInfo teamsNotifyInfo = Notify.GetNotifyInfo<TeamsNotifyInfo>(config);

                    if (emailNotifyInfo.IsEnabled && !LicenseManagement.CheckIsFeatureAllowed(fp, FeatureNames.Mail))
                    {
                        return true;
                    }
                    else if (teamsNotifyInfo.IsEnabled && !LicenseManagement.CheckIsFeatureAllowed(fp, FeatureNames.TeamsBot))
                    {
                        return true;
                    }
                }

                // The frequency type is turned into its PeriodType name and lowercased to look up
                // the pack's frequency entry. A missing entry, or one that is not allowed, counts
                // as premium.
                var type = Enum.Parse(typeof(PeriodType), config.frequency.type.ToString());
                if (!fp.featureIncludes["frequency"].featureIncludes.TryGetValue(type.ToString().ToLower(), out var frequencyIncludes) || !frequencyIncludes.isAllowed)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A lookup or parse failure is logged, and the config is then treated as not
                // premium.
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Reconciles config 1 with the licence. A premium config is put on hold with a trial or
        /// unknown reason and, if it is running, disabled with disabledDueToOnHold set. A
        /// non-premium config on hold is released and re-enabled only when the hold had disabled
        /// it.
        /// </summary>
        public static void ExecuteOnHoldValidator(bool isTrial)
        {
            try
            {
                PgsqlBackupConfig config = PgsqlBackupConfig.GetConfig(1);
                if (config != null)
                {
                    if (IsConfigContainsPremium(config))
                    {
                        config.onHold = true;
                        config.onHoldReason = isTrial ? (int)OnHoldReason.Trial : (int)OnHoldReason.Unknown;
                        if (config.isEnabled)
                        {
                            config.isEnabled = false;
                            config.disabledDueToOnHold = true;
                        }
                    }
                    else
                    {
                        if (config.onHold)
                        {
                            // A config that was already disabled before the hold stays disabled.
                            if (config.disabledDueToOnHold)
                                config.isEnabled = true;
                            config.onHold = false;
                            config.onHoldReason = (int)OnHoldReason.Clear;
                        }
                    }
                    // Saved and passed to PgsqlBackupJob.Update on every run, even when nothing
                    // changed.
                    DBService.Update(config);
                    PgsqlBackupJob.Update(config);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}

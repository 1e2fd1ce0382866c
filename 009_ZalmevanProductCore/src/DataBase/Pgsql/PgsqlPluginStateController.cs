/*
 * Hooks PostgreSQL into the plugin lifecycle. At startup it initializes PgsqlManager and tests the
 * connection, and on first-time setup it initializes with installation. After startup it finishes
 * any restore or upgrade recorded as a registered action, reading the result flags from that
 * action's config file. Daily maintenance prunes old backups, and the remaining hooks do nothing.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;

namespace Zalmevan.ProductCore.DataBase.Pgsql;

public class PgsqlPluginStateController : PluginStateController
{
    public override void OnApplicationStart()
    {
        UpdateLoadProgress("Checking PostgreSQL Database Server Status...");
        PgsqlManager.Initialize(this);
        // Runs after Initialize, so the connection test uses whatever server state Initialize left
        // behind.
        NpgsqlHelper.TestConnection();
    }

    public override void AfterApplicationStart()
    {
        // Only a restore or an upgrade registered before this start is finished here; other
        // actions are ignored.
        if (ActionInfo.IsActionRegistered())
        {
            var actionInfo = ActionInfo.GetRegisteredAction();
            if (actionInfo.action.Equals(ConfiguredAction.DbRestore))
            {
                var configMap = ConfigHelper.Load(PgsqlRestoreManager.DBRestoreConfigPath);
                // The restore config is removed only after a successful post-restore step, so a
                // failed or incomplete restore leaves its config on disk.
                if (configMap.ContainsKey("IsSuccess") && (bool) configMap["IsSuccess"])
                {
                    PgsqlRestoreManager.PostRestoreProcess();
                    PgsqlRestoreManager.RemoveRestoreConfig();
                }
            }
            else if (actionInfo.action.Equals(ConfiguredAction.DbUpgrade))
            {
                var configPath = PgsqlUpdateManager.DBUpgradeConfigPath;
                var configMap = ConfigHelper.Load(configPath);
                // notifyAdmins and targetDBVersion are written by
                // PgsqlUpdateManager.CreateUpgradeConfig, and IsSuccess is set only when
                // pg_upgrade succeeded.
                if (configMap.ContainsKey("IsSuccess") && (bool)configMap["IsSuccess"] && (bool)configMap["notifyAdmins"])
                {
                    var toMail = string.Join(",", Authentication.AccountManager.GetEnabledAdminEmails(true));
                    var param = new Dictionary<string, object>
                    {
                        {"pgsqlVersion", configMap["targetDBVersion"].ToString()},
                        {"configuredEmail", MailOperations.GetMailSendingUser()},
                    };
                    EmailTemplateHandler.SendMail(MailType.Product, toMail, 3001, param);
                }
                // IsCompleted is set whether or not the upgrade succeeded, and
                // PgsqlUpdateManager.IsUpgradeConfigured then returns false, so this branch and
                // its mail run once per upgrade request.
                configMap["IsCompleted"] = true;
                ConfigHelper.Save(configPath, configMap);
            }
        }
    }

    public override void PostApplicationStart()
    {
    }

    public override void OnFirstTimeSetup()
    {
        UpdateLoadProgress("Installing PostgreSQL Server...");
        PgsqlManager.Initialize(this, true);
    }

    public override void DailyMaintenance()
    {
        // Backup cleanup uses the config that PgsqlBackupConfig returns for 1.
        BackupHelper.CleanUpOldBackup(PgsqlBackupConfig.GetConfig(1));
    }

    public override void DailyMorningJob()
    {
    }

    public override void OnPatch(string oldVersion, string currentVersion)
    {
    }

    /// <summary>
    /// Returns false, so this plugin never reports a running job.
    /// </summary>
    public override bool HasRunningJob()
    {
        return false;
    }

    public override void PauseJobs(string reason = "")
    {
    }

    public override void ResumeJobs()
    {
    }

    public override void OnLicenseExpiry(bool isTrial = true)
    {
    }

    public override void OnActivateLicense(bool isRenewal = false)
    {
    }
}

using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    /// <summary>
    /// Restores the database from a backup that BackupRestoreController chose. The request is
    /// written to dbrestore.config, the product restarts, and PgsqlManager.Initialize runs the
    /// restore (pg_restore) before the server starts for the product. The outcome stays in the
    /// config until PgsqlPluginStateController has done the post-restore work.
    /// </summary>
    public class PgsqlRestoreManager : IActionRegistry
    {
        internal static readonly string DBRestoreConfigPath =
            ProductFolder.configRoot + @"\database\dbrestore.config";

        /// <summary>
        /// Will be true while the restore runs
        /// </summary>
        public static bool isRunning = false;

        /// <summary>
        /// Writing this file is what requests the restore; it is acted on at the next start.
        /// </summary>
        public static bool CreateRestoreConfig(PgsqlBackupStat stat, string key, bool notifyAdmins)
        {
            var configuration = new Dictionary<string, object>()
            {
                ["backupStatId"] = stat.id,
                ["backupFile"] = stat.backupFile,
                ["isEncrypted"] = stat.isEncrypted,
                ["encryptionKey"] = stat.key,
                ["containsOnlyData"] = stat.containsOnlyData,
                ["buildVersion"] = stat.buildVersion,
                ["notifyAdmins"] = notifyAdmins,
            };
            return ConfigHelper.Save(DBRestoreConfigPath, configuration);
        }

        /// <summary>
        /// Return True, if restore is requested by the user and not done yet, Else false.
        /// </summary>
        public static bool IsRestoreConfigured()
        {
            if (!File.Exists(DBRestoreConfigPath)) return false;
            var configMap = ConfigHelper.Load(DBRestoreConfigPath);
            if (configMap == null)
            {
                Log.Info("No configuration for database restore found in : " + DBRestoreConfigPath);
                return false;
            }

            if (configMap.ContainsKey("IsCompleted") && configMap["IsCompleted"].Equals(true))
            {
                Log.Info("Restore already completed");
                return false;
            }

            return true;
        }

        public static void RemoveRestoreConfig()
        {
            if (File.Exists(DBRestoreConfigPath))
                File.Delete(DBRestoreConfigPath);
        }

        public static bool RestoreDB()
        {
            if (!IsRestoreConfigured()) return false;
            var configMap = ConfigHelper.Load(DBRestoreConfigPath);
            var backupFile = configMap["backupFile"].ToString();
            var tempDirectory = Path.Combine(ProductFolder.installedRoot, "pgsql-restore");
            isRunning = true;
            try
            {
                Log.Info("Starting to restore db from " + backupFile);
                // The backup zip holds the pg_dump file; an encrypted one opens with the full key
                // it was made with.
                var password = configMap["isEncrypted"].Equals(true) ? EncryptionHelper.GetFullKey(configMap["encryptionKey"]?.ToString()) : null;
                if (!EncryptionHelper.DecryptBackup(backupFile, tempDirectory, password))
                    throw new Exception("Unable to open the backup file " + backupFile);
                var dumpFile = Directory.GetFiles(tempDirectory).FirstOrDefault()
                    ?? throw new Exception("The backup file " + backupFile + " holds no dump");

                // A data-only dump goes into the existing tables; a full dump replaces them.
                var cleanArgs = configMap["containsOnlyData"].Equals(true) ? "-a --disable-triggers" : "-c --if-exists";
                var status = PgsqlUpdateManager.PgRun(() =>
                {
                    var result = ProcessUtil.Execute(PgsqlManager.dbBinDirectory, "pg_restore.exe",
                        $" {cleanArgs} -w -d {PgsqlManager.dbName} -v \"{dumpFile}\" ", true, true,
                        envVariables: PgsqlManager.GetPgEnvVariables());
                    if (result.ErrorLevel != 0)
                        Log.Error($"Error when performing DbRestore. ErrorLevel: {result.ErrorLevel} {result.ErrorMsg}");
                    return result.ErrorLevel == 0;
                });

                configMap["IsSuccess"] = status;
                configMap["IsCompleted"] = true;
                ConfigHelper.Save(DBRestoreConfigPath, configMap);
                Log.Info(status ? "Successfully restored the database." : "Restoring the database failed.");
                return status;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                configMap["IsSuccess"] = false;
                configMap["IsCompleted"] = true;
                ConfigHelper.Save(DBRestoreConfigPath, configMap);
            }
            finally
            {
                DirectoryUtil.DeleteDirectoryWithRetry(tempDirectory);
                isRunning = false;
            }
            return false;
        }

        /// <summary>
        /// Runs after the start that restored the database: the restored tables may hold
        /// backup stats that no longer match the files, so the health of each is checked again.
        /// </summary>
        public static void PostRestoreProcess()
        {
            var configMap = ConfigHelper.Load(DBRestoreConfigPath);
            Log.Info("Database restored from backup " + configMap?["backupFile"]);
            foreach (var stat in DBService.FetchDatabaseItems<PgsqlBackupStat>()?.ToList() ?? new List<PgsqlBackupStat>())
            {
                stat.UpdateBackupHealth();
                DBService.Update(stat);
            }
        }

        public bool IsConfigured() => IsRestoreConfigured();

        public ActionInfo GetActionInfo()
        {
            var actionInfo = new ActionInfo()
            {
                Name = "Database Restore",
                Title =
                    "ZalmeVan is currently restoring your database, This process might take a while based on your environment size. You can check back the product later!",
                action = ConfiguredAction.DbRestore,
                Description = "restored the database",
                HasProgress = true,
            };
            return actionInfo;
        }
    }
}

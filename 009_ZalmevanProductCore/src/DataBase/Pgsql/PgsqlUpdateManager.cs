/*
 * Upgrades the bundled PostgreSQL server to the packaged version with pg_upgrade, driven by the
 * dbupgrade.config file. CreateUpgradeConfig records the request; IsUpgradeConfigured, exposed
 * through IActionRegistry, reports it as pending until IsCompleted is set. UpgradePgsqlVersion
 * dumps a backup, moves the old install aside, extracts and initializes the new server, switches
 * both clusters to trust authentication and runs pg_upgrade. It then restores authentication, and
 * writes IsSuccess on success or partial-progress keys on failure so that a later call resumes
 * without moving folders again. The static flags isRunning and isDbUpdateAvailable expose progress
 * to other code.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class PgsqlUpdateManager : IActionRegistry
    {
        /// <summary>
        /// Holds the upgrade request and its progress keys: backupDestination, currentDBVersion,
        /// targetDBVersion, moveFolder, notifyAdmins, authMethod and, later, partialNewDBPath,
        /// IsSuccess and IsCompleted.
        /// </summary>
        internal static readonly string DBUpgradeConfigPath =
            ProductFolder.configRoot + @"\database\dbupgrade.config";

        static readonly string pgsqlPackageRoot = ProductFolder.configRoot + @"\essentials\Internal";

        /// <summary>
        /// Will be true if the lifecycle is running for PG upgrade
        /// </summary>
        public static bool isRunning = false;

        /// <summary>
        /// True if a newer Pgsql server version is available and database upgrade is enabled in AppConfig
        /// </summary>
        public static bool isDbUpdateAvailable;

        public static DateTime? lastNotifiedToSuperAdmins;

        /// <summary>
        /// Runs on first access to the class, so that first access queries the installed server
        /// version and reads the notify file.
        /// </summary>
        static PgsqlUpdateManager()
        {
            isDbUpdateAvailable = IsUpdateRequired() && AppConfig.Dbupgrade;
            lastNotifiedToSuperAdmins = GetLastNotifiedTime();
        }

        public static DateTime? GetLastNotifiedTime()
        {
            var configPath = ProductFolder.configRoot + @"\database\lastUpgradeNotify.info";
            var configMap = ConfigHelper.Load(configPath);
            // Yields null when the notify file yields no config map; otherwise updatedTime is
            // expected to be present.
            return configMap != null ? (DateTime?) configMap["updatedTime"] : null;
        }
        
        public static void UpdateLastNotifyInfo(long userId)
        {
            var configPath = ProductFolder.configRoot + @"\database\lastUpgradeNotify.info";
            // Local time is stored both in memory and in the notify file, replacing any earlier
            // record.
            var now = DateTime.Now;
            lastNotifiedToSuperAdmins = now;
            var configuration = new Dictionary<string, object>()
            {
                {"updatedBy", userId},
                {"updatedTime", now},
            };
            ConfigHelper.Save(configPath, configuration);
        }

        public static bool IsUpdateRequired()
        {
            var existingPgVersion = PgsqlManager.GetPostgreSqlVersion();
            var latestPgVersion = PgsqlManager.latestPgVersion;
            // A plain inequality of version strings, so any mismatch counts as needing an update,
            // whichever side is newer.
            return !latestPgVersion.Equals(existingPgVersion);
        }

        /// <summary>
        /// Check whether package has it's verifying checksum against stored value
        /// </summary>
        public static bool VerifyPackage()
        {
            try
            {
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(pgsqlPackageRoot + @"\db-packageInfo.xml");
                var checksum = xmlDoc.SelectSingleNode("/Database/Pgsql/checksum").InnerText;
                // Any mismatch, a missing file, or a missing checksum node (which throws on
                // InnerText and is caught) gives false.
                if (FileUtil.GetFileChecksum(pgsqlPackageRoot + @"\db-package.zip").Equals(checksum))
                    return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        public static bool CreateUpgradeConfig(string destination, bool notifyAdmins)
        {
            var currentDBVersion = PgsqlManager.GetPostgreSqlVersion();
            // For 9.6 the method is taken as md5; otherwise it asks the running server for
            // password_encryption and falls back to PgsqlManager.authMethod when the query throws
            // or returns null.
            var existingPgAuthMethod = currentDBVersion == "9.6" ? "md5" : ExceptionUtil.Try<string>(() => new NpgsqlHelper(null).ExecuteScalar<string>("show password_encryption"), null) ?? PgsqlManager.authMethod;
            var configuration = new Dictionary<string, object>()
            {
                ["backupDestination"] = destination,
                ["currentDBVersion"] = currentDBVersion,
                ["targetDBVersion"] = PgsqlManager.latestPgVersion,
                ["moveFolder"] = true,
                ["notifyAdmins"] = notifyAdmins,
                ["authMethod"] = existingPgAuthMethod
            };
            return ConfigHelper.Save(DBUpgradeConfigPath, configuration);
        }

        /// <summary>
        /// Return True, if upgrade is requested by the user, Else false.
        /// </summary>
        public static bool IsUpgradeConfigured()
        {
            // Reports a pending upgrade while the config file exists and IsCompleted is absent or
            // false; IsCompleted is set by the plugin controller after the next start.
            if (!File.Exists(DBUpgradeConfigPath)) return false;
            var configMap = ConfigHelper.Load(DBUpgradeConfigPath);
            if (configMap == null)
            {
                Log.Info("No configuration for database upgrade found in : " + DBUpgradeConfigPath);
                return false;
            }

            if (configMap.ContainsKey("IsCompleted") && configMap["IsCompleted"].Equals(true))
            {
                Log.Info("Upgrade already completed");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returns true only after pg_upgrade succeeds; it returns false on a missing config,
        /// backup failure, version mismatch, prior completion or pg_upgrade failure, and it
        /// rethrows errors from moving or extracting the install.
        /// </summary>
        public static bool UpgradePgsqlVersion()
        {
            var configMap = ConfigHelper.Load(DBUpgradeConfigPath);
            if (configMap == null)
            {
                Log.Info("No configuration for database upgrade found in : " + DBUpgradeConfigPath);
                return false;
            }

            var backupFolder = configMap["backupDestination"].ToString();
            var sourceDBVersion = configMap["currentDBVersion"].ToString();
            var targetDBVersion = configMap["targetDBVersion"].ToString();
            var dbAuthMethod = configMap["authMethod"].ToString();
            var preAuthMethod = PgsqlManager.authMethod;
            var upgradeTempDirectory = ProductFolder.installedRoot + @"\pgsql-old";
            var backupDirectory = backupFolder + @"\pgsql-" + sourceDBVersion;
            // Names the dump after the current local time on a 12-hour clock with an AM/PM
            // designator, inside a folder named after the source version.
            var backupFile = Path.Combine(backupDirectory, DateTime.Now.ToString("yyyy-MM-dd--hh-mm-ss-tt") + ".dmp");
            try
            {
                if (!Directory.Exists(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Unable to create folder for backup");
                return false;
            }

            // Nothing runs unless the installed server still reports the recorded source version.
            if (sourceDBVersion.Equals(PgsqlManager.GetPostgreSqlVersion()))
            {
                if (configMap.ContainsKey("IsCompleted") && configMap["IsCompleted"].Equals(true))
                {
                    Log.Info("Upgrade already completed");
                    return false;
                }

                Log.Info("Starting to upgrade db version " + sourceDBVersion + " to " + targetDBVersion);
                isRunning = true;
                // The old cluster's data and binaries are addressed inside the moved pgsql-old
                // folder.
                var reqDbDataDirectory = upgradeTempDirectory + @"\" + PgsqlManager.dbDataDirName;
                var pgsqlOldBinDir = upgradeTempDirectory + @"\bin";
                if ((bool)configMap["moveFolder"])
                {
                    // The dump runs with the server started by PgRun, and the backup manager is
                    // published so its progress can be read through PgSqlMonitor.
                    var backupStatus = PgRun(() =>
                    {
                        var backupManager = new PgsqlBackupManager();
                        PgSqlMonitor.CurrentProgressTracker = backupManager;
                        return backupManager.ExecuteDump(backupFile, "");
                    });
                    if (!backupStatus)
                    {
                        isRunning = false;
                        Log.Error("Backup failed. Hence aborting the PostgreSQL Upgrade process.");
                        return false;
                    }
                    
                    Log.Info("Renaming current Pgsql folder");
                    try
                    {
                        // From here the old install lives in pgsql-old and a fresh server is
                        // extracted and initialized in its place; a failure clears isRunning and
                        // rethrows to the caller.
                        Directory.Move(PgsqlManager.dbRoot,
                            Path.GetDirectoryName(PgsqlManager.dbRoot) + @"\pgsql-old");
                        Log.Info("Extracting new Pgsql binaries.");
                        System.IO.Compression.ZipFile.ExtractToDirectory(
                            pgsqlPackageRoot + @"\db-package.zip", ProductFolder.installedRoot);
                        PgsqlManager.InitDatabase();
                    }
                    catch
                    {
                        isRunning = false;
                        throw;
                    }
                    try
                    {
                        //Change log directory of DB logger
                        var pgConfFile = reqDbDataDirectory + @"\postgresql.conf";
                        var conf = File.ReadAllText(pgConfFile);
                        // The old data directory now sits one level deeper, so its log path is
                        // rewritten to pgsql-old\log, which is created next; any error here is
                        // ignored.
                        conf = conf.Replace("log_directory = '../../log/pgsql'", "log_directory = '../log'");
                        File.WriteAllText(pgConfFile, conf);

                        Directory.CreateDirectory(upgradeTempDirectory + @"\log");
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // On a retry, dbRoot is pointed at the new install that the failed attempt
                    // already created, instead of moving folders and extracting again.
                    ConfigHelper.UpdateConfig(PgsqlManager.dbSettingsFile, "dbRoot",
                        configMap["partialNewDBPath"]);
                    PgsqlManager.InitializeClassVariables();
                }

                // Both clusters switch to trust so pg_upgrade can connect without a password; the
                // finally block switches them back.
                UpdateHBAConfAuth(PgsqlManager.dbDataDirectory, preAuthMethod, "trust");
                UpdateHBAConfAuth(reqDbDataDirectory, dbAuthMethod, "trust");
                // Captured now because the failure path reloads PgsqlManager settings, and the
                // finally block must restore authentication on this exact directory.
                var newDbDataDirectory = PgsqlManager.dbDataDirectory;

                try
                {
                    // The old cluster gets the next free port above dbPort and the new one keeps
                    // dbPort; -k links files instead of copying them, -r keeps pg_upgrade's output
                    // files and -v logs verbosely.
                    var command = string.Format(
                        @"--old-datadir ""{0}"" --new-datadir ""{1}"" --old-bindir ""{2}"" --new-bindir ""{3}"" -p {4} -P {5} -U {6} -r -v -k",
                        reqDbDataDirectory, PgsqlManager.dbDataDirectory, pgsqlOldBinDir,
                        PgsqlManager.dbBinDirectory,
                        NetworkUtil.GetNextAvailablePortStartingFrom(PgsqlManager.dbPort + 1), PgsqlManager.dbPort,
                        PgsqlManager.dbUserName);
                    var result = ProcessUtil.ExecuteProcess(PgsqlManager.dbBinDirectory, "pg_upgrade.exe", command);
                    if (result != 0)
                    {
                        // Records the failure so the next call takes the retry path: no folder
                        // move, and the partially built new install reused from partialNewDBPath.
                        configMap["moveFolder"] = false;
                        configMap["IsCompleted"] = false;
                        configMap["partialNewDBPath"] = PgsqlManager.dbRoot;
                        ConfigHelper.Save(DBUpgradeConfigPath, configMap);
                        // Points the product back at the old install in pgsql-old so it can run on
                        // the previous server.
                        ConfigHelper.UpdateConfig(PgsqlManager.dbSettingsFile, "dbRoot",
                            upgradeTempDirectory);
                        PgsqlManager.InitializeClassVariables();
                        // pg_upgrade renames the old cluster's pg_control to pg_control.old once
                        // linking starts; moving it back lets the old cluster start again.
                        var oldCtlFile = reqDbDataDirectory + @"\global\pg_control.old";
                        if (File.Exists(oldCtlFile))
                            File.Move(oldCtlFile, Path.ChangeExtension(oldCtlFile, null));
                        // The thrown exception is caught below, logged, and the method returns
                        // false after authentication is restored.
                        throw new Exception($"Error when upgrading Postgres Database. ErrorLevel: {result}");
                    }
                    
                    isDbUpdateAvailable = false;
                    Log.Info("Successfully Upgraded the Postgres Database.");
                    // On the retry path, the dbRoot override is removed so the default location,
                    // which now holds the upgraded server, is used again.
                    if (!((bool) configMap["moveFolder"]))
                    {
                        ConfigHelper.Save(DBUpgradeConfigPath, configMap);
                        ConfigHelper.RemoveConfig(PgsqlManager.dbSettingsFile, "dbRoot");
                        PgsqlManager.InitializeClassVariables();
                    }

                    // When the old and new authentication methods differ, the password is set
                    // again while trust is still active.
                    if(dbAuthMethod != preAuthMethod) ResetPwd();
                    // IsSuccess is what the plugin controller checks on the next start before
                    // notifying admins and setting IsCompleted.
                    configMap["IsSuccess"] = true;
                    ConfigHelper.Save(DBUpgradeConfigPath, configMap);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    UpdateHBAConfAuth(newDbDataDirectory, "trust", preAuthMethod);
                    UpdateHBAConfAuth(reqDbDataDirectory, "trust", dbAuthMethod);
                    isRunning = false;
                }
            }
            return false;
        }
         
        // During upgrade, pg_hba.conf uses trust authentication, so the connection needs no password
        private static void ResetPwd()
            => _ = PgRun(()=> {
                var connStr = $"Server=localhost;Port={PgsqlManager.dbPort};User Id={PgsqlManager.dbUserName};database={PgsqlManager.dbName};";
                var pgsql = new NpgsqlHelper(connStr);
                // Single quotes in the password are doubled so they stay inside the SQL string
                // literal.
                _ = pgsql.ExecuteNonQuery($"ALTER USER {PgsqlManager.dbUserName} WITH PASSWORD '{PgsqlManager.dbP?.Replace("'", "''")}'");
                Log.Info("Password resetted with new auth method...");
                return true;
            });

        /// <summary>
        /// Starts the server, runs the action, then requests a fast stop and polls every 10 seconds
        /// for up to about 5 minutes; an action that throws counts as false, and the result is
        /// returned even if the server is still running.
        /// </summary>
        internal static bool PgRun(Func<bool> action)
        {
            PgsqlManager.Start(false, false);
            var status = ExceptionUtil.Try(() => action(), false);
            PgsqlManager.Stop(true, "fast");
            var startTime = DateTime.UtcNow; 
            while (PgsqlManager.IsPgSqlRunning())
            {
                if ((DateTime.UtcNow - startTime).TotalMinutes >= 5)
                {
                    break;
                }

                Thread.Sleep(1000 * 10);
                Log.Info("Waiting for Postgres to stop...");
            }

            return status;
        }
        
        /// <summary>
        /// Replaces every occurrence of the source text on non-comment lines, so with md5 to trust
        /// a line ending in md5 ends in trust, and any other md5 text on it changes too.
        /// </summary>
        internal static bool UpdateHBAConfAuth(string dataDirectory, string sourceAuth, string targetAuth)
        {
            Log.Info($"Setting Auth for: {dataDirectory} -- {sourceAuth} -> {targetAuth}");
            try
            {
                var hbaFilePath = dataDirectory + @"\pg_hba.conf";
                string[] lines = File.ReadAllLines(hbaFilePath);
                // A file with a single line or none is rewritten unchanged.
                if (lines.Length > 1)
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (!lines[i].StartsWith("#"))
                        {
                            lines[i] = lines[i].Replace(sourceAuth, targetAuth);
                        }
                    }
                }

                // The file is deleted before the rewrite, so a failed write leaves no pg_hba.conf;
                // errors are logged and give false.
                File.Delete(hbaFilePath);
                File.WriteAllLines(hbaFilePath, lines);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                Log.Info($"Finished setting Auth for: {dataDirectory} -- {sourceAuth} -> {targetAuth}");
            }

            return false;
        }

        /// <summary>
        /// Lets the action registry see a pending, uncompleted upgrade request.
        /// </summary>
        public bool IsConfigured() => IsUpgradeConfigured();

        public ActionInfo GetActionInfo()
        {
            var actionInfo = new ActionInfo()
            {
                Name = "Database Upgrade",
                Title =
                    "ZalmeVan is currently upgrading your database, This process might take a while based on your environment size. You can check back the product later!",
                action = ConfiguredAction.DbUpgrade,
                Description = "upgraded the database",
                HasProgress = true,
            };
            return actionInfo;
        }
    }
}

/*
 * Manages a bundled PostgreSQL server on Windows: it finds its paths, installs and initializes a
 * data directory, starts and stops the server with pg_ctl, creates the product database, and edits
 * postgresql.conf. All state lives in static fields. The static constructor fills them from the
 * plugin's database.config, and every path-based method works from those values. On first install,
 * InstallPgsql runs InitDatabase (initdb plus config edits) and then CreateDatabase, and it always
 * persists settings afterward. On later launches, Initialize stops any server left on the port,
 * runs pending upgrade or restore actions, rewrites the performance settings, and starts the
 * server.
 */
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Pgsql.Debugger;
using Zalmevan.ProductCore.DataBase.Pgsql.Performance;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using Polly;
using System.Diagnostics;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class PgsqlManager
    {
        /// <summary>
        /// Disk kinds that the performance settings are tuned for (SystemSettings.HdType).
        /// </summary>
        public enum HDDTypes
        {
            HDD,
            SSD,
            SAN
        }

        public static string dbRoot;
        public static string dbName;
        public static int dbPort;
        public static string dbUserName;
        public static string dbP;
        internal static string dbDataDirName;
        public static string dbDataDirectory;
        private static string dbLogDirectory;
        private static string dbLogFile;
        internal static string dbSettingsFile;
        internal static string dbBinDirectory;
        private static string dbTempDirectory;
        public static bool IsPgsqlActionConfigured;
        /// <summary>
        /// Checked in the order listed by GetPostgreSqlVersion, and the first entry that is a
        /// prefix of the reported version wins.
        /// </summary>
        private static readonly string[] _supportPostgresVersions;
        private static string defaultPgVersion;
        /// <summary>
        /// Cached result of GetPostgreSqlVersion. ClearCachedPgVersion resets it to null so the
        /// next call runs psql again.
        /// </summary>
        private static string currentPgVersion;
        public static string latestPgVersion;

        public static string authMethod;

        /// <summary>
        /// The order matters here. The Npgsql switches must be set before any connection is made,
        /// and InitializeClassVariables must fill the paths before IsAnyPgsqlActionConfigured and
        /// the other managers use them.
        /// </summary>
        static PgsqlManager()
        {
            _supportPostgresVersions = new[]
            {
                "9.6",
                "10",
                "13",
                "15"
            };
            defaultPgVersion = "9.6";
            authMethod = "scram-sha-256";
            // Npgsql 6 and later: timestamps are read and written as Npgsql 5 did, and infinity
            // values are not turned into DateTime.MinValue/MaxValue (before Npgsql 6, "Convert
            // Infinity DateTime=false" in the connection string).
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            AppContext.SetSwitch("Npgsql.DisableDateTimeInfinityConversions", true);
            Log.Info("Initializing Static Constructor");
            InitializeClassVariables();
            IsPgsqlActionConfigured = IsAnyPgsqlActionConfigured();
        }

        /// <summary>
        /// dbRoot gets its default before LoadSettings, which keeps it unless database.config
        /// overrides it. The log, bin and temp paths are built only after loading, so they follow
        /// an overridden root.
        /// </summary>
        internal static void InitializeClassVariables()
        {
            dbRoot = Zalmevan.Configurations.ProductFolder.installedRoot + "\\pgsql";
            dbSettingsFile = Plugin.Database.configDirectory + "\\database.config";
            LoadSettings();
            ClearCachedPgVersion();


            dbLogDirectory = dbRoot;
            dbLogFile = dbLogDirectory + "\\pgsql.txt";
            dbBinDirectory = dbRoot + "\\bin";
            dbTempDirectory = dbRoot + "\\temp";
        }

        internal static void ClearCachedPgVersion() => currentPgVersion = null;

        /// <summary>
        /// Runs only on first install. The port may move to the next free one, and the data
        /// directory name may change inside InitDatabase, so the finally block saves both even if a
        /// step fails. Errors are logged and tracked, not rethrown.
        /// </summary>
        private static void InstallPgsql(PgsqlPluginStateController pluginController)
        {
            try
            {
                Log.Error("Installing PostgreSql...");
                // Starts the search at the saved or default port (40000), so an occupied port
                // shifts the server to a higher number, and that number is saved.
                dbPort = NetworkUtil.GetNextAvailablePortStartingFrom(dbPort);
                Log.Info("Pgsql portNumber : " + dbPort);
                PluginStateController.UpdateLoadProgress("Setting up Storage Engine...");
                InitDatabase();
                PluginStateController.UpdateLoadProgress("Starting up Storage Engine...");
                PluginStateController.UpdateLoadProgress("Defining Storage Rules...");
                // CreateDatabase either returns true or throws, so each exception lets the general
                // retry policy try again. The init file is written only after a successful run.
                var created = RetryUtil.generalRetryPolicy.Execute(() => CreateDatabase(dbName));
                if (created) Plugin.Database.CreateInitFile();

                Tracker.UpdateAppEvent("PgSql", $"CreateDB - {created}");
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("PgSql", "install - " + e.Message);
                Log.Exception(e);
            }
            finally
            {
                SaveSettings();
            }
        }



        /// <summary>
        /// With toInitialize the method installs, starts and returns, skipping the stop, upgrade,
        /// restore and performance steps. Otherwise it prepares an existing installation.
        /// Exceptions are logged and tracked, never rethrown, so the caller cannot see a failed
        /// start.
        /// </summary>
        public static void Initialize(PgsqlPluginStateController pluginController, bool toInitialize = false)
        {
            try
            {
                DbConfig.currentDbType = DbType.pgSql;
                if (toInitialize == true)
                {
                    InstallPgsql(pluginController);
                    Start();
                    return;
                }

                // A busy port is taken to mean a server is still running from an earlier session,
                // so it is stopped before starting again.
                if (NetworkUtil.IsPortAvailable(dbPort) == false)
                {
                    PluginStateController.UpdateLoadProgress("Stopping already running Storage Engine...");
                    Stop();
                }
                PluginStateController.UpdateLoadProgress("Starting up Storage Engine...");

                // The upgrade runs before the restore, so a configured restore goes into the
                // upgraded server.
                if (IsAnyPgsqlActionConfigured())
                {
                    PgsqlUpdateManager.UpgradePgsqlVersion();
                    PgsqlRestoreManager.RestoreDB();
                }

                // The performance settings are rewritten before Start, so they take effect when
                // the server starts.
                PgsqlPerformanceManager.UpdatePgSqlConfForPerformance(null, OSTypes.Windows, DBAppTypes.Web);

                Start();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent("PgSql", "Initialize - " + ex.Message);
            }
        }

        /// <summary>
        /// The password is never saved. dbRoot is saved only when it differs from the default under
        /// installedRoot, so default installs keep following the install folder if it moves.
        /// </summary>
        internal static void SaveSettings()
        {
            Log.Info("Saving Settings...");

            Dictionary<string, object> map = new Dictionary<string, object>();
            map["dbPort"] = dbPort;
            map["dbUserName"] = dbUserName;
            map["dbName"] = dbName;
            map["dbDataDirName"] = dbDataDirName;
            if (!dbRoot.Equals(Zalmevan.Configurations.ProductFolder.installedRoot + "\\pgsql"))
            {
                map["dbRoot"] = dbRoot;
            }

            ConfigHelper.Save(dbSettingsFile, map);
        }

        /// <summary>
        /// If database.config exists but lacks dbPort, dbName or dbUserName, indexing throws
        /// KeyNotFoundException. A non-numeric port makes int.Parse throw. dbRoot and dbDataDirName
        /// are optional, defaulting to the current root and "data".
        /// </summary>
        private static void LoadSettings()
        {
            Log.Info("Loading Settings...");
            var dict = ConfigHelper.Load(dbSettingsFile);

            if (dict != null)
            {
                dbRoot = dict.ContainsKey("dbRoot") ? dict["dbRoot"].ToString() : dbRoot;
                dbPort = int.Parse(dict["dbPort"].ToString());
                dbName = dict["dbName"].ToString();
                dbUserName = dict["dbUserName"].ToString();
                dbDataDirName = dict.ContainsKey("dbDataDirName") ? dict["dbDataDirName"].ToString() : "data";
            }
            else
            {
                Log.Error(dbSettingsFile + " FILE NOT FOUND");
                dbPort = 40000;
                dbName = "productone";
                dbUserName = "zalmevan";
                dbDataDirName = "data";
            }
            dbP = "<database-password>";
            dbDataDirectory = dbRoot + "\\" + dbDataDirName;

            var latestPgVersionPath = Plugin.Database.configDirectory + "\\latestversion.info";
            // The file's text is used exactly as read, and 15 is used when the file is missing.
            latestPgVersion = File.Exists(latestPgVersionPath) ? File.ReadAllText(latestPgVersionPath) : "15";
        }


        /// <summary>
        /// Uses the same port, user, password and database fields as GetPgEnvVariables, so both
        /// reach the same server and database.
        /// </summary>
        public static string GetConnectionString()
        {
            string connectionString = string.Format("Server=localhost;Port={0};User Id={1};Password={2};database={3};", dbPort, dbUserName, dbP, dbName);
            return connectionString;
        }

        /// <summary>
        /// These are the standard libpq environment variable names, so PostgreSQL command-line
        /// tools started with them connect to this instance without connection arguments.
        /// </summary>
        public static Dictionary<string, string> GetPgEnvVariables()
        {
            return new Dictionary<string, string>
            {
                { "PGHOST", "127.0.0.1" },
                { "PGPORT", dbPort.ToString() },
                { "PGDATABASE", dbName },
                { "PGUSER", dbUserName },
                { "PGPASSWORD", dbP }
            };
        }
        /// <summary>
        /// Each icacls call grants the SID given in its arguments rights on the data directory, and
        /// the /T calls apply them down the tree. Failures are only logged and tracked, so
        /// InitDatabase still goes on to run initdb.
        /// </summary>
        private static void CreateRequiredFolders()
        {
            try
            {
                DirectoryUtil.CreateDirectoryIfNotExist(dbDataDirectory);
                var exePath = "{0}\\system32".FormatWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                var exeName = "icacls.exe";
                ProcessUtil.ExecuteProcess(exePath, exeName, "\"{0}\" /grant *S-1-5-11:(NP)(RX)".FormatWith(dbDataDirectory));
                ProcessUtil.ExecuteProcess(exePath, exeName, "\"{0}\" /T /grant:r *S-1-5-11:(OI)(CI)F".FormatWith(dbDataDirectory));
                ProcessUtil.ExecuteProcess(exePath, exeName, "\"{0}\" /T /C /grant *S-1-5-11:(OI)(CI)(F)".FormatWith(dbDataDirectory));
                DirectoryUtil.CreateDirectoryIfNotExist(dbLogDirectory);
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("PgSql", "CreateDir - " + e.Message);
                Log.Exception(e);
            }
        }

        /// <summary>
        /// The password reaches initdb through a --pwfile in the temp folder. The file is deleted
        /// first so no stale content is left, and deleted again after a successful initdb. The
        /// whole body runs under the general retry policy, and a nonzero initdb exit throws to
        /// trigger another attempt.
        /// </summary>
        internal static void InitDatabase()
        {
            Log.Info("Initializing Database...");
            var dbSecretFile = dbTempDirectory + @"\secret.txt";
            DirectoryUtil.CreateDirectoryIfNotExist(dbTempDirectory);
            FileUtil.DeleteFile(dbSecretFile);
            FileUtil.WriteText(dbSecretFile, dbP, true);
            // Clears the cached version so the auth choice below reads the version from the
            // current bin directory.
            ClearCachedPgVersion();


            RetryUtil.generalRetryPolicy.Execute(() =>
            {
                // initdb needs an empty or missing target directory. If one exists, or this
                // install's server is running, the server is force-stopped and a new GUID-named
                // directory is used instead. The old directory is deleted only in dev mode.
                if (Directory.Exists(dbDataDirectory) || IsPgSqlRunning())
                {
                    Tracker.UpdateAppEvent("PgSql", "initDb - DeleteExisting");
                    Log.Info("Deleting Existing DataDirectory...");
                    
                    try
                    {
                        ForceStop();

                        if (AppConfig.IsDevMode == true)
                            DirectoryUtil.DeleteDirectoryWithRetry(dbDataDirectory);

                        // The new name is persisted by SaveSettings in InstallPgsql's finally
                        // block, and later launches start from it.
                        dbDataDirName = "data-" + RandomUtil.Guid();
                        dbDataDirectory = dbRoot + "\\" + dbDataDirName;

                        Log.Info("Creating New Data Dire - " + dbDataDirName);
                        Tracker.UpdateAppEvent("PgSql", "InitDB - newDataDir -" + dbDataDirectory);
                    }
                    catch (Exception e)
                    {

                        Log.Exception(e);
                    }

                }
                CreateRequiredFolders();

                // PostgreSQL 9.6 has no scram-sha-256 support, so it gets md5. Every other
                // supported version uses the class-wide authMethod.
                var authMethod = GetPostgreSqlVersion() == "9.6" ? "md5" : PgsqlManager.authMethod;
                var args = $"-U {dbUserName} --auth {authMethod} --pwfile \"{dbSecretFile}\"  --pgdata \"{dbDataDirectory}\" --encoding utf8  --no-locale";
                var errorLevel = ProcessUtil.ExecuteProcess(dbBinDirectory, "initdb.exe", args);
                if (errorLevel != 0)
                {
                    Log.Error("errorLevel : {0}".FormatWith(errorLevel));
                    Tracker.UpdateAppEvent("PgSql", $"initDb - Fail -{errorLevel}");
                    throw new Exception();
                }
                FileUtil.DeleteFile(dbSecretFile);
                Log.Info("Database has been initialized");
                Tracker.UpdateAppEvent("PgSql", "initDb - Success");
                // Both steps edit the postgresql.conf that initdb has just created. UpdateConf
                // uncomments logging defaults, and the performance manager then applies its own
                // settings.
                UpdateConf();
                PgsqlPerformanceManager.UpdatePgSqlConfForPerformance(null, OSTypes.Windows, DBAppTypes.Web);
            });
        }

        /// <summary>
        /// Returns false only when the skip marker file exists. Otherwise it returns true,
        /// including after a failed start that was handed to AutoDebugger.pgsqlServer. Monitoring
        /// starts only after pg_ctl exits with 0.
        /// </summary>
        public static bool Start(bool startMonitoring = true, bool isRestart = false)
        {
            var skipFile = Plugin.Essentials.configDirectory+"/skip_schema_update.txt";
            if (File.Exists(skipFile))
            {
                Log.Info("QuickBuild: Skipping...");
                return false;
            }
            
            var verb = isRestart ? "restart" : "start";
            // -w makes pg_ctl wait until the server accepts connections. -o passes "-p <port>" to
            // the server, so the port comes from dbPort, not from postgresql.conf.
            var args = $" --pgdata \"{dbDataDirectory}\" -w -o \" -p {dbPort}\" {verb}";
            var errorCode = ProcessUtil.ExecuteProcess(dbBinDirectory, "pg_ctl.exe", args);
            if (errorCode != 0)
            {
                AutoDebugger.pgsqlServer();
                return true;
            }

            Log.Info("PgSql Server has been started successfully");
            if (startMonitoring)
                PgSqlMonitor.Start(dbDataDirectory);
            return true;
        }

        /// <summary>
        /// mode is passed to pg_ctl -m, fast by default. With waitForExit false, the call does not
        /// wait for pg_ctl to finish. A nonzero pg_ctl exit is only logged and still returns true.
        /// </summary>
        public static bool Stop(bool waitForExit = true, string mode = "fast")
        {
            try
            {
                var skipFile = Plugin.Essentials.configDirectory+"/skip_schema_update.txt";
                if (File.Exists(skipFile))
                {
                    Log.Info("QuickBuild: Skipping...");
                    return false;
                }
                
                if (AppConfig.IsDebugMode) Log.Info(Environment.StackTrace);
                // While the IIS recycle lock file exists, the server is left running and the
                // method reports true.
                if (File.Exists(IISHelper.iisRecycleLockFile)) return true;

                Log.Info("Stoping PgSql Server...");
                var args = $" --pgdata \"{dbDataDirectory}\" -w -m " + mode + " stop";
                var errorCode = ProcessUtil.ExecuteProcess(dbBinDirectory, "pg_ctl.exe", args, waitForExit);
                Log.Info("PgSqlServer is stopped {0} with returnCode:{1}".FormatWith(waitForExit ? "" : "asynchronously", errorCode));
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Uses immediate mode, which skips a clean shutdown. InitDatabase calls it before
        /// abandoning the data directory. Failures return false rather than throwing.
        /// </summary>
        public static bool ForceStop()
        {
            try
            {
                if (AppConfig.IsDebugMode) Log.Info(Environment.StackTrace);
                Log.Enabled($" PgSql pid file found status : {File.Exists(dbDataDirectory + "\\postmaster.pid")}");
                Log.Info("Force Stoping PgSql Server...");
                var args = " --pgdata \"" + dbDataDirectory + "\"  -w -m immediate stop";
                var errorCode = ProcessUtil.ExecuteProcess(dbBinDirectory, "pg_ctl.exe", args);
                Log.Info("PgSqlServer forcefully stopped with return returnCode:{0}".FormatWith(errorCode));
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Accepts only unquoted-style identifiers: a letter or underscore followed by letters,
        /// digits or underscores. For example, "productone" passes, while "my-db", "1db" and null
        /// fail.
        /// </summary>
        private static bool IsSafeIdentifier(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Connects to the built-in postgres database because the target does not exist yet. The
        /// names are checked with IsSafeIdentifier before being put into the DDL text, since CREATE
        /// DATABASE cannot take bound parameters. All exceptions are logged and rethrown, so the
        /// retry policy in InstallPgsql can act on them.
        /// </summary>
        public static bool CreateDatabase(string newDatabaseName)
        {
            try
            {
                Log.Info("Creating Database: " + newDatabaseName);
                string connectionString = string.Format("Server=localhost;Port={0};User Id={1};Password={2};database=postgres", dbPort, dbUserName, dbP);
                NpgsqlConnection connection = new NpgsqlConnection(connectionString);
                try
                {
                    connection.Open();
                }
                catch (Exception)
                {
                    Log.Error("Could not open db connection");
                    Thread.Sleep(1000);
                    Start();
                    Log.Error("Reopening db connection");
                    connection.Open();
                }
                if (!IsSafeIdentifier(newDatabaseName) || !IsSafeIdentifier(dbUserName))
                    throw new ArgumentException("Invalid database or user name");
                NpgsqlCommand command = new NpgsqlCommand($"CREATE DATABASE {newDatabaseName} WITH OWNER = {dbUserName} ENCODING = 'UTF8' CONNECTION LIMIT = -1;", connection);
                // DDL commands report -1 through ExecuteNonQuery, which is why the log line
                // expects -1.
                int result = command.ExecuteNonQuery();
                Log.Info("Create Database Return Status : '{0}' ;Expected Status -1 ".FormatWith(result));
                connection.Close();

                Log.Info($"Database '{newDatabaseName}' has been created");
                return true;
            }
            catch (NpgsqlException ex)
            {
                Log.Exception(ex, $" dbName:{dbName} errorCode:{ex.ErrorCode} errorMsg:{ex.Message} ");
                throw;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
        /// <summary>
        /// Uncomments initdb's default lines only where the text matches exactly, so lines with
        /// other defaults stay unchanged. The two log_directory forms cover both default names.
        /// Debug mode keeps the more verbose message levels. Returns false if the file cannot be
        /// read or written.
        /// </summary>
        public static bool UpdateConf()
        {
            try
            {
                Log.Info("Updating PgSql Conf...");
                var json = dbDataDirectory + "\\postgresql.conf";
                string text = File.ReadAllText(json);

                text = text.Replace("#log_destination", "log_destination");
                text = text.Replace("#logging_collector = off", "logging_collector = on");
                text = text.Replace("#log_directory = 'pg_log'", "log_directory = '../../log/pgsql'");
                text = text.Replace("#log_directory = 'log'", "log_directory = '../../log/pgsql'");
                text = text.Replace("#log_rotation_size = 10MB", "log_rotation_size = 10MB");
                text = text.Replace("#client_min_messages = notice", "client_min_messages = " + (AppConfig.IsDebugMode ? "notice" : "error"));
                text = text.Replace("#log_min_messages = warning", "log_min_messages = " + (AppConfig.IsDebugMode ? "warning" : "fatal"));
                text = text.Replace("#log_min_error_statement = error", "log_min_error_statement = " + (AppConfig.IsDebugMode ? "error" : "fatal"));
                text = text.Replace("#log_truncate_on_rotation = off", "log_truncate_on_rotation = on");
                // Rotation every 60 minutes with an hour-and-minute filename means the same names
                // come back each day. log_truncate_on_rotation then overwrites those files instead
                // of appending.
                text = text.Replace("#log_filename = 'postgresql-%Y-%m-%d_%H%M%S.log'", "log_filename = 'postgresql_server-%H%M.log'");
                text = text.Replace("#log_rotation_age = 1d", "log_rotation_age = 60");

                File.WriteAllText(json, text);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Comments out every active line whose key matches one of the new settings, then appends a
        /// timestamp line and one "key = value" line per setting, so the appended values are the
        /// only active ones. For example, {shared_buffers: "128MB"} turns "shared_buffers = 64MB"
        /// into "#shared_buffers = 64MB" and adds "shared_buffers = 128MB". An optional
        /// system-settings JSON is appended as a comment.
        /// </summary>
        public static bool UpdatePostgreSqlConfFile(Dictionary<string, object> newSettings, PgSqlSystemSettings currentSystemSettings = null)
        {
            try
            {
                var confSettings = GetPostgresqlConfSettings();
                // The keys are joined into a regex alternation without escaping. The key must be
                // followed by a non-alphanumeric character, and lines already starting with # do
                // not match. Each line is lowercased before matching.
                var regex = "^[ ]*[^#]?[ ]*(" + String.Join("|", newSettings.Keys.ToList()) + ")[^a-zA-Z0-9]+.*$";

                int count = confSettings.Length;
                for (int i = 0; i < count; i++)
                {
                    if (Regex.IsMatch(confSettings[i].ToLower(), regex))
                    {
                        confSettings[i] = "#" + (confSettings[i]);
                    }
                }
                var listSettings = confSettings.ToList();
                listSettings.Add("");
                listSettings.Add($"#{DateTime.Now}");
                foreach (var setting in newSettings)
                {
                    listSettings.Add($"{setting.Key} = {setting.Value}");
                }
                if(currentSystemSettings != null) listSettings.Add("#system-config:" + currentSystemSettings.ToJsonString(false));

                confSettings = listSettings.ToArray();

                File.WriteAllLines(dbDataDirectory + "\\postgresql.conf", confSettings);
                Log.Info("PostgreSql.conf - File updated.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same matching as UpdatePostgreSqlConfFile but appends nothing. Once every
        /// active line for a key is commented out, the server falls back to that setting's default
        /// when it next reads the file.
        /// </summary>
        public static bool RemoveKeysFromPostgreSQLConf(params string[] keysToRemove)
        {
            try
            {
                var confSettings = GetPostgresqlConfSettings();
                var regex = "^[ ]*[^#]?[ ]*(" + String.Join("|", keysToRemove.ToList()) + ")[^a-zA-Z0-9]+.*$";

                int count = confSettings.Length;
                for (int i = 0; i < count; i++)
                {
                    if (Regex.IsMatch(confSettings[i].ToLower(), regex))
                    {
                        confSettings[i] = "#" + (confSettings[i]);
                    }
                }
                File.WriteAllLines(dbDataDirectory + "\\postgresql.conf", confSettings);
                Log.Info("PostgreSql.conf - File updated.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false; ;
            }

        }

        /// <summary>
        /// Throws if the file is missing. The callers above catch this and return false.
        /// </summary>
        public static string[] GetPostgresqlConfSettings()
        {
            string[] confSettings = File.ReadAllLines(dbDataDirectory + "\\postgresql.conf");
            return confSettings;
        }

        /// <summary>
        /// The first "major[.minor]" match in psql --version output decides the result. For
        /// example, "psql (PostgreSQL) 13.4" gives "13.4", which starts with "13", so "13" is
        /// cached and returned. "9.6.24" gives "9.6". An unlisted version like "14.1" returns the
        /// default "9.6" without caching, so psql runs again on the next call.
        /// </summary>
        public static string GetPostgreSqlVersion(string binDirectory = null)
        {
            if (!currentPgVersion.IsNullOrEmpty()) return currentPgVersion;

            var version = ProcessUtil.GetProcessOutput(binDirectory ?? dbBinDirectory, "psql.exe", "--version");
            Log.Info("PostgreVersion: " + version);

            try
            {
                var versionNumber = Regex.Match(version, @"([0-9]+)([.][0-9]+)?").Groups[0].Value;

                foreach (var supportPostgresVersion in _supportPostgresVersions)
                {
                    if (versionNumber.StartsWith(supportPostgresVersion.ToString()))
                    {
                        currentPgVersion = supportPostgresVersion;
                        return supportPostgresVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "9.6";
            }
            return defaultPgVersion;
        }

        /// <summary>
        /// Matches only postgres processes whose main module lies under this install's bin folder,
        /// so servers from other installations are ignored. Reading Modules can throw for processes
        /// that cannot be inspected, and those are skipped. Any other failure gives false.
        /// </summary>
        public static bool IsPgSqlRunning()
        {
            Log.Info("Testing Pgsql Process Running Status");
            try
            {
                Process[] processesByName = Process.GetProcessesByName("postgres");
                if (processesByName.Length != 0)
                {
                    foreach (Process process in processesByName)
                    {
                        try
                        {
                            string fileName = process.Modules[0].FileName;
                            Log.Info(fileName ?? "");
                            if (fileName.StartsWith(dbBinDirectory))
                            {
                                return true;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        public static bool IsAnyPgsqlActionConfigured()
        {
            return PgsqlRestoreManager.IsRestoreConfigured() || PgsqlUpdateManager.IsUpgradeConfigured();
        }

        /// <summary>
        /// pg_reload_conf asks the running server to reread its config files. The method pauses one
        /// second before returning, and errors are logged and give false.
        /// </summary>
        internal static bool ReloadConfig()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    string sql = "SELECT pg_reload_conf()";
                    session.CreateSQLQuery(sql)
                        .ExecuteUpdate();
                    Log.Info("PostgreSQL configuration reload initiated successfully.");
                    Thread.Sleep(1000);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }
        /// <summary>
        /// Skipped for 9.6. Also does nothing when the server's password_encryption already equals
        /// newAuth, or when the conf file lacks that key. Returns false only on an exception.
        /// </summary>
        public static bool UpdateAuthMethod(string oldAuth ,string newAuth)
        {
            try
            {
                string version = GetPostgreSqlVersion();
                if(version != "9.6")
                {
                    using (var session = DBService.GetSession(false))
                    {
                        var password_encrypt_method = session.CreateSQLQuery("show password_encryption").UniqueResult<string>();
                        if (password_encrypt_method != newAuth)
                        {
                            var postgresqlConf = dbDataDirectory + "\\postgresql.conf";
                            string text = File.ReadAllText(postgresqlConf);
                            if(!text.Contains("password_encryption"))
                            {
                                Log.Info("Invalid postgres config found. Hence aborting the process");
                                return true;
                            }
                            
                            // Only the commented default line "#password_encryption = <oldAuth>"
                            // is replaced, so an already active line with another value stays
                            // unchanged.
                            text = text.Replace("#password_encryption = "+ oldAuth, "password_encryption = "+ newAuth);
                            File.WriteAllText(postgresqlConf, text);
                            PgsqlUpdateManager.UpdateHBAConfAuth(dbDataDirectory, oldAuth, newAuth);
                            ReloadConfig();

                            if (!IsSafeIdentifier(dbUserName))
                                throw new ArgumentException("Invalid user name");
                            // The password is set again after the reload so the server stores it
                            // in the newly active format. Single quotes are doubled to keep the
                            // literal intact.
                            var sql = $"ALTER USER {dbUserName} WITH PASSWORD '{dbP.Replace("'", "''")}'";
                            session.CreateSQLQuery(sql).ExecuteUpdate();
                            Log.Info("Successfully updated new auth method." + oldAuth + " -> " + newAuth);

                        }
                    }
                    return true;
                }
                return true;
            } catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}

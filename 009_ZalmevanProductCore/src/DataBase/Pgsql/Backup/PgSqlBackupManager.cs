/*
 * Runs a PostgreSQL backup for one backup config. BackupDB builds a manager, sets the temp and
 * destination paths, picks the tables for the config's group, runs pg_dump into a temp file,
 * encrypts that into a zip in the destination folder, and records the outcome. The manager's
 * fields (paths, table switches, error text) are filled by SetFilePaths, SetTables and ExecuteDump
 * and read back by BackupDB, so SetFilePaths must run before the paths are used and SetTables
 * before ExecuteDump. While pg_dump runs, each output line goes through the inherited progress
 * tracker, whose stage total is the count of public tables. Afterwards the config's run times are
 * updated, a stat row is inserted and old backups are cleaned up.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Backup;

public class PgsqlBackupManager : PgsqlProgressTracker
{
    /// <summary>
    /// Glob-style view name patterns left out of every dump; GetViewExclusionArgs turns them into
    /// SQL LIKE filters to find the views they miss, and also passes them to pg_dump as -T
    /// patterns.
    /// </summary>
    private static readonly string[] bulkViewPatterns = { "*_view", "intermediate_view*", "dynamic_class*", "joinedsubclass*" };

    /// <summary>
    /// Destination folder: &lt;location&gt;/Backup/OnDemand or Scheduled/&lt;configName&gt;.
    /// </summary>
    private string backupDir;
    private string tempDir;
    /// <summary>
    /// Base name with no extension, shared by the temp dump and, with .zip added, the encrypted
    /// file.
    /// </summary>
    private string fileName;
    /// <summary>
    /// Tail of pg_dump's error output from 'pg_dump: error' on; stays null when that text is
    /// absent, and becomes the stat's errorReason on failure.
    /// </summary>
    private string errorMsg;
    /// <summary>
    /// pg_dump -t switches built by SetTables; an empty string means no table filter.
    /// </summary>
    private string filteredTablesList;
    private PgsqlBackupConfig backupConfig;
    /// <summary>
    /// Upper bound on the length of the -T argument string; above it, views are left in the dump
    /// instead of being excluded.
    /// </summary>
    private const int MaxViewExclusionArgsLength = 30000;

    /// <summary>
    /// Leaves backupConfig null; ExecuteDump copes with that (data-only off), but SetFilePaths and
    /// SetTables dereference it.
    /// </summary>
    public PgsqlBackupManager() { }
    public PgsqlBackupManager(PgsqlBackupConfig backupConfig) { this.backupConfig = backupConfig; }
    public static string GetBackupUrl() => ProductInfo.GetConfiguredEndpoint() + "#/backup";

    private void SetFilePaths(bool manual = false)
    {
        // A manual run goes to the OnDemand subfolder, any other run to Scheduled.
        var manualorscheduled = manual ? "OnDemand" : "Scheduled";
        backupDir = Path.Combine(backupConfig.getbackupLocation, "Backup",manualorscheduled, backupConfig.configName);
        // One temp folder per config: a config runs once at a time (TaskManager), and its next run
        // still clears what a failed run left behind.
        tempDir = Path.Combine(backupConfig.getbackupLocation, "Backup", "temp", backupConfig.configId.ToString());
        // Uses the local clock with 12-hour hh plus an AM/PM marker, so the tt part keeps morning
        // and evening runs apart.
        fileName = backupConfig.configName + "Backup" + DateTime.Now.ToString("yyyy- MM-dd--hh-mm-ss-tt");
    }
    

    public void SetTables()
    {
        var tablesToExclude = new StringBuilder();
        var tablesToInclude = string.Empty;
        // The Full config dumps the whole database; any other config name is treated as a backup
        // group name.
        if (backupConfig.configName != $"{BackupType.Full}")
        {
            // Each type tagged for the group adds ' -t <table>', so two tagged types give ' -t a
            // -t b' with their NHibernate table names.
            var tablesList = GetTablesList(backupConfig.configName);//to include
            foreach (var table in tablesList)
            {
                //HACK: To get the table Name in NhibernatePersistentManager Format!
                tablesToExclude.Append($" -t {PersistentManager.NHibernatePersistentManager.GetTableName(table)}");
            }
            tablesToInclude = tablesToExclude.ToString();
        }

        // A group with no tagged types also yields an empty string, so pg_dump then runs with no
        // -t switch.
        filteredTablesList = tablesToInclude;
    }
    
    /// <summary>
    /// Scans every type of every loaded assembly for the Backup attribute (not inherited) and keeps
    /// those whose group list holds groupName exactly, case-sensitive.
    /// </summary>
    public static List<Type> GetTablesList(string groupName)
    {   
        var tableTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => assembly.GetTypes(),
                (assembly, type) => new { assembly, type })
            .Where(a => a.type.IsDefined(typeof(Backup), false))
            .Where(a=> a.type.GetCustomAttribute<Backup>().groupname.Contains(groupName))
            .Select(a => a.type)
            .ToList();
        return tableTypes;
    }
    
    private static string GetViewExclusionArgs()
    {
        try
        {
            // '_' is a LIKE wildcard, so it is escaped, and '*' becomes '%'; for example '*_view'
            // becomes '%\_view'.
            var bulkPatterns = bulkViewPatterns.Select(p => p.Replace("_", "\\_").Replace("*", "%"));
            var bulkFilter = string.Join(" and ", bulkPatterns.Select(p => $"c.relname not like '{p}'"));
            // Lists views and materialized views (relkind v, m) in the public schema that none of
            // the bulk patterns cover.
            var sql =
                "select c.relname::text\r\n                from pg_class c join pg_namespace n on n.oid = c.relnamespace\r\n                where n.nspname = 'public'\r\n                  and c.relkind in ('v','m')\r\n                  and " +
                bulkFilter;
            var nameHelper = new NpgsqlHelper(null);
            var remainingViews = nameHelper.GetList(sql, reader => reader.GetString(0));
            // Bulk patterns and the remaining names each become ' -T "public.<name>"', so pg_dump
            // leaves out public views matched by a pattern or listed by the query.
            var exclusions = string.Concat(bulkViewPatterns.Concat(remainingViews)
                .Select(name => $" -T \"public.{name}\""));
            // An argument string over the limit falls back to an empty string, and the views are
            // then included in the dump.
            if (exclusions.Length > MaxViewExclusionArgsLength)
            {
                Log.Warn($"Including views in backup: exclusion args too long ({exclusions.Length}/{MaxViewExclusionArgsLength} chars, {remainingViews.Count} views not matched by bulkViewPatterns)");
                return string.Empty;
            }
            return exclusions;
        }
        catch (Exception e)
        {
            // A failed lookup also falls back to including views.
            Log.Exception(e, "Including views in backup: failed to fetch view list", true);
            return string.Empty;
        }
    }
    public bool ExecuteDump(string backupFile, string tbl = "")
    {
        // The compression level comes from the cache only once the cache is initialized; an unset
        // value or an uninitialized cache gives -Z1.
        var compressionLevel = CacheManager.GetInitializationStatus() ? CacheManager.Get<int?>("config-compression-level") ?? 1 : 1;// used 1(default) as fallback value here
        // With no config, or isDataOnly false, schema and data are dumped; -a limits the dump to
        // data.
        var isDataOnly = backupConfig?.isDataOnly ?? false;
        var dataOnlyArg = isDataOnly ? "-a" : string.Empty;
        // Must come before the run: it counts the tables and zeroes the stage counts that
        // HandleLogLine then advances.
        this.InitProgressTracker();
        // -Fc writes the custom archive format, -Z sets the level, -w never prompts for a
        // password, and -v emits the per-table lines the progress tracker matches; tbl carries the
        // -t switches.
        var result = ProcessUtil.Execute(
            PgsqlManager.dbBinDirectory,
            "pg_dump.exe",
            $" -Fc -Z{compressionLevel} -w {tbl} {GetViewExclusionArgs()} {dataOnlyArg} -f \"{backupFile} \" -v  ",
            true,
            true,
            envVariables: PgsqlManager.GetPgEnvVariables(), logEvent: HandleLogLine
        );
        var exitCode = result.ErrorLevel;
        var errorMsgCmd = result.ErrorMsg;
        // Keeps only the text from the first 'pg_dump: error' on, matched case-insensitively.
        var index = errorMsgCmd.IndexOf("pg_dump: error", StringComparison.OrdinalIgnoreCase);
        if (index != -1)
            errorMsg = errorMsgCmd.Substring(index);
        // Success is judged by exit code alone, not by whether an error line was seen.
        if (exitCode != 0)
        {
            Log.Error($"Error when performing DbBackup. ErrorLevel: {exitCode}");
            return false;
        }
        Log.Info("SuccessFully performed DbBackup");
        return true;
    }
    
    public static void BackupDB(PgsqlBackupConfig backupConfig, Dictionary<string, object> additionalInfo = null)
    {
        try
        {
            // A non-empty additionalInfo marks an on-demand run (BackupMethod value 1); null or
            // empty means scheduled (0).
            var isManual = !additionalInfo.IsNullOrEmpty();
            BackupMethod backupMethod = (BackupMethod)(isManual ? 1 : 0);

            // Start and Finish on the current task context bracket the run, so its task detail
            // holds the start and end times read below.
            TaskInfo taskContext = TaskContext.GetCurrent();
            taskContext.Start();

            var isSuccessful = false;
            var isEncryptionSuccessful = false;
            PgsqlBackupManager backupManager = new PgsqlBackupManager(backupConfig);

            backupManager.SetFilePaths(isManual);

            //Create Temp File
            var backupFile = Path.Combine(backupManager.tempDir, backupManager.fileName);
            DirectoryUtil.CreateDirectoryIfNotExist(backupManager.tempDir);

            //Added Filtered Tables to manager,
            backupManager.SetTables();
            //use below for ExecuteDump
            isSuccessful = backupManager.ExecuteDump(backupFile, backupManager.filteredTablesList);

            // Destination is backupDir/fileName with the extension set to .zip; the stat records
            // this path whether or not the dump succeeded.
            var encryptedFilePath =
                Path.ChangeExtension(Path.Combine(backupManager.backupDir, backupManager.fileName), "zip");
            // Encryption runs only after a successful dump, and the run counts as successful only
            // when both steps succeed.
            if (isSuccessful)
            {
                //Encrypt
                isEncryptionSuccessful = EncryptionHelper.EncryptBackup(backupFile, encryptedFilePath,
                    EncryptionHelper.GetFullKey(backupConfig.encryption.Key));
            }

            // Send Notification
            var notifType = isEncryptionSuccessful ? NotifyType.onSuccess : NotifyType.onError;
            // Mail goes out on every failure, and on success only when sendMailOnlyForFailure is
            // false.
            if (!backupConfig.sendMailOnlyForFailure || !isEncryptionSuccessful)
                BackupHelper.ExecuteNotify(backupConfig, notifType == NotifyType.onSuccess ? (int)BackupHelper.MailTemplates.BackupSuccess : (int)BackupHelper.MailTemplates.BackupFailed,
                    new Dictionary<string, object>
                    {
                        { "backupReportUrl", GetBackupUrl() },
                        { "backupMethod", backupMethod.ToString().ToLower() },
                    });
            // The temp dump is removed after encryption, whatever the outcome.
            DirectoryUtil.DeleteDirectoryWithRetry(backupManager.tempDir);

            //TaskManagement
            taskContext.Finish(new TaskResult(isEncryptionSuccessful, taskContext.progressInfo));
        
            //Update Backup Config
            TaskDetail taskDetail = taskContext.taskDetail;
            // These times come from the task detail filled by Finish, so these lines must follow
            // it.
            backupConfig.lastExecutedTime = taskDetail.endTime;
            backupConfig.nextRunTime = taskContext.nextSchedule;
            DBService.Update(backupConfig);

            // Create A BackupStat
            var retentionDays  = (additionalInfo?.GetValueOrDefault("retentionDays")) as long?;
            // backupType stores the configId, the same value RegisterLatestBackupStat puts in the
            // info file name; a manual run needs a 'description' entry in additionalInfo.
            var pgsqlBackupStat = new PgsqlBackupStat
            {
                reportDate = taskDetail.startTime,
                startedTime = taskDetail.startTime,
                finishedTime = taskDetail.endTime,
                duration = (long)taskDetail.timeTaken,
                backupType = backupConfig.configId,
                resultStatus = isEncryptionSuccessful,
                backupFile = encryptedFilePath,
                takenBy = taskDetail.executor,
                key = backupConfig.encryption.Key,
                containsOnlyData = backupConfig.isDataOnly,
                isEncrypted = backupConfig.encryption.isEnabled,
                backupMethod = (int)backupMethod,
                description = isManual ? additionalInfo["description"].ToString() : "Scheduled Backup",
                expiryDate = retentionDays == null ? null : DateTime.UtcNow.AddDays(retentionDays.Value), 
                buildVersion = InstallationConfig.productVersion
            };
            // Size, checksum and health are read from the encrypted file, and the latest-backup
            // record is written, only for a successful run; a failure stores the pg_dump error
            // text instead.
            if (isEncryptionSuccessful)
            {
                pgsqlBackupStat.fileSize = new FileInfo(encryptedFilePath).Length;
                pgsqlBackupStat.fileCheckSum = FileUtil.GetFileChecksum(encryptedFilePath);
                pgsqlBackupStat.fileHealth = (int)BackupHealth.Healthy;
                pgsqlBackupStat.lastVerified = DateTime.UtcNow;
                pgsqlBackupStat.RegisterLatestBackupStat();
            }
            else
                pgsqlBackupStat.errorReason = backupManager.errorMsg;
            DBService.Insert(pgsqlBackupStat, false);

            // Old backups are cleaned up only after the new stat is inserted.
            BackupHelper.CleanUpOldBackup(backupConfig);
        }
        catch (Exception e)
        {
            // Any exception is logged and swallowed, so the rest of that run is skipped and the
            // caller sees no error.
            Log.Exception(e);
        }
    }
    /// <summary>
    /// The stage total is the number of ordinary tables (relkind 'r') counted over the whole public
    /// schema.
    /// </summary>
    protected override Dictionary<string, int> CalculateTotalStages()
    {
        var helper = new NpgsqlHelper(PgsqlManager.GetConnectionString());
        var query = "SELECT COUNT(*) " +
                    " FROM pg_class c " +
                    "JOIN pg_namespace n ON n.oid = c.relnamespace " +
                    "WHERE c.relkind = 'r' " +
                    "AND n.nspname = 'public'";
        int totalTable = helper.ExecuteScalar<int>(query);
        return new Dictionary<string, int>() { { "Dumping Table Data", totalTable } };
    }

    /// <summary>
    /// The single pattern matches pg_dump's verbose per-table line, so each dumped table advances
    /// 'Dumping Table Data' by one; the value must equal the stage name from CalculateTotalStages.
    /// </summary>
    protected override void InitializeLogPatterns()
    {
        this.LogPatternMap = new Dictionary<string, string>()
        {
            { "dumping contents of table", "Dumping Table Data" }
        };
    }
}

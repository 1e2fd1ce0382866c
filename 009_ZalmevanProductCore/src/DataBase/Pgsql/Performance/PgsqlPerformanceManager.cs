/*
 * Recomputes PostgreSQL tuning values from this machine's RAM, logical CPU count, disk type and
 * server version, and rewrites postgresql.conf when those inputs differ from the ones recorded in
 * the file. UpdatePgSqlConfForPerformance builds a PgSqlSystemSettings snapshot and trims its CPU
 * and RAM through OptimizeCPUAndRAMValues. It then reads the previous snapshot from a
 * "#system-config:" comment line and compares the two with the custom Equals. On a difference,
 * every setting is sized from the trimmed figures and the dbType argument and passed, with the
 * snapshot, to PgsqlManager.UpdatePostgreSqlConfFile.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Performance
{
    /// <summary>
    /// Check whether the metioned system resource details are changed and update the config gile accordingly
    /// </summary>
    public class PgsqlPerformanceManager
    {

        /// <summary>
        /// Returns true when no write is needed: RAM is unknown, or the snapshot is unchanged and
        /// the file passes IsConfigValid. Otherwise it returns the result of the file update, or
        /// false if anything throws. The sizing formulas below switch on the dbType argument; the
        /// DBAppType detected by GetSuitableDBAppType is only stored and compared, not used for
        /// sizing.
        /// </summary>
        public static bool UpdatePgSqlConfForPerformance(string hdType = null, OSTypes osType = OSTypes.Windows, DBAppTypes dbType = DBAppTypes.Web)
        {
            try
            {
                // A RAM size of 0 GB would zero every memory setting below, so the file is left
                // alone and the call still counts as a success.
                if (WindowsUtil.SystemRAMSizeInGB.Equals(default))
                {
                    Log.Info("Skipping update of postgresql.config settings - invalid allocation of  RamSize.");
                    return true;
                }

                // OptimizeCPUAndRAMValues runs before anything else reads RamSize and CpuNum.
                // Every later calculation, and the stored snapshot, therefore use the reduced
                // figures rather than the raw hardware values.
                PgSqlSystemSettings systemSettings = new PgSqlSystemSettings()
                {
                    LastModifiedDate = DateTime.Now,
                    DbVersion = PgsqlManager.GetPostgreSqlVersion(),
                    RamSize = WindowsUtil.SystemRAMSizeInGB,
                    CpuNum = WindowsUtil.LogicalProcessorCount(),
                    HdType = hdType,
                    DBAppType = GetSuitableDBAppType(),
                    ResourceUsageMode = GetResourceUsageMode(),
                }.OptimizeCPUAndRAMValues();

                Log.Enabled($"--DB Version: {systemSettings.DbVersion} -- RAM: {systemSettings.RamSize} GB -- Logical CPU count: {systemSettings.CpuNum} -- App Type: {systemSettings.DBAppType} -- ResourceUsageMode: {systemSettings.ResourceUsageMode}");

                // The server version arrives as text such as "9.6" or "13". The float form drives
                // the >= 10 and >= 11 feature checks below, while the string itself drives the
                // exact-match switch.
                float dbversionF = default;
                try
                {
                    // InvariantCulture keeps "9.6" parsing as nine point six on machines whose
                    // locale uses a comma as the decimal separator.
                    dbversionF = float.Parse(systemSettings.DbVersion, CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Log.Enabled("Setting DB version to 9. This may cause performance issues. Need to resolve when found.");
                    dbversionF = 9;
                }
                // Truncates the version, so "9.6" becomes 9; this value is only logged.
                int dbversion = (int)dbversionF;

                Log.Enabled("Verifying intdbv - " + dbversion);

                // The raw file lines are read once and reused, both to recover the previous
                // snapshot and by IsConfigValid.
                string[] postgreSqlSettings = PgsqlManager.GetPostgresqlConfSettings();
                var previousSettings = GetSystemSettingsFromPgsqlConf(postgreSqlSettings);
                // The disk type comes from the caller if given, else from the previously stored
                // snapshot, else "HDD". It is set before the comparison below, so a newly passed
                // disk type counts as a change.
                systemSettings.HdType = hdType ?? previousSettings?.HdType ?? "HDD";

                Log.Info($"DB Version: {systemSettings.DbVersion} -- RAM: {systemSettings.RamSize} GB -- Logical CPU count: {systemSettings.CpuNum} -- HD Type: {systemSettings.HdType} -- App Type: {systemSettings.DBAppType}");

                //Skip if no change is found in total RAM and CPU number
                if (systemSettings.Equals(previousSettings) && IsConfigValid(postgreSqlSettings, systemSettings))
                {
                    Log.Info("Skipping update of postgresql.config settings - No change found in system settings or database.");
                    return true;
                }

                // IsConfigValid runs only when the snapshots are equal, because && stops at the
                // first false; a changed snapshot goes straight to a rewrite without scanning for
                // bad lines.
                Log.Info($"SystemSettings: {systemSettings}");
                Log.Info($"PreviousSettings: {previousSettings}");
                Log.Info("Changes found in System Settings. Going to update postgresql.conf");

                //Update PgSQL Configuration Settings                
                try
                {
                    // These start from per-version defaults. When more than one CPU is available,
                    // the CPU-based block further down overrides them.
                    int max_worker_processes = 0;
                    long maxParallelWorkersPerGather = 0;
                    int maxParallelWorkers = 0;

                    // The match is on the exact version string, so a version such as "14" or "9.5"
                    // falls to default and leaves all three at 0.
                    switch (systemSettings.DbVersion)
                    {
                        case "9.6":
                            max_worker_processes = (int)8; //9.6 
                            break;

                        case "10":
                        case "11":
                        case "12":
                        case "13":
                            max_worker_processes = (int)8;
                            maxParallelWorkersPerGather = 2;
                            maxParallelWorkers = (int)8;
                            break;

                        default:
                            break;
                    }

                    // Connection limit per workload type. The value also divides the memory left
                    // for work_mem, so fewer connections give each query more sort memory.
                    int maxConnections = new Func<int>(() =>
                    {
                        return dbType switch
                        {
                            DBAppTypes.Web => 200,
                            DBAppTypes.OLTP => 300,
                            DBAppTypes.DW => 40,
                            DBAppTypes.Desktop => 20,
                            DBAppTypes.Mixed => 100,
                            _ => 100
                        };
                    })();

                    // RAM is held in whole GB, and all sizes below are in KB. For example, 15 GB
                    // becomes 15 × 1024 × 1024 = 15,728,640 KB.
                    long totalMemoryInKb = systemSettings.RamSize * 1024 * 1024L;

                    //Setting Shared Buffers
                    long sharedBuffers = new Func<long>(() =>
                    {
                        // shared_buffers is a quarter of RAM for most workloads and a sixteenth
                        // for Desktop. Example: 15,728,640 KB / 4 = 3,932,160 KB.
                        long sharedBuffers = 0;
                        switch (dbType)
                        {
                            case DBAppTypes.Web:
                            case DBAppTypes.OLTP:
                            case DBAppTypes.DW:
                                sharedBuffers = (long)Math.Floor(totalMemoryInKb / 4.0);
                                break;

                            case DBAppTypes.Desktop:
                                sharedBuffers = (long)Math.Floor(totalMemoryInKb / 16.0);
                                break;

                            case DBAppTypes.Mixed:
                            default:
                                sharedBuffers = (long)Math.Floor(totalMemoryInKb / 4.0);
                                break;
                        }

                        //Only applicable for web and windows
                        if (osType.Equals(OSTypes.Windows) && systemSettings.DbVersion.Equals("9.6"))
                        {
                            // On Windows with version 9.6 the buffer is capped at 524,288 KB,
                            // whatever the workload. The earlier 3,932,160 KB example would drop
                            // to this cap.
                            const int winWebAppMaxSharedBuffer = 524288;    //In KB                            
                            if (sharedBuffers > winWebAppMaxSharedBuffer) sharedBuffers = winWebAppMaxSharedBuffer;    //Max 512 MB on Windows for PgSQL Version 9.6
                        }

                        return sharedBuffers;
                    })();

                    //Setting Cache size
                    long effectiveCacheSize = new Func<long>(() =>
                    {
                        // effective_cache_size is three quarters of RAM except for Desktop, which
                        // gets a quarter. Example: 15,728,640 × 3 / 4 = 11,796,480 KB.
                        return dbType switch
                        {
                            DBAppTypes.Web or DBAppTypes.OLTP or DBAppTypes.DW => (long)Math.Floor(totalMemoryInKb * 3 / 4.0),
                            DBAppTypes.Desktop => (long)Math.Floor(totalMemoryInKb / 4.0),
                            _ => (long)Math.Floor(totalMemoryInKb * 3 / 4.0)
                        };
                    })();


                    //Setting Maintenance work memory
                    long maintenanceWorkMem = new Func<long>(() =>
                    {
                        // Web and OLTP take a sixteenth of RAM and DW an eighth. Desktop falls
                        // through to default and also gets a sixteenth.
                        long maintenanceWorkMem = 0;

                        switch (dbType)
                        {
                            case DBAppTypes.Web:
                            case DBAppTypes.OLTP:
                                maintenanceWorkMem = (long)Math.Floor(totalMemoryInKb / 16.0);
                                break;

                            case DBAppTypes.DW:
                                maintenanceWorkMem = (long)Math.Floor(totalMemoryInKb / 8.0);
                                break;

                            case DBAppTypes.Mixed:
                            default:
                                maintenanceWorkMem = (long)Math.Floor(totalMemoryInKb / 16.0);
                                break;
                        }

                        // The figure is capped at 2,048,000 KB, and on Windows it is set 1,024 KB
                        // lower, to 2,047,000 KB. With 15 GB and Web, 983,040 KB stays under the
                        // cap unchanged.
                        const long winWebAppMax = 2048000;  //In KB                        
                        if (maintenanceWorkMem > winWebAppMax)
                        {
                            if (osType.Equals(OSTypes.Windows))
                            {
                                // Applies only when the computed value exceeded the cap, so
                                // smaller values are kept as they are on every OS.
                                maintenanceWorkMem = winWebAppMax - 1024;
                            }
                            else
                            {
                                maintenanceWorkMem = winWebAppMax;
                            }
                        }

                        return maintenanceWorkMem;
                    })();

                    //Setting minimal WAL size
                    long minWalSize = new Func<long>(() =>
                    {
                        // The multiplier turns a megabyte count into KB. Web gets 1,048,576 KB,
                        // i.e. 1 GB, and an unknown type gets 0.
                        const long minWalMbSizeIn1k = 1024;
                        return dbType switch
                        {
                            DBAppTypes.Web => 1024 * minWalMbSizeIn1k,
                            DBAppTypes.OLTP => 2048 * minWalMbSizeIn1k,
                            DBAppTypes.DW => 4096 * minWalMbSizeIn1k,
                            DBAppTypes.Desktop => 100 * minWalMbSizeIn1k,
                            DBAppTypes.Mixed => 1024 * minWalMbSizeIn1k,
                            _ => 0
                        };
                    })();

                    //Setting Maximum WAL size
                    long maxWalSize = new Func<long>(() =>
                    {
                        // Same MB-to-KB scaling as min_wal_size; each type's maximum is a multiple
                        // of its minimum, e.g. Web 4 GB against 1 GB.
                        const long maxWalMbSizeIn1k = 1024;
                        return dbType switch
                        {
                            DBAppTypes.Web => 4096 * maxWalMbSizeIn1k,
                            DBAppTypes.OLTP => 8192 * maxWalMbSizeIn1k,
                            DBAppTypes.DW => 16384 * maxWalMbSizeIn1k,
                            DBAppTypes.Desktop => 2048 * maxWalMbSizeIn1k,
                            DBAppTypes.Mixed => 4096 * maxWalMbSizeIn1k,
                            _ => 0
                        };
                    })();

                    //Setting Checkpoint_Completion_Target value
                    string checkPointCompletionValue = new Func<string>(() =>
                    {
                        // Constant for every workload, kept as text so it is written literally as
                        // "0.9".
                        return "0.9";
                    })();

                    //Setting WAL Buffers
                    long walBuffers = new Func<long>(() =>
                    {
                        // wal_buffers is 3 % of shared_buffers, clamped to between 32 KB and
                        // 16,384 KB. Example: 3,932,160 KB gives 117,964, which is capped at
                        // 16,384.
                        long walBuffers = (long)Math.Floor(3 * sharedBuffers / 100.0);
                        const long max = 16384;
                        if (walBuffers > max) walBuffers = max;
                        const long min = 14336;
                        // Values between 14,336 and 16,384 are rounded up to 16,384. For example,
                        // 524,288 KB of shared buffers gives 15,728, which becomes 16,384, while
                        // 100,000 KB gives 3,000 and is kept.
                        if (walBuffers > min && walBuffers < max) walBuffers = max;
                        if (walBuffers < 32) walBuffers = 32;

                        return walBuffers;
                    })();

                    //Setting Default Statistics Target
                    int defaultStatisticsTarget = new Func<int>(() =>
                    {
                        // DW gets a larger statistics sample (500) than the other types (100); an
                        // unknown type gets 0.
                        return dbType switch
                        {
                            DBAppTypes.Web => 100,
                            DBAppTypes.OLTP => 100,
                            DBAppTypes.DW => 500,
                            DBAppTypes.Desktop => 100,
                            DBAppTypes.Mixed => 100,
                            _ => 0
                        };
                    })();

                    //Setting Random_Page_Cost Values
                    string randomPageCost = new Func<string>(() =>
                    {
                        // The comparison is against the enum name as text, so only the exact
                        // string "HDD" gets the rotating-disk cost of 4. SSD, SAN or any other
                        // text gets 1.1.
                        if (systemSettings.HdType.Equals(PgsqlManager.HDDTypes.HDD.ToString()))
                            return "4";
                        else
                            return "1.1";
                    })();

                    //Setting Effective_IO_Concurrency Values
                    int effectiveIoConcurrency = new Func<int>(() =>
                    {
                        // Matched by enum name; an unrecognised disk type yields 0. The value is
                        // only written on systems other than Windows and OSX, as shown below.
                        return systemSettings.HdType switch
                        {
                            nameof(PgsqlManager.HDDTypes.HDD) => 2,
                            nameof(PgsqlManager.HDDTypes.SSD) => 200,
                            nameof(PgsqlManager.HDDTypes.SAN) => 300,
                            _ => 0
                        };
                    })();

                    // Records which parallel settings were computed from the CPU count; work_mem
                    // checks it to choose its divisor.
                    List<string> parallelSettingsValue = new List<string>();
                    long maintenanceParallelWorkersValue = 0;

                    //Checking whether CPU number is greater than 1
                    if (systemSettings.CpuNum > 1)
                    {
                        // Uses the trimmed CPU count, not the hardware count. Example: 6 CPUs give
                        // 6 worker processes and ceil(6 / 2) = 3 workers per gather.
                        max_worker_processes = systemSettings.CpuNum;
                        maxParallelWorkersPerGather = (long)Math.Ceiling(systemSettings.CpuNum / 2.0);
                        parallelSettingsValue.AddMany(new[] { "maxWorkerProcesses", "maxParallelWorkersPerGather" });

                        // Workers per gather are capped at 4 except for DW. With 12 CPUs, Web gets
                        // 4, while DW keeps ceil(12 / 2) = 6.
                        if (dbType != DBAppTypes.DW && maxParallelWorkersPerGather > 4)
                        {
                            maxParallelWorkersPerGather = 4;
                        }

                        // maxParallelWorkers is only filled in from version 10, but it is added to
                        // the file only for versions above 10, further down.
                        if (dbversionF >= 10)
                        {
                            maxParallelWorkers = systemSettings.CpuNum;
                            Log.Enabled("maxParallelMaintenanceWorkers is applied for db version: " + dbversionF);
                            parallelSettingsValue.Add("maxParallelWorkers");
                        }
                        // From version 11, maintenance workers are half the CPUs rounded up,
                        // capped at 4. For example, 6 CPUs give 3 and 10 CPUs give 4.
                        if (dbversionF >= 11)
                        {
                            maintenanceParallelWorkersValue = (long)Math.Ceiling(systemSettings.CpuNum / 2.0);
                            if (maintenanceParallelWorkersValue > 4)
                            {
                                maintenanceParallelWorkersValue = 4;
                            }
                            Log.Enabled("maxParallelMaintenanceWorkers is applied for db version: " + dbversionF);
                            parallelSettingsValue.Add("maxParallelMaintenanceWorkers");
                        }
                    }

                    //Setting workmen value
                    long workDoubleValue = new Func<long>(() =>
                    {
                        // The divisor is workers per gather whenever that is positive. It falls
                        // back to 1 only when it is 0, such as a single CPU on 9.6 or an unknown
                        // version, which prevents a division by zero.
                        var parallelValue = parallelSettingsValue.Contains("maxParallelWorkersPerGather") || maxParallelWorkersPerGather > 0
                                            ? maxParallelWorkersPerGather : 1;

                        // This is memory not reserved for shared_buffers, split across three slots
                        // per connection and then per parallel worker, using integer division.
                        // Example: (15,728,640 − 3,932,160) / 600 = 19,660, then / 3 = 6,553 KB
                        // for Web.
                        long workMemValue = (totalMemoryInKb - sharedBuffers) / (maxConnections * 3) / parallelValue;

                        double workDoubleValue = new Func<double>(() =>
                        {
                            return dbType switch
                            {
                                DBAppTypes.Web => Math.Floor((double)workMemValue),
                                DBAppTypes.OLTP => Math.Floor((double)workMemValue),
                                DBAppTypes.DW => Math.Floor((double)workMemValue / 2),
                                DBAppTypes.Desktop => Math.Floor((double)workMemValue / 6),
                                DBAppTypes.Mixed => Math.Floor((double)workMemValue / 2),
                                _ => 0
                            };
                        })();

                        // Any result below 64 KB is raised to 64 KB, so small RAM or many
                        // connections still give each sort a minimum amount of memory.
                        if (workDoubleValue < 64)
                        {
                            workDoubleValue = 64;
                        }
                        return (long)workDoubleValue;
                    })();

                    // Keys are the postgresql.conf parameter names. Memory values are converted
                    // from KB by ConvertKbToMbGbTb before writing, while counts and text values go
                    // in unchanged.
                    Dictionary<string, dynamic> pgsqlConfigProperties = new Dictionary<string, dynamic>()
                    {
                        {"max_connections", maxConnections},
                        {"shared_buffers", sharedBuffers.ConvertKbToMbGbTb()},
                        {"effective_cache_size", effectiveCacheSize.ConvertKbToMbGbTb()},
                        {"maintenance_work_mem", maintenanceWorkMem.ConvertKbToMbGbTb()},
                        {"checkpoint_completion_target", checkPointCompletionValue},
                        {"wal_buffers", walBuffers.ConvertKbToMbGbTb()},
                        {"default_statistics_target", defaultStatisticsTarget},
                        {"random_page_cost", randomPageCost},
                        {"work_mem", workDoubleValue.ConvertKbToMbGbTb()},
                        {"min_wal_size", minWalSize.ConvertKbToMbGbTb()},
                        {"max_wal_size", maxWalSize.ConvertKbToMbGbTb()},
                        {"max_worker_processes", max_worker_processes},
                    };

                    // effective_io_concurrency is added only when the OS is neither Windows nor
                    // OSX; otherwise the key is left out of the update.
                    if (!osType.Equals(OSTypes.Windows) && !osType.Equals(OSTypes.OSX))
                        pgsqlConfigProperties["effective_io_concurrency"] = effectiveIoConcurrency;

                    // With a zero value the key is left out, rather than written as 0.
                    if (maxParallelWorkersPerGather > 0)
                        pgsqlConfigProperties["max_parallel_workers_per_gather"] = maxParallelWorkersPerGather;

                    // Strictly greater than 10, so a version 10 server never receives this key
                    // even though a value was computed for it.
                    if (dbversionF > 10)
                        pgsqlConfigProperties["max_parallel_workers"] = maxParallelWorkers;

                    // Added from version 11 on. It may be 0 when only one CPU is available.
                    if (dbversionF >= 11)
                        pgsqlConfigProperties["max_parallel_maintenance_workers"] = maintenanceParallelWorkersValue;

                    Log.Info("PostgreSQL.conf settings to update: " + pgsqlConfigProperties.ToJsonString(isPrettyFormat: true));

                    // The snapshot is passed along with the settings. The next run compares
                    // against it through the "#system-config:" line, which is how an unchanged
                    // machine is detected.
                    bool updateStatus = PgsqlManager.UpdatePostgreSqlConfFile(pgsqlConfigProperties, systemSettings);
                    return updateStatus;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error when generating PostgreSQL.conf");
                }

                // Reached only when building or writing the settings threw; the error is already
                // logged above.
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Check whether the values are greater than the actual value or empty. If yes, remove those values
        /// </summary>
        /// <param name="postgreSqlConfValues"></param>
        /// <param name="systemsettings"></param>
        /// <returns></returns>
        private static bool IsConfigValid(string[] postgreSqlConfValues, PgSqlSystemSettings systemsettings)
        {
            // Scans from the last line upward and stops at the first match. A match causes a
            // rewrite even when the snapshot is unchanged.
            for (int i = postgreSqlConfValues.Length - 1; i > 0; i--)
            {
                string configValue = postgreSqlConfValues[i];

                //If checkpoint_completion_target is 0 or maintenance_work_mem = 2GB 
                if (Regex.IsMatch(configValue, @"^(?!#)(checkpoint_completion_target = 0)[^.][7]$") ||
                Regex.IsMatch(configValue, @"^(?!#)(maintenance_work_mem = 2GB)$"))
                {
                    // The log entry, app event and init file each record the offending line, using
                    // the numbers in their labels as fixed identifiers.
                    Log.Info("3630-PostgreSql.Conf - Error Line: " + configValue);
                    Tracker.UpdateAppEvent("3620-PatchError", "PostgreSql.Conf - Error Line: " + configValue + "");
                    Plugin.Database.CreateInitFile("3620_PostgreSqlConfErrorFix.done", "Error Line: " + configValue);
                    return false;
                }

                //This patch is created to remove max_parallel_workers key on PostgreSqlv9.6
                if ((Regex.IsMatch(configValue, @"^(?!#)\b(max_parallel_workers)\b.*") ||
                Regex.IsMatch(configValue, @"^(?!#)(max_parallel_maintenance_workers).*")) && systemsettings.DbVersion.StartsWith("9"))
                {
                    // This branch edits the file itself, removing both parallel-worker keys for
                    // 9.x servers, before returning false so the caller rewrites the settings.
                    PgsqlManager.RemoveKeysFromPostgreSQLConf("max_parallel_workers", "max_parallel_maintenance_workers");
                    Log.Info("5000-PostgreSql.Conf - Error Line: " + configValue);
                    Tracker.UpdateAppEvent("5000-PatchError", "PostgreSql.Conf - Error Line: " + configValue + "");
                    Plugin.Database.CreateInitFile("5000_PostgreSqlConf_Float_ErrorFix.done", "Error Line: " + configValue);
                    return false;
                }
            }
            // Reached only when no scanned line matched either check.
            Log.Info("PostgreSql.Conf - No Errors found in PostgreSql.conf file.");
            return true;
        }

        /// <summary>
        /// Returns the last snapshot in the file, or null when none is present. A null compares
        /// unequal in Equals, so a file without the marker is always rewritten.
        /// </summary>
        public static PgSqlSystemSettings GetSystemSettingsFromPgsqlConf(string[] postgreSqlSettings)
        {
            int lastLine = postgreSqlSettings.Length;
            // Walking backwards means that, if several marker lines exist, the one nearest the end
            // wins.
            for (int i = lastLine - 1; i >= 0; i--)
            {
                if (postgreSqlSettings[i].Contains("#system-config:"))
                {
                    // Everything after the marker prefix is treated as JSON for
                    // PgSqlSystemSettings; a malformed line makes DeserializeObject throw, which
                    // the caller's outer catch turns into false.
                    string systemConfig = postgreSqlSettings[i].Replace("#system-config:", "").Trim();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<PgSqlSystemSettings>(systemConfig);
                }
            }

            return null;
        }

        /// <summary>
        /// Classifies the workload by comparing the product database size with RAM. It returns 0
        /// when no consumption figure is available.
        /// </summary>
        public static int GetSuitableDBAppType()
        {
            int chosenDBAppType = 0;

            ExceptionUtil.Try(() =>
            {
                // The null-conditional leaves the size null when there is no latest consumption
                // record, which skips classification entirely.
                long? latestProductDriveConsumption = ProductDriveConsumption.GetLatestProductConsumption()?.productDBSize;

                if (latestProductDriveConsumption != null)
                {
                    // The stored size is divided by 1024² and rounded, then divided by 1024 and
                    // rounded up. For example, 5,368,709,120 gives 5,120, which becomes 5.
                    long latestProductDriveConsumptionInGB = (long)Math.Ceiling((Math.Round(latestProductDriveConsumption.Value / (1024.0 * 1024), 0)) / (double)1024);

                    int olapDatabaseMinThresholdPercentage = AppConfig.ReadConfig<int>("dbPerfOltpThreshold", 65);
                    int dwhDatabaseMinThresholdGB = AppConfig.ReadConfig<int>("dbPerfDwMinGB", 1000);

                    // The database size as a percentage of RAM, in integer arithmetic. Example: 5
                    // GB on 16 GB gives 5 × 100 / 16 = 31.
                    long diskUsagePercentageInPC = latestProductDriveConsumptionInGB * 100 / WindowsUtil.SystemRAMSizeInGB;
                    string tracker = $"R: {(long)WindowsUtil.SystemRAMSizeInGB} - D: {latestProductDriveConsumptionInGB} - P:{diskUsagePercentageInPC} - OltpT: {olapDatabaseMinThresholdPercentage} - DwT: {dwhDatabaseMinThresholdGB}";

                    Log.Info(tracker);

                    // Web when the database is smaller than RAM and under the configured
                    // percentage. DW when it is at least RAM and at least the configured GB
                    // threshold. OLTP otherwise. Examples on 16 GB: a 5 GB database is Web (31 <
                    // 65), and a 50 GB one is OLTP (50 < 1000).
                    if (latestProductDriveConsumptionInGB < WindowsUtil.SystemRAMSizeInGB && diskUsagePercentageInPC < olapDatabaseMinThresholdPercentage) //Default is 65 % from App.config
                    {
                        Tracker.UpdateAppEvent("DB-PERFORMANCE", "WEB - " + tracker);
                        chosenDBAppType = (int)DBAppTypes.Web;
                    }
                    else if (latestProductDriveConsumptionInGB >= WindowsUtil.SystemRAMSizeInGB && latestProductDriveConsumptionInGB >= dwhDatabaseMinThresholdGB)   //Default is 1 TB from App.config
                    {
                        Tracker.UpdateAppEvent("DB-PERFORMANCE", "DW - " + tracker);
                        chosenDBAppType = (int)DBAppTypes.DW;
                    }
                    else
                    {
                        Tracker.UpdateAppEvent("DB-PERFORMANCE", "OLTP - " + tracker);
                        chosenDBAppType = (int)DBAppTypes.OLTP;
                    }
                }

                // Logged even when no size was available, in which case it shows the cast of 0.
                Log.Info($"Chosen DBAppType: {(DBAppTypes)chosenDBAppType}");
            });

            return chosenDBAppType;
        }

        /// <summary>
        /// Reads the mode as a raw int. Any out-of-range value is reset later, in
        /// OptimizeCPUAndRAMValues.
        /// </summary>
        public static int GetResourceUsageMode()
        {
            int chosenResourceUsageMode = AppConfig.ReadConfig<int>("DBResourceUsageMode", (int)default(ResourceUsageMode));
            return chosenResourceUsageMode;
        }
    }

    /// <summary>
    /// The machine profile that decides whether postgresql.conf needs regenerating. It is
    /// serialised into and deserialised from the config file's marker line.
    /// </summary>
    public class PgSqlSystemSettings
    {
        /// <summary>
        /// Not part of Equals or GetHashCode, so a newer timestamp alone never causes a rewrite.
        /// </summary>
        public DateTime LastModifiedDate;
        public string DbVersion;
        public long RamSize;
        public int CpuNum;
        public string HdType;
        /// <summary>
        /// Defaults apply when an older marker line lacks these fields, so such a snapshot compares
        /// as Web and Moderate.
        /// </summary>
        public int DBAppType = (int)DBAppTypes.Web;
        public int ResourceUsageMode = (int)Performance.ResourceUsageMode.Moderate;

        /// <summary>
        /// Returns false if the values are different
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // A missing previous snapshot is treated as a change.
            if (obj == null)
                return false;

            // All six compared fields must match; DbVersion and HdType are compared as exact
            // strings.
            PgSqlSystemSettings objAsPersonschemaname = obj as PgSqlSystemSettings;
            return objAsPersonschemaname.DbVersion.Equals(DbVersion)
                && objAsPersonschemaname.RamSize.Equals(RamSize)
                && objAsPersonschemaname.CpuNum.Equals(CpuNum)
                && objAsPersonschemaname.HdType.Equals(HdType)
                && objAsPersonschemaname.DBAppType.Equals(DBAppType)
                && objAsPersonschemaname.ResourceUsageMode.Equals(ResourceUsageMode);
        }
        /// <summary>
        /// Built from the same fields as Equals, so equal snapshots produce equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{DbVersion}-{RamSize}-{CpuNum}-{HdType}-{DBAppType}-{ResourceUsageMode}".GetHashCode();
        }

        /// <summary>
        /// Scales CPU and RAM down in place, according to the resource usage mode, and returns the
        /// same instance so it can chain onto the initializer.
        /// </summary>
        public PgSqlSystemSettings OptimizeCPUAndRAMValues()
        {
            // An unknown numeric mode is replaced with the enum's default before the switch, so
            // the switch only sees defined values.
            if (!Enum.IsDefined(typeof(ResourceUsageMode), ResourceUsageMode))
            {
                Log.Info($"The value given in app.config for ResourceUsageMode doesn't match any of the available values. Given value: {ResourceUsageMode}");
                ResourceUsageMode = (int)default(Performance.ResourceUsageMode);
            }
            Log.Info("Database Optimization Mode: " + ResourceUsageMode);

            switch (ResourceUsageMode)
            {
                // Max caps the figures at 4 CPUs and 4 GB. Example: 8 CPUs and 16 GB become 4 and
                // 4.
                case (int)Performance.ResourceUsageMode.Max:
                    {
                        if (CpuNum > 4) CpuNum = 4;
                        if (RamSize > 4L) RamSize = 4;
                    }
                    break;

                // Moderate keeps all but two CPUs, with a minimum of 1. It keeps 90 % of RAM above
                // 8 GB, else 70 %, rounded up. Examples: 8 CPUs and 16 GB become 6 and ceil(14.4)
                // = 15, while 4 GB becomes ceil(2.8) = 3.
                case (int)Performance.ResourceUsageMode.Moderate:
                    {
                        if (CpuNum >= 3)
                            CpuNum -= 2;
                        else
                            CpuNum = 1;

                        if (RamSize > 8L)
                            RamSize = (int)Math.Ceiling(RamSize * 0.9);
                        else
                            RamSize = (int)Math.Ceiling(RamSize * 0.7);
                    }
                    break;

                // Other modes use tiers. Up to 2 CPUs become 1, under 8 are halved and from 8 up
                // keep 70 %. RAM under 8 GB is halved, under 18 GB keeps 75 % and larger keeps 90
                // %. Example: 8 CPUs and 16 GB become ceil(5.6) = 6 and 12.
                default:
                    {
                        if (CpuNum <= 2)
                            CpuNum = 1;
                        else if (CpuNum < 8)
                            CpuNum = (int)Math.Ceiling(CpuNum * 0.5);
                        else
                            CpuNum = (int)Math.Ceiling(CpuNum * 0.7);

                        // Rounding up keeps small machines above zero: 1 GB becomes ceil(0.5) = 1,
                        // not 0.
                        if (RamSize < 8L)
                            RamSize = (int)Math.Ceiling(RamSize * 0.5);
                        else if (RamSize < 18L)
                            RamSize = (int)Math.Ceiling(RamSize * 0.75);
                        else
                            RamSize = (int)Math.Ceiling(RamSize * 0.9);
                    }
                    break;
            }

            // Returning this lets the initializer in UpdatePgSqlConfForPerformance assign the
            // adjusted object directly.
            return this;
        }
    }
}

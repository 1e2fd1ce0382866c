/*
 * Runs a periodic PostgreSQL upkeep pass and keeps the process-wide state it needs between passes.
 * The static constructor loads saved per-table statistics and a cached set of corrupted object
 * names. execute then freezes tables near transaction id wraparound, re-collects statistics
 * (running ANALYZE where they are stale) and saves them, sorts bloated tables into a full-vacuum
 * list and a plain-vacuum list, vacuums both lists, and records a history row with the pass's
 * duration. The bloat lists are filled by ScanTableStat and emptied by ClearBloat, so those two
 * must run in that order. All list-based vacuuming goes through VacuumByTableWise, which handles
 * one table at a time and logs progress from a background poller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql.ProgressReporting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;

public class PgsqlMaintenanceManager
{
    /// <summary>
    /// Age, in transactions, above which a table's oldest unfrozen id counts as a wraparound risk;
    /// it is written straight into the SQL of GetWraparoundRiskTables.
    /// </summary>
    private static readonly long TransactionIdThreshold;
    /// <summary>
    /// Number of row changes since the last analyze that forces a fresh ANALYZE in
    /// CompareAndUpdateStat, however recent that analyze was.
    /// </summary>
    private static readonly int AnalyseThreshold;

    /// <summary>
    /// While false, ScanTableStat never puts a table on the full-vacuum list, so every bloated
    /// table gets a plain vacuum.
    /// </summary>
    private static bool IsAggressiveMode;
    /// <summary>
    /// Names passed to RegisterCorruption; mirrored into the cache under corruptedObjKey so Load
    /// can restore them, and the count goes into each history row.
    /// </summary>
    private static HashSet<string> corruptedObj;
    private static readonly string corruptedObjKey;
    /// <summary>
    /// Last known statistics per table name, seeded from the database in Load and replaced entry by
    /// entry in CompareAndUpdateStat; ScanTableStat reads it, and nothing in this class removes
    /// entries.
    /// </summary>
    private static Dictionary<string, PgsqlTableStat> tableStatsCache;

    /// <summary>
    /// Table names queued for full (level 1) and plain (level 2) vacuum by ScanTableStat;
    /// ClearBloat drains them.
    /// </summary>
    private static List<string> bloatTablesLev1, bloatTablesLev2;

    static PgsqlMaintenanceManager()
    {
        TransactionIdThreshold = 150_000_000;
        AnalyseThreshold = 100000;

        IsAggressiveMode = false;
        corruptedObjKey = "pgsql-corrupted-obj";
        tableStatsCache = new Dictionary<string, PgsqlTableStat>();
        bloatTablesLev1 = new List<string>();
        bloatTablesLev2 = new List<string>();

        // Load runs after the defaults above, so a failed load leaves the stats cache as an empty
        // dictionary.
        Load();
    }

    private static void Load()
    {
        try
        {
            corruptedObj = CacheManager.Get<HashSet<string>>(corruptedObjKey) ?? new HashSet<string>();

            using (ISession session = DBService.GetSession())
            {
                var allStats = session.CreateCriteria<PgsqlTableStat>().List<PgsqlTableStat>();
                // When the table holds no rows, the empty dictionary from the constructor is kept.
                // Two saved rows with the same name make ToDictionary throw, which the catch below
                // logs, again leaving the empty cache.
                if (allStats.Count > 0) tableStatsCache = allStats.ToDictionary(i => i.tableName);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }


    /// <summary>
    /// True once any name has been registered; nothing in this class removes names from the set.
    /// </summary>
    public static bool IsPgsqlCorrupted() => corruptedObj.Count > 0;

    public static void RegisterCorruption(string tName)
    {
        // Null or empty names are ignored; a repeated name leaves the set unchanged but the cache
        // is still rewritten.
        if (!tName.IsNullOrEmpty())
        {
            corruptedObj.Add(tName);
            CacheManager.Put(corruptedObjKey, corruptedObj);
        }
    }

    public static void SetAggressiveMode(bool enabled)
    {
        IsAggressiveMode = enabled;
        PgsqlLogger.DbMaintenance.Info("Aggressive mode " + (enabled ? "enabled" : "disabled"));
    }

    /// <summary>
    /// FreezeAgingTables, ClearBloat and the vacuum helpers catch their own errors, but an
    /// exception from CompareAndUpdateStat or ScanTableStat leaves this method before the history
    /// row is inserted.
    /// </summary>
    public static void execute()
    {
        PgsqlLogger.DbMaintenance.Info("Executing DB Maintenance Job...");

        DateTime startTime = DateTime.UtcNow;

        #region Freezing tables nearing transaction id wraparound

        FreezeAgingTables(); //do this first: protects against data loss

        #endregion

        #region Gathers new stats for any changes in user tables

        CompareAndUpdateStat();

        #endregion

        #region Identifies table bloat through a preset threshold.

        // Reads the cache that CompareAndUpdateStat has just refreshed, so it must come after that
        // step.
        ScanTableStat();

        #endregion

        #region Removes any dead rows and reduces the size of the tables if sufficient
        // free space is available.

        ClearBloat();

        #endregion

        #region BackUp Stats

        // The duration below is rounded up to whole seconds, e.g. 12.3 s is stored as 13.
        DateTime endTime = DateTime.UtcNow;

        PgsqlMaintenanceHistory metric = new()
        {
            startedTime = startTime, finishedTime = endTime,
            overallTiming = (long)Math.Ceiling(endTime.Subtract(startTime).TotalSeconds),
            corruptedObjectsCount = corruptedObj.Count,
        };

        DBService.Insert(metric);

        #endregion
    }

    private static void ClearBloat()
    {
        try
        {
            PgsqlLogger.DbMaintenance.Info($"Clear lev1 bloat.Total table count - {bloatTablesLev1.Count}");
            // Each list is cleared right after its vacuum so the next pass, which appends again,
            // does not repeat these tables.
            VacuumByTableWise(performFullVacuum: true, tableList: bloatTablesLev1);
            bloatTablesLev1.Clear();

            PgsqlLogger.DbMaintenance.Info($"Clear lev2 bloat.Total table count - {bloatTablesLev2.Count}");
            VacuumByTableWise(performFullVacuum: false, tableList: bloatTablesLev2);
            bloatTablesLev2.Clear();
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e);
        }
    }


    private static void ScanTableStat()
    {
        foreach (var stat in tableStatsCache.Values)
        {
            if (stat.liveRows > 0)
            {
                long totalRows = stat.deadRows + stat.liveRows;
                // E.g. 600 live and 400 dead rows give round(40000 / 1000.0) = 40, which goes to
                // level 2; the liveRows check above keeps totalRows above zero, and tables with no
                // live rows are never queued.
                var deadPercent = (int)Math.Round((100 * stat.deadRows) / (double)totalRows);

                // here is our schema: if table size in gigabytes and over 50% bloat then severe bloat
            
                if (IsAggressiveMode && deadPercent > 50 && FileUtil.GetFileSystemSizeAsString(stat.tableSize).Contains("GB"))
                {
                    // Level 1 needs aggressive mode, more than 50% dead rows and a formatted size
                    // that reads in gigabytes; a table that misses any of these but is over 25%
                    // dead falls to level 2.
                    bloatTablesLev1.Add(stat.tableName);
                }
                else if (deadPercent > 25)
                {
                    bloatTablesLev2.Add(stat.tableName);
                }
            }
        }
    }

    private static void CompareAndUpdateStat()
    {
        // Fresh figures from pg_stat_user_tables; on error this is an empty dictionary and the
        // loop does nothing.
        var allStats = PgsqlStatsRetriever.CollectTableStats();

        foreach (var tableStat in allStats.Values)
        {
            var tName = tableStat.tableName;

            // Check if the latest data exists in our cache
            var savedStat = tableStatsCache.ContainsKey(tName) ? tableStatsCache[tName] : null;


            // check if there are any outdated statistics before we retrieve the updated statistics again

            var newStat = tableStat;
            double percentageIncreased = 0;

            // Because && binds tighter than ||, ANALYZE runs when both analyze times are over
            // seven days old, or when more than AnalyseThreshold rows changed since the last one,
            // e.g. 150000 changes trigger it even an hour after an analyze.
            if (newStat.lastAnalyze < DateTime.Now.AddDays(-7) &&
                newStat.lastAutoAnalyze < DateTime.Now.AddDays(-7) ||
                newStat.modificationAfterLastAnalyze > AnalyseThreshold)
            {
                // Analyses only this table; if it fails, UpdateStatistics logs and returns false
                // and the figures are re-read anyway.
                UpdateStatistics(tName);
                PgsqlLogger.DbMaintenance.Info("Reupdated old statistics for " + tName);

                // get the newer stats for the same data
                newStat = PgsqlStatsRetriever.CollectTableStats(tName).First().Value;
            }

            // a saved stat exists - we compare the stats
            if (savedStat != null)
            {
                // Growth is measured against the previously saved size; an equal or smaller size
                // leaves increasePercent at its default of zero from the fresh stat.
                if (savedStat.tableSize < newStat.tableSize)
                {
                    percentageIncreased = ComputationUtil.PercentageCalculation(savedStat.tableSize, newStat.tableSize);

                    // Alerts only for growth over 50% on a table whose earlier size already reads
                    // in gigabytes, so small tables that double raise no event.
                    if (percentageIncreased > 50 &&
                        FileUtil.GetFileSystemSizeAsString(savedStat.tableSize).Contains("GB"))
                    {
                        PgsqlLogger.DbMaintenance.Info(
                            $"{savedStat.tableName} has increased by {percentageIncreased}% ({FileUtil.GetFileSystemSizeAsString(newStat.tableSize - savedStat.tableSize)})");

                        Tracker.UpdateAppEvent("TableSizeAlert",
                            $"{savedStat.tableName}:{percentageIncreased}%");
                    }

                    newStat.increasePercent = percentageIncreased;
                }

                // lastCluster is not among the collected columns, so it is copied from the saved
                // row before the update would overwrite it.
                newStat.lastCluster = savedStat.lastCluster;
                DBService.Update(newStat);
            }
            else DBService.Insert(newStat);


            // Update the cache with the latest value
            tableStatsCache[tName] = newStat;
        }
    }

    /// <summary>
    /// Looks across every user table to find anything whose frozen transaction id age exceeds the threshold and vacuums it before
    /// PostgreSQL's 32-bit transaction id counter wraps around.
    /// </summary>
    private static void FreezeAgingTables()
    {
        try
        {
            var aggingTables = GetWraparoundRiskTables();

            if (aggingTables.Count == 0)
            {
                PgsqlLogger.DbMaintenance.Info("No tables crossed the transaction id wraparound threshold.");
                return;
            }

            PgsqlLogger.DbMaintenance.Info(
                $"Vacuuming {aggingTables.Count} table(s) that crossed the transaction id wraparound threshold.");

            // Plain vacuum is used, so VacuumByTableWise skips its free-space check for these
            // tables.
            VacuumByTableWise(performFullVacuum: false, tableList: aggingTables);
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error while vacuuming tables nearing transaction id wraparound.");
        }
    }

    private static List<string> GetWraparoundRiskTables()
    {
        var result = new List<string>();

        try
        {
            using (ISession session = DBService.GetSession())
            {
                // Covers ordinary tables and materialized views, skipping temporary ones. A
                // table's age is the larger of its own and its TOAST table's frozen-id age; the
                // LEFT JOIN keeps tables without TOAST, since greatest ignores the NULL. Rows come
                // oldest first, so the riskiest table is vacuumed first.
                string query =
                $@"SELECT table_name, xid_age FROM (
                                        SELECT c.oid::regclass::text AS table_name,
                                               greatest(age(c.relfrozenxid), age(t.relfrozenxid)) AS xid_age
                                        FROM pg_class c LEFT JOIN pg_class t ON c.reltoastrelid = t.oid
                                        WHERE c.relkind IN ('r', 'm') AND c.relpersistence <> 't') AS subquery
                                      WHERE xid_age > {TransactionIdThreshold}
                                      ORDER BY xid_age DESC";

                var tables = session.CreateSQLQuery(query).List<object[]>();

                foreach (var table in tables)
                {
                    // regclass text is the bare name when the table is visible on the search path
                    // and schema-qualified otherwise, a form VACUUM accepts.
                    var name = table[0].ToString();
                    var xidAge = Convert.ToInt32(table[1]);

                    PgsqlLogger.DbMaintenance.Info($"TransactionId nearing wraparound for the table :{name} (xid age: {xidAge})");
                    Tracker.UpdateAppEvent("TransactionIdThresholdExceeded", $"{name}:{xidAge}", xidAge);

                    result.Add(name);
                }
            }
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e);
        }

        // On an error the names gathered before it are returned, which is none if the query itself
        // failed.
        return result;
    }

    /// <summary>
    /// Updates the query statistics once the data in the tables has been completely changed.
    /// </summary>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public static bool UpdateStatistics(string tableName = "")
    {
        try
        {
            // An empty tableName yields a bare ANALYZE, which covers every table in the current
            // database; the zero timeout lets a long analyze run without a command time limit.
            using (ISession session = DBService.GetSession())
                session.CreateSQLQuery("ANALYZE " + tableName).SetTimeout(0).ExecuteUpdate();

            return true;
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error while updating statistics." + tableName);
            return false;
        }
    }

    private static string GetVacuumQuery(bool performFullVacuum)
    {
        return performFullVacuum ? "VACUUM (FULL,ANALYSE)" : "VACUUM ANALYSE";
    }

    /// <summary>
    /// While performing a vacuum, any rows that are present in the database as "dead" are removed.
    /// <br/>
    /// Full causes the table's database file to be re-written in its entirety to a brand-new database file that holds all of the active information and is free of all the empty spaces.
    /// All of the data is reorganized and none of the unused space is left.
    /// </summary>
    public static bool VacuumEntireDb(bool performFullVacuum, bool doBatch = false)
    {
        try
        {
            // Only full vacuums pause plugin jobs; the finally below resumes them on every exit,
            // including failures.
            if (performFullVacuum) PluginManager.PauseAllJobs("The job has been paused as database tune-up is in progress");
            using (ISession session = DBService.GetSession())
            {
                if (doBatch)
                {
                    // Batch mode vacuums each public-schema user table separately through
                    // VacuumByTableWise, which opens its own session and swallows per-table
                    // failures, so this method still returns true when some tables fail.
                    var tableQuery =
                        "select relname  from pg_catalog.pg_stat_user_tables where schemaname ='public'";

                    var tableList = session.CreateSQLQuery(tableQuery).List<string>().ToList();
                    VacuumByTableWise(performFullVacuum, tableList);
                }
                else
                {
                    var query = GetVacuumQuery(performFullVacuum);

                    if (performFullVacuum)
                    {
                        // Database size is read before and after only to log how much the full
                        // vacuum reclaimed.
                        var previousSize = PgsqlStatsRetriever.GetDbSize(PgsqlManager.dbName);

                        session.CreateSQLQuery(query).SetTimeout(0).ExecuteUpdate(); //blocking call

                        var currentSize = PgsqlStatsRetriever.GetDbSize(PgsqlManager.dbName);

                        PgsqlLogger.DbMaintenance.Info($"Previous Size: {previousSize} Current Size:{currentSize}");
                    }
                    else session.CreateSQLQuery(query).SetTimeout(0).ExecuteUpdate();
                }

                PgsqlLogger.DbMaintenance.Info($"Whole Db Vacuum Process Completed. IsFull:{performFullVacuum}");
                Tracker.UpdateAppEvent("WholeDbVacuumSuccess", $"IsFull: {performFullVacuum}");
            }

            return true;
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error Occured while performing whole Db vacuum");
            DBService.VerifyExceptionSafe(e);
            return false;
        }
        finally { if (performFullVacuum) PluginManager.ResumeAllJobs(); }
    }

    public static void VacuumByTableWise(bool performFullVacuum, List<string> tableList)
    {
        // Full vacuums get cluster-type progress tracking only when the server version string is
        // not 9.6; plain vacuums are always tracked.
        var isCompactable = !PgsqlManager.GetPostgreSqlVersion().Equals("9.6");

        // One session serves every table; each statement runs in a task that is waited on before
        // the next table starts, so the session never runs two statements at once.
        using (ISession databaseSession = DBService.GetSession())
        {
            var vacuumQuery = GetVacuumQuery(performFullVacuum);

            if (tableList != null)
            foreach (var tbl in tableList)
            {
                var sql = vacuumQuery + " " + tbl;

                try
                {
                    if (performFullVacuum)
                    {
                        // A full vacuum is skipped when free space on the product drive is below
                        // the table's current total size, e.g. 8 GB free against a 10 GB table;
                        // that size is also kept as the before figure for the log.
                        var available = WindowsUtil.GetDriveFreeSpace(ProductFolder.GetProductInstalledDrive());
                        var required = PgsqlStatsRetriever.GetTableSize(tbl);

                        if (available < required)
                        {
                            PgsqlLogger.DbMaintenance.Info(
                                $"Skipping table '{tbl}' due to insufficient disk space. Required: {required.ConvertByteToKbMbGbTb()} Available: {available}");
                            continue;
                        }

                        // Task.Run with Wait keeps the call synchronous while the poller started
                        // inside watches the same monitor from another task.
                        Task.Run(() =>
                        {
                            using(var monitor = new QueryMonitor(databaseSession.CreateSQLQuery(sql)))
                            {
                                if(isCompactable)
                                {
                                    monitor.RegisterQueryProgress(ProgressType.Cluster);
                                    Task.Run(()=> TrackProgress(monitor)); //run in background
                                }

                                monitor.ExecuteUpdate(false); //block thread until query completes
                            }
                        }).Wait();

                        // Size after the rewrite, logged next to the earlier size to show what was
                        // reclaimed.
                        var size = PgsqlStatsRetriever.GetTableSize(tbl);

                        PgsqlLogger.DbMaintenance.Info(
                            $"Table: {tbl}." +
                            $"Previous Size: {required.ConvertByteToKbMbGbTb()} Current Size:{size.ConvertByteToKbMbGbTb()}");
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            using(var monitor = new QueryMonitor(databaseSession.CreateSQLQuery(sql)))
                            {
                                monitor.RegisterQueryProgress(ProgressType.Vacuum);
                                Task.Run(()=> TrackProgress(monitor)); //run in background
                                monitor.ExecuteUpdate(false); //block thread until query completes
                            }
                        }).Wait();
                    }

                    PgsqlLogger.DbMaintenance.Info("Vacuum Process Completed. Query: " + sql);
                    Tracker.UpdateAppEvent("VacuumSuccess", "Query: " + sql);
                }
                catch (Exception e)
                {
                    // A failure on one table is logged and reported, and the loop moves on to the
                    // next table.
                    DBService.VerifyExceptionSafe(e);
                    PgsqlLogger.DbMaintenance.Exception(e, "Vacuum Process Failed");
                    Tracker.UpdateAppEvent("VacuumError", $"Query: {sql} -- Error: {e}");
                }
            }
        }
    }


    public static void TrackProgress(QueryMonitor monitor, int intervalInSec = 300)
    {
        // Completion is only noticed after the current sleep, so with the default 300 seconds this
        // loop can run up to five minutes past the end of the query.
        while (!monitor.IsQueryCompleted)
        {
            ProgressReport report = monitor.GetCurrentProgress();
            // Null reports are skipped without logging.
            if (report != null) PgsqlLogger.DbMaintenance.Info(report.ToJsonString());

            Thread.Sleep(intervalInSec * 1000);
        }
    }
}

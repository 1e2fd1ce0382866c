/*
 * Deletes rows older than a retention period from the tables named in a retention config, in
 * batches, and records progress in a RetentionOperationHistory row. ExecuteRetentionFromConfig
 * checks the config, claims it through RetentionExecutionMonitor, inserts and caches the history
 * row, then calls the public ClearPostRetentionData, which runs one of two per-table flows. The
 * default flow picks each batch's cut-off date by offsetting a fixed number of rows. The old flow,
 * chosen by the ForceUseOldRetentionFlow setting, splits the date span into equal time slices.
 * Both flows delete through ExecuteQueryStr and report totals to UpdateRetentionExecutionStats,
 * which finds the cached history row through the table's config.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Persistence;
using Npgsql.PostgresTypes;
using NHibernate;
using NPOI.Util;
using Quartz.Listener;
using Quartz.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.DataBase.Retention
{
    public class RetentionHandler
    {
        /// <summary>
        /// History rows of runs in progress, keyed by config ID; UpdateRetentionExecutionStats only
        /// finds entries added by ExecuteRetentionFromConfig.
        /// </summary>
        private static Dictionary<int ,RetentionOperationHistory> RetentionStatsCache = new Dictionary<int, RetentionOperationHistory>();
        /// <summary>
        /// Deletes rows whose dateColumn is before today minus retentionPeriod, in fixed date
        /// slices starting from the oldest row. Returns the number deleted, or 0 in demo mode or
        /// when nothing is old enough. Returns -1 for an invalid period, an empty table or an
        /// exception.
        /// </summary>
        private static long ClearPostRetentionDataOldFlow(string tableName, string dateColumn, TimeSpan retentionPeriod,
            TimeSpan? batchDeletionRange)
        {
            if (AppConfig.IsDemoMode) return 0;

            if (retentionPeriod.TotalSeconds < 1)
            {
                Log.Info($"The given timespan is not valid. ({retentionPeriod.TotalSeconds})");
                return -1;
            }

            // An explicit batch range under one second is rejected here. Ranges under one second
            // from the cache setting are replaced later.
            if (batchDeletionRange != null && ((TimeSpan)batchDeletionRange).TotalSeconds < 1)
            {
                Log.Info($"The given batch duration is not valid. ({batchDeletionRange?.TotalSeconds})");
                return -1;
            }

            var today = DateTime.Today;
            // fromDate is midnight today minus the period, so the cut-off does not shift during
            // the day.
            var fromDate = today.Subtract(retentionPeriod);
            var toDate = fromDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            long numOfRec = 0;
            try
            {
                var minDate = GetEarliestDate(tableName, dateColumn);
                if (minDate == null)
                {
                    Log.Info($"No data found in the table. Hence quitting the deletion operation.");
                    return -1;
                }
                // The batch range comes from the argument, else from the
                // config-retentionbatchduration cache setting, else it is computed from the row
                // count below.
                if (batchDeletionRange == null)
                {
                    if (CacheManager.Get<string>("config-retentionbatchduration") != null)
                    {
                        batchDeletionRange = DateRangeUtil.GetTimeSpan(CacheManager.Get<string>("config-retentionbatchduration"));
                        if (batchDeletionRange?.TotalSeconds < 1)
                        {
                            Log.Info($"The batch duration configured from CPanel is not valid: ({batchDeletionRange?.TotalSeconds}). Proceeding with default flow.");
                            batchDeletionRange = null;
                        }
                    }

                    if (batchDeletionRange == null)
                    {
                        var session = DBService.GetSession();
                        var countStr = $"select count(*) from {tableName} where {dateColumn} < '{toDate}'";
                        IQuery countQry = session.CreateSQLQuery(countStr).SetTimeoutWithComment(0);
                        numOfRec = (long)countQry.UniqueResult();
                        Log.Info($"Count Query: {countQry}");
                        Log.Info($"NumOfRec: {numOfRec}");
                        if (!(numOfRec > 0))
                        {
                            Log.Info("Terminating the deletion operation as the number of records is zero.");
                            return 0;
                        }

                        var batchRecordSize = CacheManager.Get<int?>("config-retention-records") ?? 5000;
                        // Example: 12,000 old rows with the default 5,000 per batch gives
                        // ceil(2.4) = 3 batches.
                        var numOfBatches = (long)Math.Ceiling(numOfRec / (double)batchRecordSize);

                        Log.Info($"Number of Estimated Deletion Batches: {numOfBatches}");
                        today = fromDate;
                        var deletionWindow = today - (minDate ?? default);
                        Log.Info($"Timespan to delete: {deletionWindow}");
                        // Splits the span from the oldest row to the cut-off evenly; a 30-day span
                        // with 3 batches gives 10-day slices. numOfBatches is at least 1 here
                        // because numOfRec > 0.
                        batchDeletionRange = TimeSpan.FromTicks(deletionWindow.Ticks / numOfBatches);

                        Log.Info($"Computed Batch Deletion Duration in Seconds: {batchDeletionRange?.TotalSeconds} -- in Minutes: {batchDeletionRange?.TotalMinutes}");
                    }
                }

                Log.Info(
                    $"Going to delete records in table: {tableName}. Date Column: {dateColumn}. Days to retain: {retentionPeriod}. Days per Delete Batch: {batchDeletionRange}");
                var totalDeletedCount = 0;
                var periodicStatUpdatePercent = CacheManager.Get<int?>("config-retention-PeriodicStatUpdatePercent") ?? 10; // 10-percent default;
                // Progress thresholds double each time one is passed. With the default 10 and
                // 10,000 counted rows, stats are written after 1,000, 2,000, 4,000 and 8,000
                // deletions.
                var percentageCounter = periodicStatUpdatePercent / 100.0;
                using (var session = DBService.GetSession())
                {
                    // The first slice ends one range after the oldest date. Each delete removes
                    // rows before iterableDate, so every slice only removes rows the previous one
                    // left.
                    var iterableDate = ((DateTime)minDate).Add((TimeSpan)batchDeletionRange);
                    var hasErrors = false;
                    var deletedRecords = 0;

                    // Stops once the slice end passes fromDate or after the first failed delete.
                    while (iterableDate <= fromDate && !hasErrors)
                    {
                        deletedRecords = ExecuteQueryStr(GetDeleteQueryForRetention(tableName, dateColumn, iterableDate), ref hasErrors, session);
                        totalDeletedCount += deletedRecords > 0 ? deletedRecords : 0;
                        if (totalDeletedCount >= (numOfRec * percentageCounter))
                        {
                            UpdateRetentionExecutionStats(tableName, totalDeletedCount,iterableDate);
                            percentageCounter *= 2;
                        }
                        iterableDate = iterableDate.Add((TimeSpan)batchDeletionRange);
                    }
                    // Removes rows between the last slice end and fromDate, which the loop leaves
                    // when the span is not a whole number of slices.
                    if (!hasErrors)
                    {
                        deletedRecords = ExecuteQueryStr(GetDeleteQueryForRetention(tableName, dateColumn, fromDate), ref hasErrors, session);
                        totalDeletedCount += deletedRecords > 0 ? deletedRecords : 0;
                    }
                    Log.Info($"Deleted records on {tableName} before {fromDate}. Total records deleted: {totalDeletedCount}. Stopped due to errors: {hasErrors}");
                    Tracker.UpdateAppEvent("RetentionTotalDeleteCount", $"{totalDeletedCount}");
                }
                return totalDeletedCount;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return -1;
            }
        }
        /// <summary>
        /// Default flow: repeatedly finds the date of the row at position batchRecordSize among the
        /// old rows and deletes everything before it. Each delete therefore removes about
        /// batchRecordSize rows however the dates are spread. Return values match the old flow, and
        /// stats are also written on the empty-table and zero-row paths.
        /// </summary>
        private static long ClearPostRetentionData(string tableName, string dateColumn, TimeSpan retentionPeriod)
        {
            if(AppConfig.IsDemoMode) return 0;

            if (retentionPeriod.TotalSeconds < 1)
            {
                Log.Info($"The given timespan is not valid. ({retentionPeriod.TotalSeconds})");
                return -1;
            }

            var toDate = DateTime.Today.Subtract(retentionPeriod);
            var toDateStr = toDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            long numOfRec = 0;
            try
            {
                var minDate = GetEarliestDate(tableName, dateColumn);
                if (minDate == null)
                {
                    UpdateRetentionExecutionStats(tableName, numOfRec, minDate);
                    Log.Info("No data found in the table. Hence quitting the deletion operation.");
                    return -1;
                }
                
                var session = DBService.GetSession();
                var countStr = $"select count(*) from {tableName} where {dateColumn} < '{toDateStr}'";
                var countQry = session.CreateSQLQuery(countStr).SetTimeoutWithComment(0);
                numOfRec = (long)countQry.UniqueResult();
                Log.Info($"Count Query: {countQry}");
                Log.Info($"NumOfRec: {numOfRec}");
                if (!(numOfRec > 0))
                {
                    UpdateRetentionExecutionStats(tableName, numOfRec, minDate);
                    Log.Info("Terminating the deletion operation as the number of records is zero.");
                    return 0;
                }

                var batchRecordSize = CacheManager.Get<int?>("config-retention-records") ?? 5000;
                Log.Info($"Going to delete records in table: {tableName}. Date Column: {dateColumn}. Days to retain: {retentionPeriod} Batch:{batchRecordSize}");
                var totalDeletedCount = 0;
                var periodicStatUpdatePercent = CacheManager.Get<int?>("config-retention-PeriodicStatUpdatePercent") ?? 10;
                var percentageCounter = periodicStatUpdatePercent / 100.0; // 10% of the target
                
                using (var session1 = DBService.GetSession())
                {
                    var hasErrors = false;
                    var deletionBatchCount = 0;
                    bool deleteWithEquality = false;
                    // Ends when more rows have been removed than were counted, on the first failed
                    // delete, or when at most batchRecordSize old rows remain.
                    while (totalDeletedCount <= numOfRec && !hasErrors)
                    {
                        // OFFSET skips batchRecordSize rows, so the result is the date of the
                        // first row after a full batch. A null means the remainder fits in one
                        // batch.
                        countStr = $"SELECT {dateColumn} FROM {tableName} WHERE {dateColumn} < '{toDateStr}' ORDER BY {dateColumn} ASC LIMIT 1 OFFSET {batchRecordSize}";
                        countQry = session1.CreateSQLQuery(countStr).SetTimeoutWithComment(0);
                        var uniqueResult = countQry.UniqueResult();
                        if (uniqueResult == null)
                        {
                            break;
                        }

                        var dateVal = (DateTime)uniqueResult;
                        deletionBatchCount = ExecuteQueryStr(GetDeleteQueryForRetention(tableName, dateColumn, dateVal, deleteWithEquality), ref hasErrors, session1);
                        // Suppose no row was strictly older than dateVal, as when the first 5,001
                        // rows share one timestamp. The same dateVal then comes back on the next
                        // pass, and the delete switches to <= to remove those rows. After any
                        // nonzero delete it returns to <.
                        deleteWithEquality = deletionBatchCount == 0;
                        totalDeletedCount += deletionBatchCount > 0 ? deletionBatchCount : 0;
                        if(totalDeletedCount >= (numOfRec * percentageCounter))
                        {
                            UpdateRetentionExecutionStats(tableName, totalDeletedCount, dateVal);
                            percentageCounter *= 2;
                        }
                    }

                    // Deletes the remainder left when the loop breaks: everything before the
                    // cut-off.
                    if (!hasErrors)
                    {
                        deletionBatchCount = ExecuteQueryStr(GetDeleteQueryForRetention(tableName, dateColumn, toDate), ref hasErrors, session1);
                        totalDeletedCount += deletionBatchCount > 0 ? deletionBatchCount : 0;
                    }
                    // The final stats report toDate as the oldest remaining date.
                    UpdateRetentionExecutionStats(tableName, totalDeletedCount,toDate);
                    Log.Info($"Deleted records on {tableName} before {toDateStr}. Total records deleted: {totalDeletedCount}. Stopped due to errors: {hasErrors}");
                    Tracker.UpdateAppEvent("RetentionTotalDeleteCount", $"{totalDeletedCount}");
                }

                return totalDeletedCount;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return -1;
            }
        }
        /// <summary>
        /// Builds a delete of at most limit of the oldest rows before deleteUpTo, matching rows by
        /// the tuple of columns in columnList.
        /// </summary>
        private static string GetDeleteQueryUsingSubQueryForRetention(string tableName, string dateColumnName, DateTime deleteUpTo, List<string> columnList, int limit)
        {
            var pkNames = String.Join(",", columnList);
            var deleteUpToVal = deleteUpTo.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return $"DELETE FROM {tableName} WHERE ({pkNames}) IN (SELECT {pkNames} FROM {tableName} WHERE  {dateColumnName} < '{deleteUpToVal}' ORDER BY {dateColumnName} LIMIT {limit})";
        }
        /// <summary>
        /// Timestamps are written in invariant culture as yyyy-MM-dd HH:mm:ss, so the literal does
        /// not depend on the server locale. withEquality switches the comparison from &lt; to
        /// &lt;=.
        /// </summary>
        private static string GetDeleteQueryForRetention(string tableName, string dateColumnName, DateTime deleteUpTo, bool withEquality = false)
        {
            var equalityOperator = withEquality ? "<=" : "<";
            var deleteUpToVal = deleteUpTo.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return $"delete from {tableName} where {dateColumnName} {equalityOperator} '{deleteUpToVal}'";
        }

        /// <summary>
        /// Returns -1 on every path; deleted counts are stored in the history row through
        /// UpdateRetentionExecutionStats instead.
        /// </summary>
        public static long ExecuteRetentionFromConfig(int configId, long adminId = 0)
        {
            try
            {
                var config = RetentionConfig.GetConfig(configId);
                if (!config.IsEnabled)
                {
                    Log.Info($"Chosen Retention configuraiton is disabled. Config: {configId}, Admin: {adminId} ");
                    return -1;
                }

                // RegisterToRun refuses a config whose flag is already set, so the same config
                // does not run twice at once in this process.
                if (RetentionExecutionMonitor.RegisterToRun(configId))
                {
                    var operationStartTime = DateTime.Now;
                    var deletedRecords = -1L;
                    if (config != null)
                    {
                        var tableColsMap = config.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>();
                        // RecordsDeleted starts at -1 and each table at 0;
                        // UpdateRetentionExecutionStats turns the -1 into 0 on its first call.
                        var retentionStat = new RetentionOperationHistory
                        {
                            ConfigId = configId,
                            ConfigJson = config.ToJsonString(),
                            StartedTime = operationStartTime,
                            FinishedTime = DateTime.Now,
                            PerformedBy = adminId,
                            RecordsDeleted = deletedRecords,
                            TableWiseRecordsDeleted = tableColsMap.ToDictionary(x => x.Key, x => 0L)
                        };
                        DBService.Insert(retentionStat);
                        // The inserted row's Id is read back from the latest sequence value, so
                        // later DBService.Update calls target that row.
                        retentionStat.Id = PersistentManager.NHibernatePersistentManager.GetLatestSequenceValue(typeof(RetentionOperationHistory), "Id");
                        // Must be cached before deletion starts, because
                        // UpdateRetentionExecutionStats reads it by config ID.
                        RetentionStatsCache[configId] = retentionStat;
                        deletedRecords = ClearPostRetentionData(tableColsMap, config.RetentionDays, config.DaysPerDeletionBatch);
                    }
                    // Not reached when an exception is thrown above, which leaves the running flag
                    // true in memory and in the cache.
                    RetentionExecutionMonitor.UpdateCompletionStatus(configId);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Some error occurred when executing the config with ID: {configId}");
                Log.Exception(e);
            }

            return -1;
        }

        /// <summary>
        /// Writes a progress snapshot for one table. clearedRows replaces that table's entry rather
        /// than adding to it, so callers pass running totals. Returns false on any exception, for
        /// example when no history row is cached for the table's config.
        /// </summary>
        private static bool UpdateRetentionExecutionStats(string tName, long clearedRows, DateTime? oldestRecordDate)
        {
            try
            {
                var tableConfig = RetentionConfig.GetConfigByTable(tName);
                var retentionStat = RetentionStatsCache[tableConfig.ConfigId];

                if (retentionStat.RecordsDeleted < 0) retentionStat.RecordsDeleted = 0;// first time deletions
                retentionStat.FinishedTime = DateTime.Now;

                // Each call adds the whole time since StartedTime, rounded up to whole seconds, to
                // OverallTiming.
                var spanInSeconds = (long)Math.Ceiling(retentionStat.FinishedTime.Subtract(retentionStat.StartedTime).TotalSeconds);
                retentionStat.OverallTiming += spanInSeconds;
                retentionStat.TableWiseRecordsDeleted[tName] = clearedRows;
                // The total is recomputed from the per-table values so it stays their sum.
                retentionStat.RecordsDeleted = retentionStat.TableWiseRecordsDeleted.Values.Sum();
                RetentionStatsCache[tableConfig.ConfigId] = retentionStat;
                DBService.Update(retentionStat);
                PgsqlTableStat.UpdateOldestRecordDate(tName, oldestRecordDate);
                RetentionConfig.UpdateExecutionStatus(tableConfig.ConfigId, (int)retentionStat.OverallTiming, retentionStat.StartedTime);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occurred during updating retention execution stats");
                return false;
            }
        }
        /// <summary>
        /// Runs the chosen flow for each table in the map and adds up the returned counts as they
        /// are, including any -1. A null or empty daysPerRetentionBatch passes null, so the old
        /// flow falls back to its cache setting or a computed range.
        /// </summary>
        public static long ClearPostRetentionData(Dictionary<string, string> tableColumnMap,int retentionDays,string daysPerRetentionBatch)
        {
            long deletedRecordCount = 0;
            foreach (var tableName in tableColumnMap.Keys)
            {
                Log.Info($"Deleting Records older than {retentionDays} from {tableName} using the column {tableColumnMap[tableName]}");
                var recordCount = AppConfig.HasConfig("ForceUseOldRetentionFlow") ?
                    ClearPostRetentionDataOldFlow(tableName, tableColumnMap[tableName],DateRangeUtil.GetTimeSpan(retentionDays,"d") , string.IsNullOrEmpty(daysPerRetentionBatch)? null : DateRangeUtil.GetTimeSpan(daysPerRetentionBatch))
                    : ClearPostRetentionData(tableName, tableColumnMap[tableName], DateRangeUtil.GetTimeSpan(retentionDays,"d"));
                Log.Info($"Records Cleared: {recordCount}");
                deletedRecordCount += recordCount;
            }

            return deletedRecordCount;
        }
        /// <summary>
        /// Returns null when the table has no rows or the column is null in every row, since SQL
        /// MIN yields NULL then.
        /// </summary>
        public static DateTime? GetEarliestDate(string tableName, string dateColumn)
        {
            DateTime? minDate = null;
            using (var session = DBService.GetSession())
            {
                var minDateQry = session.CreateSQLQuery("select min(" + dateColumn + ") from " + tableName).SetTimeoutWithComment(0);
                minDate = (DateTime?)minDateQry.UniqueResult();
                Log.Info($"Minimum value of {dateColumn} in the table ({tableName}) is: {minDate}");
                
            }
            return minDate;
        }

        /// <summary>
        /// Runs one delete and returns its row count. Returns -1 when it fails or when hasErrors is
        /// already set; the ref flag lets a calling loop stop after the first failure.
        /// </summary>
        private static int ExecuteQueryStr(string delQueryStr, ref bool hasErrors, ISession session)
        {
            Log.Info(delQueryStr);
            try
            {
                if (!hasErrors)
                {
                    // PostgreSQL planner setting sent in the same command as the delete. It
                    // discourages sequential scans and stays in effect for the rest of the
                    // session.
                    var setSeqScanCommand = "SET enable_seqscan TO OFF;";
                    var deletedRecords = session.CreateSQLQuery(setSeqScanCommand+delQueryStr).SetTimeout(0).ExecuteUpdate();
                    Log.Info($"Deleted {deletedRecords} records.");
                    Tracker.UpdateAppEvent("RetentionSingleDeleteCount", $"{deletedRecords}");
                    return deletedRecords;
                }
                Log.Info("Skipping Query Execution due to an earlier error.");
            }
            catch (Exception e)
            {
                // Set before returning -1, so later calls sharing the flag skip their queries.
                hasErrors = true;
                Tracker.UpdateAppEvent("RetentionSingleDeleteCount", $"Error:{DateTime.Now}");
                Log.Exception(e);
            }

            return -1;
        }
    }
}

/*
 * Buffers trend rows produced by rule processing, bulk-writes them to their tables, and runs
 * periodic aggregation over them, either per data source or per entity. CheckAndDump swaps the
 * live PuRulesCache buffers into static snapshot fields, writes the snapshot through
 * TrendDataDump, then hands it to ExecuteTrend. ExecuteTrend moves the earliest start times into
 * trendPeriodicColumnDetailsCache and aggregates the tables that are not entity-level.
 * Entity-level work runs through AddToEntityTrendQueue, which drains cloned contexts one at a time
 * into ExecutePeriodicAggregationForEntity once queued rule work has been processed. All state is
 * static and guarded by named locks and two semaphores, and the backup pair saves and replays the
 * buffers through files.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    /// <summary>
    /// Implements the backup interface with the only two instance methods; everything else is
    /// static and shared across the process.
    /// </summary>
    public class TrendPuRule : IPuRuleBackUp
    {
        /// <summary>
        /// Tables skipped by computeFromTempTrendData, so their table-wide start time is not moved
        /// by the snapshot rows.
        /// </summary>
        public static List<string> EntityLevelTrendTables = new();

        /// <summary>
        /// Entity key, then table name, to a JSON clone of that table's column-detail list. It is
        /// filled only by createEntityLevelPeriodicConfig and read under the
        /// "trendEntityLevelConfigs" lock.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<TrendPeriodicColumnDetails>>> trendEntityLevelConfigs = new();

        /// <summary>
        /// Data source, then rule table, to the time of the last trend run for that pair. A default
        /// value means the pair has never run. canExecuteTrend uses it as a throttle, while the
        /// entity and sync paths use its keys as the list of tables to aggregate.
        /// </summary>
        public static Dictionary<string, Dictionary<string, DateTime>> puRuleTablesByDataSource = new();

        /// <summary>
        /// Contexts waiting for entity-level trend. Each holds a JSON clone made when it was
        /// queued, so later changes to the ambient context do not reach queued items.
        /// </summary>
        public static ConcurrentQueue<DataAnalyticsContext> entityQueue = new ConcurrentQueue<DataAnalyticsContext>();

        /// <summary>
        /// Set while a dump pass is running. CheckAndDump uses it to reject a second pass unless
        /// forced, and the waiting loops poll it until it clears.
        /// </summary>
        public static bool dumpOnProgress = false;

        /// <summary>
        /// Marks that a background drain of entityQueue is running, so newly started tasks exit and
        /// leave their items to the running loop.
        /// </summary>
        public static bool busy = false;

        /// <summary>
        /// Counter behind GetCustomUniqueKey, used to give each dumped row a UniqueId within the
        /// process.
        /// </summary>
        public static long TREND_UNIQUE_KEY = 0;

        /// <summary>
        /// Admits one drain of entityQueue at a time.
        /// </summary>
        public static SemaphoreSlim semaphoreSlim = new(initialCount: 1);
        /// <summary>
        /// Admits one CheckAndDump pass at a time once the in-progress check has let a call
        /// through.
        /// </summary>
        public static SemaphoreSlim _semaphoreSlim = new(initialCount: 1);

        /// <summary>
        /// Number of WaitUntilQueueProcessed calls currently running, changed only with
        /// Interlocked.
        /// </summary>
        private static int queueWaiters = 0;

        /// <summary>
        /// Snapshot of the live trend rows taken at the start of a dump: table name, then a
        /// grouping key, then rows. It is replaced with an empty map in CheckAndDump's finally and
        /// saved as "dumpCache" by the backup.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempTrendData = new();

        /// <summary>
        /// Snapshot of the executed rule ids, nested under two keys, taken with tempTrendData.
        /// ExecuteTrend resolves these ids to the rules whose tables get aggregated.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempTrendExecutedRules = new();

        /// <summary>
        /// Snapshot of the entity-level rows: entity key, then table name, then rows.
        /// createEntityLevelPeriodicConfig reads it to move per-entity start times.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> trendEntityLevelProcessedData = new();

        /// <summary>
        /// Table name to whether every row of that table was written in the current pass. It lets a
        /// replayed pass skip tables that were already written, and it is cleared when a pass ends.
        /// </summary>
        public static Dictionary<string, bool> tableDumpStatus = new();

        public static List<object> updateList = new List<object>();
        public static List<object> insertList = new List<object>();

        /// <summary>
        /// Separate trend log file in the generated data-collection folder, used for per-entity and
        /// deletion tracing.
        /// </summary>
        public static CustomLogger trendLog = new("trendLog", AutomatedDataCollection.Constants.ADC_GeneratedFolderPath + "\\Trend.txt");

        /// <summary>
        /// Data sources whose raw rows deleteTrendRawData must keep. TriggerTrendForSync removes a
        /// source from this set when raw-data deletion is requested.
        /// </summary>
        public static HashSet<string> restrictRawDataDeletion = new();

        /// <summary>
        /// The context being processed by the entity queue. It is set before each entity runs and
        /// cleared afterwards, so unrelated code can see which entity an aggregation belongs to.
        /// </summary>
        public static DataAnalyticsContext currentTrendEntity = null;

        #region Dump & Execution

        /// <summary>
        /// Without forceDump, a call made while a pass is running returns at once instead of
        /// queueing. A forced call passes the check and then blocks on _semaphoreSlim until the
        /// running pass ends.
        /// </summary>
        public static async Task CheckAndDump(bool forceDump = false, bool doTrend = true)
        {
            // The check and set happen under one lock, so only one unforced caller can claim the
            // pass.
            lock (LockUtil.GetLockObject(nameof(TrendPuRule)))
            {
                if (dumpOnProgress && forceDump == false)
                    return;

                dumpOnProgress = true; ;
            }

            // Forced callers can get past the flag check. The semaphore is what keeps two passes
            // from touching the snapshot fields at the same time.
            await _semaphoreSlim.WaitAsync();
            dumpOnProgress = true;
            try
            {
                DateTime trendStartDateTime = DateTime.UtcNow.Date;
                // The three live buffers are swapped for empty ones under the same "trendData"
                // lock the restore uses. Rows added during the dump land in the new buffers and
                // are kept for the next pass instead of being lost or written twice.
                LockUtil.LockStatements(() =>
                {
                    tempTrendData = PuRulesCache.trendData;
                    PuRulesCache.trendData =
                        new ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>>();
                    tempTrendExecutedRules = PuRulesCache.trendExecutedRules;
                    PuRulesCache.trendExecutedRules =
                        new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
                    trendEntityLevelProcessedData = PuRulesCache.trendEntityLevelData;
                    PuRulesCache.trendEntityLevelData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>>();
                }, "trendData");
                // The row count resets with the swap because the rows it counted now belong to the
                // snapshot.
                LockUtil.LockStatements(() => PuRulesCache.trendRowCount = 0, "trendRowCount");

                TrendDataDump(tempTrendData);

                // ExecuteTrend contains no await, so it runs to completion before this line
                // returns, and the finally block only resets the snapshots after aggregation has
                // read them. It also catches its own exceptions.
                ExecuteTrend(tempTrendData, trendEntityLevelProcessedData, tempTrendExecutedRules, doTrend);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The finally block still runs after this return, so the semaphore is released and
                // the flag is cleared even when the dump fails.
                return;
            }
            finally
            {

                // The executed-time stamp is written on every exit path, success or failure.
                LockUtil.LockStatements(() =>
                {
                    PuRulesCache.trendExecutedTime = DateTime.UtcNow;
                }, "trendExecutedTime");

                _semaphoreSlim.Release();

                // Snapshots and dump status are replaced only after the work is done. A backup
                // taken after this point finds them empty and writes no "dumpCache" section.
                tempTrendData = new();
                tempTrendExecutedRules = new();
                trendEntityLevelProcessedData = new();
                tableDumpStatus = new();

                dumpOnProgress = false;
                PuRuleOrganizer.RemovePuRuleTasks("TrendPuRule");
            }
        }

        /// <summary>
        /// Never returns long.MaxValue. For example, with the counter at long.MaxValue - 1, the
        /// increment reaches MaxValue, is reset, and 0 is returned, after which numbering restarts
        /// at 1. It is not thread-safe by itself and relies on the per-table lock in TrendDataDump.
        /// </summary>
        private static long GetCustomUniqueKey()
        {
            TREND_UNIQUE_KEY++;
            if (TREND_UNIQUE_KEY == long.MaxValue)
                TREND_UNIQUE_KEY = 0;
            return TREND_UNIQUE_KEY;
        }

        /// <summary>
        /// Bulk-inserts each table's snapshot rows once per pass. A table already marked as written
        /// in the status map is skipped, and a failure in one table is
        /// logged without stopping the others.
        /// </summary>
        public static void TrendDataDump(ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>> tempProcessed)
        {
            foreach (var trendEachTable in tempProcessed)
            {
                try
                {
                    var tableName = trendEachTable.Key;

                    if (tableDumpStatus.NotContainsKey(tableName) || !tableDumpStatus[tableName])
                    {
                        // The model type is resolved from the table's full type name. An unknown
                        // name makes the later GetProperty call throw, which this table's catch
                        // absorbs.
                        var dumpType =
                            ReportConfigCache.GetPersistentModelTypeForFullName(tableName);

                        lock (LockUtil.GetLockObject(tableName))
                        {
                            var tempData = trendEachTable.Value;

                            // Rows from every grouping key of the table are flattened into one
                            // batch, so each table costs a single bulk insert.
                            var dataList = tempData.Values.SelectMany(list => list).ToList();

                            var uniqueIdPropInfo = dumpType.GetProperty("UniqueId");

                            // Only types that declare a UniqueId property are stamped. Each row
                            // gets the next counter value just before it is inserted.
                            if (uniqueIdPropInfo != null)
                                dataList.ForEach(data =>
                                {
                                    uniqueIdPropInfo.SetValue(data, GetCustomUniqueKey());
                                });

                            var statusList =
                                DBService.BulkInsertStreamWriterForType(dataList, dumpType);

                            // The table counts as written only if every row reports success. One
                            // failed row leaves the flag false, so a later pass over the same
                            // snapshot retries the whole table.
                            tableDumpStatus[tableName] = statusList.Cast<(object data, bool result)>().All(kvp => kvp.result == true);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.PuruleError($"TrendDataDump failed {e.ToJsonString()}");
                }
            }
        }

        /// <summary>
        /// The snapshots are passed in explicitly rather than read from the static fields, which
        /// lets a caller run trend on any set of maps.
        /// </summary>
        public static async void ExecuteTrend(ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>> tempTrendData,
            ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>> trendEntityLevelProcessedData, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempTrendExecutedRules, bool doTrend)
        {
            try
            {
                HashSet<PuRule> trendPuRules = new();

                // Walks every rule id the snapshot recorded, across both nesting levels, and keeps
                // only rules recording Trend. The HashSet collapses a rule seen under several keys
                // to one entry.
                foreach (var execEachDS in tempTrendExecutedRules)
                {
                    foreach (var rulesbyTable in execEachDS.Value)
                    {
                        foreach (var puRuleId in rulesbyTable.Value)
                        {
                            // An id missing from PuRulesCache.puRules throws here, and the outer
                            // catch ends the whole ExecuteTrend call.
                            var puRule = PuRulesCache.puRules[puRuleId];

                            if (PuRulesCache.puRules[puRuleId].dataRecordingTypes
                                .Contains(PURecordingTypes.Trend))
                            {
                                trendPuRules.Add(puRule);
                            }
                        }
                    }
                }
                // Start times are updated before aggregation so the aggregation runs from the
                // earliest row in this snapshot.
                computeFromTempTrendData(tempTrendData, trendPuRules);

                //Entity-level
                createEntityLevelPeriodicConfig(trendEntityLevelProcessedData);

                // Several rules can share one table, so each table is handled once, by the first
                // rule met for it.
                List<string> completedTables = new();
                foreach (var trendPuRule in trendPuRules)
                {

                    if (completedTables.Contains(trendPuRule.puRuleTableName)) { continue; }
                    else
                    {
                        completedTables.Add(trendPuRule.puRuleTableName);
                        var tableConfig = PuRulesCache.puRuleTableConfigs[trendPuRule.puRuleTableName];
                        // Tables whose config sets the entity-level flag are skipped here. Their
                        // aggregation runs per entity through the queue path, driven by the start
                        // times set in createEntityLevelPeriodicConfig.
                        var isEntityLevelTrendAnalysis = (tableConfig.GetOtherSettings(PuRuleTableCreator.ENTITY_LEVEL_TREND_ANALYSIS) as bool?) ?? false;
                        // canExecuteTrend also stamps the run time when it returns true, so the
                        // order of these checks matters: an entity-level table never touches the
                        // throttle.
                        if (!isEntityLevelTrendAnalysis && canExecuteTrend(trendPuRule))
                        {
                            ExecuteTrendForAllContext(trendPuRule, tableConfig);
                        }
                    }
                }
                var tables = trendPuRules.Select(pu => pu.puRuleTableName).ToList();
            }
            catch (Exception ex)
            {
                Log.PuruleError($"Exception Thrown While Execute Trend {ex.ToJsonString()}");
            }
        }

        /// <summary>
        /// Runs aggregation once for each cached context whose audit data source, as a string,
        /// equals the rule's data source, then persists every column-detail record.
        /// </summary>
        public static void ExecuteTrendForAllContext(PuRule trendPuRule, PuRuleTableConfig tableConfig)
        {
            bool executed = false;
            foreach (var trendContext in PuRulesCache.contextCache)
            {
                if (trendPuRule.dataSource == trendContext.Value.auditDataSource.ToString())
                {
                    executed = true;
                    PuRuleExecution.ExecutePeriodicAggregation(trendPuRule.puRuleTableName,
                        trendPuRule.module, null, true, trendContext.Value, false);
                }
            }

            // In dev mode, a rule with no matching context is still aggregated, once, without a
            // context, and the gap is logged to both logs.
            if (!executed && AppConfig.IsDevMode)
            {
                Log.PuruleDebug($"No context available for PuRule {trendPuRule.puRuleTableName}");
                TrendPuRule.trendLog.Error($"No context available for PuRule {trendPuRule.puRuleTableName}");
                PuRuleExecution.ExecutePeriodicAggregation(trendPuRule.puRuleTableName,
                    trendPuRule.module, null, false, null, true);
            }
            // All cached column details, not only this table's, are written back, so start times
            // moved by any earlier step are persisted too.
            LockUtil.LockStatements(() =>
            {
                var primaryColumnDetailList =
                    PuRulesCache.trendPeriodicColumnDetailsCache.Values.SelectMany(list => list)
                        .ToList();
                DBService.BulkInsertOrUpdate(primaryColumnDetailList);

            }, "trendPeriodicColumnDetailsCache");
        }

        #endregion

        #region StartTime

        /// <summary>
        /// For each snapshot table, finds the earliest non-default date in its rows, starting from
        /// the stored start time, and writes it to every config of that table. Example: stored time
        /// unset, rows at 08:00, 06:00 and an unset date give 08:00, then 06:00, and the unset row
        /// is ignored, so 06:00 is stored.
        /// </summary>
        public static void computeFromTempTrendData(ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>> tempTrendData, HashSet<PuRule> trendPurule)
        {
            string puTableName = null;
            try
            {
                lock ("trendPeriodicColumnDetailsCache")
                {
                    foreach (var trendData in tempTrendData)
                    {
                        puTableName = trendData.Key;
                        if (!EntityLevelTrendTables.Contains(puTableName))
                        {

                            // The first config is cloned and only read, to get the date column
                            // name and the current start time.
                            TrendPeriodicColumnDetails puRuleDetail =
                                PuRulesCache.trendPeriodicColumnDetailsCache[puTableName][0].CloneByJson();

                            var puType =
                                ReportConfigCache.GetPersistentModelType(puTableName);

                            var dateMethod = puType.GetProperty(puRuleDetail.dateColumn);
                            var currentStartTime = puRuleDetail.startTime;

                            foreach (var restrictionData in trendData.Value)
                            {
                                foreach (var data in restrictionData.Value)
                                {
                                    // The date column must hold a DateTime; any other value makes
                                    // the cast throw and ends the whole loop through the catch.
                                    var currentValue = ((DateTime)dateMethod.GetValue(data, null));
                                    // The start time can only move earlier. Once it is set, a
                                    // later date never replaces it, so data left unaggregated from
                                    // earlier passes is still covered.
                                    if (currentStartTime == default(DateTime) ||
                                        (currentStartTime > currentValue && currentValue != default(DateTime)))
                                    {
                                        currentStartTime = currentValue;
                                    }
                                }
                            }

                            PuRulesCache.trendPeriodicColumnDetailsCache[puTableName]
                                .ForEach(x => x.startTime = currentStartTime);


                            // Only the first trend rule on this table supplies the module used to
                            // look up combination tables.
                            var trendPurule1 =
                                trendPurule.Where(x => x.puRuleTableName == puTableName)
                                    .FirstOrDefault();

                            // A table with no trend rule in this pass, or with a module that has
                            // no combinations, gets its own start time moved but nothing is pushed
                            // to derived tables.
                            if (trendPurule1 == null ||
                                !(TrendCombinations.trendTablesByPuTable.ContainsKey(trendPurule1.module)))
                            {
                                continue;
                            }

                            var trendTablesByPuTable =
                                TrendCombinations.trendTablesByPuTable[trendPurule1.module];
                            if (trendTablesByPuTable.ContainsKey(puTableName))
                            {
                                // Each combination table fed by this table has its first config's
                                // start time pulled back to this table's time when that time is
                                // earlier or unset. This way the derived tables re-aggregate the
                                // same range.
                                foreach (var toTableNam in trendTablesByPuTable[puTableName])
                                {

                                    if (PuRulesCache.trendPeriodicColumnDetailsCache
                                        .ContainsKey(toTableNam))
                                    {
                                        var trendPeriodicSettings =
                                            PuRulesCache.trendPeriodicColumnDetailsCache[toTableNam][0];

                                        if ((trendPeriodicSettings.startTime == default(DateTime) ||
                                            trendPeriodicSettings.startTime > currentStartTime) &&
                                            currentStartTime != default(DateTime))
                                        {
                                            trendPeriodicSettings.startTime = currentStartTime;
                                        }
                                    }
                                }


                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(
                    $"Compute StartTime failed for TrendTable {puTableName} {e.ToJsonString()}");
            }
        }

        #endregion

        #region Custom Restriction

        /// <summary>
        /// Returns an empty conjunction when the settings have no toTableName. Otherwise it returns
        /// one units-column equality. The value is 12 for half-hourly runs, or the smallest period
        /// type as an int, when the settings belong to this table and list periods, or when they
        /// come from another table that is the trend table's only source. In every other case the
        /// value is 0. Any exception is logged and null is returned.
        /// </summary>
        public static ICriterion? CreateCustomRestrictionsForCombinations(
            TrendPeriodicColumnDetails trendPeriodicSettings, string puRuleTableName, bool isHalfHourly, AuditDataModule auditDataModule)

        {
            try
            {
                var restrictions = new Conjunction();

                if (!trendPeriodicSettings.toTableName.IsNullOrEmpty())
                {
                    if ((trendPeriodicSettings.periodTypes != null &&
                         trendPeriodicSettings.periodTypes.Count > 0 &&
                         trendPeriodicSettings.tableName.Equals(puRuleTableName)) ||
                        (!trendPeriodicSettings.tableName.Equals(puRuleTableName) &&
                         TrendCombinations.puTablesByTrendTable[auditDataModule][
                             trendPeriodicSettings.toTableName].Count == 1))
                    {
                        if (isHalfHourly)
                            restrictions.Add(Restrictions.Eq(
                                PuRuleTableCreator.UNITS_COLUMN_NAME, 12));
                        else
                            restrictions.Add(Restrictions.Eq(
                                PuRuleTableCreator.UNITS_COLUMN_NAME,
                                (int)trendPeriodicSettings.periodTypes.Min()));
                        ;
                    }
                    else
                    {
                        restrictions.Add(Restrictions.Eq(
                            PuRuleTableCreator.UNITS_COLUMN_NAME, 0));
                    }

                }

                return restrictions;
            }
            catch (Exception e)
            {
                Log.PuruleError(
                    $"Create  Trendrestriction for Combinations failed for {trendPeriodicSettings.ToJsonString()} .." +
                    $"{e.ToJsonString()}");
            }
            return null;
        }

        /// <summary>
        /// Builds equality criteria that pin a query to the context's entity. It returns them keyed
        /// by the rule table's type, and, for combination tables, also keyed by the model type of
        /// the to-table. It returns null when the context is null or anything throws.
        /// </summary>
        public static Dictionary<Type, List<ICriterion>>? CreateCustomRestrictions(TrendPeriodicColumnDetails trendPeriodicSettings,
            string puRuleTableName, Type puTableType, bool isTrendCombinationTable, AuditDataModule auditDataModule, DataAnalyticsContext currentContext)
        {
            try
            {
                Dictionary<Type, List<ICriterion>> mainCriterion = new();

                Conjunction restrictions = new();
                var persistentModelType = ReportConfigCache.GetPersistentModelType(puRuleTableName);
                // When the settings have a to-table, primary keys are taken from that table's
                // model instead of the rule table's.
                if (!trendPeriodicSettings.toTableName.IsNullOrEmpty())
                    persistentModelType = ReportConfigCache.GetPersistentModelType(trendPeriodicSettings.toTableName);

                // This lookup runs before the null-context check, so a missing primaryColumns
                // entry throws and is logged as a failure even when the context is also null.
                List<string> primaryKeys =
                   PuRuleTableCreator.primaryColumns[persistentModelType.FullName].Keys.ToList();

                if (currentContext == null)
                {
                    Log.PuruleDebug("Context null for " + puRuleTableName);
                    return null;
                }

                foreach (var entity in currentContext.trendEntityKeyProperties)
                {
                    var key = entity.Key;
                    var keyValue = entity.Value;
                    var attributeToUse = new List<string>();
                    // A key that contains a dot is used as a global identifier as it stands. A
                    // plain key is first resolved through the entity's model to the identifiers of
                    // its attribute.
                    if (key.Contains("."))
                    {
                        attributeToUse = new(){key};
                    }
                    else
                    {
                        attributeToUse =
                            AttributesCache.GetAttributeInfoByName(currentContext.entityPersistentModel, key)
                                .globalIdentifier;
                    }
                    var attribute =
                        AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(attributeToUse,
                            trendPeriodicSettings.tableName);
                    // Only entity attributes that are primary keys of the target table become
                    // criteria. Other keys are logged and skipped, so an entity with no matching
                    // keys yields an empty conjunction that matches every row.
                    if (attribute != null && primaryKeys.Contains(attribute.attributeName))
                    {
                        if (attribute != null)
                        {
                            var property = puTableType.GetProperty(attribute.attributeName);

                            dynamic value;
                            
                            
                            // The key value is converted through its string form to the column's
                            // type. Guid columns, nullable ones included, are parsed separately
                            // because Convert.ChangeType does not produce a Guid from a string.
                            if (property.PropertyType.IsGuidOrNullableGuid())
                            {
                                value = Guid.Parse(keyValue.ToString());
                            } else
                            {
                                value = Convert.ChangeType(keyValue.ToString(), property.PropertyType);
                            }
                            restrictions.Add(Restrictions.Eq(attribute.attributeName, value));
                            trendLog.Info($"Criteria : {currentContext.trendEntityKey}, key :{attribute.attributeName} value:{value}");

                        }
                        else
                        {
                            Log.PuruleDebug("Matching Attribute Did not present while compute custom restriction for " +
                                            puRuleTableName + ", and config is " + trendPeriodicSettings.ToJsonString());
                        }
                    }
                    else
                    {
                        Log.PuruleDebug(
                            $"matching Primary key refferevce not contains primary keys {attributeToUse.ToJsonString()} in {persistentModelType.FullName}.. {currentContext.UniqueId}");
                    }

                }

                mainCriterion[puTableType] = new List<ICriterion>() { restrictions };
                Log.PuruleDebug("criteria " + puRuleTableName + " .." +
                                ObjectUtil.GetAsString(restrictions));
                Log.PuruleDebug($"criteria {puRuleTableName} ..{restrictions}");

                if (isTrendCombinationTable)
                {
                    var restrictions2 = new Conjunction();
                    // The negated form of the combinations check in
                    // CreateCustomRestrictionsForCombinations. When that method would choose a
                    // period unit, this conjunction stays empty. Otherwise it restricts the units
                    // column to 0.
                    if (!((trendPeriodicSettings.periodTypes != null &&
                           (trendPeriodicSettings.periodTypes.Count > 0) &&
                           (trendPeriodicSettings.tableName.Equals(puRuleTableName))) ||
                          (!trendPeriodicSettings.tableName.Equals(puRuleTableName) &&
                           TrendCombinations.puTablesByTrendTable[auditDataModule][
                               trendPeriodicSettings.toTableName].Count == 1)))
                    {
                        restrictions2.Add(Restrictions.Eq(
                            PuRuleTableCreator.UNITS_COLUMN_NAME, 0));
                    }

                    mainCriterion[puTableType].Add(restrictions2);
                    // The to-table is queried with the same entity conjunction, without the units
                    // restriction.
                    mainCriterion[persistentModelType] =  new List<ICriterion>() { restrictions };
                }

                return mainCriterion;
            }
            catch (Exception e)
            {
                Log.PuruleError(
                    $"Create EntityLevel Trend restriction failed for {trendPeriodicSettings.ToJsonString()} .." +
                    $"{e.ToJsonString()}");
            }
            return null;
        }

        #endregion


        #region Entities

        /// <summary>
        /// For each entity and table in the entity-level snapshot, records the earliest row date
        /// per entity in every column-detail config of the table. All configs are then persisted.
        /// Every table is locked separately inside the global cache lock.
        /// </summary>
        public static void createEntityLevelPeriodicConfig(ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>> trendEntityLevelProcessedData)
        {
            try
            {
                lock (LockUtil.GetLockObject("trendPeriodicColumnDetailsCache"))
                {
                    foreach (var entityDetail in trendEntityLevelProcessedData)
                    {
                        string entityName = entityDetail.Key;

                        foreach (var puTable in entityDetail.Value)
                        {
                            string puTableName = puTable.Key;

                            lock (LockUtil.GetLockObject("Trend" + puTableName))
                            {
                                Type puType =
                                    ReportConfigCache.GetPersistentModelType(puTableName);

                                // The table config is read here, so a table missing from
                                // puRuleTableConfigs throws and ends the whole method through the
                                // catch.
                                PuRuleTableConfig tableConfig =
                                    PuRulesCache.puRuleTableConfigs[puTableName];
                                TrendPeriodicColumnDetails trendPeriodicDetails =
                                    PuRulesCache.trendPeriodicColumnDetailsCache[puTableName][0];

                                if (entityName == null)
                                {
                                    if (trendEntityLevelConfigs.ContainsKey(entityName))
                                    {
                                        if (trendEntityLevelConfigs[entityName].ContainsKey(puTableName))
                                            trendPeriodicDetails = trendEntityLevelConfigs[entityName][puTableName][0].CloneByJson();
                                        else
                                        {
                                            trendEntityLevelConfigs[entityName][puTableName] =
                                                PuRulesCache.trendPeriodicColumnDetailsCache[puTableName].CloneByJson();
                                            trendPeriodicDetails = trendEntityLevelConfigs[entityName][puTableName][0].CloneByJson();
                                        }
                                    }
                                    else
                                    {
                                        trendEntityLevelConfigs[entityName] =
                                            new Dictionary<string, List<TrendPeriodicColumnDetails>>();
                                        trendEntityLevelConfigs[entityName][puTableName] =
                                            PuRulesCache.trendPeriodicColumnDetailsCache[puTableName].CloneByJson();
                                        trendPeriodicDetails =
                                            trendEntityLevelConfigs[entityName][puTableName][0].CloneByJson();
                                    }

                                    PropertyInfo dateMethod = puType.GetProperty(trendPeriodicDetails.dateColumn);
                                    var currentStartTime = trendPeriodicDetails.startTime;
                                    foreach (var data in puTable.Value)
                                    {
                                        var currentValue = ((DateTime)dateMethod.GetValue(data, null));
                                        if ((currentStartTime == default(DateTime) ||
                                            currentStartTime > currentValue) && currentValue != default(DateTime))
                                        {
                                            currentStartTime = currentValue;
                                        }
                                    }
                                    trendEntityLevelConfigs[entityName][puTableName]
                                        .ForEach(x => x.startTime = currentStartTime);
                                }
                                else
                                {
                                    // The entity's start time lives in the first config's
                                    // entityStartTime map. It is added with an unset value first,
                                    // so the minimum search starts from nothing for a new entity.
                                    PropertyInfo dateMethod = puType.GetProperty(trendPeriodicDetails.dateColumn);
                                    if (!trendPeriodicDetails.entityStartTime.ContainsKey(entityName))
                                    {
                                        trendPeriodicDetails.entityStartTime.Add(entityName, default(DateTime));
                                    }

                                    var currentStartTime = trendPeriodicDetails.entityStartTime[entityName];
                                    // Same rule as for table-wide times: only non-default dates
                                    // count, and the time only moves earlier. Example: a stored
                                    // 10:00 and rows at 09:30 and 11:00 give 09:30.
                                    foreach (var data in puTable.Value)
                                    {
                                        var currentValue = ((DateTime)dateMethod.GetValue(data, null));
                                        if ((currentStartTime == default(DateTime) ||
                                            currentStartTime > currentValue) && currentValue != default(DateTime))
                                        {
                                            currentStartTime = currentValue;
                                        }
                                    }
                                    // The computed time is copied to every config of the table, so
                                    // all periodic levels start from the same point for this
                                    // entity.
                                    PuRulesCache.trendPeriodicColumnDetailsCache[puTableName]
                                        .ForEach(config =>
                                        {
                                            if (!config.entityStartTime.ContainsKey(entityName))
                                            {
                                                config.entityStartTime.Add(entityName, currentStartTime);
                                            }
                                            else
                                            {
                                                config.entityStartTime[entityName] = currentStartTime;
                                            }
                                        });
                                    trendLog.Info($"StartTime updated {puTableName} for {entityName} : {currentStartTime} ");
                                }
                            }
                        }
                    }

                    // Every config in the cache is persisted, including tables this snapshot did
                    // not touch.
                    var periodicColumnDetailsList =
                        PuRulesCache.trendPeriodicColumnDetailsCache.Values.SelectMany(list => list)
                            .ToList();
                    DBService.BulkInsertOrUpdate(periodicColumnDetailsList);
                }
            }
            catch (Exception e)
            {
                Log.PuruleError($"Error occured while Prepare trendConfig for Entity {e.ToJsonString()}");
            }
        }
        #endregion

        #region EntityLevel

        /// <summary>
        /// Runs trend aggregation for one entity over every rule table registered for the context's
        /// data source. It then deletes that entity's old raw rows and persists the updated start
        /// times. The id is used only in the entry log line.
        /// </summary>
        public static void ExecutePeriodicAggregationForEntity(DataAnalyticsContext currentContext, string id)
        {
            // The entity key is split on this separator only to log its second part, and a key
            // without the separator makes that log line throw.
            char splitter = '\u0007';
            var entityKey = currentContext.trendEntityKey;
            try
            {
                lock (LockUtil.GetLockObject("trendEntityLevelConfigs"))
                {
                    trendLog.Info($"Entered to execute trend {id}");
                    // A data source with no entry in puRuleTablesByDataSource throws here, so the
                    // entity is logged as failed and nothing is aggregated.
                    var puTables = puRuleTablesByDataSource[currentContext.auditDataSource.ToString()].Keys;
                    foreach (var puTable in puTables)
                    {
                        PuRuleTableConfig config = PuRulesCache.puRuleTableConfigs[puTable];
                        var trendConfigs =
                            PuRulesCache.trendPeriodicColumnDetailsCache[puTable].OrderByDescending(config => config.primaryKeysCount).ToList();
                        // This time is read before aggregation updates any config, so deletion is
                        // based on where aggregation began, not where it finished.
                        var minStartTime = trendConfigs[0].entityStartTime.ContainsKey(entityKey) ? trendConfigs[0].entityStartTime[entityKey] : default(DateTime);
                        for (int i = 0; i < trendConfigs.Count; i++)
                        {
                            TrendPeriodicColumnDetails? trendConfig =
                                trendConfigs[i];

                            // Configs that have never seen this entity are skipped, so only
                            // periods with new data for the entity are re-aggregated.
                            if (!trendConfig.entityStartTime.ContainsKey(entityKey) ||
                                trendConfig.entityStartTime[entityKey] == default(DateTime))
                            {
                                continue;
                            }

                            Type trendUpdateDumpType =
                                ReportConfigCache.GetPersistentModelType(trendConfig.tableName);
                            Type genericType = null;
                            Type[] argumentTypes = { trendUpdateDumpType };
                            List<ICriterion> customCriterion = new();
                            // Configs that feed another table use the two-type sub-period cruncher
                            // from this table to the target. All others use the single-type
                            // cruncher.
                            if (!trendConfig.toTableName.IsNullOrEmpty())
                            {
                                genericType = typeof(SubPeriodicDataCruncher<,>);

                                Type toTableUpdateDumpType =
                                    ReportConfigCache.GetPersistentModelType(trendConfig.toTableName);
                                argumentTypes = new[] { trendUpdateDumpType, toTableUpdateDumpType };
                            }
                            else
                            {
                                genericType = typeof(PeriodicDataCruncher<>);
                            }

                            Type[] combinedTypeList =
                                argumentTypes;
                            Type fromType = genericType.MakeGenericType(combinedTypeList);

                            if (trendConfig.entityStartTime[entityKey] != default(DateTime))
                            {
                                // The context carries the start time into the aggregation, and
                                // currentTrendEntity exposes the same context to code that reads
                                // it statically.
                                currentContext.startTime = trendConfig.entityStartTime[entityKey];
                                TrendPuRule.currentTrendEntity = currentContext;
                                TrendPuRule.trendLog.Info(
                                    $" Execution called for  TABLE:{trendConfig.keyName} entity: {entityKey.Split(splitter)[1]}  dateTime : {trendConfig.startTime}");
                                // The aggregation returns the new start time for the entity, which
                                // is written back into this config's map. The next run resumes
                                // from there.
                                trendConfig.entityStartTime[entityKey] =
                                PuRuleExecution.TriggerPeriodicAggregation(
                                    trendConfig, trendUpdateDumpType, fromType, puTable, currentContext.module, isEntityLevelTrendAnalysis: true, context: currentContext);
                            }
                            else
                            {
                                TrendPuRule.trendLog.Info(
                                $" Execution Not called for  TABLE:{puTable} entity: {entityKey.Split(splitter)[1]} dateTime : {trendConfig.startTime}");
                            }
                        }
                        if (config.primaryKeyCombinationsTableConfig != null &&
                            config.primaryKeyCombinationsTableConfig.Count > 0)
                        {
                            var primaryKeyCombinationTableConfig =
                                config.primaryKeyCombinationsTableConfig.FirstOrDefault(config =>
                                    config.periodicAverage);
                            if (primaryKeyCombinationTableConfig != null)
                            {
                            }
                        }
                        // Raw rows are deleted only when the entity had a start time and the
                        // engine is running. The criteria restrict the deletion to this entity.
                        if (minStartTime != default(DateTime) && !PuRuleOrganizer.engineOff)
                        {
                            var criterion = CreateCustomRestrictions(trendConfigs[0], puTable, ReportConfigCache.GetPersistentModelType(puTable),
                                false, currentContext.module, currentContext);
                            deleteTrendRawDataForEntity(trendConfigs[0],
                                minStartTime,
                                criterion[ReportConfigCache.GetPersistentModelType(puTable)][0]);
                        }
                    }
                    
                }
                // Start times changed during the loop are persisted after the entity lock is
                // released, under the cache lock.
                LockUtil.LockStatements(() =>
                {
                    var periodicColumnDetailsList =
                        PuRulesCache.trendPeriodicColumnDetailsCache.Values.SelectMany(list =>
                                list)
                            .ToList();
                    DBService.BulkInsertOrUpdate(periodicColumnDetailsList);

                }, "trendPeriodicColumnDetailsCache");
            }
            catch (Exception e)
            {
                Log.PuruleError($"Entitylevel Trend Failed for Entity {currentContext} at ExecutePeriodicAggregationForEntity  {e.ToJsonString()}");
            }
        }
        #endregion

        #region Module

        /// <summary>
        /// Waits until the shared processed counter has grown by the amount of rule work pending at
        /// entry, then until no dump is running. If trend rows are buffered, it finally starts a
        /// dump without trend execution.
        /// </summary>
        public static async Task WaitUntilQueueProcessed()
        {
            using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            using PeriodicTimer timer2 = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            try
            {
                Interlocked.Increment(ref queueWaiters);
                long initialProcessedCount = PuRulesCache.processedCount;
                // Each tracked queue file is counted as 5000 items. Example: 100 queued items, 2
                // tracked files and 30 file parameters give a target of 100 + 10000 + 30 = 10130
                // more processed items.
                var initialQueueCount = PuRuleOrganizer.GetQueue().Count
                    + (PuRuleOrganizer.puRuleQueueFileTracker.Count * 5000)
                    + PuRuleOrganizer.puRuleParamsForFile.Count;

                // The counter is polled once a second, with no timeout, so the wait ends only when
                // processing reaches the target.
                while (await timer.WaitForNextTickAsync())
                {
                    if (PuRulesCache.processedCount >= initialProcessedCount + initialQueueCount)
                    {
                        // The shared counter is reset only while no other waiter is running,
                        // because a reset would move their baselines too.
                        if (Volatile.Read(ref queueWaiters) == 1)
                            PuRulesCache.processedCount = 0;
                        break;
                    }
                }

                // A second, faster poll makes sure a running dump has finished before a new one is
                // considered.
                while (await timer2.WaitForNextTickAsync())
                {
                    if (!dumpOnProgress)
                        break;
                }

                if (PuRulesCache.trendData.Count > 0)
                {
                    // The dump is started but not awaited, so this method can return while it is
                    // still running. With doTrend false, rows are written but no aggregation runs.
                    CheckAndDump(doTrend: false);
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(e.ToJsonString());
            }
            finally
            {
                timer.Dispose();
                timer2.Dispose();
                Interlocked.Decrement(ref queueWaiters);
            }
        }

        public static async Task AddToEntityTrendQueue()
        {
            try
            {
                // The ambient context is cloned so the queued item keeps the entity key and
                // settings that were current at this call.
                DataAnalyticsContext currentContext = DataAnalyticsContext.GetCurrent().CloneByJson();
                if (currentContext.trendEntityKey == null)
                {
                    Log.PuruleError("DataAnalyticsContext not set for entity");
                    return;
                }
                entityQueue.Enqueue(currentContext);
                // The worker is started and not awaited, so callers return once the item is
                // queued. A worker that finds another drain running exits and leaves its item to
                // that drain.
                _=Task.Run(async () =>
                {
                    if (entityQueue.Count > 0 && !busy)
                    {
                        busy = true;
                        await semaphoreSlim.WaitAsync();
                        while (entityQueue.Count > 0)
                        {
                            DataAnalyticsContext key = null;
                            // Another drain cannot be active while the semaphore is held, but the
                            // result is still checked through the catch: a failed dequeue leaves
                            // key null and executor throws, which is logged.
                            entityQueue.TryDequeue(out key);
                            try
                            {
                                TrendPuRule.currentTrendEntity = key;
                                // Each entity waits for all rule work pending at that moment, so
                                // its aggregation sees rows produced before it was queued.
                                await WaitUntilQueueProcessed();
                                executor(key);
                            }
                            catch (Exception ex)
                            {
                                Log.PuruleError(
                                    $"Entity Level Trend Process failed for Entity {key} {ex.ToJsonString()}");
                            }
                            finally
                            {
                                TrendPuRule.currentTrendEntity = null;
                            }
                            key = null;
                        }
                        // The semaphore is released before busy is cleared, so a newly started
                        // worker can take over as soon as busy becomes false.
                        semaphoreSlim.Release();
                        busy = false;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.PuruleError($"EntityLevel Trend AddToQueue failed {ex.ToJsonString()}");
            }
        }

        /// <summary>
        /// Logs the entity key and runs its aggregation, using the key as the log id. Exceptions
        /// are logged here and do not stop the drain loop.
        /// </summary>
        public static void executor(DataAnalyticsContext item)
        {
            try
            {
                TrendPuRule.trendLog.Error("mailbox id trendComputed :: " + item.trendEntityKey);
                ExecutePeriodicAggregationForEntity(item, item.trendEntityKey);
            }
            catch (Exception e)
            {
                Log.PuruleError($"Entity Level Trend Process failed for Entity{item} {e.ToJsonString()}");
            }
        }
        #endregion

        /// <summary>
        /// Returns at once. The work runs on a background task that waits for rule processing and
        /// then aggregates every rule table registered for the data source, including periodic
        /// averages, before persisting start times. Nothing happens while the engine is off.
        /// </summary>
        public static async void TriggerTrendForSync(string dataSource, AuditDataModule auditDataModule, bool sync = false, bool deleteRawData = false)
        {
            Stopwatch sw = new Stopwatch();
            Log.PuruleDebug("Trigger came for To do Trend " + dataSource);
            if (PuRuleOrganizer.engineOff)
                return;

            _= Task.Run(async () =>
            {
                using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(5));

                try
                {
                    if (sync)
                    {
                        // In sync mode the task polls every five seconds, with no timeout, until
                        // the current task's rule processing reports done.
                        TaskInfo context = TaskContext.GetCurrent();
                        while (await timer.WaitForNextTickAsync())
                        {
                            if (PuRulesCache.CheckPuRuleProcessStatus(context.id))
                            {
                                break;
                            }
                        }

                    }
                    else
                    {
                        // Without sync the aggregation waits until the queued rule work has
                        // been processed.
                        await WaitUntilQueueProcessed();
                    }

                    // Requesting raw-data deletion lifts the restriction for this data source, so
                    // later deleteTrendRawData calls for it are carried out again.
                    if (deleteRawData)
                    {
                        if (restrictRawDataDeletion.Contains(dataSource))
                        {
                            restrictRawDataDeletion.Remove(dataSource);
                        }
                    }


                    // Timing starts here, so the logged duration covers aggregation and
                    // persistence but not the waiting.
                    sw.Start();
                    if (puRuleTablesByDataSource.ContainsKey(dataSource))
                    {
                        foreach (var puTable in puRuleTablesByDataSource[dataSource])
                        {
                            Log.PuruleDebug("Trend Execute for sync tableName : " + puTable.Key);
                            PuRuleExecution.ExecutePeriodicAggregation(puTable.Key, auditDataModule, null, sync, DataAnalyticsContext.GetCurrent(), true);
                            // After each table is aggregated, every combination config marked for
                            // periodic average also gets its average computed.
                            PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[puTable.Key];
                            if (tableConfig.primaryKeyCombinationsTableConfig != null && tableConfig.primaryKeyCombinationsTableConfig.Count > 0){
                                foreach (PrimaryKeyCombinationTableConfig config in tableConfig.primaryKeyCombinationsTableConfig){
                                    if (config != null && config.periodicAverage){
                                        PeriodicAveragePuRule.ExecutePeriodicAverage(tableConfig,config);
                                    }
                                }
                            }
                        }
                    }



                    LockUtil.LockStatements(() =>
                    {
                        var periodicColumnDetailsList =
                            PuRulesCache.trendPeriodicColumnDetailsCache.Values.SelectMany(list =>
                                    list)
                                .ToList();
                        DBService.BulkInsertOrUpdate(periodicColumnDetailsList);

                    }, "trendPeriodicColumnDetailsCache");
                }
                catch (Exception e)
                {
                    // Failures here are logged at debug level only.
                    Log.PuruleDebug(e.ToJsonString());
                }
                finally
                {
                    timer.Dispose();
                }


                sw.Stop();
                Log.PuruleDebug($"{Task.CurrentId}dump taken time: {sw.Elapsed.FormatElapsedTime()}");
            });
        }

        #region PuruleDumpStatus

        /// <summary>
        /// Saves the trend buffers and start times to the backup path. The in-flight snapshot is
        /// stored under "dumpCache" and the live buffers under "processedCache". A section is
        /// written only when both its rows and its executed rules are non-empty, and an empty map
        /// is saved as null.
        /// </summary>
        public void BackUpPuRuleCacheData()
        {
            ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>
                trendData = new();
            ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>> trendPuRules = new();
            ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>
                entityLevelData = new();

            if (tempTrendData.Count > 0 && tempTrendExecutedRules.Count > 0)
            {
                trendData["dumpCache"] = tempTrendData;
                trendPuRules["dumpCache"] = tempTrendExecutedRules;
            }

            if (PuRulesCache.trendData.Count > 0 && PuRulesCache.trendExecutedRules.Count > 0)
            {
                trendData["processedCache"] = PuRulesCache.trendData;
                trendPuRules["processedCache"] = PuRulesCache.trendExecutedRules;
            }

            if (trendEntityLevelProcessedData.Count > 0)
                entityLevelData["dumpCache"] = trendEntityLevelProcessedData;
            if (PuRulesCache.trendEntityLevelData.Count > 0)
                entityLevelData["processedCache"] = PuRulesCache.trendEntityLevelData;

            Dictionary<string, DateTime> trendStartTimes = new();
            Dictionary<string, Dictionary<string, DateTime>> entityStartTimes = new();
            // Only the first config of each table is read, matching how start times are kept in
            // step across all of a table's configs.
            foreach (var keyValuePair in PuRulesCache.trendPeriodicColumnDetailsCache)
            {
                if (keyValuePair.Value[0].startTime != default(DateTime))
                {
                    trendStartTimes[keyValuePair.Key] = keyValuePair.Value[0].startTime;
                }
                if (keyValuePair.Value[0].entityStartTime.Count > 0)
                {
                    if (entityStartTimes.NotContainsKey(keyValuePair.Key))
                    {
                        entityStartTimes[keyValuePair.Key] = new Dictionary<string, DateTime>();
                    }
                    foreach(var entityKeyValuePair in keyValuePair.Value[0].entityStartTime)
                    {
                        entityStartTimes[keyValuePair.Key][entityKeyValuePair.Key] = entityKeyValuePair.Value;
                    }
                }
            }

            // Start times are saved separately, table-wide and per entity, so a restore has them
            // apart from the row data.
            PuRuleExecution.ProcessedDataBackupToFile("trendPeriodicColumnDetailsCache",
                trendStartTimes.Count > 0 ? trendStartTimes : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            PuRuleExecution.ProcessedDataBackupToFile("entityStartTime",
                entityStartTimes.Count > 0 ? entityStartTimes : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            PuRuleExecution.ProcessedDataBackupToFile("trendData",
                trendData.Count > 0 ? trendData : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            PuRuleExecution.ProcessedDataBackupToFile("trendExecutedRules",
                trendPuRules.Count > 0 ? trendPuRules : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            PuRuleExecution.ProcessedDataBackupToFile("trendEntityLevelData",
                entityLevelData.Count > 0 ? entityLevelData : null,
                AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            // The dump status is saved so that a replay of "dumpCache" skips tables that were
            // fully written before the backup.
            PuRuleExecution.ProcessedDataBackupToFile("TrendPuRuletableDumpStatus",
                  tableDumpStatus.Count > 0 ? tableDumpStatus : null,
                  AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        }

        /// <summary>
        /// Reads the saved sections and replays each through a dump: "dumpCache" first, with trend
        /// execution and the saved dump status, then "processedCache". Afterwards it puts back the
        /// live buffers that existed when the restore began.
        /// </summary>
        public void ProcessPuRuleBackUpData()
        {
            try
            {
                Log.PuruleInfo("TrendPuRule backup restore Start");
                var trendCacheData =
                    PuRuleExecution
                        .ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string,
                            ConcurrentDictionary<string, List<object>>>>>(
                            "trendData", true, false, false);
                var trendExecutedRules =
                    PuRuleExecution
                        .ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string,
                            ConcurrentDictionary<string, HashSet<int>>>>>("trendExecutedRules", false, false, false);

                var trendEntityLevelData =
                    PuRuleExecution
                        .ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<dynamic>>>>>
                        ("trendEntityLevelData", true, false, true);

                var tableDumpStatus =
                    PuRuleExecution
                        .ReadFromFile<Dictionary<string, bool>>("TrendPuRuletableDumpStatus", false, false, false);

                // The work runs under the "trendData" lock, the same lock CheckAndDump takes to
                // swap buffers, so no other swap runs while the saved buffers are installed.
                LockUtil.LockStatements(async () =>
                {
                    // JSON clones of the current live buffers are kept so rows that arrived before
                    // the restore are put back after the replays.
                    var trendData = PuRulesCache.trendData.CloneByJson();
                    var trendPuRules = PuRulesCache.trendExecutedRules.CloneByJson();

                    var entityLevelData = PuRulesCache.trendEntityLevelData.CloneByJson();
                    // A missing file is read back empty, not null, so its section is skipped.
                    if (trendCacheData.ContainsKey("dumpCache") && trendExecutedRules.ContainsKey("dumpCache"))
                    {
                        // Each replay first waits, with a limit of 600 passed to the helper, for
                        // any running dump to end. If the wait fails, that section is skipped.
                        if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress,
                            "TrendPuRule dumpCache", 600))
                        {
                            PuRulesCache.trendData = trendCacheData["dumpCache"];
                            PuRulesCache.trendExecutedRules = trendExecutedRules["dumpCache"];
                            if (tableDumpStatus != null)
                                TrendPuRule.tableDumpStatus = tableDumpStatus;
                            if (trendEntityLevelData.ContainsKey("dumpCache"))
                                PuRulesCache.trendEntityLevelData = trendEntityLevelData["dumpCache"];
                            // The saved buffers are placed in the live cache so CheckAndDump picks
                            // them up in its swap. The call is not awaited.
                            CheckAndDump(doTrend: true);
                        }
                    }

                    if (trendCacheData.ContainsKey("processedCache") && trendExecutedRules.ContainsKey("processedCache"))
                    {
                        if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress,
                            "TrendPuRule processedCache", 600))
                        {
                            PuRulesCache.trendData = trendCacheData["processedCache"];
                            PuRulesCache.trendExecutedRules = trendExecutedRules["processedCache"];
                            if (trendEntityLevelData.ContainsKey("processedCache"))
                                PuRulesCache.trendEntityLevelData = trendEntityLevelData["processedCache"];
                            CheckAndDump();
                        }
                    }

                    // The clones taken at the start go back into the live cache, replacing
                    // whatever the replays left there.
                    PuRulesCache.trendData = trendData;
                    PuRulesCache.trendExecutedRules = trendPuRules;
                    PuRulesCache.trendEntityLevelData = entityLevelData;

                }, "trendData");
                Log.PuruleInfo("TrendPuRule backup restore End");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while process backup for TrendPuRule : " + ex.ToJsonString());
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the stored column-detail records for the given rule tables. It deletes the
        /// existing records for these tables, collects the cached configs of each table's parents,
        /// or of the table itself, registers each config with the aggregator, and bulk-inserts the
        /// collected configs.
        /// </summary>
        public static void PrepareTrendConfig(List<string> puRuleTables)
        {
            List<TrendPeriodicColumnDetails> primaryColumnDetailList = new();

            // Rows are matched by either key name or target table, so configs that feed one of
            // these tables are removed along with the table's own configs.
            Disjunction disjunction = new();
            disjunction.Add(Restrictions.In("keyName", puRuleTables.ToList()));
            disjunction.Add(Restrictions.In("toTableName", puRuleTables));
            DBService.DeleteDatabaseItems<TrendPeriodicColumnDetails>(disjunction);

            var details = new List<string>();
            foreach (var tableName in puRuleTables)
            {
                var ruleConfig = PuRulesCache.puRuleTableConfigs[tableName];
                var parentPuRuleTable = new List<string>();
                // With one parent, only that parent's configs are used. With several, the table
                // itself is processed after its parents. Example: parents [P1, P2] give P1, P2,
                // then the table, while [P1] gives P1 alone.
                if (ruleConfig.parentPuRuleTable != null && ruleConfig.parentPuRuleTable.Count > 0)
                {
                    parentPuRuleTable = ruleConfig.parentPuRuleTable;
                    if (ruleConfig.parentPuRuleTable.Count > 1)
                        parentPuRuleTable.Add(tableName);
                }
                else
                {
                    parentPuRuleTable = new List<string>() { tableName };
                }

                foreach (var tableNames in parentPuRuleTable)
                {
                    // A table reached through several rule tables is handled only once per call.
                    if (details.Contains(tableNames))
                        continue;
                    if (PuRulesCache.trendPeriodicColumnDetailsCache.ContainsKey(tableNames))
                    {
                        var primaryColumnDetails = PuRulesCache.trendPeriodicColumnDetailsCache[tableNames];
                        var type = ReportConfigCache.GetPersistentModelType(tableNames);
                        foreach (var primaryColumnDetail in primaryColumnDetails)
                        {
                            primaryColumnDetail.puRuleTableName = tableNames;

                            primaryColumnDetailList.Add(primaryColumnDetail);
                            // A config for the table itself is registered with the table's type. A
                            // config coming from another table is registered with that source
                            // table's type.
                            if (primaryColumnDetail.tableName.Equals(tableNames))
                            {
                                TrendAggregatorUtil.Add(primaryColumnDetail, type);
                            }
                            else
                            {
                                var toType =
                                    ReportConfigCache.GetPersistentModelType(primaryColumnDetail.tableName);
                                TrendAggregatorUtil.Add(primaryColumnDetail, toType);
                            }
                        }
                        details.Add(tableNames);
                    }
                }

            }

            DBService.BulkInsert(primaryColumnDetailList);
        }

        /// <summary>
        /// Allows at most one trend run every ten minutes per data source and table, and stamps the
        /// time when it allows one. Example: with the last run stamped at minute 0, a call at
        /// minute 5 returns false and a call at minute 11 returns true and restamps. Unregistered
        /// pairs always return false.
        /// </summary>
        public static bool canExecuteTrend(PuRule puRule)
        {
            if (puRuleTablesByDataSource.ContainsKey(puRule.dataSource.ToString()) &&
                puRuleTablesByDataSource[puRule.dataSource.ToString()].ContainsKey(
                    puRule.puRuleTableName))
            {
                if (puRuleTablesByDataSource[puRule.dataSource.ToString()][
                        puRule.puRuleTableName] == default(DateTime))
                {
                    puRuleTablesByDataSource[puRule.dataSource.ToString()][puRule.puRuleTableName] =
                        DateTime.UtcNow;
                    return true;
                }
                else if (puRuleTablesByDataSource[puRule.dataSource.ToString()][
                                puRule.puRuleTableName].AddMinutes(10) <
                            DateTime.UtcNow)
                {
                    puRuleTablesByDataSource[puRule.dataSource.ToString()][puRule.puRuleTableName] =
                        DateTime.UtcNow;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes the raw rows of the rule table, those whose units column is 0, dated four or
        /// more days before the start time, optionally narrowed to one entity. Example: a start
        /// time at day 10, 00:00 removes rows dated up to day 6, 00:00. Nothing happens for an
        /// unset start time or a restricted data source.
        /// </summary>
        public static void deleteTrendRawData(TrendPeriodicColumnDetails trendConfig, DateTime startTime,
            ICriterion entityCriteria = null)
        {
            // The restriction is looked up by the rule table's data source, so a table missing
            // from puRuleTableConfigs throws here.
            if (startTime == default(DateTime) || restrictRawDataDeletion.Contains(PuRulesCache.puRuleTableConfigs[trendConfig.puRuleTableName].dataSource.ToString()))
            {
                return;
            }
            else
            {

                TrendPuRule.trendLog.Warn($"table StartTime {trendConfig.puRuleTableName} , {startTime}");
                TrendPuRule.trendLog.Error($"table StartTime {trendConfig.puRuleTableName} , {startTime}");
                Type type = ReportConfigCache.GetPersistentModelType(trendConfig.puRuleTableName);
                Conjunction restrictions = new();
                restrictions.Add(Restrictions.Eq(PuRuleTableCreator.UNITS_COLUMN_NAME, 0));
                restrictions.Add(Restrictions.Le(trendConfig.dateColumn, startTime.AddDays(-4)));
                if (entityCriteria != null)
                {
                    restrictions.Add(entityCriteria);
                }
                DBService.DeleteDatabaseItemsUsingType(type, restrictions);
            }
        }

        /// <summary>
        /// Deletes the rule table's raw rows whose units column is 0 and whose date is strictly
        /// earlier than two days before the start time. Example: a start time at day 10, 00:00
        /// removes rows dated before day 8, 00:00. Unlike deleteTrendRawData, it does not check for
        /// an unset start time or a restricted data source.
        /// </summary>
        public static void deleteTrendRawDataForEntity(TrendPeriodicColumnDetails trendConfig, DateTime startTime,
            ICriterion entityCriteria)
        {
            Type type = ReportConfigCache.GetPersistentModelType(trendConfig.puRuleTableName);
            Conjunction restrictions = new();
            // Units 0 limits the deletion to raw rows, so the aggregated rows in the same table
            // are kept.
            restrictions.Add(Restrictions.Eq(PuRuleTableCreator.UNITS_COLUMN_NAME, 0));
            restrictions.Add(Restrictions.Lt(trendConfig.dateColumn, startTime.AddDays(-2)));
            if (entityCriteria != null)
            {
                restrictions.Add(entityCriteria);
            }
            DBService.DeleteDatabaseItemsUsingType(type, restrictions);
        }
    }
}

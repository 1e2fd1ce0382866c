/*
 * Holds the process-wide state for property update rules: rule definitions indexed several ways,
 * and buffers of rows waiting to be written for each recording type, keyed by rule table name and
 * then by identifier value. Rows enter through AddToProcessedData. Aggregation and
 * unique-aggregation rows go into a queue that up to three background tasks drain, and every other
 * type is stored at once. AddToProcessedDataCache picks the buffer, the executed-rule sets and the
 * lock for the recording type, and _AddToProcessedData stores the row and records which rule
 * produced it. Per-task queue and processed counters let CheckPuRuleProcessStatus tell a caller
 * when all rows queued for a task have been handled, and that check is what triggers the trend and
 * change-track dumps.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Every member is static, so one copy of each cache is shared by the whole process. Nothing in
    /// this class removes rows from the row buffers; the status check only resets counters.
    /// </summary>
    public class PuRulesCache
    {
        public static object PuRulesCacheLockObject = new object();
        public static string ALL_OPERATION_ID = "0";
        /// <summary>
        /// Used as a wildcard record-type key in classified. GetPuRuleFromClassified refuses it as
        /// a data source, so the wildcard only has meaning below the data-source level.
        /// </summary>
        public static string ALL_OPERATION_STRING = "*";
        public static string ALL_SUB_MODULES = "*";

        /// <summary>
        /// Number of drain tasks started by startExecutorForAddToCache and not yet finished. It is
        /// raised under that method's lock and lowered by each task as it exits.
        /// </summary>
        public static int AddToCacheExecutorCount = 0;

        public static Dictionary<int, PuRule> puRules = new Dictionary<int, PuRule>();
        /// <summary>
        /// Rule lookup by data source name, then by audit record type full name or the wildcard
        /// key, giving the rules to run. GetPuRuleFromClassified reads it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<PuRule>>> classified = new Dictionary<string, Dictionary<string, List<PuRule>>>();
        public static Dictionary<string,Attributes> puRuleTableCommonAttributesByName = new Dictionary<string, Attributes>();
        public static Dictionary<int, Dictionary< string, Dictionary< string, PuRuleAttributeMapping>>> puRuleAttributeMappingDict = new Dictionary<int, Dictionary<string, Dictionary<string, PuRuleAttributeMapping>>>();
        public static Dictionary<int, Dictionary<string, PuRuleTableAttributes>> puRuleIdByRuleTableAttribute = new Dictionary<int, Dictionary<string, PuRuleTableAttributes>>();
        public static Dictionary<string, Dictionary<string, PuRuleTableAttributes>> puRuleTableNameByRuleAttributes = new Dictionary<string, Dictionary<string, PuRuleTableAttributes>>();
        public static Dictionary<string, List<TrendPeriodicColumnDetails>> trendPeriodicColumnDetailsCache = new Dictionary<string, List<TrendPeriodicColumnDetails>>();

        /// <summary>
        /// Row buffer for Aggregation and for any recording type that falls to the default branch
        /// of AddToProcessedDataCache: table name, then identifier value, then the rows. trendData,
        /// historyData and UAData have the same shape.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> processed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> trendData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        /// <summary>
        /// Copy of trend rows grouped by trend entity key first and table name second. Rows are
        /// added here only when a trend entity key is supplied.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> trendEntityLevelData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> historyData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        /// <summary>
        /// Change-track rows get an extra outer level keyed by task context info, so each task's
        /// rows can be dumped separately.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> changeTrackData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> UAData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();

        public static ConcurrentDictionary<int, ConcurrentDictionary<string, List<NotificationData>>> historyNotificationData = new ConcurrentDictionary<int, ConcurrentDictionary<string, List<NotificationData>>>();

        /// <summary>
        /// Paired with processed: table name, then identifier value, then the set of rule ids that
        /// produced or matched rows for that identifier. The sets below pair with the trend,
        /// history and unique-aggregation buffers in the same way.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> executedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> trendExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> historyExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> UAExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();

        public static Dictionary<string,PrimaryKeyCombinationTableConfig> trendCombinationsConfigs = new Dictionary<string, PrimaryKeyCombinationTableConfig>();
        public static Dictionary<string,PuRuleTableConfig> puRuleTableConfigs = new Dictionary<string, PuRuleTableConfig>();

        public static Dictionary<int, Dictionary<string, PuRuleExecutionAttributes>> puRuleExecutionAttributesByPuRuleId = new Dictionary<int, Dictionary<string, PuRuleExecutionAttributes>>();
        public static Dictionary<int, Dictionary<string, PuRuleTableAttributes>> uniqueAggregationAttributesByPuRuleId = new Dictionary<int, Dictionary<string, PuRuleTableAttributes>>();
        /// <summary>
        /// Maps an input type name to a table from a PuRuleOperator value to a second integer. It
        /// is filled only by the static constructor.
        /// </summary>
        public static Dictionary<string, Dictionary<int, int>> ConditionMapperForInputType = new Dictionary<string, Dictionary<int, int>>();

        /// <summary>
        /// Holds aggregation and unique-aggregation rows waiting for a drain task. It is FIFO, so
        /// rows are stored in arrival order, though several tasks may take from it at once.
        /// </summary>
        public static ConcurrentQueue<AddToCache> addToCacheQueue = new ConcurrentQueue<AddToCache>();
        /// <summary>
        /// Gate for starting drain tasks. It closes when the third task starts and reopens whenever
        /// any task exits.
        /// </summary>
        public static bool startAddToCacheExecutor = true;
        /// <summary>
        /// When true, AddToProcessedData starts no drain tasks and running tasks stop before their
        /// next item. Items already queued stay in the queue.
        /// </summary>
        public static bool stopAddToCacheExecutor = false;

        /// <summary>
        /// Lock store passed to LockUtil.GetCustomLockObject. The keys are the table name and
        /// identifier value joined by a hyphen.
        /// </summary>
        public static ConcurrentDictionary<string, Lazy<object>> lockObjects = new ConcurrentDictionary<string, Lazy<object>>();

        public static ConcurrentDictionary<string, DataAnalyticsContext> contextCache = new ConcurrentDictionary<string, DataAnalyticsContext>();
        public static Dictionary<AuditDataModule, List<int>> interlinkUpdateReportConfigs = new Dictionary<AuditDataModule, List<int>>();
        /// <summary>
        /// Paths of the five rule spreadsheets, each built from the Office365 plugin's config
        /// directory when the class is first used.
        /// </summary>
        public static List<string> puRuleXlsPaths = new List<string>()
            {
                Plugin.Office365.configDirectory + "/PuRules.xls",
                Plugin.Office365.configDirectory + "/ExchangePuRuleTableAttributes.xls",
                Plugin.Office365.configDirectory + "/SharePointPuRuleTableAttributes.xls",
                Plugin.Office365.configDirectory + "/LicenseAnalyticsPuRuleTableAttributes.xls",
                Plugin.Office365.configDirectory + "/AppAnalyticsPuRuleTableAttributes.xls"
            };

        public static int trendRowCount = 0;
        public static int changeTrackRowCount = 0;
        public static int changeTrackIdentifierCount = 0;
        public static int aggregationRowCount = 0;
        public static int UARowCount = 0;


        /// <summary>
        /// Running total of IncreaseProcessedCountForSync calls across all tasks. It is never reset
        /// here.
        /// </summary>
        public static long processedCount = 0;

        /// <summary>
        /// Count of rule triggers queued for each task context. It is compared with
        /// PuRuleProcessedCountForSync to decide whether a task is finished.
        /// </summary>
        public static ConcurrentDictionary<string, long> PuRuleQueueCountForSync = new ConcurrentDictionary<string, long>();
        public static ConcurrentDictionary<string, long> PuRuleProcessedCountForSync = new ConcurrentDictionary<string, long>();

        public static DateTime changeTrackExecutedTime = DateTime.UtcNow;
        public static DateTime trendExecutedTime = DateTime.UtcNow;
        public static DateTime aggregationExecutedTime = DateTime.UtcNow;
        public static DateTime UAExecutedTime = DateTime.UtcNow;

        /// <summary>
        /// Runs once before the class is first used. Dictionary.Add throws on a repeated key, so
        /// each input type name may appear only once. Several input types share identical tables,
        /// and only the three bit-mask variants also map the two bitwise operators.
        /// </summary>
        static PuRulesCache()
        {
            ConditionMapperForInputType.Add("text-input", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 24 },
                {(int) PuRuleOperator.NOT_EQUAL, 25}
            });

            ConditionMapperForInputType.Add("date-time", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.LT, 43 },
                {(int) PuRuleOperator.GTE, 42}
            });

            ConditionMapperForInputType.Add("datetime-2days-delay", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.LT, 43 },
                {(int) PuRuleOperator.GTE, 42}
            });

            ConditionMapperForInputType.Add("datetime-future-options", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.LT, 43 },
                {(int) PuRuleOperator.GTE, 42}
            });

            ConditionMapperForInputType.Add("ps-enums", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 11 },
                {(int) PuRuleOperator.NOT_EQUAL, 26}
            });

            ConditionMapperForInputType.Add("ps-ds", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 11 },
                {(int) PuRuleOperator.NOT_EQUAL, 26}
            });

            ConditionMapperForInputType.Add("bit-mask", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 9 },
                {(int) PuRuleOperator.BITWISE_ADDITION, 0},
                {(int) PuRuleOperator.BITWISE_EXCLUDE, 2}
            });
            ConditionMapperForInputType.Add("bit-mask-long", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 9 },
                {(int) PuRuleOperator.BITWISE_ADDITION, 0},
                {(int) PuRuleOperator.BITWISE_EXCLUDE, 2}
            });
            ConditionMapperForInputType.Add("bit-mask-bitarray", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 9 },
                {(int) PuRuleOperator.BITWISE_ADDITION, 0},
                {(int) PuRuleOperator.BITWISE_EXCLUDE, 2}
            });
            ConditionMapperForInputType.Add("tree-text-input", new Dictionary<int, int>()
            {
                { (int) PuRuleOperator.EQUALS, 11 },
            });
        }
        /// <summary>
        /// Collects the rules to run for a trigger. The result is a HashSet, so a rule listed under
        /// several keys is returned once. For example, a record type B derived from A, with rule r1
        /// under B, r2 under A and r3 under the wildcard, yields {r1, r2, r3}. An empty or wildcard
        /// data source yields an empty set.
        /// </summary>
        public static HashSet<PuRule> GetPuRuleFromClassified(PuRuleTriggerParams Params)
        {
            var AuditDataSource = Params.AuditDataSource.ToString();
            var AuditLogRecordType = Params.AuditLogRecordType;

            var PuRules = new HashSet<PuRule>();

	    
	        // Wildcard as a data source would be ambiguous, so it is logged and answered with an
	        // empty set rather than matched.
	        if (StringExtensions.IsNullOrEmpty(AuditDataSource) || (AuditDataSource != null && AuditDataSource.Equals(PuRulesCache.ALL_OPERATION_STRING)))
            {
                Log.PuruleError("DataSource for puRule should be having valid datasource. " + AuditDataSource);
                return PuRules;
            }
            else if (AuditDataSource.Equals(Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataSource.ChangeTrack.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Change-track rules are matched only on the record type's exact full name. This
                // happens only when the module and the type both pass the tracking checks, and
                // neither parent types nor the wildcard key are consulted.
                if (SnapshotConfig.CheckForTrackedPersistentModule(Params.AuditDataModule.ToString(), AuditLogRecordType.FullName) &&
                    ChangeTrackPersistent.CheckPersistentIsTracked(AuditLogRecordType.FullName))
                {
                    if (classified[AuditDataSource].ContainsKey(AuditLogRecordType.FullName))
                    {
                        PuRules.UnionWith(classified[AuditDataSource][AuditLogRecordType.FullName]);
                    }
                }
                return PuRules;
            }

            var AuditLogRecordTypeNames = new List<string>() { AuditLogRecordType.FullName };
            // The list is passed in so the parent class names are added after the type's own name.
            // The loop then looks up each name in turn.
            DotNetUtil.GetParentClassNames(AuditLogRecordType, AuditLogRecordTypeNames);

            foreach (var typeName in AuditLogRecordTypeNames)
            {
                if (classified.ContainsKey(AuditDataSource) && classified[AuditDataSource].ContainsKey(typeName))
                {
                    var puRuleDefs = classified[AuditDataSource][typeName];

                    PuRules.UnionWith(puRuleDefs);
                }
                // Rules registered under the wildcard key are read from that same key. The check
                // repeats for every type name, but the union adds each rule only once.
                if (classified.ContainsKey(AuditDataSource) && classified[AuditDataSource].ContainsKey(PuRulesCache.ALL_OPERATION_STRING))
                {
                    var temp = classified[AuditDataSource][PuRulesCache.ALL_OPERATION_STRING];
                    if (temp != null)
                        PuRules.UnionWith(temp);
                }
            }

            return PuRules;
        }

        /// <summary>
        /// Entry point for every rule row. Exceptions are logged and not rethrown, so a bad row
        /// never stops the caller's batch.
        /// </summary>
        public static void AddToProcessedData(object newRow,
                                                PuRule puRuleForNewRow,
                                                PURecordingTypes puRecordingTypes,
                                                string puRuleIdentifiersValue,
                                                string puTableName,
                                                string trendEntityKey = null,
                                                string taskContextInfo = null)
        {
            try
            {
                AddToCache data = new AddToCache(newRow, puRuleForNewRow, puRecordingTypes, puRuleIdentifiersValue, puTableName, trendEntityKey, taskContextInfo);

                // Pu rules for uniqueAggregation and aggregation, We don't process them immediately
                // Filling up from Batch Inserter itself prevents the worker from waiting
                // We offload the work to a separate Executor
                if (puRecordingTypes == PURecordingTypes.Aggregation || puRecordingTypes == PURecordingTypes.UniqueAggregation)
                {
                    // The row is queued first so a running task can pick it up. If three tasks are
                    // already running, the start call returns at once and the row waits for one of
                    // them.
                    addToCacheQueue.Enqueue(data);
                    if (!stopAddToCacheExecutor)
                        startExecutorForAddToCache();
                }
                else
                {
                    AddToProcessedDataCache(data);
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(e.ToJsonString());
            }
        }

        /// <summary>
        /// Starts at most one drain task per call. Each task takes rows until the queue is
        /// momentarily empty, the rule engine is off or a stop is requested, then reopens the gate
        /// and lowers the count. A later enqueue starts a fresh task, so an idle queue holds no
        /// tasks.
        /// </summary>
        public static void startExecutorForAddToCache()
        {
            lock (LockUtil.GetLockObject(nameof(AddToCache)))
            {
                if (!startAddToCacheExecutor)
                {
                    return;
                }

                try
                {
                    Interlocked.Increment(ref PuRulesCache.AddToCacheExecutorCount);
                    // Checked under the lock right after the increment, so exactly the start that
                    // brings the count to three closes the gate. Counts of 1 and 2 leave it open,
                    // and when any task exits the gate opens and the count drops back to 2.
                    if (PuRulesCache.AddToCacheExecutorCount == 3)
                    {
                        startAddToCacheExecutor = false;
                    }

                    Task.Run(() =>
                    {
                        while (true)
                        {
                            // This page might have lot of entries
                            // To Avoid a long loop when stopAddToCacheExecutor is requested
                            // We use two exit point a) PuruleTrigger b) stopAddToCacheExecutor
                            if (PuRuleOrganizer.engineOff)
                            {
                                break;
                            }

                            AddToCache data = null;

                            // The stop flag is checked before dequeuing, so a stop request never
                            // takes a row out of the queue only to drop it.
                            if (stopAddToCacheExecutor == false && addToCacheQueue.TryDequeue(out data))
                            {
                                AddToProcessedDataCache(data);
                            }
                            else
                            {
                                break;
                            }
                        }

                        // The gate is reopened before the count is lowered. Between the two steps
                        // a new start can raise the count back to three and close the gate again.
                        startAddToCacheExecutor = true;
                        Interlocked.Decrement(ref PuRulesCache.AddToCacheExecutorCount);
                    });
                }
                catch (Exception e)
                {
                    Log.PuruleError(e.ToJsonString());
                }
            }
        }

        /// <summary>
        /// Routes one row to the buffer and executed-rule sets of its recording type. Trend,
        /// History, ChangeTrack and AdvanceDroidAudit each take one named lock, so all rows of that
        /// type are added one at a time. UniqueAggregation and the default branch lock per table
        /// and identifier pair, so different identifiers proceed in parallel. Exceptions are logged
        /// with their stack trace.
        /// </summary>
        public static async void AddToProcessedDataCache(AddToCache data)
        {
            try
            {
                // Get the container from function call
                ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> toBeProcessedData = null;
                ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> toBeProcessedDataChangeTrack = null;
                ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> toBeProcessedPuRules = null;
                ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> trendEntityLevelProcessedData = null;
                // Rows whose trend entity key is on the ignore list are dropped before any buffer
                // is touched. IncreaseProcessedCountForSync removes a key from that list once its
                // count passes its limit.
                if (PuRuleExecution.IGNORE_ENTITY_KEY.Contains(data.trendEntityKey))
                {
                    return;
                }
                if (data.puRecordingTypes == PURecordingTypes.Trend)
                {
                    LockUtil.LockStatements(() =>
                    {
                        toBeProcessedData = PuRulesCache.trendData;
                        toBeProcessedPuRules = PuRulesCache.trendExecutedRules;
                        trendEntityLevelProcessedData = PuRulesCache.trendEntityLevelData;
                        // Only the trend branch passes an entity key together with the
                        // entity-level buffer, which _AddToProcessedData requires whenever a key
                        // is given.
                        _AddToProcessedData(toBeProcessedData, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue, data.puRuleTableName, data.trendEntityKey, trendEntityLevelProcessedData);
                    }, "trendData");
                }
                else if (data.puRecordingTypes == PURecordingTypes.History)
                {
                    LockUtil.LockStatements(() =>
                    {
                        toBeProcessedData = PuRulesCache.historyData;
                        toBeProcessedPuRules = PuRulesCache.historyExecutedRules;
                        _AddToProcessedData(toBeProcessedData, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue);
                    }, "historyData");
                }
                else if (data.puRecordingTypes == PURecordingTypes.ChangeTrack)
                {
                    LockUtil.LockStatements(() =>
                    {
                        toBeProcessedDataChangeTrack = PuRulesCache.changeTrackData;
                        // Change-track rows record their rule ids in the same executed-rule sets
                        // as history rows.
                        toBeProcessedPuRules = PuRulesCache.historyExecutedRules;
                        _ChangeTrackProcessedData(toBeProcessedDataChangeTrack, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue, data.taskContextInfo);
                    }, "changeTrackData");

                }
                else if (data.puRecordingTypes == PURecordingTypes.UniqueAggregation)
                {
                    LockUtil.GetCustomLockObject(() =>
                    {
                        // _AddToProcessedData catches its own exceptions, so the decrement below
                        // is always reached after this increment. The counter therefore shows how
                        // many unique-aggregation adds are in progress.
                        Interlocked.Increment(ref UniqueAggregationPuRule.addToCache);
                        toBeProcessedData = PuRulesCache.UAData;
                        toBeProcessedPuRules = PuRulesCache.UAExecutedRules;
                        _AddToProcessedData(toBeProcessedData, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue, data.puRuleTableName);
                        Interlocked.Decrement(ref UniqueAggregationPuRule.addToCache);
                    }, data.puRuleTableName + "-" + data.identifierValue, PuRulesCache.lockObjects);
                }
                else if (data.puRecordingTypes == PURecordingTypes.AdvanceDroidAudit)
                {
                    LockUtil.LockStatements(() =>
                    {
                        toBeProcessedData = DroidAuditDataProcess.advanceDroidAuditDataCache;
                        toBeProcessedPuRules = DroidAuditDataProcess.advanceDroidAuditDataPuRulesCache;
                        _AddToProcessedData(toBeProcessedData, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue, data.puRuleTableName);
                    }, "advanceDroidAuditDataCache");
                }
                else
                {
                    // Aggregation and every recording type not named above land here, in processed
                    // and executedRules.
                    LockUtil.GetCustomLockObject(() =>
                    {
                        Interlocked.Increment(ref AggregationPuRule.addToCache);
                        toBeProcessedData = PuRulesCache.processed;
                        toBeProcessedPuRules = PuRulesCache.executedRules;
                        _AddToProcessedData(toBeProcessedData, toBeProcessedPuRules, data.puTableRow, data.puRule, data.puRecordingTypes, data.identifierValue, data.puRuleTableName);
                        Interlocked.Decrement(ref AggregationPuRule.addToCache);
                    }, data.puRuleTableName + "-" + data.identifierValue, PuRulesCache.lockObjects);
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(e.StackTrace ?? "");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Adds one change-track row under its task context. Rows without a task context are logged
        /// and dropped, because the dump works per task.
        /// </summary>
        public static void _ChangeTrackProcessedData(ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> toBeProcessedData, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> toBeProcessedPuRules, object newRow, PuRule puRuleForNewRow, PURecordingTypes puRecordingTypes, string puRuleIdentifiersValue, string taskContext = null)
        {
            if (StringExtensions.IsNullOrEmpty(taskContext))
            {
                Log.PuruleError("Task Info was not found for the Table " + puRuleForNewRow.puRuleTableName + " Identifier " + puRuleIdentifiersValue);
                return;
            }
            // If another thread adds the same key first, TryAdd returns false and the indexer
            // below reads that thread's entry, so no row is lost.
            if (toBeProcessedData.NotContainsKey(taskContext)) toBeProcessedData.TryAdd(taskContext, new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>());
            _AddToProcessedData(toBeProcessedData[taskContext], toBeProcessedPuRules, newRow, puRuleForNewRow, puRecordingTypes, puRuleIdentifiersValue);
        }

        /// <summary>
        /// Stores a row under table name, then identifier value, and records the rule id.
        /// puTableName, when non-empty, overrides the rule's own table name. The first row for an
        /// identifier is always stored. Later rows are appended for ChangeTrack and Trend, ignored
        /// for AdvanceDroidAudit, and otherwise compared against the first row without being
        /// stored. The processed-row counter is raised once with true on every call, and again with
        /// false when the row is appended or matched, unless incrementRowCount is false.
        /// </summary>
        public static void _AddToProcessedData(ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> toBeProcessedData,
                                                ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> toBeProcessedPuRules,
                                                object newRow,
                                                PuRule puRuleForNewRow,
                                                PURecordingTypes puRecordingTypes,
                                                string puRuleIdentifiersValue,
                                                string puTableName = null,
                                                string trendEntityKey = null,
                                                ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> trendEntityLevelProcessedData = null,
                                                bool incrementRowCount = true)
        {
            try
            {

                string prasePutable = puRuleForNewRow.puRuleTableName;
                if (!string.IsNullOrEmpty(puTableName))
                {
                    prasePutable = puTableName;
                }

                // A non-null entity key requires trendEntityLevelProcessedData to be supplied. The
                // entity-level copy is made before and apart from the main buffer.
                if (trendEntityKey != null)
                {
                    var puRuleTableProcessedData = trendEntityLevelProcessedData.GetOrAdd(trendEntityKey, _ => new ConcurrentDictionary<string, List<object>>());
                    puRuleTableProcessedData.GetOrAdd(prasePutable, _ => new List<object>()).Add(newRow);
                }
                var processedByPuRuleTable = toBeProcessedData.GetOrAdd(prasePutable, _ => new ConcurrentDictionary<string, List<object>>());

                var executedRulesByPuRuleTable = toBeProcessedPuRules.GetOrAdd(prasePutable, _ => new ConcurrentDictionary<string, HashSet<int>>());

                var processedDataRows = processedByPuRuleTable.GetOrAdd(puRuleIdentifiersValue, _ => new List<object>());
                var executedRulesByPuRuleTableColumn = executedRulesByPuRuleTable.GetOrAdd(puRuleIdentifiersValue, _ => new HashSet<int>());
                // Taken before any add, so it reflects whether this identifier had rows before the
                // call.
                bool firstRow = processedDataRows.Count == 0;



                if (incrementRowCount) PuRuleExecution.IncrementProcessedRowCount(puRecordingTypes, true);
                if (firstRow)
                {
                    processedDataRows.Add(newRow);
                    executedRulesByPuRuleTableColumn.Add(puRuleForNewRow.id);
                }
                else
                {
                    bool areEqualOrFlagIt = false;

                    // ChangeTrack, Trend - We always trigger the Rows, so just return true
                    // History - We always match the row with first row
                    // changeTrack - Always added
                    if (puRecordingTypes == PURecordingTypes.ChangeTrack
                        || puRecordingTypes == PURecordingTypes.Trend)
                    {
                        processedDataRows.Add(newRow);
                        areEqualOrFlagIt = true;
                    }
                    else if (puRecordingTypes == PURecordingTypes.AdvanceDroidAudit)
                    {
                        // AdvanceDroidAudit keeps only the first row for an identifier. A later
                        // row returns without recording its rule id or raising the second count.
                        return;
                    }
                    else
                    {
                        if (processedDataRows.Count > 1)
                        {
                            Log.PuruleError($"Only ChangeTrack only can contain multiple rows for the same identifiers value {puRuleIdentifiersValue} {puTableName}. Investigate this puRule {puRuleForNewRow.ToJsonString()}");
                        }
                        // Rows of the remaining types are compared only with the first stored row,
                        // and the new row itself is not kept. For example, if identifier u1 holds
                        // one row from rule 5 and an aggregation row from rule 7 arrives, rule 7
                        // joins the set only when Item1 is true. The list still holds one row
                        // either way.
                        areEqualOrFlagIt = PuRuleExecution.CompareAndModify(processedDataRows[0], newRow, puRuleForNewRow, puRecordingTypes, false).Item1;
                    }

                    if (areEqualOrFlagIt)
                    {
                        executedRulesByPuRuleTableColumn.Add(puRuleForNewRow.id);

                        if (incrementRowCount) PuRuleExecution.IncrementProcessedRowCount(puRecordingTypes, false);
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(e.ToJsonString() ?? "");
                Log.Exception(e);
            }
        }

        public static void ResetDumpProcess()
        {
        }

        /// <summary>
        /// Logs every public static field of this class as JSON, then two column lists of
        /// PuRuleTableCreator. For a static field, FieldInfo.GetValue ignores its argument, so
        /// passing the name still reads the static value.
        /// </summary>
        public static void Print(bool formatted = false)
        {
            foreach (FieldInfo i in typeof(PuRulesCache).GetFields())
            {
                Log.PuruleInfo(i.Name + ": " + i.GetValue(i.Name).ToJsonString(formatted));
            }
            Log.PuruleInfo("PuRuleTableCreator columns: " + PuRuleTableCreator.columns.ToJsonString(formatted));
            Log.PuruleInfo("PuRuleTableCreator primaryColumns: " + PuRuleTableCreator.primaryColumns.ToJsonString(formatted));
        }

        /// <summary>
        /// Adds one to the queued count of the trigger's task context, starting at 1 for a new
        /// context. A null trigger or context changes nothing.
        /// </summary>
        public static void UpdateQueueCountForSync(PuRuleTriggerParams Params)
        {
            // handle null context
            try
            {
                // The lock covers only the following if statement, which holds all the counter
                // updates.
                lock (LockUtil.GetLockObject(nameof(PuRuleQueueCountForSync)))
                if (Params != null && Params?.TaskContextInfo != null)
                {

                    if (PuRuleQueueCountForSync.ContainsKey(Params.TaskContextInfo))
                    {
                        PuRuleQueueCountForSync[Params.TaskContextInfo] ++;
                    }
                    else
                    {
                        PuRuleQueueCountForSync[Params.TaskContextInfo] = 1;
                    }
                }
            }
            catch (Exception)
            {
                Log.PuruleError("Can Not Update Queue Count for sync " + Params.TaskContextInfo);
            }
        }

        /// <summary>
        /// Records that one trigger was processed. It raises the task's processed count, the global
        /// total and every ignore-list check counter. When this trigger's own entity key is on the
        /// ignore list and its check count exceeds its limit, the key leaves all three collections.
        /// For example, with a limit of 2, the call that finds the count at 3 and carries that key
        /// removes it.
        /// </summary>
        public static void IncreaseProcessedCountForSync(PuRuleTriggerParams Params)
        {
            lock (LockUtil.GetLockObject(nameof(PuRuleProcessedCountForSync)))
            {
                if (Params != null && Params.TaskContextInfo != null)
                {
                    if (PuRuleProcessedCountForSync.ContainsKey(Params.TaskContextInfo))
                    {
                        PuRuleProcessedCountForSync[Params.TaskContextInfo]++;
                    }
                    else
                    {
                        PuRuleProcessedCountForSync[Params.TaskContextInfo] = 1;
                    }
                }

                processedCount++;
                if (PuRuleExecution.IGNORE_ENTITY_KEY.Count > 0)
                {
                    foreach (var item in PuRuleExecution.checkCount)
                    {
                        PuRuleExecution.checkCount[item.Key] += 1;
                    }
                }
                // The key is removed only by a call carrying that same entity key. Calls for other
                // entities raise its check count but never lift the ignore.
                if (Params != null && Params.trendEntityKey != null && PuRuleExecution.IGNORE_ENTITY_KEY.Contains(Params.trendEntityKey) && PuRuleExecution.checkCount[Params.trendEntityKey] > PuRuleExecution.TotalCountToCheck[Params.trendEntityKey])
                {
                    PuRuleExecution.IGNORE_ENTITY_KEY.Remove(Params.trendEntityKey);
                    PuRuleExecution.TotalCountToCheck.Remove(Params.trendEntityKey);
                    PuRuleExecution.checkCount.Remove(Params.trendEntityKey);
                }
            }
        }

        /// <summary>
        /// Returns true when the task has no counters or all its queued triggers are processed, and
        /// false while processing is pending, after starting a change-track dump, or on error. For
        /// example, queued 10 and processed 7 gives false. Queued 10 and processed 10 dumps any
        /// trend data, resets both counters to 0 and gives true.
        /// </summary>
        public static bool CheckPuRuleProcessStatus(string taskInfo, bool isChangeTrack = false, bool forceDump = false)
        {
            try
            {
                lock (LockUtil.GetLockObject(nameof(PuRuleQueueCountForSync)))
                {
                    if (PuRuleQueueCountForSync.ContainsKey(taskInfo) && PuRuleProcessedCountForSync.ContainsKey(taskInfo))
                    {
                        if (PuRuleProcessedCountForSync[taskInfo] < PuRuleQueueCountForSync[taskInfo])
                        { // Complete Processed is not done
                            return false;
                        }
                        else
                        {
                            if (!isChangeTrack)
                            {
                                if (trendData.Count > 0)
                                {
                                    // Trend data is dumped across all tasks whenever any task that
                                    // is not change-track completes.
                                    TrendPuRule.CheckAndDump(true, false);
                                }
                            }
                            // Counters are not reset on this path, so the call keeps returning
                            // false as long as changeTrackData still holds the task's key. The
                            // caller has to ask again.
                            if (changeTrackData.ContainsKey(taskInfo) & isChangeTrack)
                            {
                                ChangeTrackPuRule.CheckAndDump(forceDump);
                                return false;
                            }

                            // The counters are zeroed, not removed, so a later check with no new
                            // triggers compares 0 with 0 and completes again.
                            PuRuleProcessedCountForSync[taskInfo] = 0;
                            PuRuleQueueCountForSync[taskInfo] = 0;

                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError("PuRuleStatus Fetch failed for " + taskInfo + ".." + e.ToJsonString());
            }
            return false;
        }

        /// <summary>
        /// Three calls reach the three-task cap from a cold start, and each call returns early once
        /// the gate is closed. A task started with nothing queued exits at once and reopens the
        /// gate.
        /// </summary>
        public static void AddToCacheExecutor()
        {
            startExecutorForAddToCache();
            startExecutorForAddToCache();
            startExecutorForAddToCache();
        }
    }
}

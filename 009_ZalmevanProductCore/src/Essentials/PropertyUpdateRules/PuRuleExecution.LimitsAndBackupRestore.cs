/*
 * Holds shared limits and name lists for rule execution, and rebuilds in-memory rule state from
 * backup files. ProcessPuRuleBackupData first loads the saved context cache and restores stats
 * synchronously. It then starts the aggregation, trend, unique aggregation and change-track
 * restores on background tasks without awaiting them. Next it refills the add-to-cache queue and
 * the trigger queue, giving each stored row object back its concrete model type, and finally
 * reloads the queue file tracker and calls PuRuleUtil.ProcessBackUp. An exception ends the
 * remaining steps and is only logged.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection; 
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Cfg;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using MessagePack;
using static MessagePack.MessagePackSerializer;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        public static string DATA_ANALYTICS_ENGINE_OFF = "dataAnalyticsEngineOff";
        public static int MAX_MEMORY_ROW_COUNT = 100;
        public static int CHANGE_TRACK_MAX = 500;
        public static int AUDIT_TRACK_MAX = 0;
        private static int conditionChecker;
        private static int QUEUE_LIMIT = 5;
        public static Dictionary<string, int> checkCount = new Dictionary<string, int>();        
        public static Dictionary<string, int> TotalCountToCheck = new Dictionary<string, int>();
        public static List<string> PUBLISH_CAN_BE_DECIDED_AFTER_COMPARING_WITH_TABLE = new List<string>
        {
            "MsolUser", 
            "User"
        };

    public static List<string> CHANGETRACK_ATTRIBUTES_TO_CONTINUE = new List<string>
        {
            ChangeTrack.SnapshotConfig.PREV_SNAPSHOT_TIME_COLUMN_NAME,
            ChangeTrack.SnapshotConfig.PREVIOUS_VALUE,
            ChangeTrack.SnapshotConfig.IS_ACCURATE_TIME,
            ChangeTrack.SnapshotConfig.AUTHOR,
            ChangeTrack.SnapshotConfig.OPERATION,
            ChangeTrack.SnapshotConfig.REMOVED_OBJECT,
            ChangeTrack.SnapshotConfig.ADDED_OBJECT,
            ChangeTrack.SnapshotConfig.DIFFERENCE,
            ChangeTrack.SnapshotConfig.IS_NEW_ATTRIBUTE,
            ChangeTrack.SnapshotConfig.INSERT_TIME,
            ChangeTrack.SnapshotConfig.DIFFERENCE_PERCENT,
            ChangeTrack.SnapshotConfig.CHANGE_TYPE,
            ChangeTrack.SnapshotConfig.SOURCE
        };

        public static List<string> IGNORE_ENTITY_KEY = new List<string>();

        /// <summary>
        /// Polls isDumping every 100 ms and returns true as soon as it reports false, including at
        /// once if it is already false. It returns false once more than timeoutSeconds have passed
        /// since the call: with the default 600, it gives up after ten minutes.
        /// </summary>
        public static async Task<bool> WaitWhileDumpInProgress(Func<bool> isDumping, string context, int timeoutSeconds = 600)
        {
            var start = DateTime.UtcNow;
            // The timer is disposed by the using declaration on either return path.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (isDumping())
            {
                if (DateTime.UtcNow - start > TimeSpan.FromSeconds(timeoutSeconds))
                {
                    Zalmevan.Common.Utils.Log.PuruleError(
                        $"{context}: timed out after {timeoutSeconds}s waiting for dump to finish; skipping restore to avoid corrupting the cache.");
                    return false;
                }
                await timer.WaitForNextTickAsync();
            }
            return true;
        }

        public static void ProcessPuRuleBackupData()
        {
            try
            {
                // The same options, with the custom resolver, are used for every serialize and
                // deserialize below, so the round trips resolve the same types.
                var options = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                Log.PuruleInfo("PuRule data BackUp Process Started");
                var agg = new AggregationPuRule();
                var trend = new TrendPuRule();
                var UA = new UniqueAggregationPuRule();
                var changeTrack = new ChangeTrackPuRule();
                var stats = new Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation.UpdateStatsInfo();
                Log.PuruleInfo("contextCache  BackUp Process");
                // Entries are added with TryAdd, so a key already present in contextCache keeps
                // its current value and the loaded one is dropped.
                Dictionary<string, DataAnalyticsContext> tempDict = ReadFromFile<Dictionary<string, DataAnalyticsContext>>("contextCache", false, false, false);
                foreach (KeyValuePair<string, DataAnalyticsContext> item in tempDict)
                {
                    PuRulesCache.contextCache.TryAdd(item.Key,item.Value);
                }
                Log.PuruleInfo("statsInfo  BackUp Process");
                // Stats are restored synchronously, before the four background restores start.
                stats.ProcessPuRuleBackUpData();
                Log.PuruleInfo("statsInfo  BackUp Process done");
                // These tasks are not awaited: this method can finish before they do, and their
                // exceptions are not caught by the catch below.
                Task.Run(() => agg.ProcessPuRuleBackUpData());
                Task.Run(() => trend.ProcessPuRuleBackUpData());
                Task.Run(() => UA.ProcessPuRuleBackUpData());
                Task.Run(() => changeTrack.ProcessPuRuleBackUpData());
                Log.PuruleInfo("Started AddToCache BackUp Process");
                List<AddToCache> addToCache = ReadFromFile<List<AddToCache>>("AddToCache", false, false, false);
                if (addToCache.Count > 0)
                {
                    Log.Info($"total count of addToCache queue {addToCache.Count}");
                    foreach (var item in addToCache)
                    {
                        // The model type comes from the rule's table name, unless the item carries
                        // its own table name, which then takes precedence. An item with no
                        // resolvable type is logged and skipped.
                        Type modelType = ReportConfigCache.GetPersistentModelType(item.puRule.puRuleTableName, true);
                        if (!item.puRuleTableName.IsNullOrEmpty())
                        {
                            modelType = ReportConfigCache.GetPersistentModelType(item.puRuleTableName, true);
                        }
                        if (modelType == null)
                        {
                            Log.PuruleError($"type not fount for table Name {item}");
                            continue;
                        }
                        // The row read from file is an untyped object. Serializing it again and
                        // deserializing through the generic Deserialize, closed over modelType at
                        // runtime, yields an instance of the real model class.
                        var itemBytes = Serialize(item.puTableRow, options);
                        // This selects the overload taking ReadOnlyMemory<byte>, options and
                        // CancellationToken; the null passed for the token binds as its default
                        // value.
                        MethodInfo deserialize = typeof(MessagePackSerializer).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ReadOnlyMemory<byte>), typeof(MessagePackSerializerOptions), typeof(CancellationToken) }, null)
                            .MakeGenericMethod(modelType);
                        var typedValue = deserialize.Invoke(null, new Object[] { new ReadOnlyMemory<byte>(itemBytes), options, null });
                        item.puTableRow = typedValue;
                        PuRulesCache.addToCacheQueue.Enqueue(item);
                    }
                }
                Log.PuruleInfo("Ended AddToCache BackUp Process");
                // This runs after the add-to-cache queue is refilled and before the trigger queue
                // is restored.
                PuRuleOrganizer.InitializeCheckDump();
                Log.PuruleInfo("Started PuRuleQueue BackUp Process");
                if (File.Exists(AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "\\" + "PuRuleQueue.txt") == true)
                {
                    var puRuleQueueBytes = File.ReadAllBytes(AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "\\" + "PuRuleQueue.txt");
                    List<PuRuleTriggerParams> puRuleQueue = MessagePackSerializer.Deserialize<List<PuRuleTriggerParams>>(puRuleQueueBytes, options);
                    Log.Info($"Total Queue data count {puRuleQueue.Count}");
                    foreach(var item in puRuleQueue)
                    {
                        // Trigger entries with no audit row object are not re-queued. The others
                        // get the same type round trip, using their AuditLogRecordType.
                        if (item.AuditRowObject != null)
                        {
                            var itemBytes = Serialize(item.AuditRowObject, options);
                            MethodInfo deserialize = typeof(MessagePackSerializer).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ReadOnlyMemory<byte>), typeof(MessagePackSerializerOptions), typeof(CancellationToken) }, null)
                                .MakeGenericMethod(item.AuditLogRecordType);
                            var typedValue = deserialize.Invoke(null, new Object[] { new ReadOnlyMemory<byte>(itemBytes), options, null });
                            item.AuditRowObject = typedValue;
                            PuRuleOrganizer.AddToQueue(item);
                        }
                    }

                }  
                // The queue file is deleted once it has been read, so the same queue is not
                // replayed later. If reading it throws, the catch is reached first and the file
                // stays.
                FileUtil.DeleteFile(AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "\\" + "PuRuleQueue.txt");
                // The tracker is replaced by a new ConcurrentDictionary copied from the loaded
                // contents.
                PuRuleOrganizer.puRuleQueueFileTracker = new ConcurrentDictionary<int, string>(ReadFromFile<ConcurrentDictionary<int, string>>("puRuleQueueFileTracker"));
                Log.PuruleInfo("Ended PuRuleQueue BackUp Process");
                PuRuleUtil.ProcessBackUp();
                Log.PuruleDebug("PuRule data backUp completed");
            }
            catch (Exception e)
            {
                // Nothing is rethrown, so the caller continues with whatever state was restored
                // before the failure.
                Log.PuruleError("Error while Backup PuRule data " + e.ToJsonString());
            }
        }
    }
}

/*
 * Gathers change-tracked rows per task, compares them with the stored summary rows and writes new
 * versions, summaries and audit stats to the database. Callers add rows through AddToChangeTrack,
 * BulkUpdate and the delta or primary-key triggers. These either queue initial-sync stats, hold
 * rows in dataToChangeTrack until ten pile up, or pass changed attributes to
 * PuRuleExecution.Execute. CheckAndDump swaps out PuRulesCache.changeTrackData, merges it into
 * changeTrackHistoryData and feeds per-table batches to CheckDump. Markers in lockedTables keep
 * concurrent dumps of one task and table apart, and the backup methods save these caches to files
 * and replay them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common;
using Zalmevan.Common.CustomDataStructures;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence;
using MessagePack;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using BitArrayWrappers = Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History
{
    /// <summary>
    /// All state is static and shared by every caller; the two instance methods are the
    /// IPuRuleBackUp hooks that save that state to files and restore it.
    /// </summary>
    public class ChangeTrackPuRule: IPuRuleBackUp
    {
        /// <summary>
        /// Rows waiting for comparison, keyed by task id and then by persistent type full name.
        /// CheckForExist creates the entries, AddToChangeTrack and BulkUpdate append to them, and
        /// ExecuteChangeTrackForPersistent drains a list once it holds ten or more rows or when the
        /// task finishes.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> dataToChangeTrack;

        /// <summary>
        /// Rows taken from PuRulesCache.changeTrackData that are not yet dumped: task key, then
        /// table name, then identifier, then that identifier's rows. UpdateToChangeTrackHistory
        /// adds to it and the worker in CheckAndDump removes identifiers once dumped, so what stays
        /// here is what a backup must keep.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> changeTrackHistoryData;
        
        /// <summary>
        /// Polled by ProcessPuRuleBackUpData, which waits while it is true before replaying a
        /// backup through CheckAndDump.
        /// </summary>
        public static bool dumpOnProgress = false;
        /// <summary>
        /// Number of dump slots; static initialisers run in text order, so workingStatus below is
        /// sized from this value once and does not follow later changes.
        /// </summary>
        public static int maxWorkThreadCount = 5;
        /// <summary>
        /// One flag per slot, true while a dump started from that slot runs; CheckAndDump(bool)
        /// claims the first false entry under a named lock and the worker resets it when done.
        /// </summary>
        public static bool[] workingStatus = new bool[maxWorkThreadCount];
        /// <summary>
        /// Upper bound on how many identifiers one table gives to a single CheckDump call;
        /// identifiers beyond it wait for the next round of the worker loop.
        /// </summary>
        public static int maxCountPerDump = 5000;

        /// <summary>
        /// Entries of the form taskId-tableName (see GetTableLockIdentifier) for tables CheckDump
        /// is writing right now; CheckAndDump workers skip these tables and poll until one frees
        /// up.
        /// </summary>
        public static ConcurrentHashSet<string> lockedTables;

        /// <summary>
        /// Creates the three shared caches once, before any static member is first used.
        /// </summary>
        static ChangeTrackPuRule()
        {
            dataToChangeTrack = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
            changeTrackHistoryData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();
            lockedTables = new ConcurrentHashSet<string>();
        }
        
        /// <summary>
        /// Starts a dump on a background task. Without forceDump it returns unless a slot is free
        /// and PuRulesCache.changeTrackIdentifierCount has reached
        /// PuRuleExecution.CHANGE_TRACK_MAX. With forceDump a dump always starts, using a free slot
        /// if one exists and otherwise running with no slot, which is logged.
        /// </summary>
        public static void CheckAndDump(bool forceDump = false)
        {
            lock (LockUtil.GetLockObject("ChangeTrackPuRule"))
            {
                // Index of the first free slot, or -1 when every slot is busy.
                int restThread = Array.FindIndex(workingStatus, x => x == false);

                // Example: with all five flags true and forceDump false, restThread is -1 and
                // nothing runs; with slot 2 free but the identifier count below the limit, the
                // call also returns.
                if ((restThread == -1 || PuRulesCache.changeTrackIdentifierCount < PuRuleExecution.CHANGE_TRACK_MAX) && !forceDump) return;

                // The slot is marked busy while the named lock is still held, so a concurrent
                // caller picks a different index or finds none.
                if (restThread != -1) workingStatus[restThread] = true;
                else Log.PuruleInfo($"Change Track Force Check and Dump was done with the row count = {PuRulesCache.changeTrackIdentifierCount}");

                Task.Run(() =>
                {
                    Log.PuruleInfo($"Started executing for the threadIndex {restThread} with the count of {PuRulesCache.changeTrackIdentifierCount}");
                    // Calls the parameterless private overload, which does the actual dump;
                    // overload resolution prefers it over the optional-argument version, so this
                    // does not loop back into slot selection.
                    CheckAndDump();
                    
                    // Frees the slot once the dump returns; a forced run without a slot has index
                    // -1 and has nothing to release.
                    if (restThread != -1)
                        workingStatus[restThread] = false;

                    Log.PuruleInfo($"Executed for the threadIndex {restThread}");

                });
            }
        }

        /// <summary>
        /// Drains pending change-track data and writes it out. It takes a JSON copy of
        /// PuRulesCache.changeTrackData and replaces it with an empty dictionary so new rows
        /// collect apart. It then merges the copy into changeTrackHistoryData with counts, resets
        /// the counters and processes each task's tables in parallel through CheckDump. The
        /// executed time is stamped in the finally block whether or not anything ran.
        /// </summary>
        private static void CheckAndDump()
        {
            try
            {
                // Placeholder only; the lock block below replaces it with the cloned data.
                var tempToProcessData = new ConcurrentDictionary<string, ConcurrentDictionary<string , ConcurrentDictionary<string, List<object>>>>();

                LockUtil.LockStatements(() =>
                {    tempToProcessData = PuRulesCache.changeTrackData.CloneByJson<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>();
                     PuRulesCache.changeTrackData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();
                     PuRulesCache.historyExecutedRules.Clear();
                }
                , "changeTrackData");

                // Nothing pending: returns early, though the finally block still records the
                // executed time.
                if (tempToProcessData.Count == 0) return;

                LockUtil.LockStatements(() => {                     
                    // Passing true adds each task key's table count to ChangeTrackPostCollection's
                    // to-be-processed total, which the worker balances later through
                    // UpdateCompletedProcessedCount.
                    UpdateToChangeTrackHistory(tempToProcessData, true);
                }, "changeTrackHistoryData");

                LockUtil.LockStatements(() =>
                {
                    // Counters go back to zero because their rows now live in the local copy; the
                    // public CheckAndDump compares changeTrackIdentifierCount with
                    // CHANGE_TRACK_MAX to decide on the next run.
                    PuRulesCache.changeTrackRowCount = 0;
                    PuRulesCache.changeTrackIdentifierCount = 0;

                }, "changeTrackRowCount");

                // Each task key is handled on its own Parallel.ForEach iteration, with its own
                // TaskInfo lookup, rounds and history cleanup.
                Parallel.ForEach(tempToProcessData, async items =>
                {
                    try
                    {                     
                        TaskInfo? taskInfo = new TaskInfo();

                        // For key "_" the freshly constructed TaskInfo is kept, so its rows are
                        // dumped under that empty TaskInfo's id. Other keys look up the part
                        // before the first '-' and, when found, set it as the current task context
                        // for the code CheckDump calls.
                        if (items.Key != "_")
                        {
                            var identifiers = items.Key.Split('-').FirstOrDefault();
                            taskInfo = TableCache.Get<TaskInfo>(identifiers);
                            if (taskInfo != null)
                                TaskContext.SetTaskContext(taskInfo);
                        }

                        // Number of tables under this task key, reported as completed once the key
                        // is handled.
                        int proccessCount = items.Value.Count;

                        // A failed TaskInfo lookup leaves taskInfo null, so the key's tables are
                        // neither dumped nor removed from the history; only the counts below are
                        // updated.
                        if (taskInfo != null)
                        {
                            // Works on a second JSON copy so rows can be taken out freely; the
                            // shared history is pruned separately at the end under its own lock.
                            var tempProcessedHistoryData = items.Value.CloneByJson<ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();

                            // Per table, identifiers whose rows are all used up; kept across
                            // rounds and applied to changeTrackHistoryData after the loop.
                            var identifierKeysToRemove = new Dictionary<string, List<string>>();

                            // Each round takes at most one row per identifier from every unlocked
                            // table and hands that batch to CheckDump, so rows of one identifier
                            // reach the summary comparison one at a time, in list order. Example:
                            // an identifier with three rows is dumped over three rounds; in the
                            // fourth its empty list is marked for removal, letting the table and
                            // then the loop finish.
                            while (tempProcessedHistoryData.Count != 0)
                            {
                                ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessedData = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
                                
                                // Tables being dumped for this task by another call are left out
                                // of this round.
                                var unlockedTables = GetUnlockedIdentifiers(taskInfo.id, tempProcessedHistoryData.Keys.ToList());

                                // Polls every three seconds while every remaining table of this
                                // task carries a lockedTables marker.
                                while (unlockedTables.Count == 0)
                                {
                                    await Task.Delay(3000);

                                    unlockedTables = GetUnlockedIdentifiers(taskInfo.id, tempProcessedHistoryData.Keys.ToList());
                                }

                                foreach (var tableName in unlockedTables)
                                {
                                    var tableNameVsMultipleRowsCollection = tempProcessedHistoryData[tableName];

                                    // Registering the table here, even when it has no identifiers
                                    // left, lets the cleanup after the round drop empty tables
                                    // from the copy.
                                    if (identifierKeysToRemove.NotContainsKey(tableName)) identifierKeysToRemove[tableName] = new List<string>();

                                    if (tableNameVsMultipleRowsCollection.Count == 0)
                                    {
                                        continue;
                                    }

                                    // Same dictionary as tableNameVsMultipleRowsCollection; rows
                                    // are taken out of it in place.
                                    var tableNameToRow = tempProcessedHistoryData[tableName];

                                    if (tempProcessedData.NotContainsKey(tableName)) tempProcessedData[tableName] = new ConcurrentDictionary<string, List<object>>();

                                    var currentTableRowsCount = 0;

                                    // An identifier with an empty list has given all its rows in
                                    // earlier rounds and is only marked for removal, without
                                    // counting toward the cap.
                                    foreach (var eachRow in tableNameToRow)
                                    {
                                        if (eachRow.Value.Count == 0)
                                        {
                                            identifierKeysToRemove[tableName].Add(eachRow.Key);
                                        }
                                        else
                                        {
                                            // Iterates a copy so the row can be removed from
                                            // eachRow.Value inside the loop.
                                            List<object> multipleRowForEachIdentifier = new List<object>(eachRow.Value);

                                            if (tempProcessedData[tableName].NotContainsKey(eachRow.Key)) tempProcessedData[tableName][eachRow.Key] = new List<object>();

                                            // The break after the first row means only one row per
                                            // identifier moves per round; the rest wait for later
                                            // rounds.
                                            foreach (var eachRowForEachIdentifier in multipleRowForEachIdentifier)
                                            {
                                                tempProcessedData[tableName][eachRow.Key].Add(eachRowForEachIdentifier);
                                                eachRow.Value.Remove(eachRowForEachIdentifier);

                                                currentTableRowsCount++;
                                                break;
                                            }

                                            if (multipleRowForEachIdentifier.Count == 0) identifierKeysToRemove[tableName].Add(eachRow.Key);

                                            // Once this table has given maxCountPerDump
                                            // identifiers to the round, the rest wait. Example:
                                            // 12000 single-row identifiers with a cap of 5000 are
                                            // dumped in rounds of 5000, 5000 and 2000, followed by
                                            // a round that only removes emptied entries.
                                            if (currentTableRowsCount >= maxCountPerDump)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    //remove the rows which has null or empty after processing to separate dictionary
                                    foreach (var keyToRemove in identifierKeysToRemove[tableName])
                                    {
                                        // TryRemove on a key already removed in an earlier round
                                        // just returns false, so the growing removal list can be
                                        // applied again without harm.
                                        _ = tableNameToRow.TryRemove(keyToRemove, out _);
                                    }
                                }

                                // Drops tables whose identifiers are all gone from the copy; this
                                // is what ends the while loop.
                                foreach (var keyToRemove in identifierKeysToRemove.Keys)
                                {
                                    if (tempProcessedHistoryData.ContainsKey(keyToRemove) && tempProcessedHistoryData[keyToRemove].Count == 0) tempProcessedHistoryData.TryRemove(keyToRemove, out _);
                                }

                                // Dumps this round's batch; CheckDump sets and clears the
                                // lockedTables marker for each table itself.
                                CheckDump(tempProcessedData, taskInfo.id);
                            }

                            //removing of concurrent dict                     
                            LockUtil.LockStatements(() =>
                            {
                                // Under the history lock, removes the identifiers marked during
                                // the rounds, then any table and task entries left empty, so only
                                // undumped rows stay for a backup.
                                if (changeTrackHistoryData.ContainsKey(items.Key))
                                {
                                    foreach (var identifierKeysToRemoveKeys in identifierKeysToRemove.Keys)
                                    {
                                        if (changeTrackHistoryData[items.Key].ContainsKey(identifierKeysToRemoveKeys))
                                        {
                                            foreach (var removableData in identifierKeysToRemove[identifierKeysToRemoveKeys])
                                            {
                                                _ = changeTrackHistoryData[items.Key][identifierKeysToRemoveKeys].TryRemove(removableData, out List<object> _);
                                            }
                                            if (changeTrackHistoryData[items.Key][identifierKeysToRemoveKeys].Count == 0)
                                            {
                                                _ = changeTrackHistoryData[items.Key].TryRemove(identifierKeysToRemoveKeys, out ConcurrentDictionary<string, List<object>> _);
                                            }
                                        }
                                    }

                                    if (changeTrackHistoryData[items.Key].Count == 0)
                                    {
                                        _ = changeTrackHistoryData.TryRemove(items.Key, out _);
                                    }
                                }
                            }, "changeTrackHistoryData");
                        }

                        // Runs for every task key with a TaskInfo or "_", including keys whose
                        // tables were skipped because the lookup failed.
                        ChangeTrackPostCollection.UpdateCompletedProcessedCount(items.Key, proccessCount);
                        ChangeTrackPostCollection.UpdatePostCollection(true, AuditDataModule.M365);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {   
                // Recorded in finally so the time moves forward even after an early return or an
                // exception.
                LockUtil.LockStatements(() =>
                {
                    PuRulesCache.changeTrackExecutedTime = DateTime.UtcNow;
                }, "changeTrackExecutedTime");
            }
        }

        /// <summary>
        /// Returns, in input order, the tables that have no lockedTables marker for this task; an
        /// empty list makes the caller wait and retry.
        /// </summary>
        private static List<string> GetUnlockedIdentifiers(string taskId, List<string>tables)
        {
            var result = new List<string>();

            foreach (var table in tables)
            {
                var lockIdentifier = GetTableLockIdentifier(taskId, table);

                if (!lockedTables.Contains(lockIdentifier)) result.Add(table);
            }

            return result;
        }

        /// <summary>
        /// Writes one batch of change-tracked rows, table by table. For each table it takes the
        /// per-table lock, resolves the model type and AttributeSummary snapshot type, and fetches
        /// existing summary rows in batches of 500 identifiers. CompareAndModify then decides for
        /// each matching row whether it is a new version; if so both rows are updated. Unmatched
        /// identifiers are treated as new objects. Everything collected goes to bulk inserts,
        /// insert-or-updates and the meta-info and stats updates.
        /// </summary>
        public static void CheckDump(ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessedHistoryData, string taskId)
        {
            List<int> removableIndexes = new List<int>();
            foreach (var item in tempProcessedHistoryData)
            {
                // Tables with no identifiers in this round are skipped before any lock is taken.
                if (item.Value.Count < 1) continue;

                var watch = Stopwatch.StartNew();

                watch.Start();

                var tableName = item.Key;

                var lockIdentifier = GetTableLockIdentifier(taskId, tableName);

                try
                {
                    try
                    {
                        // The named lock serialises dumps of the same task and table, and the
                        // lockedTables marker lets CheckAndDump workers see the table is busy
                        // without blocking. The outer finally removes the marker even when a
                        // continue leaves the body.
                        lock (LockUtil.GetLockObject(lockIdentifier))
                        {
                            lockedTables.Add(lockIdentifier);

                            var memoryRows = item.Value;

                            Log.PuruleInfo($"Processing for table name: {tableName} and row count :{memoryRows.Count}");

                            // Without a model type, or below without a summary snapshot type, the
                            // table is skipped; the continue still runs the finally that clears
                            // the marker.
                            var assetTypeOfData = CompilerHelper.GetBaseClassType(tableName);
                            
                            if (assetTypeOfData == null)
                            {
                                Log.PuruleError("Type is null so not executing dumping for " + tableName);
                                continue;
                            }

                            //getting type for a snapshot
                            Type snapshotSummaryType = SnapshotConfig.GetSnapshotType(tableName, SnapshotTable.AttributeSummary, true);

                            if (snapshotSummaryType == null)
                            {
                                continue;
                            }

                            // The model's key set builds the queries and keys new rows, while the
                            // summary key set, which leaves out snapshot time and version id, keys
                            // the fetched summary rows.
                            var assetPrimaryRefCol = PuRuleExecution.GetPrimaryKeysReference(tableName, assetTypeOfData);

                            //getting the reference for all the Primary keys including AttributeName
                            var snapSummaryPrimaryRefCol = GetPrimaryKeysReference(tableName, snapshotSummaryType);

                            // toBeInsertedInChunk is bulk-inserted; toBeInserted feeds meta-info;
                            // toBeInsertedOrUpdated holds rows getting their first source link;
                            // summaryRowsToBeInserted holds changed summary rows;
                            // puRuleDataToBeInserted holds summaries for new identifiers;
                            // metaInfoApplicable holds rows whose link vanished.
                            List<object> toBeInserted = new List<object>();
                            List<object> toBeInsertedInChunk = new List<object>();
                            List<object> toBeInsertedOrUpdated = new List<object>();
                            HashSet<string> identifiersWithUpdation = new HashSet<string>();
                            var summaryObjects = new Dictionary<string, object>();
                            List<object> puRuleDataToBeInserted = new List<object>();
                            List<dynamic> summaryRowsToBeInserted = new List<dynamic>();
                            List<object> metaInfoApplicable = new List<object>();

                            var memoryRowsPropertyCollection = PropertyDescriptorCollectionCache.Get(assetTypeOfData);
                            var summaryPropertyCollection = PropertyDescriptorCollectionCache.Get(snapshotSummaryType);

                            try
                            {
                                // Lazily yields one OR-of-ANDs criterion per 500 identifiers of
                                // memoryRows, each run as a separate query against the summary
                                // type.
                                var queries = GenerateQuery(memoryRows, assetPrimaryRefCol, 500);

                                foreach (var query in queries)
                                {

                                    var snapShotSummaryRows = DBService.FetchDatabaseItemsForType(snapshotSummaryType, query);

                                    foreach (object snapShotSummaryRow in snapShotSummaryRows)
                                    {
                                        //with attribute name as identifier
                                        var superKey = PuRuleExecution.GetIdentifiersValue(snapSummaryPrimaryRefCol, snapShotSummaryRow);
                                        // Lower-cased before lookup, so only memoryRows keys
                                        // written in this lower-case form match; other keys fall
                                        // to the new-object pass.
                                        superKey = superKey.ToLower();
                                        // Remembered so the new-object pass never adds a fresh
                                        // summary for an identifier the database already holds.
                                        identifiersWithUpdation.Add(superKey);

                                        // All buffered rows of the identifier are applied to the
                                        // same summary row object in order, so each later row
                                        // compares against the state the earlier one left.
                                        if (memoryRows.TryGetValue(superKey, out List<object> rows))
                                        {
                                            //map the matching rows
                                            foreach (object matchedMemoryRow in rows)
                                            {
                                                try
                                                {
                                                    bool isTrackedByAudit = false;

                                                    //Check and modify the values in rows
                                                    var isValueUpdated = CompareAndModify(
                                                        snapShotSummaryRow,
                                                        matchedMemoryRow,
                                                        memoryRowsPropertyCollection,
                                                        summaryPropertyCollection,
                                                        out isTrackedByAudit);

                                                    // Rows whose link was removed in the snapshot are
                                                    // collected for
                                                    // UpdateStatsByDeltaForAuditTrackedObjects even
                                                    // though they are not written as new versions.
                                                    if (isTrackedByAudit)
                                                    {
                                                        metaInfoApplicable.Add(matchedMemoryRow);
                                                    }

                                                    // Runs only for rows judged a new version: the
                                                    // summary row takes the snapshot's accuracy flag,
                                                    // author, operation, added and removed objects and
                                                    // typed values, then value, version ids and link are
                                                    // rotated.
                                                    if (isValueUpdated)
                                                    {
                                                        // Find with ignoreCase false returns null for a
                                                        // column the type lacks; a later GetValue or
                                                        // SetValue on it throws and the per-row catch logs
                                                        // the row as failed.
                                                        var propertyDescriptorVersionId = memoryRowsPropertyCollection.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, false);
                                                        var propertyDescriptorSnapshotAttributeValue = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE, false);
                                                        var propertyDescriptorPreviousValue = memoryRowsPropertyCollection.Find(SnapshotConfig.PREVIOUS_VALUE, false);
                                                        var propertyDescriptorPrevVersionId = memoryRowsPropertyCollection.Find(SnapshotConfig.PREV_SNAPSHOT_TIME_COLUMN_NAME, false);

                                                        var propertyDescriptorSummaryVersionId = summaryPropertyCollection.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, false);
                                                        var propertyDescriptorSummaryPreVersionId = summaryPropertyCollection.Find(SnapshotConfig.PREV_SNAPSHOT_TIME_COLUMN_NAME, false);
                                                        var propertyDescriptorSummaryAttributeValue = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE, false);

                                                        var propertyDescriptorSummaryPreviousValue = summaryPropertyCollection.Find(SnapshotConfig.PREVIOUS_VALUE, false);
                                                        var propertyDescriptorSummaryIsAccurateTime = summaryPropertyCollection.Find(SnapshotConfig.IS_ACCURATE_TIME, false);

                                                        //updating summary accuracy based on asset snapshot accuracy.
                                                        var propertyDescriptorSnapshotIsAccurateTime = memoryRowsPropertyCollection.Find(SnapshotConfig.IS_ACCURATE_TIME, false);
                                                        propertyDescriptorSummaryIsAccurateTime.SetValue(snapShotSummaryRow, propertyDescriptorSnapshotIsAccurateTime.GetValue(matchedMemoryRow));
                                                        
                                                        var propertyDescriptorSummaryAuthor= summaryPropertyCollection.Find(SnapshotConfig.AUTHOR, false);
                                                        var propertyDescriptorSnapshotAuthor= memoryRowsPropertyCollection.Find(SnapshotConfig.AUTHOR, false);
                                                        propertyDescriptorSummaryAuthor.SetValue(snapShotSummaryRow, propertyDescriptorSnapshotAuthor.GetValue(matchedMemoryRow));

                                                        var propertyDescriptorSummaryOperation = summaryPropertyCollection.Find(SnapshotConfig.OPERATION, false);
                                                        var propertyDescriptorSnapshotOperation = memoryRowsPropertyCollection.Find(SnapshotConfig.OPERATION, false);
                                                        propertyDescriptorSummaryOperation.SetValue(snapShotSummaryRow, propertyDescriptorSnapshotOperation.GetValue(matchedMemoryRow));

                                                        var propertyDescriptorSummaryAddedObject = summaryPropertyCollection.Find(SnapshotConfig.ADDED_OBJECT, false);
                                                        var propertyDescriptorSnapshotAddedObject = memoryRowsPropertyCollection.Find(SnapshotConfig.ADDED_OBJECT, false);
                                                        propertyDescriptorSummaryAddedObject.SetValue(snapShotSummaryRow, propertyDescriptorSnapshotAddedObject.GetValue(matchedMemoryRow));

                                                        var propertyDescriptorSummaryRemovedObject = summaryPropertyCollection.Find(SnapshotConfig.REMOVED_OBJECT, false);
                                                        var propertyDescriptorSnapshotRemovedObject = memoryRowsPropertyCollection.Find(SnapshotConfig.REMOVED_OBJECT, false);
                                                        propertyDescriptorSummaryRemovedObject.SetValue(snapShotSummaryRow, propertyDescriptorSnapshotRemovedObject.GetValue(matchedMemoryRow));


                                                        //persistent
                                                        var propertyDescriptorSummaryPersistent = summaryPropertyCollection.Find(SnapshotConfig.PERSISTENT, false);
                                                        var propertyDescriptorSnapshotPersistent = memoryRowsPropertyCollection.Find(SnapshotConfig.PERSISTENT, false);

                                                        var currentPersistent = propertyDescriptorSnapshotPersistent.GetValue(matchedMemoryRow);
                                                        var previousValuePersistent = propertyDescriptorSummaryPersistent.GetValue(snapShotSummaryRow);


                                                        //updating the attributeValueBoolean
                                                        var propertyDescriptorSummaryAttributeValueBoolean = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_BOOLEAN, false);
                                                        var propertyDescriptorSnapshotAttributeValueBoolean = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_BOOLEAN, false);

                                                        var summaryValue = propertyDescriptorSnapshotAttributeValueBoolean.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValueBoolean.SetValue(snapShotSummaryRow, summaryValue);

                                                        //updating the attributeValueDateTime
                                                        var propertyDescriptorSummaryAttributeValueDateTime = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_DATETIME, false);
                                                        var propertyDescriptorSnapshotAttributeValueDateTime = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_DATETIME, false);

                                                        var summaryValueDateTime = propertyDescriptorSnapshotAttributeValueDateTime.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValueDateTime.SetValue(snapShotSummaryRow, summaryValueDateTime);

                                                        //updating the attributeValueDouble
                                                        var propertyDescriptorSummaryAttributeValueDouble = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_DOUBLE, false);
                                                        var propertyDescriptorSnapshotAttributeValueDouble = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_DOUBLE, false);

                                                        var summaryValueDouble = propertyDescriptorSnapshotAttributeValueDouble.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValueDouble.SetValue(snapShotSummaryRow, summaryValueDouble);

                                                        //updating the attributeValueInteger
                                                        var propertyDescriptorSummaryAttributeValueInteger = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT32, false);
                                                        var propertyDescriptorSnapshotAttributeValueInteger = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT32, false);

                                                        var summaryValueInteger = propertyDescriptorSnapshotAttributeValueInteger.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValueInteger.SetValue(snapShotSummaryRow, summaryValueInteger);


                                                        //updating the attributeValueLong
                                                        var propertyDescriptorSummaryAttributeValueLong = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT64, false);
                                                        var propertyDescriptorSnapshotAttributeValueLong = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE_INT64, false);

                                                        var summaryValueLong = propertyDescriptorSnapshotAttributeValueLong.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValueLong.SetValue(snapShotSummaryRow, summaryValueLong);

                                                        // Read before the version ids are rotated below; it
                                                        // forms part of the key that logs this row.
                                                        var snapshotNewVersionId = propertyDescriptorVersionId.GetValue(matchedMemoryRow);

                                                        // Takes the first PU rule whose destination is this
                                                        // table and uses its first source model identifier
                                                        // to look up the attribute's configuration by the
                                                        // name stored on the memory row.
                                                        var puRule = PuRulesCache.puRules.FirstOrDefault(rule => rule.Value.destinationTableName == tableName);
                                                        var modelName = puRule.Value.sourceDataModelIdentifier[0];
                                                        var propertyDescriptorSnapshotAttributeName = memoryRowsPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_NAME, false);
                                                        var attributeInfo = propertyDescriptorSnapshotAttributeName.GetValue(matchedMemoryRow);
                                                        var summaryAttribute = AttributesCache.GetAttributeInfoByName(modelName, attributeInfo.ToString());

                                                        try
                                                        {
                                                            // Difference columns are only filled for attributes
                                                            // whose client transformer name contains
                                                            // MemoryUnitTransformer.
                                                            if (summaryAttribute.clientTransformer != null && summaryAttribute.clientTransformer.Contains("MemoryUnitTransformer"))
                                                            {
                                                                // for difference this is applicable only for memory
                                                                long oldValue = 0;

                                                                var propertyDescriptorSummaryDifferencePercent = summaryPropertyCollection.Find(SnapshotConfig.DIFFERENCE_PERCENT, false);
                                                                var propertyDescriptorSnapshotDifferencePercent = memoryRowsPropertyCollection.Find(SnapshotConfig.DIFFERENCE_PERCENT, false);

                                                                var oldVA = propertyDescriptorSummaryAttributeValue.GetValue(snapShotSummaryRow);
                                                                var propertyDescriptorSummaryDiff = summaryPropertyCollection.Find(SnapshotConfig.DIFFERENCE, false);
                                                                var newVA = propertyDescriptorSnapshotAttributeValue.GetValue(matchedMemoryRow).ToString();
                                                                // Both the stored and the new value must parse as
                                                                // long; otherwise the difference columns keep what
                                                                // they held.
                                                                if (long.TryParse( oldVA.ToString(), out oldValue) &&
                                                                    !String.IsNullOrEmpty(newVA))
                                                                {
                                                                    long newValue = 0;
                                                                    if (long.TryParse(newVA, out newValue))
                                                                    {
                                                                        var difference = newValue - oldValue;

                                                                        var propertyDescriptorSnapshotDifference = memoryRowsPropertyCollection.Find(SnapshotConfig.DIFFERENCE, false);

                                                                        // Computed in long arithmetic before widening, so
                                                                        // the percentage is a whole number: old 200 and new
                                                                        // 250 give difference 50 and 5000 / 200 = 25; old
                                                                        // 300 and new 400 give 10000 / 300 = 33. An old
                                                                        // value of 0 gives 0 instead of dividing.
                                                                        double differenceValue = oldValue == 0 ? 0 : (difference * 100) / oldValue;

                                                                        // Difference and percentage are written to both rows
                                                                        // so the snapshot row and the summary agree.
                                                                        propertyDescriptorSnapshotDifference.SetValue(matchedMemoryRow, difference);
                                                                        propertyDescriptorSummaryDiff.SetValue(snapShotSummaryRow, difference);
                                                                        propertyDescriptorSummaryDifferencePercent.SetValue(snapShotSummaryRow, differenceValue);
                                                                        propertyDescriptorSnapshotDifferencePercent.SetValue(matchedMemoryRow, differenceValue);
                                                                    }
                                                                }
                                                            }

                                                            // Counts results per runtime type name to number the
                                                            // target columns.
                                                            var stats = new Dictionary<string, int>();
                                                            var clientTransformer = summaryAttribute?.changeTrackCallbackClass;
                                                            if (clientTransformer != null)
                                                            {
                                                                Type clientTransformerType = ExcelLoader.GetBaseTypeFromClassName(clientTransformer);

                                                                object[] parameters = new object[] { snapShotSummaryRow, matchedMemoryRow };

                                                                var callbackFunction = new List<string>();
                                                                callbackFunction = summaryAttribute?.changeTrackCallbackFunction;

                                                                // Each configured function gets the summary row and
                                                                // the memory row. Its result goes to the column
                                                                // named ATTRIBUTE_VALUE, then the result's type
                                                                // name, an underscore and a count per type: two
                                                                // functions returning String fill ..String_1 then
                                                                // ..String_2. The count only advances when both rows
                                                                // have the column, so a missing column's number is
                                                                // reused by the next result of that type.
                                                                foreach (var eachFunction in callbackFunction)
                                                                {
                                                                    try
                                                                    {
                                                                        var methodInfo = clientTransformerType.GetMethod(eachFunction, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                                                                        // Invoke with a null target suits static methods;
                                                                        // any exception here is logged and the next function
                                                                        // still runs.
                                                                        var result = methodInfo?.Invoke(null, parameters);
                                                                        if (stats.NotContainsKey(result?.GetType().Name)) stats.Add(result?.GetType().Name, 1);

                                                                        string colName = SnapshotConfig.ATTRIBUTE_VALUE + result?.GetType().Name + "_" + stats[result?.GetType().Name];

                                                                        var propertyDescriptorMatchedValueColumn = memoryRowsPropertyCollection.Find(colName, true);
                                                                        var propertyDescriptorSnapValueColumn = summaryPropertyCollection.Find(colName, true);

                                                                        if (propertyDescriptorMatchedValueColumn != null && propertyDescriptorSnapValueColumn != null)
                                                                        {
                                                                            propertyDescriptorSnapValueColumn.SetValue(snapShotSummaryRow, result);
                                                                            propertyDescriptorMatchedValueColumn.SetValue(matchedMemoryRow, result);

                                                                            stats[result?.GetType().Name] += 1;
                                                                        }
                                                                        else
                                                                        {
                                                                            Log.Info("Attribute not found for : " + colName + " in " + assetTypeOfData.Name);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        Log.Exception(ex);
                                                                    }
                                                                }

                                                                // Each entry maps a callback method name to an
                                                                // attribute of the memory row; the result is
                                                                // converted to that attribute's type with
                                                                // Convert.ChangeType. Missing attributes or methods
                                                                // are logged and skipped.
                                                                var AttributeCallBackFunction = new Dictionary<string, string>();
                                                                AttributeCallBackFunction = summaryAttribute?.AttributeCallBackFunction;

                                                                foreach (var store in AttributeCallBackFunction)
                                                                {
                                                                    var function = store.Key;
                                                                    var nextAttributeName = store.Value;
                                                                    var propertyDescriptorMatchedValueColumn = memoryRowsPropertyCollection.Find(nextAttributeName, true);
                                                                    if (propertyDescriptorMatchedValueColumn == null)
                                                                    {
                                                                        Log.Info("attribute " + nextAttributeName + " not found in " + assetTypeOfData.Name);
                                                                        continue;
                                                                    }
                                                                    var methodInfo = clientTransformerType.GetMethod(function, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                                                                    if (methodInfo == null)
                                                                    {
                                                                        Log.Info("callback method " + function + " not found in namespace " + clientTransformer);
                                                                        continue;
                                                                    }
                                                                    var result = methodInfo?.Invoke(null, parameters);
                                                                    propertyDescriptorMatchedValueColumn.SetValue(matchedMemoryRow, Convert.ChangeType(result, propertyDescriptorMatchedValueColumn.PropertyType));
                                                                }
                                                            }

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Log.Exception(ex);
                                                        }

                                                        //set the previous value
                                                        var previousAttributeValue = propertyDescriptorSummaryAttributeValue.GetValue(snapShotSummaryRow);
                                                        var currentAttributeValue = propertyDescriptorSnapshotAttributeValue.GetValue(matchedMemoryRow);
                                                        propertyDescriptorSummaryAttributeValue.SetValue(snapShotSummaryRow, currentAttributeValue);

                                                        //setting the prevVersionId for ChangeTracking
                                                        var previousAttributeValueVersionId = propertyDescriptorSummaryVersionId.GetValue(snapShotSummaryRow);
                                                        propertyDescriptorSummaryPreVersionId.SetValue(snapShotSummaryRow, previousAttributeValueVersionId);
                                                        propertyDescriptorSummaryVersionId.SetValue(snapShotSummaryRow, propertyDescriptorVersionId.GetValue(matchedMemoryRow));
                                                        propertyDescriptorPrevVersionId.SetValue(matchedMemoryRow, previousAttributeValueVersionId);


                                                        //ADDING THE SOURCE_LINK TO SUMMARY ROW
                                                        var propertyDescriptorMatchedValueSourceLink = memoryRowsPropertyCollection.Find(SnapshotConfig.SOURCE_LINK, false);
                                                        var propertyDescriptorSnapValueSourceLink = summaryPropertyCollection.Find(SnapshotConfig.SOURCE_LINK, false);
                                                        
                                                        // Both links are read before the summary link is
                                                        // overwritten; the version branch and the
                                                        // insert-or-update check below depend on the old
                                                        // summary link.
                                                        string snapLink = propertyDescriptorMatchedValueSourceLink.GetValue(matchedMemoryRow)?.ToString();
                                                        string summaryLink = propertyDescriptorSnapValueSourceLink.GetValue(snapShotSummaryRow)?.ToString();

                                                        propertyDescriptorSnapValueSourceLink.SetValue(snapShotSummaryRow, snapLink);

                                                        //incrementing the version number for each change
                                                        var propDescList = summaryPropertyCollection.Find(SnapshotConfig.VERSION_ID, false);
                                                        var propertyDescriptor = memoryRowsPropertyCollection.Find(SnapshotConfig.VERSION_ID, false);


                                                        // Example: a summary at version 4 with a non-empty
                                                        // link sets the memory row and the summary to 5 and
                                                        // stores the old value as previous on both. When the
                                                        // summary had no link and the snapshot has one, the
                                                        // memory row only receives version 4 and neither
                                                        // version nor previous value moves.
                                                        int versionId = int.Parse(propDescList.GetValue(snapShotSummaryRow).ToString());
                                                        if (String.IsNullOrEmpty(summaryLink) && !String.IsNullOrEmpty(snapLink))
                                                        {
                                                            propertyDescriptor.SetValue(matchedMemoryRow, versionId);
                                                        }
                                                        else
                                                        {
                                                            propertyDescriptorPreviousValue.SetValue(matchedMemoryRow, previousAttributeValue);
                                                            propertyDescriptor.SetValue(matchedMemoryRow, versionId + 1);
                                                            propDescList.SetValue(snapShotSummaryRow, versionId + 1);
                                                            propertyDescriptorSummaryPreviousValue.SetValue(snapShotSummaryRow, previousAttributeValue);
                                                        }


                                                        // Stamps insert time on the memory row before it is
                                                        // queued.
                                                        SetInsertTime(matchedMemoryRow);

                                                        //assigning the values
                                                        toBeInsertedInChunk.Add(matchedMemoryRow);
                                                        // Matched changes go both to the chunk insert and to
                                                        // the meta-info list.
                                                        toBeInserted.Add(matchedMemoryRow);

                                                        // Unlike the branch above, this needs the summary
                                                        // link to be exactly empty, not null; such rows move
                                                        // from the plain insert lists to the
                                                        // insert-or-update list.
                                                        if (summaryLink?.ToString() == string.Empty && snapLink?.ToString() != string.Empty)
                                                        {
                                                            toBeInserted.Remove(matchedMemoryRow);
                                                            toBeInsertedInChunk.Remove(matchedMemoryRow);
                                                            toBeInsertedOrUpdated.Add(matchedMemoryRow);
                                                        }

                                                        // Key is the identifier plus the new snapshot time;
                                                        // Dictionary.Add throws for a second row with the
                                                        // same pair, and the per-row catch logs it.
                                                        var watchlogSuperKey = $"{superKey}-{snapshotNewVersionId}";
                                                        summaryObjects.Add(watchlogSuperKey, matchedMemoryRow); //CURRENT ROW
                                                        // The same summary object is added once per changed
                                                        // memory row of its identifier, so every entry
                                                        // refers to its final state when written.
                                                        summaryRowsToBeInserted.Add(SetInsertTime(snapShotSummaryRow));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.PuruleError("Error While updating the existing summary rows : " + ex.Message);
                                                    Log.Exception(ex);
                                                }

                                            }

                                            //removing the credited objects from memory
                                            _ = memoryRows.TryRemove(superKey, out _);
                                        }
                                    }
                                }

                                // Logged when no existing summary row produced a change in this
                                // batch; new rows join toBeInserted below.
                                if (toBeInserted.Count == 0)
                                    Log.PuruleInfo("All records are new for the tableName: " + tableName + " so adding to the insertion list");

                                //adding the new objects to summary rows
                                foreach (var memoryRowForEachIdentifier in memoryRows)
                                {
                                    // The key is recomputed from the first row with the model's
                                    // key set; identifiers already found in the database are
                                    // skipped even if their memoryRows key differed.
                                    var superKey = PuRuleExecution.GetIdentifiersValue(assetPrimaryRefCol, memoryRowForEachIdentifier.Value[0]);
                                    superKey = superKey.ToLower();
                                    if (identifiersWithUpdation.Contains(superKey)) continue;

                                    foreach (var rows in memoryRowForEachIdentifier.Value)
                                    {
                                        // New rows are timestamped and passed to meta-info
                                        // processing but not to the chunk insert; each also yields
                                        // a PU summary row when SnapshotSummary.PrepareSummaryRow
                                        // returns one.
                                        toBeInserted.Add(SetInsertTime(rows));
                                        //Setting the insert time for PU Summary Rows 
                                        var puRuleRow = SnapshotSummary.PrepareSummaryRow(rows, assetTypeOfData, snapshotSummaryType);

                                        if (puRuleRow != null) puRuleDataToBeInserted.Add(SetInsertTime(puRuleRow));
                                    }

                                }

                                // Write order: matched snapshot rows, meta info for changed and
                                // new rows, insert-or-update rows with their meta info, PU
                                // summaries for new identifiers, changed summary rows, then stats
                                // for rows whose link vanished.
                                if (toBeInsertedInChunk.Count > 0) Persistence.DBService.BulkInsert(toBeInsertedInChunk, true);

                                //inserting Summary Transaction Rows
                                if (toBeInserted.Count > 0)
                                {
                                    Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.ChangeTrackMetaInfo.MetaInfoFromSnapshot(toBeInserted, tableName);
                                }

                                if (toBeInsertedOrUpdated.Count > 0)
                                {
                                    Persistence.DBService.BulkInsertOrUpdate(toBeInsertedOrUpdated, true, true);

                                    ChangeTrackMetaInfo.MetaInfoFromSnapshot(toBeInsertedOrUpdated, tableName);
                                }

                                //inserting PU Summary Rows
                                if (puRuleDataToBeInserted.Count > 0) Persistence.DBService.BulkInsert(puRuleDataToBeInserted, true);

                                if (summaryRowsToBeInserted.Count > 0) Persistence.DBService.BulkInsertOrUpdate(summaryRowsToBeInserted, true, true);

                                if (metaInfoApplicable.Count > 0)
                                {
                                    ChangeTrackMetaInfo.UpdateStatsByDeltaForAuditTrackedObjects(metaInfoApplicable);
                                }
                                watch.Stop();
                                Log.PuruleInfo($"Time taken for ChangeTrack checkAndDump tableName:{lockIdentifier} and processed memoryrow count is:{toBeInserted.Count + toBeInsertedOrUpdated.Count} {watch.Elapsed.FormatElapsedTime()}");
                            }
                            catch (Exception ex)
                            {
                                Log.PuruleError("Error while dumping rows for ChangeTrack rule: " + tableName);
                                Log.Exception(ex);
                            }
                        }
                    }
                    catch (Exception e4)
                    {
                        Log.Exception(e4);
                    }
                }
                finally
                {
                    // Runs for every outcome of the body, including continue and exceptions, so
                    // the table's marker is cleared.
                    lockedTables.Remove(lockIdentifier);
                }

            }
        }

        /// <summary>
        /// Example: task id abc and table Users give abc-Users; the same string names both the lock
        /// object and the lockedTables entry.
        /// </summary>
        public static string GetTableLockIdentifier(string taskId, string tableName)
        {
            return taskId + "-" + tableName;
        }

        /// <summary>
        /// Iterator yielding one criterion per batch of memoryRows entries. Each row adds an
        /// equality conjunction on its non-ATTRIBUTE_NAME keys; rows sharing those values keep the
        /// first row's conjunction and pool their attribute names. Each conjunction then gets an
        /// ATTRIBUTE_NAME IN restriction and all are ORed. Example: keys Id and ATTRIBUTE_NAME with
        /// rows (7, Size) and (7, Name) yield Id = 7 AND ATTRIBUTE_NAME IN (Size, Name).
        /// </summary>
        public static IEnumerable<ICriterion> GenerateQuery(ConcurrentDictionary<string, List<object>> memoryRows, Dictionary<string, PropertyDescriptor> primaryKeys, int batch)
        {
            foreach (var memoryRow in memoryRows.Batch(batch))
            {
                var criteriaByObject = new Dictionary<string, Conjunction>();
                var attributesByIdentifier = new Dictionary<string, HashSet<string>>();

                foreach (var rows in memoryRow)
                {
                    foreach (var row in rows.Value)
                    {
                        string attributeName = null, identifier = null;
                        var conjunction = new Conjunction();

                        foreach (var primaryKey in primaryKeys)
                        {
                            var value = primaryKey.Value.GetValue(row);
                            var valueString = value?.ToString();

                            if (primaryKey.Key == SnapshotConfig.ATTRIBUTE_NAME) attributeName = valueString;
                            else
                            {
                                // The identifier joins the non-attribute key values with '_' in
                                // dictionary order; it only groups rows here and is not sent to
                                // the database.
                                if (String.IsNullOrEmpty(identifier)) identifier = valueString;
                                else identifier += $"_{valueString}";

                                conjunction.Add(Restrictions.Eq(primaryKey.Key, value));
                            }
                        }

                        // Rows missing either part are logged and left out of the query, so they
                        // cannot match a summary row.
                        if (identifier == null || attributeName == null)
                        {
                            Log.PuruleError($"Identifier = {identifier} and Attribute = {attributeName} omitted for the row {row.ToJsonString(false)}");
                            continue;
                        }

                        if (!attributesByIdentifier.ContainsKey(identifier))
                        {
                            criteriaByObject[identifier] = conjunction;
                            attributesByIdentifier[identifier] = new HashSet<string>();
                        }

                        attributesByIdentifier[identifier].Add(attributeName);
                        attributeName = null;
                        identifier = null;
                    }
                }

                // A batch whose rows were all left out yields an empty disjunction.
                var disjunction = new Disjunction();
                foreach (var item in criteriaByObject)
                {
                    item.Value.Add(Restrictions.In(SnapshotConfig.ATTRIBUTE_NAME, attributesByIdentifier[item.Key].ToArray()));
                    disjunction.Add(item.Value);
                }

                yield return disjunction;
            }
        }


        /// <summary>
        /// ANDs one IN restriction per key, skipping snapshot time and version id; e.g. {Id: [1,
        /// 2], Kind: [a]} gives Id IN (1, 2) AND Kind IN (a). Values of different keys are matched
        /// independently, not as tuples. Returns null when no key remains, and what was built so
        /// far if a restriction throws.
        /// </summary>
        public static AbstractCriterion GenerateRawSqlQuery(Dictionary<string, HashSet<object>> primaryKeysValuesDict)
        {
            AbstractCriterion result = null;

            try
            {
                foreach (var key in primaryKeysValuesDict.Keys)
                {
                    if (key.Equals(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, StringComparison.OrdinalIgnoreCase) ||
                        key.Equals(SnapshotConfig.VERSION_ID, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var values = primaryKeysValuesDict[key].ToArray();

                    var notInExpression = Restrictions.In(key, values);

                    if (result == null)
                    {
                        result = notInExpression;
                    }
                    else
                    {
                        result = Restrictions.And(result, notInExpression);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }

        /// <summary>
        /// Decides whether a buffered row is a new version of its summary row, and flags rows whose
        /// source link vanished; it reads both rows and changes neither. Later checks override
        /// earlier ones: differing values mark an update; a summary link with no snapshot link
        /// clears it and sets the audit flag; no summary link with a snapshot link forces it. When
        /// both rows have accurate times, the snapshot time decides instead. Any exception is
        /// logged and returns false.
        /// </summary>
        public static bool CompareAndModify(
            object snapshotSummaryRow,
            object matchedMemoryRow,
            PropertyDescriptorCollection snapshotPropertyCollection,
            PropertyDescriptorCollection summaryPropertyCollection,
            out bool isObjTrackedByAudit
            )
        {
            bool isValueUpdated = false;
            isObjTrackedByAudit = false;
            try
            {
                //versionId will not check since AttributeValue, Identifier, AttributeName are primary Columns
                //matching the attributeValue
                var propertyDescriptorAttributeValue = snapshotPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE, true);
                var matchedValue = propertyDescriptorAttributeValue.GetValue(matchedMemoryRow);

                var propertyDescriptorSummaryAttributeValue = summaryPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_VALUE, true);
                var summaryValue = propertyDescriptorSummaryAttributeValue.GetValue(snapshotSummaryRow);

                var propertyDescriptorSourceLink = snapshotPropertyCollection.Find(SnapshotConfig.SOURCE_LINK, true);
                var propertyDescriptorSummarySourceLink = summaryPropertyCollection.Find(SnapshotConfig.SOURCE_LINK, true);
                
                string snapLink = propertyDescriptorSourceLink.GetValue(matchedMemoryRow)?.ToString();
                string summaryLink = propertyDescriptorSummarySourceLink.GetValue(snapshotSummaryRow)?.ToString();

                //getting the attributeSummary Rows
                var propertyDescriptorAttributeName = snapshotPropertyCollection.Find(SnapshotConfig.ATTRIBUTE_NAME, true);
                var attributeSummaryName = propertyDescriptorAttributeName.GetValue(matchedMemoryRow);


                // get accurate time values of summary and snapshot(validation check -- added during prv)
                bool isMatchedMemoryAccurate = bool.Parse(snapshotPropertyCollection.Find(SnapshotConfig.IS_ACCURATE_TIME, false).GetValue(matchedMemoryRow).ToString());
                bool isSummaryAccurate = bool.Parse(summaryPropertyCollection.Find(SnapshotConfig.IS_ACCURATE_TIME, false).GetValue(snapshotSummaryRow).ToString());




                //checking the values are equal
                if (!Equals(matchedValue, summaryValue))
                {
                    isValueUpdated = true;
                }

                if (!String.IsNullOrEmpty(summaryLink) && String.IsNullOrEmpty(snapLink))
                {
                    // summary removed in snapshot

                    isValueUpdated = false;
                    isObjTrackedByAudit = true;

                }

                if (String.IsNullOrEmpty(summaryLink) && !String.IsNullOrEmpty(snapLink))
                {
                    // newly added via pu
                    isValueUpdated = true;
                }

                // Example: both accurate and snapshot time later with values 10 and 10 but
                // differing links gives no update; values 10 and 12 give an update; a snapshot
                // time not later gives no update, even when the link rule above set it.
                if (isMatchedMemoryAccurate && isSummaryAccurate)
                {
                    //checking versionId greater than the existing summary row only then it should be updated
                    var memorySnapshot = DateTime.Parse(snapshotPropertyCollection.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, false)
                        .GetValue(matchedMemoryRow).ToString());
                    var summarySnapshot = DateTime.Parse(summaryPropertyCollection.Find(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, false)
                        .GetValue(snapshotSummaryRow).ToString());

                    if (memorySnapshot > summarySnapshot)
                    {
                        isValueUpdated = true;

                        if (summaryLink != snapLink && Equals(matchedValue, summaryValue))
                            isValueUpdated = false;
                    }
                    else
                        isValueUpdated = false;
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("Error while check for the compare and modifcation : " + ex.Message);
                Log.Exception(ex);
            }

            return isValueUpdated;
        }


        /// <summary>
        /// Maps each configured primary attribute of the table, except snapshot time and version
        /// id, to its descriptor on the given type, found case-insensitively; a name the type lacks
        /// maps to null. Duplicate names are logged and keep the first descriptor. Returns null if
        /// anything throws.
        /// </summary>
        public static Dictionary<string, PropertyDescriptor> GetPrimaryKeysReference(string tableName, Type snapshotSummaryType)
        {
            try
            {
                //Get all the primary columns reference (in PropertyDescriptor)
                var primaryKeysAndRespectiveId = new Dictionary<string, PropertyDescriptor>();

                foreach (var primaryKey in SnapshotConfig.GetPrimaryAttributes(tableName))
                {
                    if (primaryKey.attributeName.Equals(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, StringComparison.OrdinalIgnoreCase) ||
                        primaryKey.attributeName.Equals(SnapshotConfig.VERSION_ID, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var primaryKeyResult = PropertyDescriptorCollectionCache.Get(snapshotSummaryType)
                        .Find(primaryKey.attributeName, true);

                    if (primaryKeysAndRespectiveId.NotContainsKey(primaryKey.attributeName)) primaryKeysAndRespectiveId.Add(primaryKey.attributeName, primaryKeyResult);
                    else Log.PuruleInfo($"Already exists {primaryKey.attributeName} and tableName: {tableName} and whole primaryColumns:{SnapshotConfig.GetPrimaryAttributes(tableName)}");
                }

                return primaryKeysAndRespectiveId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }
               
        /// <summary>
        /// Sets the property named by INSERT_TIME to the current UTC time and returns the same
        /// object, so it can wrap an argument to Add. A type without that property makes
        /// GetProperty return null; the resulting exception is only logged.
        /// </summary>
        public static object SetInsertTime(object row)
        {
            try
            {
                var type = row.GetType();
                var dateProperty = type.GetProperty(SnapshotConfig.INSERT_TIME);
                dateProperty.SetValue(row, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Log.PuruleError(ex.Message);
            }

            return row;
        }


        /// <summary>
        /// Lists the tracked attributes whose values differ between the stored summary object and
        /// the incoming audit row, compared with object.Equals, so boxed values of the same type
        /// and value count as equal. Names are matched case-insensitively on each type; on error
        /// the names found so far are returned.
        /// </summary>
        public static List<string> ChangedAttributes(object existingRow, Type objectType, Type persistentType, object auditRow, string auditDataModule, bool forceTrigger = false)
        {
            List<string> changedAttributeValues = new List<string>();

            try
            {
                var objectTypePropertyCollection = PropertyDescriptorCollectionCache.Get(persistentType);
                var existingTypePropertyCollection = PropertyDescriptorCollectionCache.Get(objectType);

                var ls = SnapshotConfig.GetTrackedAttributes(auditDataModule, persistentType.FullName);
                foreach (var eachAtributeInfo in ls)
                {
                    var existingObjectValue = existingTypePropertyCollection.Find(eachAtributeInfo, true).GetValue(existingRow);
                    var auditObjectValue = objectTypePropertyCollection.Find(eachAtributeInfo, true).GetValue(auditRow);

                    if (!Equals(auditObjectValue, existingObjectValue))
                    {
                        changedAttributeValues.Add(eachAtributeInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("Error while find the Modified Attributes:" + ex.ToJsonString(false));
            }

            return changedAttributeValues;
        }

        /// <summary>
        /// Flushes every buffered persistent of the current task, then runs those configured for
        /// the task type that had no buffer, so their final stats still run. Returns true if any
        /// call processed rows; the task's buffer entry is removed after the flush.
        /// </summary>
        public static bool ExecuteChangeTrackForPersistent(bool isFinal = true)
        {
            var taskInfo = TaskContext.GetCurrent();
            var hasRowsProcessed = false;

            try
            {
                var executedPersistents = new List<string>();

                if (dataToChangeTrack.ContainsKey(taskInfo.id))
                {
                    // Locks the task's inner dictionary so two flushes of the same task do not
                    // enumerate it at once; AddToChangeTrack appends without taking this lock.
                    lock (dataToChangeTrack[taskInfo.id])
                    {
                        foreach (var pair in dataToChangeTrack[taskInfo.id])
                        {
                            var type = ReportConfigCache.GetPersistentModelTypeForFullName(pair.Key, true);
                            // OR-assignment keeps the result true once any persistent processed
                            // rows.
                            hasRowsProcessed |= ExecuteChangeTrackForPersistent(type, isFinal);
                            executedPersistents.Add(type.FullName);
                        }
                    }

                    //Clearing the data from the cache
                    _ = dataToChangeTrack.TryRemove(taskInfo.id, out _);
                }

                foreach (var persistentInfo in ChangeTrackPersistent.GetChangeTrackInfoForSyncJob(taskInfo.taskType))
                {
                    var persistentType = persistentInfo.persistentModelNameSpace;
                    if (!executedPersistents.Contains(persistentType))
                    {
                        var type = ReportConfigCache.GetPersistentModelTypeForFullName(persistentType, true);
                        hasRowsProcessed |= ExecuteChangeTrackForPersistent(type, isFinal);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return hasRowsProcessed;
        }

        /// <summary>
        /// Processes the rows buffered for one persistent of the current task, then clears the
        /// list. With isFinal, full-sync stats are also updated for types that had a buffer entry
        /// or implement IPartitionRecord. If the persistent has no audit module, the rows are
        /// logged as unhandled and still cleared.
        /// </summary>
        public static bool ExecuteChangeTrackForPersistent(Type auditLogRecordType, bool isFinal)
        {
            var taskInfo = TaskContext.GetCurrent();
            var hasRowsProcessed = false;

            try
            {
                var persistentTypeFullName = auditLogRecordType.FullName;
                AuditDataModule auditDataModule = ChangeTrackPersistent.GetAuditDataModuleForPersistent(persistentTypeFullName);

                if (taskInfo != null)
                {
                    bool includeFullSyncInitialStats = false;
                    if (dataToChangeTrack.ContainsKey(taskInfo.id) && dataToChangeTrack[taskInfo.id].ContainsKey(persistentTypeFullName))
                    {
                        //Processing data which was collected till now
                        if (dataToChangeTrack[taskInfo.id][persistentTypeFullName].Count > 0)
                        {
                            if (auditDataModule != AuditDataModule.None)
                            {
                                List<dynamic> objectToProcess = dataToChangeTrack[taskInfo.id][persistentTypeFullName];

                                // Hands the list itself, not a copy, to TriggerChangeTrack; the
                                // Clear below runs only after it returns.
                                hasRowsProcessed = TriggerChangeTrack(objectToProcess, auditLogRecordType, auditDataModule);
                            }
                            else Log.Error("Audit data module is not found for the persistent : " + persistentTypeFullName);
                        }

                        // Cleared even when nothing was triggered, so rows already seen are not
                        // compared again on the next flush.
                        dataToChangeTrack[taskInfo.id][persistentTypeFullName].Clear();

                        if (isFinal) includeFullSyncInitialStats = true;
                    }

                    if (isFinal)
                    {
                        // Partition record types get full-sync stats on the final call even
                        // without buffered rows.
                        includeFullSyncInitialStats |=
                            typeof(IPartitionRecord).IsAssignableFrom(auditLogRecordType);

                        if (includeFullSyncInitialStats)
                            hasRowsProcessed |= ChangeTrackObject.UpdateFullSyncData(auditLogRecordType, auditDataModule);
                    }
                }
                else Log.PuruleDev($"TaskInfo is not found for the below stackTrace \n {Environment.StackTrace}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return hasRowsProcessed;
        }

        /// <summary>
        /// Buffers a batch of rows for the current task's persistent. Once the list holds ten or
        /// more rows it flushes without final stats; e.g. adding 4 rows to a list of 7 reaches 11
        /// and flushes all 11. During a first execution the rows go to the initial-sync stats queue
        /// instead, when crunched stats are configured.
        /// </summary>
        public static void BulkUpdate(List<object> objs, Type type, AuditDataModule auditDataModule, bool initialSync = false)
        {
            bool isFirstExecution;
            // Creates the buffer entry when needed, so the indexing below finds a list for task
            // and persistent.
            var taskId = CheckForExist(type, true, out isFirstExecution);
            if (taskId != null)
            {
                var persistentName = type.FullName;
                if (!isFirstExecution)
                {
                    dataToChangeTrack[taskId][persistentName].AddRange(objs);

                    if (dataToChangeTrack[taskId][persistentName].Count >= 10)
                        _ = ExecuteChangeTrackForPersistent(type, false);
                }
                else
                {
                    if (CrunchedStatSourceMapperProvider.CheckForCrunchedStat(persistentName)) InitialSyncStatsController.AddToQueue(objs, taskId);
                }
            }
        }

        /// <summary>
        /// Single-row form of BulkUpdate: during a first execution the row goes to the initial-sync
        /// stats queue when canComputeInitialStats is set and crunched stats are configured;
        /// otherwise it is buffered and a flush starts at ten rows. Errors are logged with the type
        /// name.
        /// </summary>
        public static void AddToChangeTrack(object obj, Type auditLogRecordType, AuditDataModule auditDataModule, bool canComputeInitialStats = true)
        {
            try
            {
                bool isFirstExecution;
                var taskId = CheckForExist(auditLogRecordType, true, out isFirstExecution);
                var persistentName = auditLogRecordType.FullName;
                if (taskId != null)
                {
                    if (isFirstExecution)
                    {
                        if (canComputeInitialStats &&
                            CrunchedStatSourceMapperProvider.CheckForCrunchedStat(persistentName))
                            InitialSyncStatsController.AddToQueue(obj, taskId);
                    }
                    else
                    {
                        dataToChangeTrack[taskId][persistentName].Add(obj);
                        if (dataToChangeTrack[taskId][persistentName].Count >= 10)
                        {
                            _ = ExecuteChangeTrackForPersistent(auditLogRecordType, false);
                        }

                    }
                }
                else Log.PuruleDev($"TaskInfo is not found for the below stackTrace \n {Environment.StackTrace}");
            }
            catch (Exception ex)
            {
                Log.PuruleError("Exception occured while changeTrack Trigger for " + auditLogRecordType.Name + ". " + ex.ToJsonString(false));
            }
        }

        /// <summary>
        /// Returns the current task id when there is a task and the persistent is tracked,
        /// otherwise null with isFirstExecution false. With initializeCache and no first execution
        /// it also makes sure dataToChangeTrack has a list for this task and persistent, which
        /// callers then index directly.
        /// </summary>
        public static string CheckForExist(Type type, bool initializeCache, out bool isFirstExecution)
        {
            try
            {

                string persistentName = type.FullName;
                var taskInfo = TaskContext.GetCurrent();

                //When changeTrack is on
                if (taskInfo != null && ChangeTrackPersistent.CheckPersistentIsTracked(persistentName))
                {
                    //if changetrack have to enable it will initiaze cache
                    if (!taskInfo.isFirstExecution && initializeCache)
                    {
                        // GetOrAdd keeps any existing buffer, so rows already collected for the
                        // task are not replaced.
                        var persistentDataCache =
                            dataToChangeTrack.GetOrAdd(taskInfo.id,
                                _ => new ConcurrentDictionary<string, List<object>>());

                        persistentDataCache.GetOrAdd(persistentName, _ => new List<object>());
                    }

                    isFirstExecution = taskInfo.isFirstExecution;
                    return taskInfo.id;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            isFirstExecution = false;
            return null;
        }

        /// <summary>
        /// Returns false only when the task data holds a List&lt;string&gt; under ChangeTrackKey
        /// that does not contain the persistent; with no task data, no key, or a value of another
        /// type it returns true. Callers skip change tracking during a full sync when this is true.
        /// </summary>
        public static bool CanUseFullSyncMode(string persistent)
        {
            var taskInfo = TaskContext.GetCurrent();
            if (taskInfo.taskData != null &&
                taskInfo.taskData.ContainsKey(ChangeTrackPersistent.ChangeTrackKey))
            {
                if (taskInfo.taskData[ChangeTrackPersistent.ChangeTrackKey] is List<string>)
                {
                    List<string> changeTrackPersistents =
                        taskInfo.taskData[ChangeTrackPersistent.ChangeTrackKey] as List<string>;
                    if (changeTrackPersistents.Contains(persistent)) return true;
                    else return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs change tracking for one delta update of a record. Full syncs that may use full-sync
        /// mode are skipped, first executions only feed the initial stats queue, and otherwise the
        /// tracked attributes that changed are passed to PuRuleExecution.Execute. Errors are logged
        /// with the type name.
        /// </summary>
        public static void TriggerChangeTrackForDeltaPersistent(Dictionary<string, object> changes, object oldObject, object newObject, Type persistentType, AuditDataModule auditDataModule, bool includeInitialStats = true)
        {
            try
            {
                var taskInfo = TaskContext.GetCurrent();

                if (taskInfo.isFullSync && CanUseFullSyncMode(persistentType.FullName))
                {
                    return;
                }

                if (taskInfo.isFirstExecution)
                {
                    //If crunched stats are configured then pass that information to the stats controller instead
                    if (includeInitialStats && CrunchedStatSourceMapperProvider.CheckForCrunchedStat(persistentType.FullName)) InitialSyncStatsController.AddToQueue(newObject, taskInfo.id);
                }

                else
                {
                    // Tracked attributes are configured per audit module name and persistent full
                    // name.
                    var changeTrackedAttributes = SnapshotConfig.GetTrackedAttributes(auditDataModule.ToString(), persistentType.FullName);

                    // No old object means a new record, so every tracked attribute is passed as
                    // changed.
                    if (oldObject == null)
                    {
                        PuRuleExecution.Execute(newObject, AuditDataSource.ChangeTrack, auditDataModule, "", persistentType, persistentType.Name, 0, changeTrackedAttributes, null, true);
                    }
                    else
                    {
                        List<string> changedAttributes = new List<string>();
                        // Starts from the reported change keys that are tracked, then adds tracked
                        // attributes whose old and new values differ by Equals; e.g. tracked [A,
                        // B, C], changes {A} and B differing by value give [A, B].
                        if (!changes.IsNullOrEmpty() && !changeTrackedAttributes.IsNullOrEmpty())
                            changedAttributes = changes.Keys.Intersect(changeTrackedAttributes).ToList();

                        var propertyCollection = PropertyDescriptorCollectionCache.Get(persistentType);
                        foreach (var attribute in changeTrackedAttributes)
                        {
                            var propDesc = propertyCollection.Find(attribute, false);
                            if (propDesc != null)
                            {
                                var oldValue = propDesc.GetValue(oldObject);
                                var newValue = propDesc.GetValue(newObject);

                                if (!Equals(newValue, oldValue) && !changedAttributes.Contains(attribute))
                                {
                                    changedAttributes.Add(attribute);
                                }
                            }
                        }

                        PuRuleExecution.Execute(newObject, AuditDataSource.ChangeTrack, auditDataModule, "", persistentType, persistentType.Name, 0, changedAttributes, null, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("ChangeTrack Trigger failed for DeltaPeristent " + persistentType.Name + " " + ex.ToJsonString(false));
            }
        }

        /// <summary>
        /// Compares a batch of audit rows with their stored object summaries. Rows are keyed by
        /// primary key values, previous summaries are fetched and keyed the same way, and each row
        /// is sent to PuRuleExecution.Execute with either its changed tracked attributes or, for an
        /// unknown object, all tracked ones. Returns true if any row was sent.
        /// </summary>
        public static bool TriggerChangeTrack(List<object> auditRowObjects, Type persistentType, AuditDataModule auditDataModule)
        {
            bool isOneRowHasProccessed = false;

            try
            {
                var persistentSnapshotTableName = SnapshotConfig.GetSnapshotTableName(persistentType.FullName, SnapshotTable.ObjectSummary);

                var snapshotType = ReportConfigCache.GetPersistentModelType(persistentSnapshotTableName, true);

                // Descriptor lookups below sort this list in place, so both key dictionaries are
                // built in the same order.
                var allPrimaryKeys = AttributesCache.GetPrimaryKeyAttributeList(persistentType.FullName).Select(attr => attr.attributeName).ToList();

                var keyPropertyDescriptor = GetKeyPropertyDescriptor(allPrimaryKeys, persistentType);
                var memoryRow = new Dictionary<string, List<object>>();
                // Indexes the audit rows by key value and fills memoryRow with single-row lists
                // for the previous-object query; a later row with the same key replaces an earlier
                // one.
                var summaryStatsByStringRow = GetObjectsByPrimaryIdentifier(keyPropertyDescriptor, auditRowObjects, memoryRow);

                var objectsByPrimaryIdentifier = RetrivePreviousObject(snapshotType, memoryRow, keyPropertyDescriptor);
                // Same sorted key names on the snapshot type, so stored objects get identifiers
                // comparable with those of the audit rows.
                var summaryObjectKeyPropertyDescriptor = GetKeyPropertyDescriptor(allPrimaryKeys, snapshotType);
                var previousObjectState = GetObjectsByPrimaryIdentifier(summaryObjectKeyPropertyDescriptor, objectsByPrimaryIdentifier, null);

                var trackedAttributes = SnapshotConfig.GetTrackedAttributes(auditDataModule.ToString(), persistentType.FullName);

                /*
                 * for each new state object, compare with the summary object as done for summary row.
                 * if comparison failed for totoal track attribute, since that will not be a new object
                 * and need to identify. compare only on tracked call back attibutes
                 */

                foreach (var summaryRow in summaryStatsByStringRow)
                {
                    // Known object: only changed attributes are passed, and nothing runs if none
                    // changed. Unknown object: all tracked attributes are passed.
                    if (previousObjectState.ContainsKey(summaryRow.Key))
                    {
                        var changedAttributeValues = ChangedAttributes(previousObjectState[summaryRow.Key], snapshotType, persistentType, summaryRow.Value, auditDataModule.ToString());
                        if (changedAttributeValues.Count > 0)
                        {
                            PuRuleExecution.Execute(summaryRow.Value, AuditDataSource.ChangeTrack, auditDataModule, "", persistentType, persistentType.Name, 0, changedAttributeValues);
                            isOneRowHasProccessed = true;
                        }
                    }
                    else
                    {
                        isOneRowHasProccessed = true;
                        PuRuleExecution.Execute(summaryRow.Value, AuditDataSource.ChangeTrack, auditDataModule, "", persistentType, persistentType.Name, 0, trackedAttributes);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("Exception occured while Trigger changeTrack for " + persistentType.Name + " " + ex.ToJsonString(false));
            }

            return isOneRowHasProccessed;
        }

        /// <summary>
        /// Fetches the stored object summaries that match the key values of memoryRow, stamps them
        /// for the current task and writes them back. The query ANDs one IN restriction per key, so
        /// it may also return objects combining listed values of different rows. On error the
        /// objects collected so far are returned without the write-back.
        /// </summary>
        public static List<object> RetrivePreviousObject(Type objectType, Dictionary<string, List<object>> memoryRow, Dictionary<string, PropertyDescriptor> propertiesDictionary)
        {
            //Recreate the query for trigger.
            var summaryObjects = new List<object>();

            try
            {
                string tableName = objectType.Name;
                // Collects, per primary key, the set of values seen across memoryRow.
                var keyValueDict = PuRuleExecution.GetPrimaryKeysValuesDict(tableName, memoryRow, propertiesDictionary);

                if (keyValueDict.ContainsKey(SnapshotConfig.VERSION_ID))
                {
                    keyValueDict.Remove(SnapshotConfig.VERSION_ID);
                }

                // Limits the query to rows whose isPreviousObject column is false.
                keyValueDict[SnapshotObject.isPreviousObject] = new HashSet<object> { false };

                var query  = GenerateRawSqlQuery(keyValueDict);
                var propCol = PropertyDescriptorCollectionCache.Get(objectType);
                var taskInfo = TaskContext.GetCurrent();

                foreach (object summaryObj in DBService.FetchDatabaseItemsForType(objectType, query))
                {
                    // Marks each fetched object as synced at the task's last run time and as not
                    // removed, when the type has those columns.
                    if (taskInfo != null)
                    {
                        //set last full sync date
                        propCol.Find(SnapshotObject.lastFullSyncedOn, false)?.SetValue(summaryObj, taskInfo.lastRunTime);

                        //mark object as not removed
                        propCol.Find(SnapshotObject.isRemovedObject, false)?.SetValue(summaryObj, false);
                    }

                    summaryObjects.Add(summaryObj);
                }

                // Writes the stamps back before the objects are returned for comparison.
                DBService.BulkInsertOrUpdate(summaryObjects, true, false);
            }
            catch (Exception ex)
            {
                Log.PuruleError("Retrive existing object failed :" + ex.ToJsonString(false));
            }

            return summaryObjects;
        }

        /// <summary>
        /// Keys each object by its primary key values through PuRuleExecution.GetIdentifiersValue;
        /// duplicates keep the last object. When memoryRow is given it also gets a single-object
        /// list under each key.
        /// </summary>
        public static Dictionary<string, object> GetObjectsByPrimaryIdentifier(Dictionary<string, PropertyDescriptor> primaryKeys, List<object> objectList, Dictionary<string, List<object>> memoryRow)
        {
            var result = new Dictionary<string, object>();
            foreach (object obj in objectList)
            {
                string primary = PuRuleExecution.GetIdentifiersValue(primaryKeys, obj);

                if (memoryRow != null) memoryRow[primary] = new List<object> { obj };

                result[primary] = obj;
            }

            return result;
        }

        /// <summary>
        /// Sorts the caller's list in place, then maps each name to its descriptor with a
        /// case-sensitive Find, null when absent. Sorting gives the same order for any type built
        /// from the same names.
        /// </summary>
        public static Dictionary<string, PropertyDescriptor> GetKeyPropertyDescriptor(List<string> primaryKeys, Type type)
        {
            primaryKeys.Sort();

            var result = new Dictionary<string, PropertyDescriptor>();
            var propCol = PropertyDescriptorCollectionCache.Get(type);

            foreach (string key in primaryKeys)
            {
                result[key] = propCol.Find(key, false);
            }

            return result;
        }

        /// <summary>
        /// Reads the stored values of the changed properties for the record named by
        /// primaryIdentifier and forwards only the properties whose new value differs. Skipped
        /// without a task, on a first execution, or in a full sync that may use full-sync mode;
        /// errors are logged.
        /// </summary>
        public static void CheckForChangeTrack(AuditDataModule auditDataModule, Type type, Dictionary<string, object> primaryIdentifier, Dictionary<string, object> changedProperties)
        {
            try
            {
                var taskInfo = TaskContext.GetCurrent();

                if (taskInfo == null || taskInfo.isFirstExecution || (taskInfo.isFullSync && CanUseFullSyncMode(type.FullName)))
                {
                    return;
                }

                var objList = new List<object>();
                var changePropsValueCounter = new Dictionary<string, int>();

                using (var session = Persistence.DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria(type);

                    foreach (var prop in primaryIdentifier)
                    {
                        // Equality restriction per primary identifier pair; together they select
                        // the stored record.
                        criteria.Add(Restrictions.Eq(prop.Key, prop.Value));
                    }

                    ProjectionList projectionList = Projections.ProjectionList();

                    var i = 0;
                    foreach (var attrib in changedProperties)
                    {
                        changePropsValueCounter[attrib.Key] = i;
                        // GroupProperty projections return distinct value combinations;
                        // changePropsValueCounter keeps each property's column position in the
                        // result.
                        projectionList.Add(Projections.GroupProperty(attrib.Key));

                        i++;
                    }

                    criteria.SetProjection(projectionList);

                    objList = criteria.List<object>().ToList();
                }

                //Comparing the values
                Dictionary<string, object> finalChangedProperties = new Dictionary<string, dynamic>();
                foreach (object row in objList)
                {
                    // With one projected property NHibernate returns the bare value rather than an
                    // array, so it is wrapped for uniform indexing.
                    var obj = row as object[] ?? new object[] { row };
                    foreach (var attrib in changePropsValueCounter)
                    {
                        dynamic value = obj[attrib.Value];
                        dynamic changedPropertyValue = changedProperties[attrib.Key];
                        var propInfo = type?.GetProperty(attrib.Key);
                        // Bit-array wrapper properties are compared bit by bit, since != between
                        // two BitArray references compares the references.
                        if (propInfo?.PropertyType.BaseType == typeof(BitArrayWrappers.BitArrayX))
                        {
                            var casted = (BitArray)value;
                            if (casted.CheckBitArrayEquality((BitArray)changedPropertyValue) == false)
                            {
                                finalChangedProperties[attrib.Key] = changedPropertyValue;
                            }
                        }
                        else
                        {
                            // Dynamic != uses the runtime types' operators: boxed ints 5 and 5
                            // compare equal, and two string instances with the same text also
                            // compare equal because string overloads the operator.
                            if (value != changedPropertyValue)
                            {
                                finalChangedProperties[attrib.Key] = changedPropertyValue;
                            }
                        }
                    }
                }

                // When several stored combinations come back, a property differing from any of
                // them is forwarded.
                if (finalChangedProperties.Count > 0)
                {
                    AddToChangeTrack(auditDataModule, type, primaryIdentifier, finalChangedProperties);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends an object with a given list of changed properties straight to
        /// PuRuleExecution.Execute, skipping the same task cases as above and persistents with no
        /// audit module.
        /// </summary>
        public static void AddToChangeTrack(object obj, List<string> changedProperties)
        {
            var taskInfo = TaskContext.GetCurrent();

            Type type = obj.GetType();

            if (!(taskInfo == null || taskInfo.isFirstExecution || (taskInfo.isFullSync && CanUseFullSyncMode(type.FullName))))
            {
                AuditDataModule auditDataModule = ChangeTrackPersistent.GetAuditDataModuleForPersistent(type.FullName);

                if (auditDataModule != AuditDataModule.None)
                {
                    PuRuleExecution.Execute(obj, AuditDataSource.ChangeTrack, auditDataModule, "", type,
                        type.Name, 0, changedProperties);
                }
            }
        }

        /// <summary>
        /// Returns true only when it called Execute: a task that is not a first execution, a
        /// tracked persistent, no full-sync skip, at least one changed property and a value for
        /// every primary key attribute. Example: keys Id and Tenant with primaryIdentifier holding
        /// only Id returns false.
        /// </summary>
        public static bool AddToChangeTrack(AuditDataModule auditDataModule, Type type, Dictionary<string, object> primaryIdentifier, Dictionary<string, object> changedProperties)
        {
            var isExecuted = false;
            try
            {
                var taskInfo = TaskContext.GetCurrent();

                bool isPersistentTracked = ChangeTrackPersistent.GetAuditDataModuleForPersistent(type.FullName) != AuditDataModule.None;

                if (taskInfo == null || taskInfo.isFirstExecution || !isPersistentTracked || (taskInfo.isFullSync && CanUseFullSyncMode(type.FullName)))
                {
                    return false;
                }

                if (changedProperties.Count > 0)
                {
                    var allPrimaryKeys = AttributesCache.GetPrimaryKeyAttributeList(type.FullName);

                    var ispkRowExist = true;
                    foreach (var pair in allPrimaryKeys)
                    {
                        if (primaryIdentifier.NotContainsKey(pair.attributeName))
                        {
                            ispkRowExist = false;
                            break;
                        }

                    }

                    if (ispkRowExist)
                    {
                        isExecuted = true;
                        PuRuleExecution.Execute(AuditDataSource.ChangeTrack, auditDataModule, type, "", changedProperties, primaryIdentifier);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return isExecuted;
        }

        /// <summary>
        /// Saves two backup files. The first wraps changeTrackHistoryData under dumpCache and
        /// PuRulesCache.changeTrackData under processedCache, leaving out whichever is empty and
        /// writing null when both are; the second holds dataToChangeTrack or null.
        /// </summary>
        public void BackUpPuRuleCacheData()
        {
            var backUpCacheData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>();

            if (changeTrackHistoryData.Count > 0)
            {
                backUpCacheData["dumpCache"] = changeTrackHistoryData;
            }
            if (PuRulesCache.changeTrackData.Count > 0)
            {
                backUpCacheData["processedCache"] = PuRulesCache.changeTrackData;
            }

            PuRuleExecution.ProcessedDataBackupToFile("changeTrackHistoryData", backUpCacheData.Count > 0 ? backUpCacheData : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);

            PuRuleExecution.ProcessedDataBackupToFile("dataToChangeTrack", dataToChangeTrack.Count > 0 ? dataToChangeTrack : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        }

        /// <summary>
        /// Merges rows into changeTrackHistoryData by appending per identifier, so existing rows
        /// stay and the same row merged twice appears twice. With updateCount each task key's table
        /// count is added to the post-collection total, even for keys without a TaskInfo; those
        /// keys are then skipped and their rows not merged.
        /// </summary>
        public static void UpdateToChangeTrackHistory(ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> changeTrackData, bool updateCount = false)
        {
            foreach (var taskPair in changeTrackData)
            {
                string taskId = taskPair.Key;

                if (updateCount) ChangeTrackPostCollection.AddToBeProccessedCount(taskId, taskPair.Value.Count);

                // The whole outer key is looked up here as a task id.
                var taskInfo = TableCache.Get<TaskInfo>(taskId);
                if (taskInfo == null)
                {
                    Log.PuruleError("Task info not found for the Task Id " + taskId);
                    continue;
                }

                if (changeTrackHistoryData.NotContainsKey(taskId)) changeTrackHistoryData[taskId] = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();

                foreach (var persistentPair in changeTrackData[taskId])
                {
                    if (changeTrackHistoryData[taskId].NotContainsKey(persistentPair.Key)) changeTrackHistoryData[taskId][persistentPair.Key] = new ConcurrentDictionary<string, List<object>>();

                    foreach (var identifierPair in changeTrackData[taskId][persistentPair.Key])
                    {
                        if (changeTrackHistoryData[taskId][persistentPair.Key].NotContainsKey(identifierPair.Key)) changeTrackHistoryData[taskId][persistentPair.Key][identifierPair.Key] = new List<object>();

                        changeTrackHistoryData[taskId][persistentPair.Key][identifierPair.Key].AddRange(changeTrackData[taskId][persistentPair.Key][identifierPair.Key]);
                    }
                }
            }   
        }

        /// <summary>
        /// Restores both backup files written by BackUpPuRuleCacheData: the history data is
        /// replayed through CheckAndDump, and buffered rows are retyped and put back into
        /// dataToChangeTrack. Any exception is logged and ends the restore.
        /// </summary>
        public void ProcessPuRuleBackUpData()
        {
            try
            {
                Log.PuruleInfo("ChangeTrackPuRule backup restore Start");
                var changeTrackCacheData = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>>("changeTrackHistoryData", true, true, false);

                // Under the changeTrackData lock it keeps a copy of current pending data, replays
                // dumpCache and then processedCache through CheckAndDump, and puts the copy back,
                // so rows gathered before the restore are kept. Each replay waits with a limit of
                // 600 and is skipped when the wait returns false.
                LockUtil.LockStatements(async () => {
                    var tempToProcessData = PuRulesCache.changeTrackData.CloneByJson<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>();

                    if (changeTrackCacheData.ContainsKey("dumpCache"))
                    {
                        if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, "ChangeTrackPuRule dumpCache", 600))
                        {
                            //Backup data will be owerwritten after process done (checkandDump)
                            PuRulesCache.changeTrackData = changeTrackCacheData["dumpCache"];
                            // CheckAndDump swaps changeTrackData for an empty dictionary and
                            // processes what was installed here.
                            CheckAndDump();
                        }
                    }
                    if (changeTrackCacheData.ContainsKey("processedCache"))
                    {
                        if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, "ChangeTrackPuRule processedCache", 600))
                        {
                            PuRulesCache.changeTrackData = changeTrackCacheData["processedCache"];
                            CheckAndDump();
                        }
                    }

                    //Reseting the puruleparse cache
                    PuRulesCache.changeTrackData = tempToProcessData;

                }, "changeTrackData");

                // Rows in this file come back without their persistent type, so each is serialized
                // with MessagePack and deserialized as the type named by its key through the
                // generic Deserialize overload found by reflection.
                var dataToChangeTrackCacheData = PuRuleExecution.ReadFromFile<Dictionary<string, Dictionary<string, List<object>>>>("dataToChangeTrack", false, false, false);

                // Same resolver for serializing and deserializing, so both steps use the same
                // custom formatters.
                var messagePackSerializerOptions = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);

                foreach (var item in dataToChangeTrackCacheData)
                {
                    if (!dataToChangeTrack.ContainsKey(item.Key))
                    {
                        dataToChangeTrack[item.Key] = new ConcurrentDictionary<string, List<object>>();
                    }

                    foreach (var row in item.Value)
                    {
                        var persistentType = ReportConfigCache.GetPersistentModelType(row.Key, true);

                        var listType = typeof(List<>).MakeGenericType(persistentType);
                        IList list = Activator.CreateInstance(listType) as IList;

                        foreach (var obj in row.Value)
                        {
                            var tempObj = MessagePackSerializer.Serialize(obj, messagePackSerializerOptions);

                            // Picks the overload taking ReadOnlyMemory<byte>, options and
                            // CancellationToken, then makes it generic over the persistent type.
                            var deserializeMethod = typeof(MessagePackSerializer).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ReadOnlyMemory<byte>), typeof(MessagePackSerializerOptions), typeof(CancellationToken) }, null)?.MakeGenericMethod(persistentType);

                            // A null for the CancellationToken parameter becomes its default value
                            // under reflection Invoke.
                            var result = deserializeMethod.Invoke(null, new object[] { new ReadOnlyMemory<byte>(tempObj), messagePackSerializerOptions, null });

                            list.Add(result);
                        }

                        // Replaces any list already buffered for this task and persistent with the
                        // restored rows.
                        dataToChangeTrack[item.Key][row.Key] = list.Cast<object>().ToList();
                    }
                }

                Log.PuruleInfo("ChangeTrackPuRule backup restore End");
            }
            catch (Exception e)
            {
                Log.Error($"Exception while process backup for ChangeTrackPuRule : {e.ToJsonString(false)}");
            }
        }
    }
}

/*
 * Periodically moves the shared aggregation caches into this class's temp fields and hands that
 * snapshot to PuRuleExecution.CheckAndDumpCommon for writing. CheckAndDumpCommon fills
 * tableDumpStatus, insertList and updateList. BackUpPuRuleCacheData saves the part of the snapshot
 * that those flags do not mark as finished, plus the live cache, to backup files.
 * ProcessPuRuleBackUpData reads the files back, installs each saved section as the live cache,
 * starts a dump for it, and finally puts the earlier live cache back. The dumpOnProgress flag lets
 * only one dump run at a time, and the temp fields are reset when each dump ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common;
using Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData;
using NPOI.OpenXmlFormats;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation
{
    public class AggregationPuRule : IPuRuleBackUp
    {
        // #### Dump Control ####
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        /// <summary>
        /// Snapshot of executed rule ids per table. It is taken together with tempProcessed, and
        /// both are replaced with empty dictionaries in CheckAndDump's finally block.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
        /// <summary>
        /// Per-table insert and update flags written by CheckAndDumpCommon through ref.
        /// BackUpPuRuleCacheData reads them to decide which tables still need backing up.
        /// </summary>
        public static Dictionary<string, Dictionary<DBOperation, bool>> tableDumpStatus = new Dictionary<string, Dictionary<DBOperation, bool>>();
        /// <summary>
        /// Filled through ref by CheckAndDumpCommon. Unlike the temp fields, it is not reset when a
        /// dump ends.
        /// </summary>
        public static List<object> updateList = new List<object>();
        public static List<object> insertList = new List<object>();
        /// <summary>
        /// Read and set only under the named lock in CheckAndDump, and cleared as the last step of
        /// its finally block.
        /// </summary>
        public static bool dumpOnProgress = false;
        /// <summary>
        /// CheckAndDump polls until this reaches zero before taking the snapshot.
        /// </summary>
        public static int addToCache = 0;
        /// <summary>
        /// Single-permit semaphore that serialises the cache swap, not the dump itself.
        /// </summary>
        public static SemaphoreSlim aggregationUALock = new SemaphoreSlim(1);

        // ### Dump Method ####
        public static async Task CheckAndDump()
        {
            // The check and the set happen under one lock, so a second caller returns at once
            // instead of waiting for the running dump.
            lock (LockUtil.GetLockObject(nameof(AggregationPuRule)))
            {
                if (dumpOnProgress) return;

                dumpOnProgress = true;
            }
            try
            {
                try
                {
                    // The permit is released right after the swap, so the slow dump below does not
                    // block later swaps.
                    await aggregationUALock.WaitAsync();
                    try
                    {
                        // New work is stopped first, and the loop polls every 5 ms until
                        // addToCache is zero. This keeps items from being added to dictionaries
                        // that are about to become the snapshot.
                        PuRulesCache.stopAddToCacheExecutor = true;
                        PeriodicTimer periodicTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(5));
                        while (addToCache > 0)
                        {
                            await periodicTimer.WaitForNextTickAsync();
                        }
                        periodicTimer.Dispose();
                        // Each cache reference is moved into a temp field and replaced with a new
                        // empty dictionary. New data goes to the new one while the snapshot is
                        // written.
                        tempProcessed = PuRulesCache.processed;
                        PuRulesCache.processed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
                        tempExecutedRules = PuRulesCache.executedRules;
                        PuRulesCache.executedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
                        Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData.DroidAuditDataProcess.localTempDroidAuditDataForInsertion = Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData.DroidAuditDataProcess.tempDroidAuditDataForInsertion;
                        Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData.DroidAuditDataProcess.tempDroidAuditDataForInsertion = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<AdvancedDroidAuditData>>>();
                        PuRulesCache.lockObjects = new ConcurrentDictionary<string, Lazy<Object>>();
                        // Intake restarts only after all buffers are swapped.
                        PuRulesCache.stopAddToCacheExecutor = false;
                        PuRulesCache.AddToCacheExecutor();
                    }
                    catch (Exception ex)
                    {
                        // A failed swap is only logged. The dump below still runs with whatever
                        // the temp fields hold.
                        Log.PuruleError(ex.ToJsonString());
                    }
                    finally
                    {
                        aggregationUALock.Release();
                    }

                    LockUtil.LockStatements(() => PuRulesCache.aggregationRowCount = 0, nameof(PuRulesCache.aggregationRowCount));
                    Dictionary<string, List<string>> changedRules = new Dictionary<string, List<string>>();
                    var result = new Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>>();
                    // The snapshot is written from here. tableDumpStatus, insertList and
                    // updateList come back updated through ref for use by the backup.
                    PuRuleExecution.CheckAndDumpCommon(tempProcessed, tempExecutedRules, out changedRules, ref tableDumpStatus, ref insertList, ref updateList, ref result);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            finally
            {
                // Runs even after a failure. dumpOnProgress is cleared last, so no new dump can
                // start before the state is reset.
                LockUtil.LockStatements(() => { PuRulesCache.aggregationExecutedTime = DateTime.UtcNow; }, nameof(PuRulesCache.aggregationExecutedTime));
                // ## dump status clear ##
                tableDumpStatus = new Dictionary<string, Dictionary<DBOperation, bool>>();

                // ## clear temp process and executed rule ##
                tempProcessed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
                tempExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();

                PuRuleOrganizer.RemovePuRuleTasks(nameof(AggregationPuRule));
                dumpOnProgress = false;
            }
        }
        /// <summary>
        /// Looks at the snapshot only when both of its parts are non-empty. What remains is saved
        /// under "dumpCache", and the live cache under "processedCache". Each file gets null when
        /// nothing was collected for it.
        /// </summary>
        public void BackUpPuRuleCacheData()
        {
            ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>> aggCacheData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();
            ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>> aggExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>>();
            if (tempProcessed.Count > 0 && tempExecutedRules.Count > 0)
            {
                foreach (var tableInfo in tableDumpStatus)
                {
                    string tableName = tableInfo.Key;
                    var dbOperationList = tableInfo.Value;
                    bool insert = false;
                    bool update = false;
                    foreach (var dbOps in dbOperationList)
                    {
                        // Any operation other than Insert counts as the update flag. A table with
                        // no Insert entry is treated as not inserted.
                        if (dbOps.Key == DBOperation.Insert)
                            insert = dbOps.Value;
                        else
                            update = dbOps.Value;
                    }
                    // Example: flags {Insert false, Update true} bulk insert the whole shared
                    // insertList and drop the table. {Insert true, Update true} only drop it.
                    // {Insert true, Update false} keep it for backup.
                    if (update && !insert)
                    {
                        DBService.BulkInsert(insertList);
                        tempExecutedRules.TryRemove(tableName, out _);
                        tempProcessed.TryRemove(tableName, out _);
                    }
                    else if (update && insert)
                    {
                        tempExecutedRules.TryRemove(tableName, out _);
                        tempProcessed.TryRemove(tableName, out _);
                    }
                }
                // Checked again because the removals above may have emptied the snapshot.
                if (tempProcessed.Count > 0 && tempExecutedRules.Count > 0)
                {
                    aggCacheData["dumpCache"] = tempProcessed;
                    aggExecutedRules["dumpCache"] = tempExecutedRules;
                }
            }
            if (PuRulesCache.processed.Count > 0 && PuRulesCache.executedRules.Count > 0)
            {
                aggCacheData["processedCache"] = PuRulesCache.processed;
                aggExecutedRules["processedCache"] = PuRulesCache.executedRules;
            }
            PuRuleExecution.ProcessedDataBackupToFile("processed", aggCacheData.Count > 0 ? aggCacheData : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
            PuRuleExecution.ProcessedDataBackupToFile("executedRules", aggExecutedRules.Count > 0 ? aggExecutedRules : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        }
        /// <summary>
        /// Everything runs under the lock named after PuRulesCache.processed. The live cache is
        /// cloned by JSON first and restored at the end, whatever the sections did.
        /// </summary>
        public void ProcessPuRuleBackUpData()
        {
            try
            {
                Log.PuruleInfo("AggregationPuRule backup restore Start");
                var aggCacheData = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>("processed", true);
                var aggExecutedRules = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>>>("executedRules", false);
                LockUtil.LockStatements(() =>
                {
                    var aggData = PuRulesCache.processed.CloneByJson();
                    var aggPuRules = PuRulesCache.executedRules.CloneByJson();
                    // "dumpCache" is replayed before "processedCache". A section is used only if
                    // both files contain it.
                    if (aggCacheData.ContainsKey("dumpCache") && aggExecutedRules.ContainsKey("dumpCache"))
                    {
                        // When the wait yields false, this section is skipped and not replayed.
                        bool result = PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, nameof(AggregationPuRule) + " dumpCache").GetAwaiter().GetResult();
                        if (result)
                        {
                            PuRulesCache.processed = aggCacheData["dumpCache"];
                            PuRulesCache.executedRules = aggExecutedRules["dumpCache"];
                            // CheckAndDump is not awaited. It sets dumpOnProgress before its first
                            // await, so the wait for the next section sees that flag.
                            CheckAndDump();
                        }
                    }
                    if (aggCacheData.ContainsKey("processedCache") && aggExecutedRules.ContainsKey("processedCache"))
                    {
                        bool result = PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, nameof(AggregationPuRule) + " processedCache").GetAwaiter().GetResult();
                        if (result)
                        {
                            PuRulesCache.processed = aggCacheData["processedCache"];
                            PuRulesCache.executedRules = aggExecutedRules["processedCache"];
                            CheckAndDump();
                        }
                    }
                    // Puts back the JSON copies of the live cache taken at the start of the lock.
                    PuRulesCache.processed = aggData;
                    PuRulesCache.executedRules = aggPuRules;
                }, nameof(PuRulesCache.processed));
                Log.PuruleInfo("AggregationPuRule backup restore End");
            }
            catch (Exception ex)
            {
                // Any failure, including in reading the files, ends the restore with only this log
                // entry.
                Zalmevan.Common.Utils.Log.Error("Exception while process backup for AggregationPuRule : " + ex.ToJsonString());
            }
        }
    }
}

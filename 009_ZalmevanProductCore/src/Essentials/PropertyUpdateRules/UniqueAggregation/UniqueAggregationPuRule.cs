/*
 * Dumps the unique-aggregation rule cache to the database in two passes, and saves that cache to
 * backup files and replays it from them. CheckAndDump swaps the live UAData and UAExecutedRules of
 * PuRulesCache for empty ones and dumps the snapshot through CheckAndDumpCommon. For each details
 * row in the returned result, it then builds a row in the table of every rule listed with that
 * row, and dumps those rows in a second CheckAndDumpCommon call. The static fields carry state
 * between the two passes and the backup code. They are cleared in CheckAndDump's finally block.
 */
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Reflection;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleExecution;


namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
/// <summary>
///  Unique aggregation purule calculation based on some subset properties(primary property) and primary column value has property values(sub property)
/// </summary>
public class UniqueAggregationPuRule : IPuRuleBackUp
{
    public static string UA_UNIT = "UAUnit";
    public static string UA_PRIMARY = "UAPrimary";
    public static string UA_SCOPE_KEY = "ScopeKey";

    /// <summary>
    /// For each table name, the flag that CheckAndDumpCommon sets for each DBOperation.
    /// BackUpPuRuleCacheData reads it to tell which tables already had their update and insert
    /// done.
    /// </summary>
    public static Dictionary<string, Dictionary<DBOperation, bool>> tableDumpStatus = [];
    /// <summary>
    /// The outer key is the table name, because the backup code removes entries by table name. It
    /// first holds the snapshot taken from PuRulesCache.UAData, then is reused to collect the
    /// rule-table rows for the second pass.
    /// </summary>
    public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessedHistoryData = [];
    /// <summary>
    /// Rule ids matching tempProcessedHistoryData, keyed the same way. The two are always swapped,
    /// cleared and backed up together.
    /// </summary>
    public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempExecutedRules = [];
    /// <summary>
    /// Result of the first pass: per outer key, per row identifier, a list of details rows, each
    /// paired with rule ids. Only the first tuple of each list is read, and the first id in its
    /// list is treated as the main rule.
    /// </summary>
    public static Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>> result = [];
    /// <summary>
    /// Per row identifier, the attribute names that CheckAndDumpCommon reports as changed. The
    /// second pass uses it to zero count columns that are not listed.
    /// </summary>
    public static Dictionary<string, List<string>> changedAttributes = [];
    public static List<Object> insertList = [];
    public static List<Object> updateList = [];
    /// <summary>
    /// Re-entry guard: it is set under a lock, so a second CheckAndDump call returns at once until
    /// the finally block clears it.
    /// </summary>
    public static bool dumpOnProgress = false;
    /// <summary>
    /// True only while the second pass runs. The backup code uses it to tell which pass was cut
    /// short.
    /// </summary>
    public static bool uniqueAggDump = false;
    /// <summary>
    /// CheckAndDump polls this counter and waits until it reaches zero before taking the cache.
    /// </summary>
    public static int addToCache = 0;
    /// <summary>
    /// Dump purule and reset the purule cache
    /// </summary>
    public static async Task CheckAndDump()
    {
        // Check and set happen under one lock, so two callers cannot both pass the guard.
        lock (LockUtil.GetLockObject(nameof(UniqueAggregationPuRule)))
        {
            if (dumpOnProgress)
                return;
            dumpOnProgress = true;
        }
        try
        {
            // The semaphore is shared with AggregationPuRule, so the cache swap below never
            // overlaps the work it guards there.
            await AggregationPuRule.aggregationUALock.WaitAsync();
            try
            {
                // Stops the executor that adds to the cache, then polls every 100 ms until
                // in-flight additions end, so no row is written into the dictionaries being taken.
                PuRulesCache.stopAddToCacheExecutor = true;
                var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
                while (addToCache > 0)
                {
                    await timer.WaitForNextTickAsync();
                }
                timer.Dispose();
                // The live dictionaries become the snapshot and the cache gets new empty ones. The
                // lock objects are reset as well, and the executor is restarted only after the
                // swap.
                tempProcessedHistoryData = PuRulesCache.UAData;
                PuRulesCache.UAData = [];
                tempExecutedRules = PuRulesCache.UAExecutedRules;
                PuRulesCache.UAExecutedRules = [];
                PuRulesCache.lockObjects = [];
                PuRulesCache.stopAddToCacheExecutor = false;
                PuRulesCache.AddToCacheExecutor();
            }
            catch (Exception ex)
            {
                // A failure during the swap is only logged. The method still goes on to dump
                // whatever was already taken.
                Log.PuruleError(ex.ToJsonString());
            }
            finally
            {
                AggregationPuRule.aggregationUALock.Release();
            }
            LockUtil.LockStatements(() => { PuRulesCache.UARowCount = 0; }, nameof(PuRulesCache.UARowCount));
            // First pass: it writes the snapshot and returns the details rows with their rule ids,
            // plus changedAttributes and the per-table statuses.
            result = CheckAndDumpCommon(tempProcessedHistoryData, tempExecutedRules, out changedAttributes, ref tableDumpStatus, ref insertList, ref updateList, ref result, false);
            // Cleared so that the second pass records its own statuses, which the backup code
            // reads when uniqueAggDump is set.
            tableDumpStatus = [];
            // A null result skips the second pass entirely.
            if (result != null)
            {
                // The temp dictionaries are emptied so they can collect only the rule-table rows
                // built below.
                tempProcessedHistoryData = [];
                tempExecutedRules = [];
                foreach (var resultTuple in result)
                {
                    Dictionary<string, List<Tuple<object, List<int>>>> identifiersDict = resultTuple.Value;
                    foreach (KeyValuePair<string, List<Tuple<object, List<int>>>> identifiersDictTuple in identifiersDict)
                    {
                        string identifier = identifiersDictTuple.Key;
                        var rowTuple = identifiersDictTuple.Value;
                        if (rowTuple.Count == 0)
                            continue;
                        List<string> commonYesOrNoColumns = [];
                        // When several rules share a details row, this collects the first rule's
                        // Yes/No columns that later rules also have. Example: first rule has
                        // Yes/No columns A and B, second rule has A and C, so the list becomes
                        // [A]. If the first rule has only one Yes/No column, the list stays empty.
                        if (rowTuple[0].Item2.Count > 1)
                        {
                            List<string> column = PuRulesCache.uniqueAggregationAttributesByPuRuleId[rowTuple[0].Item2[0]].Values.Where(attr => attr.sourceAttributeName.Equals(PuRuleTableCreator.YES_OR_NO_COLUMN_NAME)).Select(attr => attr.attributeName).ToList();
                            if (column.Count > 1)
                            {
                                for (int i = 1; i < rowTuple[0].Item2.Count; i++)
                                {
                                    PuRulesCache.uniqueAggregationAttributesByPuRuleId[rowTuple[0].Item2[i]].ForEach(attr =>
                                    {
                                        if (column.Contains(attr.Key) && !commonYesOrNoColumns.Contains(attr.Key))
                                        {
                                            commonYesOrNoColumns.Add(attr.Key);
                                        }
                                    });
                                }
                            }
                        }
                        // Every rule builds its own row from the same details row, the Item1 of
                        // the first tuple.
                        foreach (int puRuleId in rowTuple[0].Item2)
                        {
                            PuRule puRule = PuRulesCache.puRules[puRuleId];
                            PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[puRule.puRuleTableName];
                            object uaDetailsRow = rowTuple[0].Item1;
                            string uaDetailsTableName = tableConfig.GetOtherSettings<string>(nameof(PuRuleTableConfig.UniqueAggregationDetailsTableName));
                            Type uaDetailsTableType = ExceptionUtil.Try(() => ReportConfigCache.GetPersistentModelTypeForFullName(uaDetailsTableName));
                            string puRuleTableName = puRule.puRuleTableName;
                            Type puTableType = ExceptionUtil.Try(() => ReportConfigCache.GetPersistentModelTypeForFullName(puRuleTableName));
                            Dictionary<string, System.ComponentModel.PropertyDescriptor> primaryKeyDescriptor = GetPrimaryKeysReference(puRuleTableName, puTableType);
                            string identifiersValue = "";
                            PropertyInfo? splitValuesToRowsPropInfo = null;
                            var subPuRuleStatus = new Dictionary<int, bool>();
                            // Copies the details row's values into a new row of this rule's table
                            // type.
                            var puTableRow = PreparePuTableRow(puTableType, uaDetailsTableType, uaDetailsRow, puRule, PURecordingTypes.Aggregation, ref subPuRuleStatus, out splitValuesToRowsPropInfo);
                            // For a changed identifier, every count-sourced column that is missing
                            // from the changed list is set to 0.
                            if (changedAttributes.ContainsKey(identifier))
                            {
                                var statAttributes = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName].Values.Where(attr => attr.sourceAttributeName.Equals(PuRuleTableCreator.COUNT_COLUMN_NAME));
                                foreach (var column in statAttributes)
                                {
                                    if (!changedAttributes[identifier].Contains(column.attributeName))//if deleted or passed rows then it does not have stats column
                                    {
                                        PropertyInfo probInfo = puTableType.GetProperty(column.attributeName);
                                        probInfo.SetValue(puTableRow, 0);
                                    }
                                }
                            }
                            else if (rowTuple[0].Item2.IndexOf(puRuleId) != 0 && rowTuple[0].Item2.Count > 1)
                            {
                                commonYesOrNoColumns.ForEach((attr) =>
                                {
                                    PropertyInfo probInfo = puTableType.GetProperty(attr);
                                    probInfo.SetValue(puTableRow, 0);
                                });
                            }
                            // The row key is the row's primary key values joined with "_".
                            identifiersValue = GetIdentifiersValue(primaryKeyDescriptor, puTableRow, "_");
                            PuRulesCache._AddToProcessedData(tempProcessedHistoryData, tempExecutedRules, puTableRow, puRule, PURecordingTypes.Aggregation, identifiersValue, puRule.puRuleTableName, null, null, true);
                        }
                    }
                }
                // Marks the second pass before it starts, so a backup taken during it follows the
                // uniqueAggDump branch. The second call's return value is not kept.
                uniqueAggDump = true;
                CheckAndDumpCommon(tempProcessedHistoryData, tempExecutedRules, out changedAttributes, ref tableDumpStatus, ref insertList, ref updateList, ref result, false);
            }
        }
        catch (Exception ex)
        {
            Log.PuruleError(ex.ToJsonString());
            Log.Exception(ex, writeStackFrame: true);
        }
        finally
        {
            // Runs on success and on failure: it records the run time, clears every pass-scoped
            // field, releases the re-entry guard and removes this class's registered tasks.
            LockUtil.LockStatements(() => { PuRulesCache.UAExecutedTime = DateTime.UtcNow; }, nameof(PuRulesCache.UAExecutedTime));
            result = [];
            tempExecutedRules = [];
            tempProcessedHistoryData = [];
            tableDumpStatus = [];
            dumpOnProgress = false;
            PuRuleOrganizer.RemovePuRuleTasks(nameof(UniqueAggregationPuRule));
            uniqueAggDump = false;
        }
    }
    #region PuRule backup
    /// <summary>
    /// Writes the unique-aggregation cache to backup files. Data from an interrupted dump goes
    /// under "dumpCache", and data the cache has not handed to a dump goes under "processedCache".
    /// </summary>
    public void BackUpPuRuleCacheData()
    {
        var backupData = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>();
        var executedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>>();

        // A second pass was cut short. Only tables listed in tableDumpStatus are examined here.
        if (result != null && result.Count > 0 && uniqueAggDump)
        {
            foreach (var item in tableDumpStatus)
            {
                string tableName = item.Key;
                bool insertStatus = false, updateStatus = false;
                foreach (var dump in item.Value)
                {
                    if (dump.Key == DBOperation.Insert)
                    {
                        insertStatus = dump.Value;
                    }
                    else
                    {
                        updateStatus = dump.Value;
                    }
                }
                // Update done without insert: insertList is bulk inserted and the table is dropped
                // from the temp data. If both were done, the table is only dropped.
                if (updateStatus && !insertStatus)
                {
                    DBService.BulkInsert(insertList);
                    tempExecutedRules.TryRemove(tableName, out _);
                    tempProcessedHistoryData.TryRemove(tableName, out _);
                }
                else if (updateStatus & insertStatus)
                {
                    tempExecutedRules.TryRemove(tableName, out _);
                    tempProcessedHistoryData.TryRemove(tableName, out _);
                }
            }
            // This local shadows the static field, so the static changedAttributes is left as it
            // was.
            Dictionary<string, List<string>> changedAttributes = [];
            // Retries the dump of whatever temp data is left in the second-pass collection.
            PuRuleExecution.CheckAndDumpCommon(tempProcessedHistoryData, tempExecutedRules, out changedAttributes, ref tableDumpStatus, ref insertList, ref updateList, ref result, false);
        }
        else if ((result != null && result.Count > 0 && !uniqueAggDump))
        {
            foreach (var item in tableDumpStatus)
            {
                string tableName = item.Key;
                bool insertStatus = false, updateStatus = false;
                foreach (var dump in item.Value)
                {
                    if (dump.Key == DBOperation.Insert)
                    {
                        insertStatus = dump.Value;
                    }
                    else
                    {
                        updateStatus = dump.Value;
                    }
                }
                if (updateStatus && !insertStatus)
                {
                    DBService.BulkInsert(insertList);
                    tempExecutedRules.TryRemove(tableName, out _);
                    tempProcessedHistoryData.TryRemove(tableName, out _);
                }
                else if (updateStatus & insertStatus)
                {
                    tempExecutedRules.TryRemove(tableName, out _);
                    tempProcessedHistoryData.TryRemove(tableName, out _);
                }
                else
                {
                    result.Remove(tableName);
                }
            }
            // Temp data still pending is saved as "dumpCache" only if both dictionaries are
            // non-empty.
            if (tempProcessedHistoryData.Count > 0 && tempExecutedRules.Count > 0)
            {
                backupData["dumpCache"] = tempProcessedHistoryData;
                executedRules["dumpCache"] = tempExecutedRules;
            }
            // The remaining result entries are turned into rule-table rows and dumped at once, and
            // result is cleared afterwards.
            if(result.Count >0)
            {
                UACheckAndDump();
                 //reset temporary list
                 result = [];
            }
        }
        //Not yet dumped data
        if (PuRulesCache.UAData.Count > 0 && PuRulesCache.UAExecutedRules.Count > 0)
        {
            backupData["processedCache"] = PuRulesCache.UAData;
            executedRules["processedCache"] = PuRulesCache.UAExecutedRules;
        }
        // Null is passed when there is nothing to save. Each dictionary goes to its own file,
        // named after the matching cache field.
        PuRuleExecution.ProcessedDataBackupToFile($"{nameof(PuRulesCache.UAData)}", backupData.Count > 0 ? backupData : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        PuRuleExecution.ProcessedDataBackupToFile($"{nameof(PuRulesCache.UAExecutedRules)}", executedRules.Count > 0 ? executedRules : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
    }

    /// <summary>
    /// Replays the backup files through CheckAndDump: "dumpCache" is replayed first, then
    /// "processedCache". The live cache is kept and restored afterwards.
    /// </summary>
    public void ProcessPuRuleBackUpData()
    {
        try
        {
            Log.PuruleInfo($"{nameof(UniqueAggregationPuRule)} backup restore Start");
            var UACacheData = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>>>(nameof(PuRulesCache.UAData));
            var UAExecutedRules = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>>>(nameof(PuRulesCache.UAExecutedRules), false);
            LockUtil.LockStatements(async () =>
            {
                // JSON copies of the current live cache are taken before the backup is loaded into
                // its place. Without them, the data that arrived since start-up would be lost.
                var UAData = PuRulesCache.UAData.CloneByJson();//get current UAData
                var UAPuRules = PuRulesCache.UAExecutedRules.CloneByJson();//get current UAPuRules
                #region backup
                if (UACacheData.ContainsKey("dumpCache") && UAExecutedRules.ContainsKey("dumpCache"))
                {
                    // The backup is loaded into the live cache only after WaitWhileDumpInProgress
                    // returns true for the dumpOnProgress check. CheckAndDump then takes it as its
                    // snapshot.
                    if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, $"{nameof(UniqueAggregationPuRule)} dumpCache"))
                    {
                        PuRulesCache.UAData = UACacheData["dumpCache"];
                        PuRulesCache.UAExecutedRules = UAExecutedRules["dumpCache"];
                        await UniqueAggregationPuRule.CheckAndDump();
                    }
                }
                if (UACacheData.ContainsKey("processedCache") && UAExecutedRules.ContainsKey("processedCache"))
                {
                    if (await PuRuleExecution.WaitWhileDumpInProgress(() => dumpOnProgress, $"{nameof(UniqueAggregationPuRule)} processedCache"))
                    {
                        PuRulesCache.UAData = UACacheData["processedCache"];
                        PuRulesCache.UAExecutedRules = UAExecutedRules["processedCache"];
                        await UniqueAggregationPuRule.CheckAndDump();
                    }
                }
                #endregion
                // Puts back the live data that was copied before the replays.
                PuRulesCache.UAData = UAData; //restore UAData
                PuRulesCache.UAExecutedRules = UAPuRules; //restore UAPuRules
            }, nameof(PuRulesCache.UAData));
            Log.PuruleInfo($"{nameof(UniqueAggregationPuRule)} backup restore End");
        }
        catch (Exception e)
        {
            // A failure anywhere in the restore is logged and not rethrown.
            Log.Error("Exception while process backup for UniqueAggregationPuRule : " + e.ToJsonString());
        }
    }

    /// <summary>
    /// Second pass on its own, used by the backup code: it turns the current result into rule-table
    /// rows and dumps them. It neither sets uniqueAggDump nor clears result; the caller clears
    /// result afterwards.
    /// </summary>
    public static void UACheckAndDump()
    {
        // Clears the temp dictionaries, so they hold only the rows built here.
        tempProcessedHistoryData = [];
        tempExecutedRules = [];
        //result list has --> purule wise there is a key value has than value has list ---> based on unique identifier there is a list of records
        foreach (var resultTuple in result)
        {
            Dictionary<string, List<Tuple<object, List<int>>>> identifiersDict = resultTuple.Value;
            foreach (KeyValuePair<string, List<Tuple<object, List<int>>>> identifiersDictTuple in identifiersDict)
            {
                string identifier = identifiersDictTuple.Key;
                var rowTuple = identifiersDictTuple.Value;
                if (rowTuple.Count == 0)
                    continue;
                // Same shared Yes/No column rule as in CheckAndDump: these are the first rule's
                // columns that later rules sharing the row also have.
                List<string> commonYesOrNoColumns = [];
                if (rowTuple[0].Item2.Count > 1)
                {
                    List<string> column = PuRulesCache.uniqueAggregationAttributesByPuRuleId[rowTuple[0].Item2[0]].Values.Where(attr => attr.sourceAttributeName.Equals(PuRuleTableCreator.YES_OR_NO_COLUMN_NAME)).Select(attr => attr.attributeName).ToList();
                    if (column.Count > 1)
                    {
                        for (int i = 1; i < rowTuple[0].Item2.Count; i++)
                        {
                            PuRulesCache.uniqueAggregationAttributesByPuRuleId[rowTuple[0].Item2[i]].ForEach(attr =>
                            {
                                if (column.Contains(attr.Key) && !commonYesOrNoColumns.Contains(attr.Key))
                                {
                                    commonYesOrNoColumns.Add(attr.Key);
                                }
                            });
                        }
                    }
                }
                foreach (int puRuleId in rowTuple[0].Item2)
                {
                    PuRule puRule = PuRulesCache.puRules[puRuleId];
                    PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[puRule.puRuleTableName];
                    object uaDetailsRow = rowTuple[0].Item1;
                    string uaDetailsTableName = tableConfig.GetOtherSettings<string>(nameof(PuRuleTableConfig.UniqueAggregationDetailsTableName));
                    Type uaDetailsTableType = ExceptionUtil.Try(() => ReportConfigCache.GetPersistentModelTypeForFullName(uaDetailsTableName));
                    string puRuleTableName = puRule.puRuleTableName;
                    Type puTableType = ExceptionUtil.Try(() => ReportConfigCache.GetPersistentModelTypeForFullName(puRuleTableName));
                    Dictionary<string, System.ComponentModel.PropertyDescriptor> primaryKeyDescriptor = GetPrimaryKeysReference(puRuleTableName, puTableType);
                    string identifiersValue = "";
                    PropertyInfo? splitValuesToRowsPropInfo = null;
                    var subPuRuleStatus = new Dictionary<int, bool>();
                    var puTableRow = PreparePuTableRow(puTableType, uaDetailsTableType, uaDetailsRow, puRule, PURecordingTypes.Aggregation, ref subPuRuleStatus, out splitValuesToRowsPropInfo);
                    // Uses changedAttributes from the last CheckAndDumpCommon call that set the
                    // static field. The local in BackUpPuRuleCacheData does not change it.
                    if (changedAttributes.ContainsKey(identifier))
                    {
                        var statAttributes = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName].Values.Where(attr => attr.sourceAttributeName.Equals(PuRuleTableCreator.COUNT_COLUMN_NAME));
                        foreach (var column in statAttributes)
                        {
                            if (!changedAttributes[identifier].Contains(column.attributeName))//if deleted or passed rows then it does not have stats column
                            {
                                PropertyInfo probInfo = puTableType.GetProperty(column.attributeName);
                                probInfo.SetValue(puTableRow, 0);
                            }
                        }
                    }
                    else if (rowTuple[0].Item2.IndexOf(puRuleId) != 0 && rowTuple[0].Item2.Count > 1)
                    {
                        commonYesOrNoColumns.ForEach((attr) =>
                        {
                            PropertyInfo probInfo = puTableType.GetProperty(attr);
                            probInfo.SetValue(puTableRow, 0);
                        });
                    }
                    // The row key is the row's primary key values joined with "_", as in
                    // CheckAndDump.
                    identifiersValue = GetIdentifiersValue(primaryKeyDescriptor, puTableRow, "_");
                    PuRulesCache._AddToProcessedData(tempProcessedHistoryData, tempExecutedRules, puTableRow, puRule, PURecordingTypes.Aggregation, identifiersValue, puRule.puRuleTableName, null, null, true);
                }
            }
        }
        // Passes result by ref together with the static lists, so this call shares the state that
        // BackUpPuRuleCacheData inspects.
        CheckAndDumpCommon(tempProcessedHistoryData, tempExecutedRules, out changedAttributes, ref tableDumpStatus, ref insertList, ref updateList, ref result, false);
    }
    #endregion
}

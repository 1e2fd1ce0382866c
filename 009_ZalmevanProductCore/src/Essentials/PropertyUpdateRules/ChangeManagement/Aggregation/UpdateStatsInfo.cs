/*
 * Collects, per running task, which aggregated stat rows ("crunched stats") are affected by
 * captured attribute changes, and later recomputes and saves those rows. Prepare and
 * PrepareByEachRow turn snapshot rows into StatsPrepareInfo entries in the static
 * statProviderInfos cache, keyed by task id and then by "destination|source|groupId|groupInfo
 * JSON". AddToCache feeds entries into the same cache. PrepareStatsForTask drains one task:
 * UpdateForTaskId loads or creates each stat row with NHibernate, and PrepareStats and ProcessData
 * run count, max, min, sum or group-by projections over the source table to fill its columns.
 * BackUpPuRuleCacheData and ProcessPuRuleBackUpData write the cache to a file and merge it back.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    /// <summary>
    /// Has only static state and static methods for stat preparation; the two instance methods back
    /// up and restore the shared static cache.
    /// </summary>
    public class UpdateStatsInfo : IPuRuleBackUp
    {
        /// <summary>
        /// Outer key is a task id. The inner key is destination class, source class, group id and
        /// the JSON of groupInfo joined by '|', for example "StatX|Device|3|{...}". Each entry
        /// stays until UpdateForTaskId has saved its stat, so several changes that hit the same
        /// group collapse into one recomputation.
        /// </summary>
        private static ConcurrentDictionary<string, ConcurrentDictionary<string, StatsPrepareInfo>> statProviderInfos = new ConcurrentDictionary<string, ConcurrentDictionary<string, StatsPrepareInfo>>();
        /// <summary>
        /// Per task, the lowercase "sourceTypeFullName-attributeName" pairs already handled by
        /// PrepareByEachRow. PrepareStatsForTask clears a task's list when that task is processed.
        /// </summary>
        private static ConcurrentDictionary<string,List<string>> processedAttributes = new ConcurrentDictionary<string,List<string>>();
        
        /// <summary>
        /// To Prepare the StatsPrepareInfo and Stats Stored for each snapshot rows.
        /// </summary>
        /// <param name="snapshotRows">Collection of snapshot rows generates by ChangeCapture method present in PersistenceToPersistenceApplier</param>
        /// <param name="sourcePersistentRow">Dictionary whose key has combination of snapshot id, snapshot table type ,persistent data id and value is persistent data object</param>
        public static void Prepare(List<object> snapshotRows, Dictionary<string, object> sourcePersistentRow)
        {
            string taskCacheKey = "_";
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo != null)
            {
                // The first execution and full syncs return here, so no per-change stat entries
                // are cached for them.
                if (taskInfo.isFirstExecution || taskInfo.isFullSync) return;
                taskCacheKey = taskInfo.id;
            }
            else
            {
                // Without a task context nothing can be keyed, so the method logs the keys of the
                // source rows and returns without caching.
                Log.Info($"Task context was not found for the objects {sourcePersistentRow?.Keys?.ToJsonString()}");
                return;
            }


            foreach (object snapshotRow in snapshotRows)
            {
                Type snapshotType = snapshotRow.GetType();
                // The table name resolved from the snapshot's type becomes the suffix of the
                // lookup key built below, with SnapshotTable.ObjectHistory passed as the second
                // argument.
                string snapshotTable = SnapshotConfig.GetSnapshotTableBySnapshot(snapshotType.FullName, SnapshotTable.ObjectHistory);
                var persistentName = snapshotType.GetProperty(SnapshotConfig.PERSISTENT).GetValue(snapshotRow)?.ToString();
                var attributeName = snapshotType.GetProperty(SnapshotConfig.ATTRIBUTE_NAME).GetValue(snapshotRow)?.ToString();
                var primaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeList(persistentName);
                // This has to match the key format of sourcePersistentRow: the identifier values,
                // then "_", then the table. For example, identifiers "42" and table "T" give
                // "42_T".
                string sourceObjectKey = ChangeTrackMetaInfo.GetIdentifiersValue(snapshotRow, primaryKeyAttributes) + "_" + snapshotTable;
                object sourceObject = null;
                // An absent key leaves sourceObject null, and PrepareByEachRow then reads group
                // values from the snapshot row itself.
                sourcePersistentRow.TryGetValue(sourceObjectKey, out sourceObject);

                PrepareByEachRow(taskCacheKey, attributeName, persistentName, snapshotRow, sourceObject);
            }
        }

        /// <summary>
        /// To Prepare StatsPrepareInfo and Stats Data by each snapshot row
        /// </summary>
        /// <param name="taskKey">Task id</param>
        /// <param name="attributeName">Updated attribute name</param>
        /// <param name="persistentModel">persistent model of snapshotobject</param>
        /// <param name="snapshotRow">snapshot object</param>
        /// <param name="sourceObject">Corresponding persistent data object</param>
        public static void PrepareByEachRow(string taskKey, string attributeName, string persistentModel, object snapshotRow, object sourceObject)
        {
            try
            { 
                // The task dictionary is created atomically, so threads racing on a new task share
                // the same dictionary.
                statProviderInfos.GetOrAdd(taskKey, _ => new ConcurrentDictionary<string, StatsPrepareInfo>());
                // The List inside this entry is not thread-safe, so Contains and Add on one task
                // run under a lock on the list.
                List<string> taskAttributes = processedAttributes.GetOrAdd(taskKey, _ => new List<string>());

                // The resolved type's full name, not the raw persistentModel string, is used for
                // the per-task dedup key and the mapping lookups.
                Type sourceType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel,true);

                Type snapshotType = snapshotRow.GetType();
                Object previousValue = snapshotType.GetProperty(SnapshotConfig.PREVIOUS_VALUE).GetValue(snapshotRow);
                // The version goes through ToString and int.Parse. A value that is not numeric
                // throws, and the outer catch logs it and skips the row.
                int snapshotVersion = int.Parse(snapshotType.GetProperty(SnapshotConfig.VERSION_ID).GetValue(snapshotRow).ToString());

                // The key is lowercased, so the type "A.Device" with attribute "Status" gives
                // "a.device-status", and names that differ only in case share one entry.
                string identifierKey = sourceType.FullName + "-" + attributeName;
                identifierKey = identifierKey.ToLower();

                lock (taskAttributes)
                {
                    // Only the first row per type and attribute in a task gets past this check.
                    // Later rows for the same attribute return here even when they belong to other
                    // objects. An attribute with no crunched stat mapping returns without being
                    // recorded.
                    if (taskAttributes.Contains(identifierKey) || !CrunchedStatSourceMapperProvider.IsAttributeHasCrunchedStat(attributeName, sourceType.FullName) ) 
                        return;

                    taskAttributes.Add(identifierKey);
                }

                // Each aggregation config for the attribute is tried on its own; a failure is
                // logged by the inner catch and the loop moves to the next config.
                foreach (CrunchedStatSouceMappingConfig aggConfig in CrunchedStatSourceMapperProvider.GetAggInfoForAttribute(attributeName, sourceType.FullName))
                {
                    try
                    {
                        string identifier = aggConfig.sourceColumnName + "-" + aggConfig.targetColumnName;
                        identifier = identifier.ToLower();

                        // An entry is built only when required info is configured for this target
                        // class, source class and group.
                        if(CrunchedStatSourceMapperProvider.IsRequiredInfoHasKey(aggConfig.targetClassName, aggConfig.sourceClassName, aggConfig.groupId))
                        {
                            StatsPrepareInfo statsProviderInfo = new StatsPrepareInfo();
                            statsProviderInfo.sourceClassName = aggConfig.sourceClassName;
                            statsProviderInfo.destinationClassName = aggConfig.targetClassName;
                            statsProviderInfo.sourceView = aggConfig.sourceView;
                            // paramsInfo is the set of mapping ids that PrepareStats later
                            // computes for this entry. It starts with this config's id.
                            statsProviderInfo.paramsInfo.Add(aggConfig.uniqueId);

                            // The persistent object is preferred over the snapshot row. The call
                            // fills groupInfo with scopeType and the group values, and returns
                            // whether the row passed the column rules plus the target column of
                            // the changed group attribute.
                            var primaryKeyIdentifiers = GetPrimaryKeyInfo(sourceObject ?? snapshotRow, sourceType,aggConfig.groupId , statsProviderInfo, attributeName: attributeName);

                            bool ToExecute = primaryKeyIdentifiers.Item1;
                            string mutltiValueColumnName = primaryKeyIdentifiers.Item2;

                            // A row that fails a column rule does not create an entry for this
                            // config.
                            if (!ToExecute)
                            {
                                continue;
                            }

                            // profileId is fixed to 0 before the key is built. It is therefore
                            // part of both the cache key and the database query, and
                            // CreateNewStatsObj copies it onto new stat rows.
                            statsProviderInfo.groupInfo["profileId"] = 0;

                            string key = statsProviderInfo.destinationClassName + "|" +  statsProviderInfo.sourceClassName +
                               "|" + aggConfig.groupId.ToString() + "|" + statsProviderInfo.groupInfo.ToJsonString();

                            // The first entry for a key wins; a later call with the same key
                            // leaves the stored entry and its groupInfo in place.
                            if (!statProviderInfos[taskKey].ContainsKey(key)) statProviderInfos[taskKey][key] = statsProviderInfo;

                            bool isInsert = false;
                            string insertKey = null;

                            // A version above 1 means the row had a previous value. The group it
                            // left also needs recounting, so a second entry keyed on the previous
                            // value is queued. Example: status changes from "open" to "closed".
                            // The key entry holds status "closed" from the current row, and the
                            // clone holds status "open".
                            if (mutltiValueColumnName != null && snapshotVersion > 1) {

                                // Cloning through JSON gives the clone its own groupInfo, so
                                // changing it does not touch the entry stored under key.
                                StatsPrepareInfo prepareInfoClone = statsProviderInfo.CloneByJson();

                                prepareInfoClone.groupInfo[mutltiValueColumnName] = previousValue;

                                insertKey = prepareInfoClone.destinationClassName + "|" + prepareInfoClone.sourceClassName +
                               "|" + aggConfig.groupId.ToString() + "|" + prepareInfoClone.groupInfo.ToJsonString();

                                // isInsert turns true only when this call created the clone entry,
                                // so ids are added below only to an entry made here.
                                if (statProviderInfos[taskKey].NotContainsKey(insertKey))
                                {
                                    statProviderInfos[taskKey][insertKey] = prepareInfoClone;
                                    isInsert = true;
                                }
                            }

                            //Updating paramsinfo of both key and insertKey for multivalue change
                            foreach (int id in CrunchedStatSourceMapperProvider.GetParamsInfoUniqueId(statsProviderInfo.sourceClassName, statsProviderInfo.destinationClassName, aggConfig.groupId))
                            {
                                // Ids go into the stored entry under key, which may be an earlier
                                // entry rather than the local statsProviderInfo.
                                statProviderInfos[taskKey][key].paramsInfo.Add(id);
                                if (isInsert) statProviderInfos[taskKey][insertKey].paramsInfo.Add(id);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Logs the failure of this aggregation config only; the other configs for
                        // the attribute still run.
                        Log.Exception(e);
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures before the config loop, such as a missing snapshot property or
                // an unresolved type, for this one row.
                Log.Exception(e);
            }

        }


        /// <summary>
        /// To Add the Prepare Stats to the cache
        /// </summary>
        /// <param name="statsProviderInfo">Prepare Stats object</param>
        /// <param name="key">group key for the unique identifier</param>
        /// <param name="attributeIdentifier">source attribute name and target column name combination</param>
        public static void AddToCache(StatsPrepareInfo statsProviderInfo, int key, string attributeIdentifier,string taskId)
        {
            // Entries with null or empty groupInfo are ignored, because they have no group to key
            // or query on.
            if (!statsProviderInfo.groupInfo.IsNullOrEmpty())
            {
                // Same key layout as PrepareByEachRow, with the key argument in the group id slot,
                // so entries from both paths merge under one key.
                string statsIdentifier = statsProviderInfo.destinationClassName + "|" + statsProviderInfo.sourceClassName +
                    "|" + key.ToString()+"|"+ statsProviderInfo.groupInfo.ToJsonString();

                if (!statProviderInfos.ContainsKey(taskId)) statProviderInfos[taskId] = new ConcurrentDictionary<string, StatsPrepareInfo>();

                if (!statProviderInfos[taskId].ContainsKey(statsIdentifier))
                    statProviderInfos[taskId][statsIdentifier] = statsProviderInfo;
                else
                {
                    // For an existing key, only the mapping ids are merged in; the cached entry's
                    // groupInfo and class names are kept.
                    UpdatePrepareInfo(statProviderInfos[taskId][statsIdentifier], statsProviderInfo);
                }
            }
        }

        /// <summary>
        /// Holds the ids of tasks whose stats are being processed right now; PrepareStatsForTask
        /// adds and removes them.
        /// </summary>
        public static List<string> statusCheck = new List<string>();
        public static void PrepareStatsForTask(string taskId)
        {
            // statusCheck stops the same task from being processed twice at once. The check and
            // the Add run together under a lock on the List.
            bool shouldProcess;
            lock (statusCheck)
            {
                shouldProcess = statProviderInfos.ContainsKey(taskId) && !statusCheck.Contains(taskId);
                if (shouldProcess) statusCheck.Add(taskId);
            }
            if (shouldProcess)
            {
                // The attribute list is cleared before processing, so changes that arrive during
                // the run for an already-seen attribute are prepared again for this task.
                processedAttributes.Remove(taskId, out List<string> remove);

                Stopwatch stopwatch = Stopwatch.StartNew();
                // Runs synchronously. UpdateForTaskId catches its own exceptions, so the removal
                // from statusCheck below still runs after a failed entry.
                UpdateForTaskId(taskId);
                stopwatch.Stop();
                lock (statusCheck) statusCheck.Remove(taskId);
                Log.Info("Processed the stats for the Task " + taskId + " and time taken to complete the process is " + stopwatch.Elapsed.FormatElapsedTime());
            }
        }

        /// <summary>
        /// To Get the Identifiers values for scope and identifying the stats uniquely
        /// </summary>
        /// <param name="row">source object</param>
        /// <param name="sourceType">Source class</param>
        /// <param name="key">required info group key</param>
        /// <param name="statsProviderInfo">statesprepareinfo object</param>
        /// <returns>Is all filters are satisfied or not , Multivalue column name for the required filter</returns>
        public static (bool,string) GetPrimaryKeyInfo(object row, Type sourceType,int key, StatsPrepareInfo statsProviderInfo,bool isInitialSync = false,bool isSnapshotRow = false , string attributeName = null )
        {
            // Properties come from the runtime type of row, which can be either the persistent
            // object or the snapshot row.
            var rowType = row.GetType();
            PropertyDescriptorCollection rowProperties = PropertyDescriptorCollectionCache.Get(rowType);
            bool shouldIncludeCrunchedStat = true;

            List<CrunchedStatSouceMappingConfig> requireInfo =
                CrunchedStatSourceMapperProvider.GetRequiredInfo(statsProviderInfo.destinationClassName, statsProviderInfo.sourceClassName, key);

            // scopeType from the destination's collection config is written first, so it takes
            // part in the cache key and in the equality query in UpdateForTaskId.
            int scopeType = PostCollectionConfig.GetScopeType(statsProviderInfo.destinationClassName);
            statsProviderInfo.groupInfo["scopeType"] = scopeType;

            string multiValueColumn = null;

            foreach (CrunchedStatSouceMappingConfig prop in requireInfo)
            {
                try
                {
                    // Only the first config per target column fills groupInfo. For "group", the
                    // value is read from the row's property of the source column name, matched
                    // without regard to case; a missing property gives null.
                    if (statsProviderInfo.groupInfo.NotContainsKey(prop.targetColumnName) && prop.value.Equals("group", StringComparison.OrdinalIgnoreCase))
                    {
                        object keyValue = rowProperties.Find(prop.sourceColumnName, true)?.GetValue(row);

                        statsProviderInfo.groupInfo.Add(prop.targetColumnName, keyValue);

                        //if sourceRow is not null, we need to check for reportRule satisfaction and construct a crunchedStat only for the scope that satisfies all rules.
                        if (!prop.columnCondition.IsNullOrEmpty() && !isSnapshotRow)
                        {
                            // Each check assigns the flag, so after the loop it holds the result
                            // of the last config that had a column condition.
                            shouldIncludeCrunchedStat = CheckCriteria(row, prop.reportRules, sourceType.FullName);
                        }
                    }
                    else if (statsProviderInfo.groupInfo.NotContainsKey(prop.targetColumnName) && prop.value.Equals("Name", StringComparison.OrdinalIgnoreCase))
                    {
                        // For "Name" the stored value is the source column name itself, not a
                        // value read from the row.
                        statsProviderInfo.groupInfo.Add(prop.targetColumnName, prop.sourceColumnName);

                        //if sourceRow is not null, we need to check for reportRule satisfaction and construct a crunchedStat only for the scope that satisfies all rules.
                        if (!prop.columnCondition.IsNullOrEmpty() && !isSnapshotRow)
                        {
                            shouldIncludeCrunchedStat = CheckCriteria(row, prop.reportRules, sourceType.FullName);
                        }
                    }

                    // Every required config's id is recorded, whatever its kind. PrepareStats
                    // later uses these ids to restrict the source query to the group.
                    statsProviderInfo.sourceMappingInfo.Add(prop.uniqueId);

                    //capturing multivalue column name if the changed attribute(attributename) is a multivalue attribute.
                    if (attributeName != null && attributeName == prop.sourceColumnName
                        && !prop.value.Equals("MultiValue", StringComparison.OrdinalIgnoreCase))
                    {
                        // The target column is returned when the changed attribute is this
                        // config's source column and the config is not of kind MultiValue.
                        // PrepareByEachRow uses it to queue the previous group value.
                        multiValueColumn = prop.targetColumnName;
                    }
                }
                catch (Exception e)
                {
                    // A config that throws is logged and marks the row as excluded for this call.
                    Log.Exception(e);
                    //skipping
                    shouldIncludeCrunchedStat = false;
                }
            }

            CrunchedStatSouceMappingConfig multiValueAttribute;
            // Only the first MultiValue config counts. When groupInfo has no "scopeId", the lookup
            // on the next line throws out of this method, and the caller's catch logs it.
            if ((multiValueAttribute = requireInfo.Where(x => x.value.Equals("MultiValue",StringComparison.OrdinalIgnoreCase)).FirstOrDefault()) != null)
            {
                int scopeId = int.Parse(statsProviderInfo.groupInfo["scopeId"].ToString());

                if(multiValueAttribute.callBackType != null && multiValueAttribute.methodName != null)
                {
                    // Copies the callback type name, method name and target column, so
                    // UpdateForTaskId can reload the existing per-value rows and PrepareStats can
                    // find the callback.
                    statsProviderInfo.callBackType = multiValueAttribute.callBackType.FullName;
                    statsProviderInfo.methodName = multiValueAttribute.methodName;
                    statsProviderInfo.multiValuePropertyName = multiValueAttribute.targetColumnName;
                }
            }

            return (shouldIncludeCrunchedStat,multiValueColumn);
        }

        /// <summary>
        /// To check whether the row satisfies all rules 
        /// </summary>
        /// <param name="row">Source object</param>
        /// <param name="reportRule">Rule of required info</param>
        /// <returns>true if all rules satisfies else false</returns>
        public static bool CheckCriteria(object row, List<ReportRule> reportRule,string persistent)
        {
            // Returns the result of ReportRule.Satisfies for the whole rule list; the persistent
            // argument plays no part.
            if (!ReportRule.Satisfies(reportRule, row)) return false;
            return true;
        }

        /// <summary>
        /// For each prepareStatInfo to process and update the CrunchedStat Tables
        /// </summary>
        /// <param name="taskId">Task id</param>
        public static void UpdateForTaskId(string taskId)
        {

            try
            {
                if (statProviderInfos.ContainsKey(taskId))
                {
                    // Entries are removed one by one after they are processed. Entries that fail
                    // stay in the dictionary for a later run.
                    ConcurrentDictionary<string, StatsPrepareInfo> statsPrepareInfos = statProviderInfos[taskId];
                    var newStats = new List<dynamic>();
                    var updateStats = new List<dynamic>();
                    Dictionary<string, object> MultiValue = new Dictionary<string, object>();

                    foreach (var prepareInfo in statsPrepareInfos)
                    {
                        try
                        {
                            StatsPrepareInfo statProviderInfo = prepareInfo.Value;
                            string sourceClassName = statProviderInfo.sourceClassName;
                            string destinationClassName = statProviderInfo.destinationClassName;
                            // Both scope values are parsed from groupInfo. A missing "scopeId"
                            // throws, the entry's catch logs it, and the entry stays cached.
                            int scopeType = int.Parse(statProviderInfo.groupInfo["scopeType"].ToString());
                            int scopeId = int.Parse(statProviderInfo.groupInfo["scopeId"].ToString());

                            Type destinationType = ReportConfigCache.GetPersistentModelType(destinationClassName);
                            Type sourceType = ReportConfigCache.GetPersistentModelType(sourceClassName);

                            object statObject = null;

                            // The existing stat row is found by equality on every groupInfo entry,
                            // profileId and scopeType included, and only the first match is used.
                            using (ISession session = DBService.GetSession())
                            {
                                ICriteria deficit = session.CreateCriteria(destinationType);
                                Conjunction conjunction = GetConjunctionFromDict(statProviderInfo.groupInfo, destinationType);
                                deficit.Add(conjunction);
                                statObject = deficit.List<object>().FirstOrDefault();
                            }
                            bool shouldPersist = false;

                            if (statObject == null)
                            {
                                // No stored row exists, so a new one is built from groupInfo and
                                // all stats of the group are computed.
                                statObject = CreateNewStatsObj(destinationType, scopeType, scopeId, statProviderInfo.groupInfo);

                                // The key splits into destination, source, group id and JSON. If
                                // the JSON itself contains '|', the split gives more than four
                                // parts, no stats are computed and the new object is not
                                // persisted.
                                string[] key = prepareInfo.Key.Split('|');

                                if (key.Length == 4 && int.TryParse(key[2], out int groupId)) shouldPersist = UpdateAllStats(statObject, statProviderInfo, groupId);

                                if (shouldPersist) newStats.Add(statObject);
                            }
                            else
                            {
                                // need to fetch multivalueAttribute data from persistent, because previous session would be closed.
                                if (statProviderInfo.callBackType != null && statProviderInfo.methodName != null)
                                {
                                    // For multivalue stats, every stored row matching the group is
                                    // loaded and keyed by the string of its multivalue property. A
                                    // duplicate value throws in ToDictionary, and the entry stays
                                    // cached for a later run.
                                    using (ISession session = DBService.GetSession())
                                    {
                                        ICriteria deficit = session.CreateCriteria(destinationType);
                                        Conjunction conjunction = GetConjunctionFromDict(statProviderInfo.groupInfo, destinationType);
                                        deficit.Add(conjunction);
                                        var data= deficit.List<object>();
                                        statProviderInfo.MultiValueProperties = data.ToDictionary(obj => obj.GetType().GetProperty(statProviderInfo.multiValuePropertyName)?.GetValue(obj).ToString(), obj => obj);
                                    }
                                    // The loaded rows become the per-value objects, and the stat
                                    // object for the group is rebuilt fresh from groupInfo.
                                    statObject = CreateNewStatsObj(destinationType, scopeType, scopeId, statProviderInfo.groupInfo);
                                }

                                // Recomputes only the mapping ids in paramsInfo, against the
                                // existing or rebuilt object.
                                shouldPersist = PrepareStats(statObject, statProviderInfo);

                                if (shouldPersist) updateStats.Add(statObject);
                            }
                            //Pushing the multivalue statHistory only for existing statObject.
                            if (statProviderInfo.MultiValueProperties.Count > 0)
                            {
                                // Saves and pushes every per-value object built or updated during
                                // PrepareStats.
                                PushToDashboardStatsCache(statProviderInfo.MultiValueProperties.Values.ToList());
                            }
                            if (shouldPersist)
                            {
                                // The post-collection callback runs on the stat object before it
                                // is persisted.
                                PostCollectionConfig postCollectionConfig = PostCollectionConfig.GetPostCollectionConfig(destinationType.FullName);
                                PostCollectionConfig.CallBackService(postCollectionConfig, (ICrunchedStat)statObject, false);


                                ((ICrunchedStat)statObject).Persist();
                            }
                            Log.Info("Stats updated for " + prepareInfo.Key);
                            // An entry is removed only after everything above has run; an
                            // exception anywhere earlier leaves it cached for a later run.
                            statsPrepareInfos.Remove(prepareInfo.Key, out _);
                        }
                        catch(Exception e)
                        {
                            Log.Exception(e);
                        }
                    }

                    // The task is removed only when no entries remain; entries queued meanwhile
                    // are put back so they are kept for a later run.
                    if (statsPrepareInfos.IsEmpty && statProviderInfos.TryRemove(taskId, out var removedInfos))
                    {
                        foreach (var pending in removedInfos)
                            statProviderInfos.GetOrAdd(taskId, _ => new ConcurrentDictionary<string, StatsPrepareInfo>()).TryAdd(pending.Key, pending.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }

        /// <summary>
        /// To construct a conjunction from key value pair of a dictionary
        /// </summary>
        /// <param name="statProviderInfo">Stats Info</param>
        /// /// <param name="type">Persistent model type</param>
        /// <returns>Conjunction of each key value pairs in the given dictionary</returns>
        public static Conjunction GetConjunctionFromDict(Dictionary<string,object> keyValuePairs,Type type)
        {
            // Builds an AND of Restrictions.Eq for each key and value, with property names taken
            // from the dictionary keys.
            Conjunction conjunction = new Conjunction();
            foreach (KeyValuePair<string, object> pair in keyValuePairs)
            {
                try
                {
                    PropertyInfo propertyInfo = type?.GetProperty(pair.Key);
                    // A value whose runtime type differs from the property type is converted
                    // first; for example, a long 5 bound to an int property becomes int 5.
                    object value = (pair.Value?.GetType() != propertyInfo?.PropertyType) ? Convert.ChangeType(pair.Value, propertyInfo?.PropertyType) : pair.Value ;
                    conjunction.Add(Restrictions.Eq(pair.Key, value));
                }catch(Exception e)
                {
                    // A pair that fails, such as one whose value cannot be converted, is logged
                    // and left out. The query then does not filter on that column.
                    Log.Exception(e, $"Exception Thrown for the type {type.FullName} : property {pair.Key} : {keyValuePairs.ToJsonString(isPrettyFormat:true)}");
                }
            }
            return conjunction;
        }

        /// <summary>
        /// To Update the prepareinfo that prepared in snapshot for initialsync and first executrion
        /// </summary>
        /// <param name="statsPrepareInfo">the prepareinfo that processed or the existing one in cache</param>
        /// <param name="toCompare">the prepareinfo that to be updated in cache</param>
        public static void UpdatePrepareInfo(StatsPrepareInfo statsPrepareInfo ,StatsPrepareInfo toUpdate)
        {
            // Only the mapping ids are merged, skipping ones already present; groupInfo, class
            // names and source view stay as in the cached entry.
            foreach(int id in toUpdate.paramsInfo)
            {
                if(!statsPrepareInfo.paramsInfo.Contains(id)) statsPrepareInfo.paramsInfo.Add(id);
            }
        }

        /// <summary>
        /// To calculate the values to be set to the crunchedStat on Aggregated Source
        /// </summary>
        /// <param name="statObject">Crunchedstats Object</param>
        /// <param name="statProviderInfo">Prepared Stats Info</param>
        /// <returns>If any changes are done to the crunchedstats object</returns>
        public static bool PrepareStats(object statObject, StatsPrepareInfo statProviderInfo)
        {
            // The source view, when set, is queried instead of the source class.
            Type sourceType = ReportConfigCache.GetPersistentModelType(statProviderInfo.sourceView.IsNullOrEmpty() ? statProviderInfo.sourceClassName : statProviderInfo.sourceView);
            Type destinationType = ReportConfigCache.GetPersistentModelType(statProviderInfo.destinationClassName);
            bool shouldSave = false;
            bool anyChanges = false;

            MethodInfo baseMethod = null;

            //Initializing the baseMethod only if both required properties are not empty.
            if (!statProviderInfo.callBackType.IsNullOrEmpty() && !statProviderInfo.methodName.IsNullOrEmpty()){
                Type[] parameters = new[] { typeof(object) };
                Type baseType = CompilerHelper.GetBaseClassType(statProviderInfo.callBackType);
                baseMethod = baseType.GetMethod(statProviderInfo.methodName,BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public, null, parameters,null);
                }

            using (ISession session = DBService.GetSession())
                {
                //Source row which has same group value as stat object and satisfy all the rules will only taken into consideration
                ICriteria deficit = session.CreateCriteria(sourceType);

                string identifierKey = statProviderInfo.sourceClassName +"-"+statProviderInfo.destinationClassName;
                identifierKey.ToLower();

                // Every recorded "group" mapping adds an equality on its source column, so only
                // source rows in this stat's group are aggregated. A "*" source column adds no
                // filter.
                foreach(int id in statProviderInfo.sourceMappingInfo ) {

                    CrunchedStatSouceMappingConfig prop = CrunchedStatSourceMapperProvider.GetAggInfoFromUniqueId(id);

                    if (prop.value.Equals("group", StringComparison.OrdinalIgnoreCase) & prop.sourceColumnName != "*")
                    {
                        // The stored group value is converted to the source property's type before
                        // it is compared.
                        object keyValue = Convert.ChangeType(statProviderInfo.groupInfo[prop.targetColumnName], sourceType.GetProperty(prop.sourceColumnName).PropertyType);
                        deficit.Add(Restrictions.Eq(prop.sourceColumnName, keyValue));
                    }
                }

                // An entry with no mapping ids runs no projection, and the method returns false.
                if (statProviderInfo.paramsInfo.Count > 0)
                {
                    var result = ProcessData(statProviderInfo.paramsInfo, statObject, deficit, destinationType, sourceType, statProviderInfo.MultiValueProperties, baseMethod);
                    bool output = result.Item1;
                    bool valueChange = result.Item2;
                    anyChanges |= output;
                    shouldSave |= valueChange;
                }
            }
            // The return value is ProcessData's value-change flag, which decides whether the
            // caller persists the stat object.
            return shouldSave;
        }

        /// <summary>
        /// To Process the required stats of an crunchedstats object
        /// </summary>
        /// <param name="crunchedStatSources">Required info needed for an attribute</param>
        /// <param name="statObject">CrunchedStats object</param>
        /// <param name="baseCriteria">CrunchedStats Criteria</param>
        /// <param name="destinationType">Crunchedstats destination type</param>
        /// <param name="sourceType">source type</param>
        /// <param name="MultiValueProperties">Dictionary of prepared crunchedstats objects for multivalue support</param>
        /// <param name="callBackmethod">callback service custom method </param>
        /// <returns></returns>
        public static (bool, bool) ProcessData(HashSet<int> crunchedStatSources, object statObject, ICriteria baseCriteria, Type destinationType,
            Type sourceType,Dictionary<string,object> MultiValueProperties,MethodInfo callBackmethod)
        {
            // Resolves the id set into mapping configs and runs the list overload.
            return ProcessData(CrunchedStatSourceMapperProvider.GetAggInfoFromUniqueId(crunchedStatSources), statObject, baseCriteria, destinationType, sourceType, MultiValueProperties, callBackmethod);
        }

        public static (bool, bool) ProcessData(List<CrunchedStatSouceMappingConfig> crunchedStatSources, object statObject, ICriteria baseCriteria, Type destinationType,
           Type sourceType, Dictionary<string,object> MultiValueProperties, MethodInfo callBackmethod)
        {

            bool anyChanges = false;
            bool valueChange = false;
            
            // Target properties of these types get null when a query returns nothing; other types
            // get a default instance.
            List<Type> defaultValueNeededTypes = new List<Type> { typeof(string), typeof(string) };

            //To Append PartitionRecordId in Critieria if the source row is IPartitionRecord 
            if (typeof(IPartitionRecord).IsAssignableFrom(sourceType)) PartitionRecordManager.UpdatePartitionId(baseCriteria);

            foreach (CrunchedStatSouceMappingConfig crunchedStatSource in crunchedStatSources)
            {

                try
                {
                    // Each config starts from a fresh clone of the group query, so conditions
                    // added for one config never reach another.
                    ICriteria deficit = CriteriaTransformer.Clone(baseCriteria);

                    // Primary identifier configs only key the stat row and have no value to
                    // compute.
                    if (crunchedStatSource.isPrimaryIdentifier)
                    {
                        continue;
                    }
                    //Getting sourcerow property if source column is set a value and not *.
                    PropertyInfo property = null;
                    if (!crunchedStatSource.sourceColumnName.IsNullOrEmpty() && crunchedStatSource.sourceColumnName != "*") property = sourceType.GetProperty(crunchedStatSource.sourceColumnName);
                    PropertyInfo targetProperty = destinationType.GetProperty(crunchedStatSource.targetColumnName);


                    // A config whose target column is not a property of the destination type is
                    // skipped.
                    if (targetProperty == null)
                    {
                        continue;
                    }

                    //If it has column condition appending the conditions
                    if (!crunchedStatSource.columnCondition.IsNullOrEmpty() && crunchedStatSource.groupByColumnName == null)
                    {
                        // Without group-by columns, all of the config's column rules become SQL
                        // restrictions.
                        List<ICriterion> requiredConditions = CommonUtils.convertReportRuleToICriterion(crunchedStatSource.reportRules, sourceType);

                        deficit = CriteriaTranform(requiredConditions, deficit);
                    }

                    if (!crunchedStatSource.columnCondition.IsNullOrEmpty() && crunchedStatSource.groupByColumnName != null)
                    {
                        //For grouping by values any rule which is satisfied by the grouping column is removed from criteria.
                        List<ReportRule> rules = crunchedStatSource.reportRules.Where(rule => !crunchedStatSource.groupByColumnName.Contains(rule.propertyName)).ToList();

                        List<ICriterion> requiredConditions = CommonUtils.convertReportRuleToICriterion(rules, sourceType);

                        deficit = CriteriaTranform(requiredConditions, deficit);
                    }

                    if (!crunchedStatSource.toAppendConditions.IsNullOrEmpty())
                    {
                        // Extra filters derived at runtime from the stat object itself.
                        Dictionary<string, List<object>> conditionRules = InitialSyncStats.AppendRunTimeCriteria(statObject, crunchedStatSource);
                        List<ICriterion> requiredConditions = CommonUtils.convertReportRuleToICriterion(CommonUtils.ConvertFitlersToReportRule(conditionRules, sourceType.FullName), sourceType);
                        deficit = CriteriaTranform(requiredConditions, deficit);
                    }


                    if (crunchedStatSource.callBackType != null && !crunchedStatSource.methodName.IsNullOrEmpty() )
                    {
                        // The callback must be public and static and return filters keyed by
                        // property name. A result of another type is dropped without a log, and
                        // the query runs without those filters.
                        MethodInfo method = crunchedStatSource.callBackType.GetMethod(crunchedStatSource.methodName, BindingFlags.Static | BindingFlags.Public);
                        try

                        {
                            Dictionary<string, List<dynamic>> conditionRules = (Dictionary<string, List<dynamic>>)method.Invoke(null, new object[] { statObject, crunchedStatSource });
                            List<ICriterion> requiredConditions = CommonUtils.convertReportRuleToICriterion(CommonUtils.ConvertFitlersToReportRule(conditionRules, sourceType.FullName), sourceType);
                            deficit = CriteriaTranform(requiredConditions, deficit);
                        }
                        catch (InvalidCastException) { }
                        catch(Exception e)
                        {
                            Log.Exception(e);
                        }
                    }

                    if (crunchedStatSource.groupByColumnName != null)
                    {
                        // Projects each group-by column followed by a row count. With group-by
                        // columns ["status", "type"], every result row is [status, type, count],
                        // with the count at index 2.
                        ProjectionList projectionList = Projections.ProjectionList();
                        Dictionary<string, int> groupByColumnNameWithIndex = new Dictionary<string, int>();

                        //To len index of groupby columns and counting the count for each values .
                        int i = 0;
                        foreach (var groupByColumnName in crunchedStatSource.groupByColumnName)
                        {
                            projectionList.Add(Projections.GroupProperty(groupByColumnName));
                            groupByColumnNameWithIndex.Add(groupByColumnName, i++);
                        }
                        projectionList.Add(Projections.RowCount());

                        deficit.SetProjection(projectionList);
                        IList<object[]> resultValues = deficit.List<object[]>();

                        // The group-by mappings for this config are looked up by its id. A missing
                        // id throws, and the per-config catch logs it.
                        valueChange |= SetGroupByValues(resultValues, CrunchedStatSourceMapperProvider.groupByColumns[crunchedStatSource.uniqueId], statObject, destinationType, sourceType, groupByColumnNameWithIndex,
                            MultiValueProperties, callBackmethod);
                        anyChanges = true;
                    }
                    else
                    {
                        IProjection projection = null;
                        // The config value picks the aggregate, compared in lowercase; "count" and
                        // "rowintcount" both count the matched rows.
                        switch (crunchedStatSource.value.ToLower())
                        {
                            case "rowintcount":
                            case "count":
                                projection = Projections.RowCount();
                                break;
                            case "max":
                                projection = Projections.Max(crunchedStatSource.sourceColumnName);
                                break;
                            case "min":
                                projection = Projections.Min(crunchedStatSource.sourceColumnName);
                                break;
                            case "sum":
                                projection = Projections.Sum(crunchedStatSource.sourceColumnName);
                                break;
                            case "group":
                                projection = Projections.GroupProperty(crunchedStatSource.sourceColumnName);
                                break;
                            default:
                                // An unknown aggregate is logged and the target property is left
                                // as it was.
                                Log.Error("Projections are not handled for the value : "+ crunchedStatSource.value.ToLower());
                                continue;
                        }

                        deficit.SetProjection(projection);
                        var result = deficit.List<object>();

                        // An empty or null result gives null for the listed types and a default
                        // instance for others. For example, Max over no rows sets an int column to
                        // 0.
                        dynamic value = (result.Count != 0 && result[0] != null) ? result[0] : defaultValueNeededTypes.Contains(targetProperty.PropertyType) ? null : Activator.CreateInstance(targetProperty.PropertyType);

                        // Both flags are set for every computed plain aggregate, so the stat is
                        // saved even when the value did not change.
                        anyChanges = true;
                        valueChange = true;
                        if (!crunchedStatSource.valueTransformer.IsNullOrEmpty())
                        {
                            try
                            {
                                // The transformer is a public static method of
                                // StatsValueTransformer found by name. If it is missing or throws,
                                // the value is kept unchanged.
                                MethodInfo convert = typeof(StatsValueTransformer).GetMethod(crunchedStatSource.valueTransformer,
                                    BindingFlags.Static | BindingFlags.Public);
                                if (convert != null) value = convert.Invoke(null, new object[] { value });
                            }
                            catch(Exception )
                            {

                            }
                        }

                        // The value is converted to the target type before it is set, for example
                        // a row count into a long column.
                        targetProperty.SetValue(statObject, Convert.ChangeType(value, targetProperty.PropertyType));


                    }
                }
                catch (Exception e)
                {
                    // A failing config is logged with its source and target columns, and the
                    // remaining configs are still computed.
                    Log.Error($"Error While update the stats of source and target column Name {crunchedStatSource.sourceColumnName} and {crunchedStatSource.targetColumnName} of {crunchedStatSource.targetClassName}");
                    Log.Exception(e);
                }

            }

            return (anyChanges, valueChange);
        }

        /// <summary>
        /// To set the crunchedstats object for multivalued column by checking the exited crunched stats object
        /// </summary>
        public static void setMultiValueProperties(CrunchedStatSouceMappingConfig crunchedStatSource, object statObject, int count, object value, MethodInfo callBackMethod,
            Dictionary<string, dynamic> MultiValueProperties, Type destinationType,bool isInitial , List<string> processedMultiValue = null)
        {
            try
            {
                // Both properties are looked up on the destination type by the config's target
                // column and multivalue column names.
                PropertyInfo property = destinationType.GetProperty(crunchedStatSource.targetColumnName);
                PropertyInfo multiValueColumn = destinationType.GetProperty(crunchedStatSource.MultiValueColumnName);


                // The callback turns one grouped value into its items, and the string of each item
                // is the dictionary key.
                foreach (var item in (IEnumerable<object>)callBackMethod.Invoke(null, new object[] { value }))
                {
                    // An unseen item gets a new stat object that copies scopeName, scopeType,
                    // scopeId and profileId from the group's stat object and stores the item in
                    // the multivalue column.
                    if (MultiValueProperties.NotContainsKey(item.ToString()))
                    {
                        var statObj = Activator.CreateInstance(destinationType);

                        PropertyDescriptorCollection destinationProperties = TypeDescriptor.GetProperties(destinationType);
                        destinationProperties["scopeName"].SetValue(statObj, destinationType.GetProperty("scopeName").GetValue(statObject));
                        destinationProperties["scopeType"].SetValue(statObj, destinationType.GetProperty("scopeType").GetValue(statObject));
                        destinationProperties["scopeId"].SetValue(statObj, destinationType.GetProperty("scopeId").GetValue(statObject));
                        destinationProperties["profileId"].SetValue(statObj, destinationType.GetProperty("profileId").GetValue(statObject));
                        MultiValueProperties.Add(item.ToString(), statObj);
                        multiValueColumn?.SetValue(statObj, item);
                        // New objects are marked processed at once, so the reset below never
                        // clears a count this pass has already added.
                        if (!isInitial) processedMultiValue.Add(item.ToString());
                    }
                    // The first time a stored item appears in this pass, its count is reset to 0,
                    // so counts are rebuilt rather than added to old values. Example: stored "x"
                    // is 7; a group row with count 2 gives 0 + 2 = 2, and a later group row also
                    // yielding "x" with 3 gives 5.
                    if (!isInitial && !processedMultiValue.Contains(item.ToString()))
                    {
                        processedMultiValue.Add(item.ToString());
                        property.SetValue(MultiValueProperties[item.ToString()],0);
                    }
                    // The target property has to hold an int, because of the cast.
                    property.SetValue(MultiValueProperties[item.ToString()], ((int)property.GetValue(MultiValueProperties[item.ToString()])) + count);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// To set the groupBy crunchedstat attribute values
        /// </summary>
        /// <param name="resultValues">Results obtained from calculating groupby values</param>
        /// <param name="statObject">Crunchedstat Object</param>
        /// <param name="destinationType">CrunchedStat Type</param>
        /// <param name="sourceType">Source Type</param>
        /// <param name="groupByColumnName">Dictionary of column name and its current index</param>
        /// <returns></returns>
        public static bool SetGroupByValues(IList<object[]> resultValues, List<CrunchedStatSouceMappingConfig> crunchedStatSources, object statObject,
              Type destinationType, Type sourceType, Dictionary<string, int> groupByColumnName,
              Dictionary<string, dynamic> MultiValueProperties, MethodInfo callBackMethod)
        {
            // Always true, so any non-multivalue config in the loop makes the method return true,
            // even when every count is 0.
            bool anyChanges=true;
            var srcProperties = TypeDescriptor.GetProperties(sourceType);

            bool shouldAnychange = false;
            foreach (CrunchedStatSouceMappingConfig prop in crunchedStatSources)
            {
                // Each result row is read as [value, count], so multivalue configs rely on exactly
                // one group-by column with its count at index 1.
                if (!prop.MultiValueColumnName.IsNullOrEmpty())
                {
                    PropertyInfo property = destinationType.GetProperty(prop.targetColumnName);
                    var processedMultiValue = new List<string>();
                    foreach (object[] value in resultValues)
                    {
                        setMultiValueProperties(prop, statObject, (int)value[1], value[0], callBackMethod, MultiValueProperties, destinationType, false , processedMultiValue);
                    }
                    processedMultiValue.Clear();
                    continue;
                }

                //Getting the required rules which has same rule as groupby columns
                List<ReportRule> originalRules = prop.reportRules.Where(rule => groupByColumnName.ContainsKey(rule.propertyName)).ToList();

                int count = 0;
                //To sum all the groupby value counts which satisfies all the rules.
                foreach (object[] value in resultValues)
                {
                    bool satisfies = true;
                    //If any rule does not satisfies the value doesn't satisfies the criteria
                    foreach (ReportRule record in originalRules)
                    {
                        string propertyName = record.propertyName;
                        // The source property type is passed so the rule can compare the grouped
                        // value as its real type. A property that is not found passes a null type.
                        Type propertyType = srcProperties.Find(propertyName, false)?.PropertyType;
                        int index = groupByColumnName[propertyName];

                        if (!record.Satisfies(value[index], propertyType))
                        {
                            satisfies = false;
                            break;
                        }
                    }


                    if (satisfies)
                    {
                        // The count is the last element of each result row, at the index equal to
                        // the number of group-by columns; with one column, row ["open", 4] adds 4.
                        count += (int)value[groupByColumnName.Count];
                        // With a single GroupByAll rule, the count is replaced by the count of the
                        // first satisfying group, and the loop stops.
                        if(originalRules.Count==1 && originalRules[0].condition == ReportRule.Condition.GroupByAll)
                        {
                            count = (int)value[groupByColumnName.Count];
                            break;
                        }


                    }
                }

                PropertyInfo prop1 = destinationType.GetProperty(prop.targetColumnName);
                // The summed count is written even when no group satisfies the rules, which sets
                // the column to 0.
                prop1?.SetValue(statObject, count);

                //shouldAnychange would be true even if satified is false .
                //because it prvents from saving a empty value to the stat history.
                //It is forced to enter and try to overwrite the existed value to zero.

                shouldAnychange |= anyChanges;
            }

            return shouldAnychange;
        }

        /// <summary>
        /// To check whether the columnvalue changes or not
        /// </summary>
        /// <param name="currentValue">Current value of the column</param>
        /// <param name="statObject">Stats object</param>
        /// <param name="propertyInfo">Property info of the column</param>
        /// <returns>true if the value to be set is different from previous value else false</returns>
        public static bool CheckWithPrevious(object currentValue, object statObject, PropertyInfo propertyInfo)
        {
            // Compares string forms, so 5 and "5" match and two nulls match. The method returns
            // true when the forms match.
            if (propertyInfo.GetValue(statObject)?.ToString() == currentValue?.ToString()) return true;
            return false;
        }

        /// <summary>
        /// To add list of criteria to the existed criteria
        /// </summary>
        /// <param name="criterion">List of critiera to be appended</param>
        /// <param name="criteria">Existed criteria</param>
        /// <returns>Merged criteria of the input</returns>
        public static ICriteria CriteriaTranform(List<ICriterion> criterion, ICriteria criteria)
        {
            foreach (var condition in criterion)
            {
                // Adds each criterion to the given criteria object itself, and returns that same
                // object.
                criteria.Add(condition);
            }

            return criteria;
        }

        /// <summary>
        /// Creates a new instance of CrunchedStats object and sets its primaryIdentifiers
        /// </summary>
        /// <param name="destinationType">Object Type</param>
        /// <param name="scopeType">Scopetype</param>
        /// <param name="scopeId">ScopeId</param>
        /// <param name="primaryIdentifiers">Primary Identifiers Value</param>
        /// <returns></returns>
        public static object CreateNewStatsObj(Type destinationType, int scopeType, int scopeId,
             Dictionary<string, dynamic> primaryIdentifiers)
        {
            // Sets every groupInfo entry that names a property on the new object, converted to its
            // type; keys with no matching property are ignored.
            object statObject = Activator.CreateInstance(destinationType);
            //Setting Primady Identifiers
            foreach (KeyValuePair<string, object> pair in primaryIdentifiers)
            {
                PropertyInfo prop = destinationType?.GetProperty(pair.Key);
                if (prop != null)
                {
                    prop.SetValue(statObject, Convert.ChangeType(pair.Value, prop.PropertyType));
                }
            }

            // scopeName is derived from scopeType and scopeId, not read from groupInfo.
            destinationType?.GetProperty("scopeName")?.SetValue(statObject, CrunchedStat.GetScopeName(scopeType, scopeId));
            return statObject;
        }

        /// <summary>
        /// Prepare the stats for the payload obtained from the prepareInfo
        /// </summary>
        /// <param name="statObject">CrunchedStat Object</param>
        /// <param name="statsPrepareInfo">Payload</param>
        /// <param name="key">payload key </param>
        /// <returns>If any changes are done to the crunchedstats object</returns>
        public static bool UpdateAllStats(object statObject, StatsPrepareInfo statsPrepareInfo, int key)
        {
            // Adds every mapping id configured for this source, destination and group, so a newly
            // created stat row gets all its columns computed.
            foreach (int id in CrunchedStatSourceMapperProvider.GetParamsInfoUniqueId(statsPrepareInfo.sourceClassName, statsPrepareInfo.destinationClassName, key))
                statsPrepareInfo.paramsInfo.Add(id);

            return PrepareStats(statObject, statsPrepareInfo);
        }

        /// <summary>
        /// To get the managementDelatils for a delegation
        /// </summary>
        /// <param name="delegationId">Delegation Id</param>
        /// <returns>List of AssignedManagementProfiles object for the delegation</returns>
        public static List<ManagementProfileDetail> GetManagementProfileDetail(int delegationId)
        {
            // Returns at most 1000 rows for the delegation id.
            var validationFilters = DBService.FetchDatabaseItems<ManagementProfileDetail>(Restrictions.Eq("delegationId", delegationId), top: 1000).ToList();
            return validationFilters;
        }

        /// <summary>
        /// To Push every multivalue crunchedstat objects to the dynamicresultcache
        /// </summary>
        /// <param name="statObjects">List of multivalue object</param>
        private static void PushToDashboardStatsCache(List<object> statObjects)
        {
            foreach (var statObj in statObjects)
            {
                try
                {
                    // Persist is called before the interface check, so an object that does not
                    // implement ICrunchedStat throws on the cast, and the catch logs it.
                    Type statType = statObj.GetType();
                    ((ICrunchedStat)statObj).Persist();
                    if (statType.GetInterfaces().Contains(typeof(ICrunchedStat)))
                    {
                        // Each saved object is pushed to the dashboard cache.
                        InitialSyncStats.PushToBrowser((ICrunchedStat)statObj, statType, 1, true, false);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        public void BackUpPuRuleCacheData()
        {
            // The whole live cache is wrapped under "storedCache". When the cache is empty, null
            // is passed to the backup instead.
            var bkpTask = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, StatsPrepareInfo>>>();
            if(statProviderInfos.Count > 0)
            {
                bkpTask["storedCache"] = statProviderInfos;
            }

            PuRuleExecution.ProcessedDataBackupToFile("statProviderInfos", bkpTask.Count > 0 ? bkpTask : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
        }

        public void ProcessPuRuleBackUpData()
        {
            try
            {
                // Reads back the structure written by BackUpPuRuleCacheData.
                var CacheData = PuRuleExecution.ReadFromFile<ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, StatsPrepareInfo>>>>("statProviderInfos");
                // The merge runs inside LockUtil.LockStatements with the lock name
                // "statProviderInfos".
                LockUtil.LockStatements(async () =>
                {
                    if (CacheData.ContainsKey("storedCache"))
                    {
                        // When the live cache has data, backup entries overwrite live entries with
                        // the same key, and tasks or entries missing from the live cache are
                        // added.
                        if (statProviderInfos.Count > 0)
                        {
                            foreach (var cache in CacheData["storedCache"])
                            {
                                if (statProviderInfos.ContainsKey(cache.Key))
                                {
                                    foreach (var info in cache.Value)
                                    {
                                        if (statProviderInfos[cache.Key].ContainsKey(info.Key))
                                        {
                                            statProviderInfos[cache.Key][info.Key] = info.Value;
                                        }
                                        else
                                        {
                                            statProviderInfos[cache.Key].TryAdd(info.Key, info.Value);
                                        }
                                    }
                                }
                                else
                                    statProviderInfos.TryAdd(cache.Key, cache.Value);
                            }
                        }
                        else
                            statProviderInfos = CacheData["storedCache"];
                    }
                }, "statProviderInfos");
            }
            catch (Exception e)
            {
                // A failed restore is logged and leaves the live cache untouched.
                Log.Error("Exception while process backup for UpdateStatsInfo : " + e.ToJsonString());
            }
        }
    }
}

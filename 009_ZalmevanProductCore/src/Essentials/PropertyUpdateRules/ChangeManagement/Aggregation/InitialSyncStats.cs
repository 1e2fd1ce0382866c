/*
 * Aggregates source rows, one at a time, into per-run statistic objects and pushes them to the
 * dashboard cache, post-collection callbacks and the database. A run is keyed by an execution id.
 * InitializeCache creates the run's three dictionaries. Each Prepare(row, executionId) call finds
 * the destination stat classes mapped to the row's type, builds the group key and hands off to the
 * second Prepare overload, which folds the row into a cached stat through CheckReportRule and
 * PrepareData. InsertAndClearCache then pushes every cached stat and drops the run's state; since
 * all state is static, runs are kept apart only by execution id.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class InitialSyncStats
    {
        /// <summary>
        /// Reflection handle to AggregationOperations.GetMax; PrepareData closes it over the target
        /// column type with MakeGenericMethod for each "Max" config, and FindMin below does the
        /// same for "Min".
        /// </summary>
        public static MethodInfo FindMax = typeof(AggregationOperations).GetMethod("GetMax", BindingFlags.Static | BindingFlags.Public);
        public static MethodInfo FindMin = typeof(AggregationOperations).GetMethod("GetMin", BindingFlags.Static | BindingFlags.Public);
        // Maintaining a count of number of processed rows for every sync related stats
        public static Dictionary<string, Dictionary<string, int>> processedCount = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Per execution id, maps a cache key (the group values ordered by key name, then "/" and
        /// the destination type's full name) to the latest copy of the aggregated stat, which
        /// InsertAndClearCache pushes at the end of a run.
        /// </summary>
        public static Dictionary<string, Dictionary<string, ICrunchedStat>> statsCaches = new Dictionary<string, Dictionary<string, ICrunchedStat>>();
        /// <summary>
        /// Per execution id, maps "mapperKey:sourceTypeFullName:innerKey" to the dictionary
        /// PrepareData hands to UpdateStatsInfo.setMultiValueProperties; when it has entries, its
        /// values are pushed instead of the aggregated row.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, object>>> MultiValuePropertiesCaches = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
        /// <summary>
        /// Entry point for one source row; InitializeCache must already have run for executionId,
        /// otherwise the first dictionary lookup throws, the outer catch only logs it and the row
        /// is dropped.
        /// </summary>
        public static void Prepare(object row, string executionId)
        {

            try
            {
                // Get reportRequiredInfo
                Type type = row.GetType();
                // Holding the run's cache lock across all mappings serialises rows of the same
                // run, and InsertAndClearCache takes this same lock before pushing and removing
                // the caches.
                lock (statsCaches[executionId])
                {
                    foreach (var item in CrunchedStatSourceMapperProvider.GetReqInfoByPersistentName(type.FullName))
                    {
                        foreach (var innerItem in item.Value)
                        {
                            try
                            {
                                string multiValueId = item.Key + ":" + type.FullName + ":" + innerItem.Key;
                                // Created lazily once per mapping, so multi-value entries
                                // collected for earlier rows of the run stay for later rows.
                                if (MultiValuePropertiesCaches[executionId].NotContainsKey(multiValueId))
                                    MultiValuePropertiesCaches[executionId][multiValueId] = new Dictionary<string, object>();
                                StatsPrepareInfo statsPrepareInfo = new StatsPrepareInfo();
                                // Only the first config returned is used; if none is returned,
                                // info is null, the next line throws and the inner catch logs it
                                // and moves on to the next mapping.
                                var info = CrunchedStatSourceMapperProvider.GetRequiredInfo(item.Key, type.FullName, innerItem.Key).FirstOrDefault();
                                bool isLiveSyncConfigured = PostCollectionConfig.CheckForLiveSync(info.targetClassName);
                                if (!isLiveSyncConfigured)
                                    continue;
                                statsPrepareInfo.sourceClassName = info.sourceClassName;
                                statsPrepareInfo.destinationClassName = info.targetClassName;
                                // Get group information
                                (bool isPrimaryKeyMatched, string Key) = UpdateStatsInfo.GetPrimaryKeyInfo(row, type, info.groupId, statsPrepareInfo, true, false);
                                if (!isPrimaryKeyMatched)
                                    continue;
                                // profileId is part of the group, so it takes a place in the cache
                                // key; it is always 0 here.
                                statsPrepareInfo.groupInfo.Add("profileId", 0);
                                // The per-class counter starts at 0 the first time a row reaches
                                // that destination class in this run.
                                if (processedCount[executionId].NotContainsKey(statsPrepareInfo.destinationClassName))
                                    processedCount[executionId].Add(statsPrepareInfo.destinationClassName, 0);
                                // Each param id names one aggregation config that the overload
                                // applies to the destination stat.
                                foreach (var paramId in CrunchedStatSourceMapperProvider.GetParamsInfoUniqueId(info.sourceClassName, info.targetClassName, info.groupId))
                                    statsPrepareInfo.paramsInfo.Add(paramId);
                                Prepare(row, statsPrepareInfo, executionId, MultiValuePropertiesCaches[executionId][multiValueId]);
                            }
                            catch (Exception e)
                            {
                                // A failing mapping is logged and skipped, so the other mappings
                                // for this row still run.
                                Log.Exception(e);

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }
        /// <summary>
        /// Each of the three per-run dictionaries is created only if absent, so calling this again
        /// for a live run keeps its stats and counters.
        /// </summary>
        public static void InitializeCache(string executionId)
        {
            if (statsCaches.NotContainsKey(executionId))
            {
                statsCaches.Add(executionId, new Dictionary<string, ICrunchedStat>());
            }
            if (processedCount.NotContainsKey(executionId))
            {
                processedCount.Add(executionId, new Dictionary<string, int>());
            }
            if (MultiValuePropertiesCaches.NotContainsKey(executionId))
            {
                MultiValuePropertiesCaches.Add(executionId, new Dictionary<string, Dictionary<string, object>>());
            }
        }
        /// <summary>
        /// Reuses the cached stat for the group's key or creates a new one, applies each param's
        /// aggregation, and only if some column changed counts the row, stamps it, caches a deep
        /// copy and pushes it.
        /// </summary>
        public static void Prepare(object row, StatsPrepareInfo statsPrepareInfo, string executionId, Dictionary<string, object> MultiValueProperties)
        {
            Type rowType = row.GetType();
            Type destinationClassType = ReportConfigCache.GetPersistentModelType(statsPrepareInfo.destinationClassName, true);
            MethodInfo callBackMethod = null;
            // A callback is looked up only when both callBackType and methodName are set; it must
            // take one object parameter and is passed to PrepareData for multi-value handling.
            if (!statsPrepareInfo.callBackType.IsNullOrEmpty() && !statsPrepareInfo.methodName.IsNullOrEmpty())
            {
                Type[] paramTypes = new Type[] { typeof(object) };
                var methodInfoType = CompilerHelper.GetBaseClassType(statsPrepareInfo.callBackType);
                callBackMethod = methodInfoType.GetMethod(statsPrepareInfo.methodName, BindingFlags.Instance
                               | BindingFlags.Public | BindingFlags.Static, null,
                                                CallingConventions.Any, paramTypes, null);
            }
            if (destinationClassType == null)
                return;
            // Ordering by key name makes the key independent of insertion order: groupInfo
            // {scopeType:1, scopeId:7, profileId:0} yields the values 0, 7, 1 in that order.
            string cacheKey = statsPrepareInfo.groupInfo.OrderBy(item => item.Key).Select(item => item.Value).ToList().ToJsonString() + "/" + destinationClassType.FullName;
            object destinationRow = null;
            bool isFirst = true;
            // isFirst is false only when an earlier row of this group already left a cached stat;
            // PrepareData passes it to GetMax and GetMin.
            if (statsCaches[executionId].ContainsKey(cacheKey))
            {
                destinationRow = statsCaches[executionId][cacheKey];
                isFirst = false;
            }
            else
                destinationRow = Activator.CreateInstance(destinationClassType);
            bool isPrepared = false;
            // Group values are written onto the destination, converted to each property's type;
            // keys with no matching property and null values are skipped.
            foreach (var keyValue in statsPrepareInfo.groupInfo)
            {
                PropertyInfo propertyInfo = destinationClassType.GetProperty(keyValue.Key);
                if (propertyInfo != null && keyValue.Value != null)
                    propertyInfo.SetValue(destinationRow, Convert.ChangeType(keyValue.Value, propertyInfo.PropertyType));
            }

            foreach (var paramId in statsPrepareInfo.paramsInfo)
            {
                try
                {
                    CrunchedStatSouceMappingConfig info = CrunchedStatSourceMapperProvider.GetAggInfoFromUniqueId(paramId);
                    // A config whose uniqueId equals its groupById and that has no multi-value
                    // column stands for a set of configs; each member in groupByColumns is checked
                    // and applied separately.
                    if (info.uniqueId == info.groupById && info.MultiValueColumnName.IsNullOrEmpty())
                    {
                        foreach (CrunchedStatSouceMappingConfig grpInfo in CrunchedStatSourceMapperProvider.groupByColumns[info.uniqueId])
                        {
                            if (!CheckReportRule(grpInfo, destinationRow, rowType, row))
                            {
                                continue;
                            }
                            // OR-ing the results means one changed column is enough to treat the
                            // row as processed.
                            isPrepared |= PrepareData(row, destinationRow, grpInfo, isFirst, MultiValueProperties, callBackMethod);
                        }

                    }
                    else
                    {
                        if (!CheckReportRule(info, destinationRow, rowType, row))
                        {
                            continue;
                        }
                        isPrepared |= PrepareData(row, destinationRow, info, isFirst, MultiValueProperties, callBackMethod);
                    }
                }
                catch (Exception e)
                {
                    // A failing param is logged and skipped; the other params for this row still
                    // apply.
                    Log.Exception(e);
                }
            }
            // A row that changed nothing is not counted, cached or pushed.
            if (!isPrepared)
                return;
            processedCount[executionId][statsPrepareInfo.destinationClassName]++;
            // scopeType and scopeId must be in groupInfo with values whose text parses as int; a
            // missing key or bad value throws, and the calling Prepare logs it.
            int scopeType = int.Parse(statsPrepareInfo.groupInfo["scopeType"].ToString());
            int scopeId = int.Parse(statsPrepareInfo.groupInfo["scopeId"].ToString());
            destinationClassType?.GetProperty("syncDataUpdateTime")?.SetValue(destinationRow, DateTime.UtcNow);
            destinationClassType?.GetProperty("scopeName")?.SetValue(destinationRow, CrunchedStat.GetScopeName(scopeType, scopeId));
            string scopeString = scopeType.ToString() + '|' + scopeId.ToString();

            // The cache gets a deep copy with profileId set to 0, stored under a key recomputed
            // from the updated groupInfo; that copy, not destinationRow, is what is pushed.
            var row1 = destinationRow.DeepCopy();
            statsPrepareInfo.groupInfo["profileId"] = 0;
            destinationClassType.GetProperty("profileId").SetValue(row1, 0);
            cacheKey = statsPrepareInfo.groupInfo.OrderBy(item => item.Key).Select(item => item.Value).ToList().ToJsonString() + "/" + destinationClassType.FullName;
            statsCaches[executionId][cacheKey] = (ICrunchedStat)row1;
            if (destinationClassType.GetInterfaces().Contains(typeof(ICrunchedStat)))
            {
                // With multi-value entries, each entry is pushed as its own stat instead of the
                // aggregated row; the count is looked up by the type's full name.
                if (MultiValueProperties.Count > 0)
                {
                    foreach (var mvp in MultiValueProperties.Values)
                    {
                        PushToBrowser((ICrunchedStat)mvp, destinationClassType, processedCount[executionId][destinationClassType.FullName], true, true);
                    }
                }
                else
                {
                    PushToBrowser((ICrunchedStat)row1, destinationClassType, processedCount[executionId][destinationClassType.FullName], true, true);
                }
            }
        }
        /// <summary>
        /// Returns true only when the source row satisfies the config's report rules plus any
        /// runtime and callback conditions; a config with a sourceView never matches here.
        /// </summary>
        public static bool CheckReportRule(CrunchedStatSouceMappingConfig info, object destinationRow, Type type, object row)
        {
            if (!info.sourceView.IsNullOrEmpty())
                return false;
            // A copy of reportRules, so runtime and callback conditions apply to this call only and
            // never join the shared config list.
            List<ReportRule> rule = info.reportRules?.ToList();
            if (rule == null) rule = new List<ReportRule>();
            if (!info.toAppendConditions.IsNullOrEmpty())
            {
                // Runtime conditions take their values from the destination stat being built, so
                // the filter on the source row depends on that stat's current property values.
                var runTimeTokenOptions = AppendRunTimeCriteria(destinationRow, info);
                rule.AddRange(CommonUtils.ConvertFitlersToReportRule(runTimeTokenOptions, type.FullName));
            }
            if (info.callBackType != null && info.methodName != null)
            {
                // The callback is invoked as a static method with the destination stat and the
                // config, and must return conditions in the same key-to-list shape as
                // toAppendConditions.
                var ConditionToAdd = (Dictionary<string, List<object>>)info.callBackType.GetMethod(info.methodName).Invoke(null, new object[] { destinationRow, info });
                rule.AddRange(CommonUtils.ConvertFitlersToReportRule(ConditionToAdd, type.FullName));

            }
            bool satisfies = ReportRule.Satisfies(rule, row);
            return satisfies;
        }
        /// <summary>
        /// Ends a run: every cached stat is pushed with forceUpdate, then the run's three
        /// dictionaries are removed, so a later Prepare for the same id needs InitializeCache
        /// again.
        /// </summary>
        public static void InsertAndClearCache(string executionId)
        {
            if (statsCaches.ContainsKey(executionId))
            {
                // The run's own cache is locked as Prepare locks it, so a row being prepared
                // finishes before the caches are pushed and removed.
                lock (statsCaches)
                lock (statsCaches[executionId])
                {
                    PushToBrowser(statsCaches[executionId].Values.ToList(), executionId);
                    if (statsCaches.ContainsKey(executionId)) statsCaches.Remove(executionId);
                    if (processedCount.ContainsKey(executionId)) processedCount.Remove(executionId);
                    if (MultiValuePropertiesCaches.ContainsKey(executionId)) MultiValuePropertiesCaches.Remove(executionId);
                }
            }
        }
        /// <summary>
        /// Applies one aggregation config to the destination and returns true only if the target
        /// column's value changed; a missing target column or any exception returns false.
        /// </summary>
        public static bool PrepareData(object row, object destinationRow, CrunchedStatSouceMappingConfig info,
            bool isFirst, Dictionary<string, object> MultiValueProperties, MethodInfo callBackMethod)
        {
            Type destType = destinationRow.GetType();
            Type sourceType = row.GetType();
            try
            {
                PropertyInfo columnProperty = destType.GetProperty(info.targetColumnName);
                if (columnProperty == null)
                {
                    return false;
                }
                // notModified keeps the starting value for the change check at the end.
                dynamic currentDbValue = Convert.ChangeType(columnProperty.GetValue(destinationRow), columnProperty.PropertyType);
                dynamic notModified = currentDbValue;
                // Multi-value columns are handled wholly by setMultiValueProperties, keyed on the
                // source row's first group-by column, and always count as a change, even when that
                // column is missing.
                if (!info.MultiValueColumnName.IsNullOrEmpty())
                {
                    PropertyInfo property = sourceType.GetProperty(info.groupByColumnName[0]);
                    if (property != null)
                    {
                        object source = property.GetValue(row);
                        UpdateStatsInfo.setMultiValueProperties(info, destinationRow, 1, source, callBackMethod, MultiValueProperties, destType, true);
                    }
                    return true;
                }
                // Count and RowIntCount ignore the source column: each matching row adds one, so 4
                // becomes 5.
                if (info.value.Equals("Count", StringComparison.OrdinalIgnoreCase) || info.value.Equals("RowIntCount", StringComparison.OrdinalIgnoreCase))
                {
                    currentDbValue = ++currentDbValue;   //increment
                }
                else if (info.sourceColumnName != "*")
                {
                    //  Get source property info
                    PropertyInfo property = sourceType.GetProperty(info.sourceColumnName);
                    if (property != null)
                    {
                        object source = property.GetValue(row);
                        // The transformer is a public static method on StatsValueTransformer named
                        // by valueTransformer; if it is missing or throws, the raw value is kept.
                        if (!info.valueTransformer.IsNullOrEmpty())
                        {
                            try
                            {
                                MethodInfo method = typeof(StatsValueTransformer).GetMethod(info.valueTransformer, BindingFlags.Static | BindingFlags.Public);
                                if (method != null)
                                    source = method.Invoke(null, new object[] { source });
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // A null value, raw or transformed, leaves the column unchanged.
                        if (source != null)
                        {
                            if (info.value.Equals("Max", StringComparison.OrdinalIgnoreCase))
                            {
                                // GetMax is closed over the column type and given the source
                                // value, the current value and isFirst.
                                currentDbValue = FindMax.MakeGenericMethod(columnProperty.PropertyType).Invoke(null, new object[] { source, currentDbValue, isFirst });
                            }
                            else if (info.value.Equals("Min", StringComparison.OrdinalIgnoreCase))
                            {
                                currentDbValue = FindMin.MakeGenericMethod(columnProperty.PropertyType).Invoke(null, new object[] { source, currentDbValue, isFirst });
                            }
                            else if (info.value.Equals("Sum", StringComparison.OrdinalIgnoreCase))
                            {
                                // Sum parses the source's text as the column type and adds it, so
                                // an int column at 10 with source "7" becomes 17; other column
                                // types are left as they were, and a parse failure returns false
                                // through the outer catch.
                                if (columnProperty.PropertyType == typeof(long))
                                    currentDbValue += long.Parse(source.ToString());
                                else if (columnProperty.PropertyType == typeof(int))
                                    currentDbValue += int.Parse(source.ToString());
                                else if (columnProperty.PropertyType == typeof(double))
                                    currentDbValue += double.Parse(source.ToString());

                            }
                            else if (info.value.Equals("Group", StringComparison.OrdinalIgnoreCase))
                                currentDbValue = source;
                        }
                    }
                }
                // Update destination Row
                if (!object.Equals(currentDbValue, notModified))
                {
                    // A value that became null is replaced by a default instance of the column
                    // type before conversion.
                    currentDbValue = currentDbValue ?? Activator.CreateInstance(columnProperty.PropertyType);
                    columnProperty.SetValue(destinationRow, Convert.ChangeType(currentDbValue, columnProperty.PropertyType));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Problem in prepare initial sync stats for the " + destType.Name + " from " + sourceType.FullName, true);
            }
            return false;
        }
        /// <summary>
        /// Each entry of toAppendConditions holds a list whose first element is kept as is and
        /// whose element at index 1 names a property of statsObject, replaced by that property's
        /// value: {"k": [a, "scopeId"]} on a stat with scopeId 7 gives {"k": [a, 7]}.
        /// </summary>
        public static Dictionary<string, List<object>> AppendRunTimeCriteria(object statsObject, CrunchedStatSouceMappingConfig crunchedStatSouceMappingConfig)
        {
            Type type = statsObject.GetType();
            Dictionary<string, List<object>> TemCondition = new Dictionary<string, List<object>>();
            Dictionary<string, List<object>> TokenOptions = JsonConvert.DeserializeObject<Dictionary<string, List<object>>>(crunchedStatSouceMappingConfig.toAppendConditions);
            foreach (var tokenOption in TokenOptions)
            {
                string propertyName = tokenOption.Value[1].ToString();
                PropertyInfo property = type.GetProperty(propertyName);
                object resolvedValue = property.GetValue(statsObject);
                TemCondition[tokenOption.Key] = new List<object>() { tokenOption.Value[0], resolvedValue };
            }
            return TemCondition;
        }
        /// <summary>
        /// Force-pushes each stat, using the run's processed count for the stat type's full name.
        /// </summary>
        public static void PushToBrowser(List<ICrunchedStat> crunchedStats, string executionId)
        {
            foreach (var crunchedStat in crunchedStats)
            {
                Type obj = crunchedStat.GetType();
                 PushToBrowser(crunchedStat, obj, processedCount[executionId][obj.FullName], true);
            }
        }
        /// <summary>
        /// Runs the post-collection callback when a config exists for the type, then decides the
        /// dashboard push and persistence; with no config, every call reaches the dashboard but
        /// only forced calls persist.
        /// </summary>
        public static void PushToBrowser(ICrunchedStat crunchedStat, Type type, int processedCount, bool forceUpdate = false, bool isPartial = false)
        {
            var callBack = PostCollectionConfig.GetPostCollectionConfig(type.FullName);
            if (callBack != null)
            {
                PostCollectionConfig.CallBackService(callBack, crunchedStat, isPartial);
            }

            // Unforced calls with a config reach the dashboard only at multiples of updateInterval
            // or at counts listed in updateCount; with interval 10, count 30 pushes and 25 does
            // not unless listed.
            if (!(!forceUpdate && callBack != null && processedCount % callBack.updateInterval != 0)
                    || (!callBack.updateCount.IsNullOrEmpty() && callBack.updateCount.Contains(processedCount)))
            {
                 DashboardStatsCache.PushItem(crunchedStat, true,!forceUpdate, false);
            }
            // Every call in this class passes forceUpdate true, so each push here reaches both the
            // dashboard and the database regardless of persistInterval.
            if ((callBack != null && processedCount % callBack.persistInterval == 0) | forceUpdate)
                  DBService.InsertIfUpdateFails(crunchedStat);
            }

        /// <summary>
        /// Rebuilds stats for each scope id in turn through PrepareAllStatsForScopeId; with no
        /// await inside, the loop runs to the end before the call returns.
        /// </summary>
        public static async void UpdateInitialSyncStats(List<int> scopeIds, List<string> syncSourceToSkip, bool deletePrevStats = true)
        {
            foreach (int scopeId in scopeIds)
            {
                PostCollectionConfig.PrepareAllStatsForScopeId(scopeId, deletePrevStats, syncSourceToSkip);
            }
        }
    }
}

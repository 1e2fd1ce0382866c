/*
 * Finds which report entries for a database view gain or lose objects between the versions before
 * and after a change-tracking run, then records those changes as report history. Compute takes
 * each view with its changed objects and builds primary-key criteria for each object's snapshot
 * summary table. PrepareObjectRowsCache uses GetQuery to build a single SQL condition for the view
 * and fetches matching snapshot rows for each object. It groups their row keys by the values of
 * the view's mapped columns. GetByViewCriteriaKey repeatedly merges those groups until one column
 * set remains, and ComputeForView checks report rules on each version and writes the results. The
 * two public dictionaries hold the state for one view at a time and are reset after each view.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PropertyDescriptorCollectionCache = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache;
using CommonUtils = Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils.CommonUtils;
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Report
{
    /// <summary>
    /// Holds the state for one change-tracking run. Both dictionary fields are filled and read
    /// while a single view is processed.
    /// </summary>
    public class ReportMonitoringView
    {
        /// <summary>
        /// Stands for attributes involved in partial report for a step 
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>> objPrimaryKeyByViewMap;
        /// <summary>
        /// Stands for objects to compute for a step
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> objRowsByPrimaryKeys;

        /// <summary>
        /// Supplies the run's scopeId and startDateTime. Any row version dated before startDateTime
        /// counts as the before-state, and any version at or after it counts as the after-state.
        /// </summary>
        public ChangeTrackSyncInfo changeTrackSyncInfo;
        /// <summary>
        /// Maps a view's full name to the ids of the reports to compute on it. ComputeForView
        /// indexes it by view name, so every view passed to Compute needs an entry. A missing entry
        /// throws, and GetByViewCriteriaKey logs the exception.
        /// </summary>
        public Dictionary<string, List<int>> reportsToCompute;

        /// <summary>
        /// Keeps the run info and report map, and starts both per-view caches empty.
        /// </summary>
        public ReportMonitoringView(ChangeTrackSyncInfo changeTrackSyncInfo, Dictionary<string, List<int>> reportsToCompute)
        {
            this.changeTrackSyncInfo = changeTrackSyncInfo;
            this.reportsToCompute = reportsToCompute;
            this.objPrimaryKeyByViewMap = new Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>>();
            this.objRowsByPrimaryKeys = new Dictionary<string, Dictionary<string, object>>();
        }

        public void Compute(Dictionary<string, Dictionary<string, HashSet<string>>> viewSummaryObjects)
        {
            // Each outer key is a view's full name, and its value maps changed object names to the
            // values passed to GetSnapshotSummaryRows. A failure on one view is logged with that
            // view's name, and the loop moves on to the next view.
            foreach (var viewSummaryObject in viewSummaryObjects)
            {
                try
                {
                    var objectToConvert = viewSummaryObject.Key;
                    // Maps an object-summary table name to primary-key attribute names and their
                    // sets of values. It becomes the WHERE clause built in GetWhereQuery.
                    var viewObjectsToCompute = new Dictionary<string, Dictionary<string, HashSet<object>>>();
                    foreach (var entry in viewSummaryObject.Value)
                    {
                        // Reads the changed summary rows from the object's attribute-history
                        // snapshot, then finds the object-summary table that matches that snapshot
                        // type.
                        var objHistoryTableName = SnapshotConfig.GetSnapshotTableName(entry.Key, SnapshotTable.AttributeHistory);
                        var type = ReportConfigCache.GetPersistentModelType(objHistoryTableName, true);
                        var attrPrimaryKeyValueRows = ReportHistoryManager.GetSnapshotSummaryRows(entry.Key, changeTrackSyncInfo, entry.Value, type);
                        var objectSummaryTable = SnapshotConfig.GetSnapshotTableBySnapshot(type.FullName, SnapshotTable.ObjectSummary);
                        if (viewObjectsToCompute.NotContainsKey(objectSummaryTable))
                            viewObjectsToCompute[objectSummaryTable] = new Dictionary<string, HashSet<object>>();
                        // The version id is left out, so the criteria match every stored version
                        // of an object rather than one version.
                        var primaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeList(objectSummaryTable).
                            Where(attr => attr.attributeName != SnapshotConfig.VERSION_ID).ToList();
                        ChangeTrackMetaInfo.GetCriteria(primaryKeyAttributes, attrPrimaryKeyValueRows, viewObjectsToCompute[objectSummaryTable]);
                    }
                    // PrepareObjectRowsCache fills objRowsByPrimaryKeys, and ComputeForView reads
                    // it later in the same call chain. The fields are reset only after that chain
                    // returns.
                    PrepareObjectRowsCache(viewObjectsToCompute, viewSummaryObject.Value, objectToConvert);
                    // Starting each view with fresh dictionaries keeps rows cached for one view
                    // out of the next view's rule checks.
                    objPrimaryKeyByViewMap = new Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>>();
                    objRowsByPrimaryKeys = new Dictionary<string, Dictionary<string, object>>();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, viewSummaryObject.Key);
                }
            }
        }


        /// <summary>
        /// Prepare the objects to get from database for view in this step
        /// </summary>
        /// <param name="viewObjectsToCompute"></param>
        /// <param name="modifiedReports"></param>
        /// <param name="viewFullName"></param>
        private void PrepareObjectRowsCache(Dictionary<string, Dictionary<string, HashSet<object>>> viewObjectsToCompute, Dictionary<string, HashSet<string>> modifiedReports,
            string viewFullName)
        {
            // Fetches the snapshot rows of every object behind the view. It indexes each row by
            // identifiers plus modification date, then groups those keys into a three-level cache
            // of mapped column names, joined column values, object name and row keys. The cache is
            // then passed on to be merged. Errors for one row or one object are logged and
            // skipped.
            try
            {
                var involvedPersistents = CommonUtils.getTablesUsedInView(viewFullName);
                var objToTableMap = GetObjectTableMapping(involvedPersistents);

                var tableMap = new Dictionary<string, Type>();

                var primaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeList(viewFullName).OrderBy(attribute => attribute.attributeName).ToList(); 
                var objRowsQueryResultForKey = new Dictionary<string, Dictionary<string, object>>();
                var toComputeCache = new Dictionary<string, Dictionary<string, Dictionary<string, HashSet<string>>>>();
                // GetQuery also fills tableMap with the class of each not-null table in the view,
                // so it must run before the loop below. If it returns early, tableMap stays empty
                // and no rows are fetched.
                var queryString = GetQuery(viewObjectsToCompute, tableMap, viewFullName);

                foreach (var entry in tableMap)
                {
                    try
                    {
                        var objName = entry.Key;
                        // objToTableMap is keyed by object-summary snapshot table names. Only
                        // objects whose snapshot table is one of the view's tables get cached.
                        objRowsQueryResultForKey[objName] = new Dictionary<string, object>();
                        var objTableName = SnapshotConfig.GetSnapshotTableName(objName, SnapshotTable.ObjectSummary);
                        var type = ReportConfigCache.GetPersistentModelType(objTableName, true);
                        if (type == null)
                            continue;
                        var classTableName = PersistentManager.NHibernatePersistentManager.GetTableName(type);
                        var sqlQuery = GetSelectCriteria(classTableName) + " " + queryString;
                        // The SQL text is the selected snapshot table's columns followed by the
                        // view query shared by every object. A null result is treated as no rows.
                        var queryResult = DBService.FetchDatabaseItemsForTypeBySqlQuery(type, sqlQuery, entry.Key, 1000)?.ToList();
                        queryResult = queryResult ?? new List<object>();
                        var primaryKeyAttrs = AttributesCache.GetPrimaryKeyAttributeList(objTableName).
                            Where(attr => attr.attributeName != SnapshotConfig.VERSION_ID).ToList() ?? new List<Attributes>();
                        if (objToTableMap.ContainsKey(objTableName))
                        {
                            if (objRowsByPrimaryKeys.NotContainsKey(objName))
                                objRowsByPrimaryKeys[objName] = new Dictionary<string, object>();
                            var viewTableName = objToTableMap[objTableName];
                            // The mapping is sorted by key so that, for the same view, the joined
                            // column-name key and the joined value string come out in the same
                            // order for every object.
                            var objToViewMap = CommonUtils.GetMappingAttribute(viewFullName, objName).OrderBy(attr => attr.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                            var props = PropertyDescriptorCollectionCache.Get(type);
                            if (objToViewMap.Count > 0)
                            {
                                // The mapping's keys joined with "|" become the cache key. For
                                // example, keys customerId and orderId give "customerId|orderId".
                                string mappedPrimaryKey = objToViewMap.Keys.ToList().Join("|");
                                if (toComputeCache.NotContainsKey(mappedPrimaryKey))
                                    toComputeCache[mappedPrimaryKey] = new Dictionary<string, Dictionary<string, HashSet<string>>>();
                                foreach (object row in queryResult)
                                {
                                    try
                                    {
                                        // A row key is the object's identifier values plus "|" and
                                        // its last modification date. For example, "42|2020-01-01
                                        // 10:00" tells apart versions of the same object, and
                                        // ComputeForView parses the date back from the last
                                        // segment.
                                        var primaryKeyValue = ChangeTrackMetaInfo.GetIdentifiersValue(row, primaryKeyAttrs);
                                        var id = props[SnapshotObject.LastModificationDate].GetValue(row);
                                        primaryKeyValue += $"|{id}";
                                        objRowsByPrimaryKeys[objName][primaryKeyValue] = row;
                                        string toDo = string.Empty;
                                        foreach (var objectPropertyName in objToViewMap.Values)
                                        {
                                            // Joins the row's values for the mapped properties
                                            // with "|", in mapping-key order. Mapped values 7 and
                                            // 42 give "7|42". A null value throws here, so only
                                            // that row is skipped and logged.
                                            var objPropertyValue = props.Find(objectPropertyName, false).GetValue(row);
                                            toDo = toDo.IsNullOrEmpty() ? objPropertyValue.ToString() : $"{toDo}|" + objPropertyValue.ToString();
                                        }
                                        if (toComputeCache[mappedPrimaryKey].NotContainsKey(toDo))
                                            toComputeCache[mappedPrimaryKey][toDo] = new Dictionary<string, HashSet<string>>();
                                        if (toComputeCache[mappedPrimaryKey][toDo].NotContainsKey(objName))
                                            toComputeCache[mappedPrimaryKey][toDo][objName] = new HashSet<string>();
                                        toComputeCache[mappedPrimaryKey][toDo][objName].Add(primaryKeyValue);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Exception(ex, row != null ? row.ToJsonString(false) : null);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // Passes the grouped row keys on so that groups with different column sets can be
                // merged.
                GetByViewCriteriaKey(toComputeCache, viewFullName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Prepares compute objects for each report
        /// </summary>
        public void GetByViewCriteriaKey(Dictionary<string, Dictionary<string, Dictionary<string, HashSet<string>>>> toComputeCache, string viewFullName)
        {
            // Merges cache groups that use different view column sets until one group remains. Two
            // values are joined when they agree on every shared column. When the only group left
            // is the merged one, the rules are evaluated. If a pass adds no new column-set key,
            // the method returns without computing anything. With zero or one group, the loop is
            // skipped and computation starts right away.
            try
            {
                // Sets how many source columns may be missing from a target and still allow a
                // merge. It is 0 in the first pass and grows by one each pass. So groups whose
                // columns are all contained in another group are handled first.
                int columnDifference = 0;
                var shouldAssign = true;
                while (toComputeCache.Keys.Count > 1)
                {
                    List<string> keysSnapshot = toComputeCache.Keys.ToList();
                    int totalReportBefore = toComputeCache.Keys.Count;
                    var mergedSourceKeys = new HashSet<string>();
                    foreach (var key in keysSnapshot)
                    {
                        // Empty entries are dropped, so column names are matched by name, not by
                        // their raw position in the key.
                        string[] keyProperties = key.Split("|", StringSplitOptions.RemoveEmptyEntries);
                        foreach (string targetKey in keysSnapshot)
                        {
                            if (targetKey == key)
                                continue;
                            string[] targetKeyProperties = targetKey.Split("|", StringSplitOptions.RemoveEmptyEntries);
                            Dictionary<int, int> mapping = new Dictionary<int, int>();
                            int result = 0;

                            // The merged key is the target's columns followed by the source
                            // columns the target lacks. Source "a|b|d" with target "b|c|a" gives
                            // "b|c|a|d" and a difference of 1.
                            var mergedKey = targetKey;
                            for (int i = 0; i < keyProperties.Length; i++)
                            {
                                // Find the position of the key property in the target key
                                int positionInTarget = Array.IndexOf(targetKeyProperties, keyProperties[i]);
                                if (positionInTarget != -1)
                                {
                                    mapping[i] = positionInTarget;
                                }
                                else
                                {
                                    result++;
                                    mergedKey = $"{mergedKey}|{keyProperties[i]}";
                                }
                            }

                            // The merged key is created before the difference check. So even a
                            // pair that is skipped in this pass adds a new key, and that counts as
                            // progress in the check after the pass.
                            if (toComputeCache.NotContainsKey(mergedKey))
                                toComputeCache[mergedKey] = new Dictionary<string, Dictionary<string, HashSet<string>>>();

                            // A skipped pair does not mark the source key as merged, so the source
                            // stays for a later pass.
                            if (result > columnDifference)
                                continue;

                            // Builds an anchored pattern with the source value placeholders in
                            // target column order, each matching a whole column value. For source
                            // "a|b" and target "b|c|a", the template is
                            // "^::1::(?![^|])[^|]*\|[^|]*\|::0::(?![^|])".
                            var sortedMapping = mapping.OrderBy(prop => prop.Value);

                            StringBuilder regexString = new("^");
                            var previousPosition = 0;
                            foreach (var entry in sortedMapping)
                            {
                                var difference = entry.Value - previousPosition;
                                for (var i = difference; i > 0; i--)
                                {
                                    regexString.Append("[^|]*\\|");
                                }

                                regexString.Append($"::{entry.Key}::(?![^|])");
                                previousPosition = entry.Value;
                            }
                            string template = regexString.ToString();

                            foreach (var entry in toComputeCache[key])
                            {
                                var regexStr = template;
                                // Each source value is split in source column order. Shared
                                // columns fill their placeholders with escaped text, and the
                                // columns the target lacks are collected with a leading "|" to be
                                // appended later.
                                var keyPropertyValue = entry.Key.Split("|", StringSplitOptions.RemoveEmptyEntries);
                                var mergedPropertyValue = string.Empty;

                                for (int i = 0; i < keyPropertyValue.Length; i++)
                                {
                                    if (mapping.ContainsKey(i))
                                    {
                                        regexStr = regexStr.Replace($"::{i}::", Regex.Escape(keyPropertyValue[i]));
                                    }
                                    else
                                        mergedPropertyValue = $"{mergedPropertyValue}|{keyPropertyValue[i]}";
                                }

                                // The regex matches whole column values at the target's positions.
                                // For the template in the comment above and source value "x|y",
                                // "y|q|x" matches but "yy|q|x" does not.
                                Regex reg = new(regexStr, RegexOptions.Compiled);

                                var matchedTargetValues = toComputeCache[targetKey].Where(target => reg.IsMatch(target.Key));

                                foreach (var refKeyValue in matchedTargetValues)
                                {
                                    var targetPrimaryKeyProperties = refKeyValue.Key.Split("|", StringSplitOptions.None);
                                    // The merged value is the target value followed by the
                                    // source's extra columns. With no extra columns, the merged
                                    // key equals the target key. The merged value then equals an
                                    // entry the target already holds, so nothing new is added.
                                    string mergedKey1 = refKeyValue.Key + mergedPropertyValue;

                                    // Only the first source value that matches a merged value
                                    // fills it. The target's entry is passed to Add first, then
                                    // the source's entry.
                                    if (toComputeCache[mergedKey].NotContainsKey(mergedKey1))
                                    {
                                        toComputeCache[mergedKey][mergedKey1] = new Dictionary<string, HashSet<string>>();
                                        toComputeCache[mergedKey][mergedKey1].Add(refKeyValue.Value);
                                        toComputeCache[mergedKey][mergedKey1].Add(entry.Value);
                                    }
                                }
                            }
                            // Reached only for pairs within the allowed difference. The key is
                            // removed after the pass, so later comparisons in this pass still see
                            // it.
                            mergedSourceKeys.Add(key);
                        }
                    }

                    foreach (var mergedSourceKey in mergedSourceKeys)
                        toComputeCache.Remove(mergedSourceKey);

                    columnDifference += 1;

                    var keysAfterCompute = toComputeCache.Keys.ToList();

                    var keysSnapshotNotExistinBeforeCompute = keysAfterCompute.Except(keysSnapshot).ToList();
                    // If the pass added no key that was not there before, merging has stopped
                    // making progress. The loop ends, and shouldAssign blocks the computation.
                    if (keysAfterCompute.Count > 0 && keysSnapshotNotExistinBeforeCompute.Count == 0)
                    {
                        shouldAssign = false;
                        break;
                    }
                }

                if (!shouldAssign)
                    return;
                ComputeForView(toComputeCache, viewFullName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Compute Report History object for this step
        /// </summary>
        /// <param name="toComputeCache"></param>
        /// <param name="viewName"></param>
        private void ComputeForView(Dictionary<string, Dictionary<string, Dictionary<string, HashSet<string>>>> toComputeCache, string viewName)
        {
            // Groups every report's filter rules by the attribute source table they read from. It
            // then, for each merged view key, checks the rules against every cached version of
            // each object, before and after the run start. Each report history records the key as
            // added or removed, its summary row is updated, and the history is stored only when it
            // holds changes.
            var rulesByPropertyCache = new Dictionary<string, Dictionary<int, List<ReportRule>>>();
            foreach (var reportId in reportsToCompute[viewName])
            {
                var config = ReportConfigCache.Get(reportId, 0);
                var rules = Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.CommonUtils.ConvertFitlersToReportRule(config.filters, viewName);
                foreach (var filter in rules)
                {
                    // The attribute source table name is later compared with the object names
                    // stored in the merged cache. Rules are applied only to objects whose name
                    // matches.
                    var attributeTableName = ReportHistoryManager.GetAttributesSource(config.persistentModel, filter.propertyName);
                    if (rulesByPropertyCache.NotContainsKey(attributeTableName))
                        rulesByPropertyCache[attributeTableName] = new Dictionary<int, List<ReportRule>>();

                    if (rulesByPropertyCache[attributeTableName].NotContainsKey(reportId))
                        rulesByPropertyCache[attributeTableName][reportId] = new List<ReportRule>();

                    rulesByPropertyCache[attributeTableName][reportId].Add(filter);
                }

            }
            // Loads the existing summary rows of this scope for the view's reports, keyed by
            // report id.
            Dictionary<int, ReportSummary> reportSummaryForScope = ReportSummary.GetReportSummaryForScopeId(changeTrackSyncInfo.scopeId, reportsToCompute[viewName]);
            var reportHistories = new Dictionary<int, ReportHistory>();

            foreach (var entry in toComputeCache)
            {
                var attrSource = entry.Key;

                foreach (var entry1 in entry.Value)
                {
                    var refPrimaryKey = entry1.Key;


                    // Maps report id to object name to version date to whether that version passed
                    // the report's rules.
                    var rulesPassedOrNot = new Dictionary<int, Dictionary<string, Dictionary<DateTime, bool>>>();
                    foreach (var objCriteria in entry1.Value)
                    {
                        var objTableName = objCriteria.Key;
                        if (rulesByPropertyCache.ContainsKey(objTableName))
                        {
                            foreach (var entry2 in rulesByPropertyCache[objTableName])
                            {
                                var reportId = entry2.Key;
                                var rules = entry2.Value;
                                if (rulesPassedOrNot.NotContainsKey(reportId))
                                    rulesPassedOrNot[reportId] = new Dictionary<string, Dictionary<DateTime, bool>>();
                                if (rulesPassedOrNot[reportId].NotContainsKey(objTableName))
                                    rulesPassedOrNot[reportId][objTableName] = new Dictionary<DateTime, bool>();
                                foreach (var key in objCriteria.Value)
                                {
                                    // The last "|" segment of a row key is the modification date
                                    // that PrepareObjectRowsCache appended.
                                    DateTime id = DateTime.Parse(key.Split("|", StringSplitOptions.None).LastOrDefault());
                                    rulesPassedOrNot[reportId][objTableName][id] = ReportRule.Satisfies(rules, objRowsByPrimaryKeys[objTableName][key]);
                                }

                            }
                        }
                    }
                    // Pairs each merged column name with its value, giving the view-level key that
                    // is recorded as added or removed.
                    var refPrimaryKeyValues = GetMappedPrimaryKeys(attrSource, refPrimaryKey);

                    foreach (var entry2 in rulesPassedOrNot)
                    {
                        var id = entry2.Key;
                        var value = entry2.Value;
                        // The before-state starts as true only if a version older than the run
                        // start exists, so a record seen only after the run start counts as
                        // failing before. The after-state starts as true.
                        bool goldenValue = value.Values.Any(versions => versions.Keys.Any(time => time < changeTrackSyncInfo.startDateTime));
                        // The after-state is the AND over every version at or after the run start.
                        // It stays true when there is no such version.
                        bool silverValue = true;

                        if (reportHistories.NotContainsKey(id))
                            reportHistories[id] = new ReportHistory(changeTrackSyncInfo.scopeId, id);

                        foreach (var entry3 in value)
                        {
                            foreach (var value1 in entry3.Value)
                            {
                                if (value1.Key < changeTrackSyncInfo.startDateTime)
                                    goldenValue = goldenValue && value1.Value;
                                else
                                    silverValue = silverValue && value1.Value;
                            }
                        }
                        // An object that passed before and fails after is removed from the report.
                        // One that failed or did not exist before and passes after is added. If
                        // the states are equal, nothing is recorded.
                        if (goldenValue && !silverValue)
                            reportHistories[id].RemovedObjFromReport(refPrimaryKeyValues);
                        else if (!goldenValue && silverValue)
                            reportHistories[id].AddObjToReport(refPrimaryKeyValues);
                    }
                }
            }

            foreach (var entry in reportHistories)
            {
                ReportSummary summary = null;
                // A report without an existing summary row passes null to UpdateSummaryRow.
                reportSummaryForScope.TryGetValue(entry.Key, out summary);
                ReportSummary.UpdateSummaryRow(summary, entry.Value);
                // The summary is updated for every report touched, but history is written only if
                // objects were added or removed.
                if (entry.Value.addedCount > 0 || entry.Value.removedCount > 0)
                    DBService.Insert(entry.Value);
            }
        }
        /// <summary>
        /// Prepares the report w.r.to the view level primary keys are formed
        /// </summary>
        /// <param name="str1"></param>
        /// <param name="str2"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetMappedPrimaryKeys(string str1, string str2)
        {
            // Pairs names and values by position: "b|c|a" with "1|2|3" gives b=1, c=2, a=3. The
            // value string must have at least as many non-empty parts as the name string.
            var spilitted1 = str1.Split("|", StringSplitOptions.RemoveEmptyEntries);
            var splitted2 = str2.Split("|", StringSplitOptions.RemoveEmptyEntries);
            var result = new Dictionary<string, object>();
            for (int i = 0; i < spilitted1.Length; i++)
                result[spilitted1[i]] = splitted2[i];
            return result;
        }

        /// <summary>
        /// Query to compute object from database
        /// </summary>
        /// <param name="viewObjectsToCompute"></param>
        /// <param name="tableMap"></param>
        /// <param name="persistentModel"></param>
        /// <returns></returns>
        private static string GetQuery(Dictionary<string, Dictionary<string, HashSet<object>>> viewObjectsToCompute, Dictionary<string, Type> tableMap, string persistentModel)
        {
            // Builds the shared SQL condition in several steps. It adds the primary-key criteria
            // to the view's base condition and adds an OR of not-null checks. It then rewrites the
            // view's table names to their object-summary snapshot tables and strips partition_id
            // comparisons. Along the way it records each view table's class in tableMap for the
            // caller. It returns null if the base or key condition is missing.
            var baseQuery = CommonUtils.GetViewConditionQuery(persistentModel);
            if (baseQuery == string.Empty)
            {
                Log.Error($"Base query not found for the view {persistentModel}");
                return null;
            }
            var whereQuery = GetWhereQuery(viewObjectsToCompute);
            if (whereQuery.IsNullOrEmpty())
            {
                Log.Error($"Where query not found for the view {persistentModel}");
                return null;
            }
            /*there could be a problem, where the database could return record  based on alias given 
                     * ex : -> A.a, when using the query run in database directly , it might return both A.(attribute), and an additional result for
                     * <A>.(attribute) where A is the alias name*/
            string query = baseQuery + " \n WHERE ( " + whereQuery + " ) \n AND  (";
            // Counts the conditions added so far, so that " OR " is placed only between them and
            // not after the last one.
            var notNullConditionCount = 0;

            var viewNotNullProperties = CommonUtils.GetViewNotNullProperties(persistentModel);
            var allPropertyCount = viewNotNullProperties.Count;
            // Padding the parentheses with spaces also lets the table-name replacements below
            // match names written right after "(" or right before ")".
            query = query.Replace("(", " ( ");//added space to delete the partition_id condition later
            query = query.Replace(")", " ) ");

            foreach (var entry in viewNotNullProperties)
            {
                try
                {
                    var condition = GetNotNullCondition(entry.Value);
                    query = query + " " + condition;
                    notNullConditionCount = notNullConditionCount + 1;
                    if (notNullConditionCount < allPropertyCount)
                        query += " OR ";
                    // A table with no class name still adds its not-null condition, but it is not
                    // added to tableMap and its name is not rewritten.
                    var className = CommonUtils.getClassNameFromTableName(entry.Key, true);
                    if (className == null)
                    {
                        continue;
                    }
                    tableMap[className] = ReportConfigCache.GetPersistentModelType(className, true);

                    var snapshotTableName = SnapshotConfig.GetSnapshotTableName(className, SnapshotTable.ObjectSummary);
                    var type = ReportConfigCache.GetPersistentModelType(snapshotTableName, true);

                    if (type == null)
                        continue;

                    var snapshotTable = PersistentManager.NHibernatePersistentManager.GetTableName(type);
                    // A table name is replaced only when it stands alone, after a space or line
                    // break and before "." or whitespace. This avoids rewriting longer names that
                    // contain it.
                    query = query.Replace(" " + entry.Key + ".", " " + snapshotTable + ".");
                    query = query.Replace(" " + entry.Key + " ", " " + snapshotTable + " ");
                    query = query.Replace("\n" + entry.Key + " ", "\n" + snapshotTable + " ");
                    query = query.Replace(" " + entry.Key + "\n", " " + snapshotTable + "\n");
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Problem in change the table name : " + entry.Key);
                }
            }

            // Matches an AND or OR followed by a partition_id comparison with a number and an
            // optional type cast, such as "AND t.partition_id = 5". Removing it drops the
            // partition filter from the query.
            string pattern = @"((AND|OR)\s*\(?\w+\.partition_id+\s*(=|>|<|!=)\s*?('?(-?\d+)'?)(::\S+)?\)?)";

            query += ");";
            query = Regex.Replace(query, pattern, "");
            // Undoes the padding, so parentheses go back to being written without spaces around
            // them.
            query = query.Replace(" ( ", "(");
            query = query.Replace(" ) ", ")");

            return query;
        }
        /// <summary>
        /// Query to get Objects from DB
        /// </summary>
        /// <param name="objsToGet"></param>
        /// <returns></returns>
        public static string GetWhereQuery(Dictionary<string, Dictionary<string, HashSet<object>>> objsToGet)
        {
            // Builds one bracketed group for each object-summary table, with an IN clause for each
            // primary-key column joined by AND. The groups are joined by OR. For example, order_id
            // IN ('1','2') for one table and another group for a second table.
            StringBuilder queryBuilder = new StringBuilder();
            foreach (var entry in objsToGet)
            {
                var type = ReportConfigCache.GetPersistentModelType(entry.Key, true);
                var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(type);
                int totalPkCount = entry.Value.Count;
                int pkCount = 0;
                queryBuilder.Append("(");
                foreach (var primarKey in entry.Value)
                {
                    // Attribute names are written in camel case. Here they are turned into
                    // underscore column names before being qualified with the mapped table name.
                    var columnName = StringUtil.CamelCaseToUnderscroreCase(primarKey.Key);
                    queryBuilder.Append($" {tableName}.{columnName} IN {GetInConditionStr(primarKey.Value)} ");
                    pkCount += 1;
                    if (pkCount < totalPkCount)
                        queryBuilder.Append(" AND ");
                }
                queryBuilder.Append(")");
                queryBuilder.Append(" OR ");
            }
            // Drops the trailing " OR " added after the last group.
            queryBuilder.Remove(queryBuilder.Length - 4, 4);
            string result = queryBuilder.ToString();
            if (result.IsNullOrEmpty())
                result = "(" + result + ");";
            return result;
        }
        /// <summary>
        /// Some notify_changes are associated with view itself , it has to be removed as we can't map this with a property in view
        /// </summary>
        /// <param name="involvedPersistents"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetObjectTableMapping(HashSet<string> involvedPersistents)
        {
            // Maps each persistent's object-summary snapshot table name back to the persistent
            // name. Null input gives an empty map, and if two persistents map to the same table,
            // the last one is kept.
            var result = new Dictionary<string, string>();

            foreach (var persistent in involvedPersistents ?? new HashSet<string>())
            {
                string tableName = SnapshotConfig.GetSnapshotTableName(persistent, SnapshotTable.ObjectSummary);
                result[tableName] = persistent;
            }
            return result;
        }

        /// <summary>
        /// Quotes every value as an SQL string literal and doubles embedded single quotes: values 5
        /// and a'b give "('5','a''b')". An empty set gives just ")".
        /// </summary>
        public static string GetInConditionStr(HashSet<object> conditionValues)
        {
            string result = string.Empty;
            foreach (var value in conditionValues)
            {
                if (result == string.Empty)
                    result = "(";
                else
                    result += ",";
                result = result + "'" + value.ToString().Replace("'", "''") + "'";
            }
            result += ")";
            return result;
        }

        /// <summary>
        /// Selects every column of the given table. GetQuery's condition text is appended after it.
        /// </summary>
        public static string GetSelectCriteria(string tableName) => "SELECT " + tableName + ".* ";

        /// <summary>
        /// Joins " ( column IS NOT NULL ) " checks with OR, leaving out any column containing
        /// partition_id. If every column is left out, the result is an empty string.
        /// </summary>
        public static string GetNotNullCondition(HashSet<string> notNullConditions)
        {
            StringBuilder notNullCondition = new StringBuilder();
            var firstItem = true;
            foreach (var entry in notNullConditions)
            {
                if (entry.Contains("partition_id"))
                    continue;
                if (!firstItem)
                    notNullCondition.Append(" OR ");
                notNullCondition.Append(" ( " + entry + " IS NOT NULL ) ");
                firstItem = false;
            }
            return notNullCondition.ToString();
        }
    }

}

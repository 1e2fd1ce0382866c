/*
 * Keeps process-wide static maps that track intermediate views: report id to view name, view name
 * to its IntermediateViewTracker, usage string to the views that feed it, and report id to a
 * merged model for grouped reports. Initialize fills these maps from CacheManager and the
 * database, the lookup methods fall back to the database when a name is not cached, and the insert
 * and remove methods update the maps and the DynamicTableMetaDataInfo rows together.
 * GetIntermediatePersistentModel with a report list searches the cached trackers for a view that
 * can be reused for the same reports, rules, scope and parents, and recreates it before returning.
 * CleanUp drops stale views and removes their trackers, metadata rows and cache entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Logger = Zalmevan.Common.Utils.Log;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Static-only holder; every member reads or writes the shared maps below, so a change made by
    /// one caller is seen by all.
    /// </summary>
    public class IntermediateViewTrackerCache
    {
        /// <summary>
        /// reportId-intermediateViewName map
        /// </summary>
        public static Dictionary<int, string> intermediateViewNames = new Dictionary<int, string>();
        /// <summary>
        ///  intermediateViewName - IntermediateViewTracker map
        /// </summary>
        public static Dictionary<string, IntermediateViewTracker> intermediatePersistentModelToRelation = new Dictionary<string, IntermediateViewTracker>();
        /// <summary>
        ///  usageInfo - tempPersistentModel map
        /// </summary>
        public static Dictionary<string, List<string>> usageInfoToIntermediatePersistentModel = new Dictionary<string, List<string>>();

        /// <summary>
        /// Report id to persistent model name, read by RemoveGroupByColumns only when
        /// addUserDetails is set; Initialize restores it from the
        /// "MergedPersistentModelsForGroupByReports" CacheManager entry.
        /// </summary>
        public static Dictionary<int, string> mergedPersistentModelsForGroupyReports = new Dictionary<int, string>();

        /// <summary>
        /// Method that returns indicating whether given persistentModel is intermediate persistent model or not
        /// </summary>
        /// <param name="persistentModel"></param>
        /// <returns></returns>
        public static bool IsIntermediatePersistentModel(string persistentModel)
        {
            // Membership is checked only against the in-memory tracker map, without any database
            // lookup, so a view that exists in the database but is not cached yet returns false. A
            // name cached with a null tracker, as GetIntermediatePersistentModelInfo can store,
            // still returns true.
            if (persistentModel == null || persistentModel == "") return false;
            else if (intermediatePersistentModelToRelation.ContainsKey(persistentModel))
                return true;
            return false;
        }

        /// <summary>
        /// Method that returns indicating whether given persistentModel is fully same as intermediate persistent model or derived from intermediate persistent model.
        /// For merged dynamic persistent model of string type, this function will read when parent is intermediate view.
        /// </summary>
        /// <param name="persistentModel"></param>
        /// <returns></returns>
        public static bool IsAggregatePersistentModel(string persistentModel)
        {
            // A direct intermediate view returns true at once; otherwise only dynamically created
            // models are considered, and only the first of their parents is tested. For example, a
            // merged model with parents ["IV1", "UserDetails"] returns true when IV1 is cached.
            if (IsIntermediatePersistentModel(persistentModel)) return true;
            else
            {
                if (PersistentModelRelationCache
                .IsDynamicallyCreatedPersistentModel((persistentModel)))
                {
                    var parentPersistentModels = PersistentModelRelationCache
                    .persistentModelToParentPersistentModels[persistentModel];
                    if (IsIntermediatePersistentModel(parentPersistentModels.First()))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// /// Method that returns intermediatePersistentModel with given persistentModel if persistentModel is fully same as intermediate persistent model or derived from intermediate persistent model.
        /// </summary>
        /// <param name="persistentModel"></param>
        /// <returns></returns>
        public static string GetIntermediatePersistentModelWithKnownPersistentModel(string persistentModel)
        {
            // Mirrors IsAggregatePersistentModel but returns the intermediate name itself: the
            // input when it is intermediate, the first parent when that parent is intermediate,
            // otherwise null.
            if (IsIntermediatePersistentModel(persistentModel)) return persistentModel;
            else
            {
                if (PersistentModelRelationCache
                .IsDynamicallyCreatedPersistentModel(persistentModel))
                {
                    var parentPersistentModels = PersistentModelRelationCache
                    .persistentModelToParentPersistentModels[persistentModel];
                    if (IsIntermediatePersistentModel(parentPersistentModels.First()))
                        return parentPersistentModels.First();
                }
            }
            return null;
        }

        /// <summary>
        /// This method will insert usageInfo into dictionary
        /// </summary>
        /// <param name="intermediatePersistentModel"></param>
        /// <param name="usageInfo">Destination intermediate persistent model name:destination column name</param>
        /// <param name="persist">If true usageInfo will be persisted into DB</param>
        public static void InsertUsageInfo(string intermediatePersistentModel, string usageInfo, bool persist = true)
        {
            // Every failure is logged and swallowed, so the caller cannot tell whether the
            // database row or the cache was updated.
            try
            {
                // A null usage is ignored entirely, so nothing is written to the database or to
                // the cache.
                if (usageInfo == null) return;
                if (persist)
                {
                    // Expects "destination:column"; only the first two segments are used. A string
                    // without ':' throws on index [1], which is caught and logged, and the
                    // in-memory map below is then not updated either.
                    string[] usageInfoList = usageInfo.Split(':');
                    // Looks up the metadata row of this view, restricted to the IntermediateView
                    // category.
                    var usageInfoCriterion = new Conjunction()
                                    .Add(Restrictions.Like("persistentModel", intermediatePersistentModel))
                                    .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView));
                    var dynamicTableObj = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(usageInfoCriterion);
                    if (dynamicTableObj != null)
                    {
                        // Replaces the whole persisted usageInfo with a single destination entry,
                        // so the database keeps only the latest usage per view, while the
                        // in-memory map can link several usages to the same view.
                        dynamicTableObj.usageInfo = new Dictionary<string, List<String>>()
                        {
                            { usageInfoList[0], new List<string>() { usageInfoList[1] } }
                        };
                        // When no metadata row exists, nothing is saved, but the in-memory map is
                        // still updated below.
                        DBService.TryInsertOrUpdate(dynamicTableObj);
                    }
                }
                // The view name is appended only once per usage key, so repeated calls with the
                // same pair do not create duplicates.
                if (usageInfoToIntermediatePersistentModel.ContainsKey(usageInfo))
                {
                    if (!usageInfoToIntermediatePersistentModel[usageInfo].Contains(intermediatePersistentModel))
                    {
                        usageInfoToIntermediatePersistentModel[usageInfo].Add(intermediatePersistentModel);
                    }
                }
                else usageInfoToIntermediatePersistentModel.Add(usageInfo, new List<string> { intermediatePersistentModel });
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// This method will insert usageInfo into dictionary
        /// </summary>
        /// <param name="reportDetails"></param>
        /// <param name="usageInfo">Destination intermediate persistent model name:destination column name</param>
        public static void InsertUsageInfo(List<ReportDetails> reportDetails, string usageInfo)
        {
            try
            {
                // Details whose temporary model is not a cached intermediate view are skipped, and
                // every match is persisted through the single-view overload.
                foreach (var detail in reportDetails)
                {
                    if (IsIntermediatePersistentModel(detail.tempPeristentModel))
                        InsertUsageInfo(detail.tempPeristentModel, usageInfo);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// This method will return IntermediateViewTracker of given intermediate persistent model
        /// </summary>
        /// <param name="intermediatePersistentModel"></param>
        /// <returns>IntermediateViewTracker</returns>
        public static IntermediateViewTracker GetIntermediatePersistentModelInfo(string intermediatePersistentModel)
        {
            // Null or empty names return null without touching the cache or the database.
            if (intermediatePersistentModel.IsNullOrEmpty())
                return null;
            IntermediateViewTracker relation = new IntermediateViewTracker();
            if (intermediatePersistentModel.IsNullOrEmpty())
                return relation;
            // A cached entry is returned as it is, even when it is null.
            if (intermediatePersistentModelToRelation.ContainsKey(intermediatePersistentModel))
                relation = intermediatePersistentModelToRelation[intermediatePersistentModel];
            else
            {
                // On a cache miss the tracker is read from the database and cached even when the
                // result is null. Later calls then return null without querying again, and
                // IsIntermediatePersistentModel reports the name as intermediate.
                relation = DBService.FetchDatabaseFirstItem<IntermediateViewTracker>(Restrictions.Eq("persistentModel", intermediatePersistentModel));
                intermediatePersistentModelToRelation[intermediatePersistentModel] = relation;
            }
            return relation;
        }

        /// <summary>
        /// This method will remove given usage info from cache and DB
        /// </summary>
        /// <param name="usageInfos"></param>
        public static void RemoveUsageInfo(List<string> usageInfos)
        {
            try
            {
                // The view names for each usage are collected before the usage key is removed from
                // the map, because GetIntermediatePersistentModel reads that same map. AddRange
                // copies the names out of the stored list.
                List<string> intermediatePersistentModels = new List<string>();
                foreach (var usageInfo in usageInfos)
                {
                    intermediatePersistentModels.AddRange(GetIntermediatePersistentModel(usageInfo));
                    usageInfoToIntermediatePersistentModel?.Remove(usageInfo);
                }

                // Selects the metadata rows of the collected views that still carry a usageInfo
                // and clears it in a single bulk save. A view that was also mapped under another
                // usage keeps that other in-memory mapping, but its persisted usageInfo is
                // cleared.
                var Criteria = new Conjunction()
            .Add(Restrictions.In("persistentModel", intermediatePersistentModels))
            .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView))
            .Add(Restrictions.IsNotNull("usageInfo")); ;
                var dynamicTableObjects = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Criteria).ToList();
                foreach (var dynamicTableObject in dynamicTableObjects)
                {
                    dynamicTableObject.usageInfo = null;
                }
                DBService.BulkInsertOrUpdate(dynamicTableObjects);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }
        /// <summary>
        ///  This method will cache given IntermediateViewTracker object and insert/update same in DB
        /// </summary>
        /// <param name="intermediateViewTracker"></param>
        public static void AddIntermediatePersistentModelInfo(IntermediateViewTracker intermediateViewTracker)
        {
            // The cache is updated before the database write, so if the write throws, the
            // exception is logged and the cache already holds the new tracker.
            try
            {
                // Adds a new entry or overwrites an existing one, so the latest tracker for a name
                // always replaces the earlier one.
                if (!intermediatePersistentModelToRelation.ContainsKey(intermediateViewTracker.persistentModel))
                    intermediatePersistentModelToRelation.Add(intermediateViewTracker.persistentModel, intermediateViewTracker);
                else intermediatePersistentModelToRelation[intermediateViewTracker.persistentModel] = intermediateViewTracker;
                DBService.TryInsertOrUpdate(intermediateViewTracker);
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// This method returns list of intermediate persistent model names of given usageInfo.
        /// </summary>
        /// <param name="usageInfo"></param>
        /// <returns>List of intermediate persistent model names.</returns>
        public static List<string> GetIntermediatePersistentModel(string usageInfo)
        {
            // Returns the stored list itself rather than a copy, so a caller that changes it also
            // changes the cache. An unknown usage gets a new empty list.
            if (usageInfoToIntermediatePersistentModel.ContainsKey(usageInfo))
                return usageInfoToIntermediatePersistentModel[usageInfo];
            return new List<string>();
        }

        /// <summary>
        /// This method returns intermediate persistent model name of given usageInfo.
        /// </summary>
        /// <param name="usageInfo"></param>
        /// <param name="reportId"></param>
        /// <returns>Intermediate persistent model name.</returns>
        public static string GetIntermediatePersistentModel(string usageInfo, int reportId)
        {
            // A view is chosen when the first report id of its tracker equals reportId. For
            // example, usage "X:col" mapped to ["IV1", "IV2"] where IV2 tracks reports [7, 9]
            // returns IV2 for report 7.
            var persistentModels = GetIntermediatePersistentModel(usageInfo);
            foreach (var persistentModel in persistentModels)
            {
                if (intermediatePersistentModelToRelation.ContainsKey(persistentModel) &&
                intermediatePersistentModelToRelation[persistentModel] != null &&
                intermediatePersistentModelToRelation[persistentModel].reports.First() == reportId)
                    return persistentModel;

                // we are removing usage info before the view drop, client shouldn't be facing this menario but this is the fix for that
                if (!intermediatePersistentModelToRelation.ContainsKey(persistentModel))
                {
                    // Loads a name missing from the cache from the database and caches it, even as
                    // null, so each name is queried at most once. The view is still returned when
                    // its first report matches.
                    var relation = DBService.FetchDatabaseFirstItem<IntermediateViewTracker>(Restrictions.Like("persistentModel", persistentModel));
                    intermediatePersistentModelToRelation.Add(persistentModel, relation);
                    if (relation != null && relation.reports.First() == reportId) return persistentModel;
                }
            }
            return null;

        }

        /// <summary>
        /// This method will check whether view with given reports and all report rules combination is already exists in database or not. 
        /// </summary>
        /// <param name="reports">Report ids of the intermediate view.</param>
        /// <param name="allReportRules">All Rules that we are applying, with out any grouping if these parameters already exists we don't need to create the view.</param>
        /// <param name="addUserDetails">Speical case handling, some of reports have that additional user details partial option </param>
        /// <param name="isNotDelegated">check if it's running in delegated context.</param>
        /// <param name="parentPersistentModels">For special case handling, in case of reports have that additional user details partial option we won't have user details in report details so we are adding it seperately.</param>
        /// <param name="scopeDataStr">scope object in json string that we are applying which we need to check whether it exists or not if does we need to create the view</param>
        /// <returns>intermediate persistent model name if view already exists</returns>
        public static string GetIntermediatePersistentModel(List<int> reports, List<ReportRule> allReportRules, bool addUserDetails, bool isNotDelegated = true, List<string> parentPersistentModels = null, string scopeDataStr = null)
        {
            // The candidates are every cached, non-null tracker whose report list is equal to the
            // requested one under ListEquals. The first report id selects the report
            // configuration, so reports must not be empty.
            var possibilities = intermediatePersistentModelToRelation.Values
                  .Where(obj => obj != null && obj.reports.ListEquals(reports))
                  .Select(dict => dict.persistentModel)
                  .ToList();
            ReportConfig reportInfo = ReportConfigCache.Get(reports[0]);
            bool final;
            string selectedPersistentModel = null;
            string key = null;
            // The requested rules are reduced by RemoveGroupByColumns and then compared with the
            // rules stored on each candidate; a null result becomes an empty list.
            var allReportRulesWithOutGroupBy = RemoveGroupByColumns(allReportRules, reportInfo, addUserDetails);
            if (allReportRulesWithOutGroupBy == null)
                allReportRulesWithOutGroupBy = new List<ReportRule>();
            // The scope comes from the given JSON string, or else from the current delegation
            // context. With no scope, an empty ReportRule is added as a marker; with an IN filter,
            // the filter itself is added, so the scope takes part in the rule comparison. Other
            // filter conditions add nothing.
            ScopeData scopeData = DynamicScopeManager.ParseScopeString(scopeDataStr) ?? DelegationContext.GetCurrentContext().scopeData;
            if (scopeData == null)
                allReportRulesWithOutGroupBy.Add(new ReportRule());
            else if (scopeData != null && scopeData.filter.condition == (int)Zalmevan.Common.Constants.ComparisonOperator.IN)
                allReportRulesWithOutGroupBy.Add(scopeData.filter);
            // When running delegated, the rule-based search is skipped and only the fallback from
            // GetIntermediatePersistentModelForUnsaveFilter below is used.
            if (isNotDelegated)
            {
                foreach (var persistentModel in possibilities)
                {
                    final = false;
                    // A candidate's stored rules are JSON; null means the view was created without
                    // rules.
                    var rule = intermediatePersistentModelToRelation[persistentModel].allReportRule;
                    List<ReportRule> listOfReports;
                    listOfReports = rule is null ? null : rule.DeserializeFromJson<List<ReportRule>>();
                    var criteria = new Conjunction()
                                 .Add(Restrictions.Like("persistentModel", persistentModel))
                                 .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView));
                    // Candidates without an IntermediateView metadata row are skipped.
                    var dynamicTableObj = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(criteria);
                    if (dynamicTableObj == null) continue;
                    // The parent list is rewritten so that its first entry is the current
                    // candidate. With addUserDetails and no list given, it becomes [candidate,
                    // Constants.UserDetails]. The caller's list is changed in place, and a list
                    // created here carries over to the next candidate.
                    if (addUserDetails)
                    {
                        // accessing intermediatePersistentModel before accessing merged table, since we are checking whether data is added in info table
                        // this action may add/update the records in tables
                        if (parentPersistentModels == null || (parentPersistentModels != null && parentPersistentModels.Count == 0))
                        {
                            parentPersistentModels = new List<string>() { persistentModel, Constants.UserDetails };
                        }
                        else if (parentPersistentModels != null && !parentPersistentModels.First().Equals(persistentModel))
                        {
                            parentPersistentModels[0] = persistentModel;
                        }
                    }
                    else
                    {
                        if (parentPersistentModels != null && parentPersistentModels.Count > 0)
                        {
                            parentPersistentModels[0] = persistentModel;
                        }

                    }

                    // When the usageInfo has a "dpm" key, the first value of its first entry names
                    // a merged view, which is loaded from the MergedView category; otherwise there
                    // is no merged view.
                    DynamicTableMetaDataInfo mergedDynamicTableObj = dynamicTableObj.usageInfo != null && dynamicTableObj.usageInfo.ContainsKey("dpm") ? DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(new Conjunction().Add(Restrictions.Like("persistentModel", dynamicTableObj.usageInfo.First().Value.First())).Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView))) : null;
                    // A candidate can be reused when it is unused and no parents are required, or
                    // when its merged view is unused and that view's parents equal the requested
                    // parents.
                    if ((dynamicTableObj.usageInfo == null && (parentPersistentModels == null || parentPersistentModels.Count == 0)) ||
                    (mergedDynamicTableObj != null && mergedDynamicTableObj.usageInfo == null &&
                    PersistentModelRelationCache.GetParentPersistentModels(mergedDynamicTableObj.persistentModel).ListEquals(parentPersistentModels)))
                    {
                        if (allReportRulesWithOutGroupBy == null)
                        {
                            if (listOfReports == null)
                                selectedPersistentModel = persistentModel;
                        }
                        // No requested rules match a view stored with no rules; this selection
                        // stands even if the comparison below returns false.
                        if (allReportRulesWithOutGroupBy.Count == 0)
                        {
                            if (listOfReports == null || listOfReports.Count == 0)
                                selectedPersistentModel = persistentModel;
                        }
                        // The rule comparison uses the report configuration of the first report,
                        // so that aggregate and group-by columns are compared the same way as they
                        // were stripped.
                        final = ReportRule.CompareReportRuleLists(allReportRulesWithOutGroupBy, listOfReports, reportInfo);
                        if (final) selectedPersistentModel = persistentModel;
                        // The search stops at the first candidate that gets selected, so the
                        // candidates' order decides the winner when several qualify.
                        if (!selectedPersistentModel.IsNullOrEmpty())
                        {
                            break;
                        }
                    }
                }
            }
            // logic to fetch view from data base if data doesn't exist in the cache
            if (!selectedPersistentModel.IsNullOrEmpty() && intermediateViewNames.ContainsKey(reports.First()))
            {
                var relation = GetIntermediatePersistentModelInfo(intermediateViewNames[reports.First()]);
                if (relation != null)
                {
                    return selectedPersistentModel;
                }
            }
            // Without a rule-based match, the fallback search ignores rules and matches only on
            // usage and parents.
            selectedPersistentModel = selectedPersistentModel.IsNullOrEmpty() ? GetIntermediatePersistentModelForUnsaveFilter(reports, addUserDetails, parentPersistentModels) : selectedPersistentModel;
            // A found view is rebuilt with the full, unstripped rules and the scope string before
            // its name is returned; otherwise the result is null.
            if (!selectedPersistentModel.IsNullOrEmpty())
            {
                // rule check
                IntermediateViewGenerator.RecreateViewOfIntermediatePersistentModel(selectedPersistentModel, allReportRules, scopeDataStr);
                return selectedPersistentModel;
            }
            return null;
        }

        /// <summary>
        /// Uses the same candidates and parent-list rewriting as the rule-based search, but with no
        /// rule comparison. The first candidate that passes the merged-view and parent test is
        /// returned at once; otherwise the first unused candidate seen is returned, and null when
        /// there is none.
        /// </summary>
        public static string GetIntermediatePersistentModelForUnsaveFilter(List<int> reports, bool addUserDetails, List<string> parentPersistentModels = null)
        {
            var possibilities = intermediatePersistentModelToRelation.Values
      .Where(obj => obj != null && obj.reports.ListEquals(reports))
      .Select(dict => dict.persistentModel)
      .CloneByJson();
            List<string> selectedPersistentModels = new List<string>();

            foreach (var persistentModel in possibilities)
            {
                var rule = intermediatePersistentModelToRelation[persistentModel].allReportRule;
                List<ReportRule> listOfReports;
                listOfReports = rule is null ? null : rule.DeserializeFromJson<List<ReportRule>>();
                var criteria = new Conjunction()
                             .Add(Restrictions.Like("persistentModel", persistentModel))
                             .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView));
                var dynamicTableObj = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(criteria);
                if (dynamicTableObj == null) continue;
                // Any candidate with no usageInfo is remembered as a fallback, even if it fails
                // the parent test below.
                if (dynamicTableObj.usageInfo == null) selectedPersistentModels.Add(persistentModel);
                if (addUserDetails)
                {
                    // accessing intermediatePersistentModel before accessing merged table, since we are checking whether data is added in info table
                    // this action may add/update the records in tables
                    if (parentPersistentModels == null || (parentPersistentModels != null && parentPersistentModels.Count == 0))
                    {
                        // The caller's parent list is changed in place, as in the rule-based
                        // search.
                        parentPersistentModels = new List<string>() { persistentModel, Constants.UserDetails };
                    }
                    else if (parentPersistentModels != null && !parentPersistentModels.First().Equals(persistentModel))
                    {
                        parentPersistentModels[0] = persistentModel;
                    }
                }
                else
                {
                    if (parentPersistentModels != null && parentPersistentModels.Count > 0)
                    {
                        parentPersistentModels[0] = persistentModel;
                    }

                }

                // The merged view is looked up by the first value of the first usageInfo entry,
                // only when a "dpm" key is present.
                DynamicTableMetaDataInfo mergedDynamicTableObj = dynamicTableObj.usageInfo != null && dynamicTableObj.usageInfo.ContainsKey("dpm") ? DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(new Conjunction().Add(Restrictions.Like("persistentModel", dynamicTableObj.usageInfo.First().Value.First())).Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView))) : null;
                if ((dynamicTableObj.usageInfo == null && (parentPersistentModels == null || parentPersistentModels.Count == 0)) ||
                (mergedDynamicTableObj != null && mergedDynamicTableObj.usageInfo == null &&
                PersistentModelRelationCache.GetParentPersistentModels(mergedDynamicTableObj.persistentModel).ListEquals(parentPersistentModels)))
                {
                    return persistentModel;
                }
            }
            if (selectedPersistentModels.Count > 0)
                return selectedPersistentModels[0];
            return null;
        }

        /// <summary>
        /// Keeps the rules that can be compared directly: rules on columns of the report's own
        /// persistent model that are neither grouped nor aggregated, plus rules on max or min
        /// aggregate columns. A null input returns null and an empty one returns a new empty list.
        /// </summary>
        public static List<ReportRule> RemoveGroupByColumns(List<ReportRule> allReportRules, ReportConfig reportInfo, bool addUserDetails = true)
        {
            if (allReportRules == null)
                return allReportRules;
            var newAllReportRules = new List<ReportRule>();
            if (allReportRules.Count == 0) return newAllReportRules;
            string persistentModel = null;
            // Chooses the model used to resolve rule attribute ids: the report's own model when it
            // is intermediate or derived from one, then the merged model for grouped reports (only
            // with addUserDetails), then the report's intermediate view name.
            if (IsAggregatePersistentModel(reportInfo.persistentModel))
                persistentModel = reportInfo.persistentModel;
            else if (addUserDetails && mergedPersistentModelsForGroupyReports.ContainsKey(reportInfo.reportId))
                persistentModel = mergedPersistentModelsForGroupyReports[reportInfo.reportId];
            else if (intermediateViewNames.ContainsKey(reportInfo.reportId))
                persistentModel = intermediateViewNames[reportInfo.reportId];
            var attributeCache = new Dictionary<long, Attributes>();
            // If the chosen model has no known type or yields no attributes, the attribute map
            // falls back to the report's configured persistent model.
            if (!persistentModel.IsNullOrEmpty() && ReportConfigCache.GetPersistentModelType(persistentModel) != null)
            {
                attributeCache = AttributesCache.GetAttributesesByIdMap(persistentModel);
            }
            if (attributeCache.Count == 0)
            {
                persistentModel = ReportConfigCache.GetPersistentModel(reportInfo.reportId);
                attributeCache = AttributesCache.GetAttributesesByIdMap(persistentModel);
            }
            bool isReportRuleExists;
            string key = null;
            // remove all columns which are present in allreportRules but whose values aren't shown in report.
            foreach (var rule in allReportRules)
            {
                isReportRuleExists = false;
                // Each aggregate column value is either a single aggregate name, matched by its
                // key, or "aggregate,source", matched by its second part. For example, {"total":
                // "max,sales"} with attribute "sales" sets the key to "total". Matches ignore
                // case.
                if (reportInfo.aggreagateColumns != null && reportInfo.aggreagateColumns.Any() && attributeCache.ContainsKey(rule.id))
                {
                    // Rules whose id is missing from the attribute map skip the aggregate check.
                    key = attributeCache[rule.id].attributeName;
                    foreach (var parts in reportInfo.aggreagateColumns)
                    {
                        var info = parts.Value.Split(',');
                        if (info.Length == 1 && parts.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            isReportRuleExists = true;
                            break;
                        }
                        else if (info.Length > 1 && info[1].Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            isReportRuleExists = true;
                            key = parts.Key;
                            break;
                        }
                    }
                }
                // A rule is kept as a plain column only if its attribute belongs to the report's
                // configured model, is not in groupBy, and is not aggregated. Rules whose id is
                // absent from the attribute map are dropped.
                if (attributeCache.ContainsKey(rule.id) && attributeCache[rule.id].persistentModel.Equals(ReportConfigCache.Get(reportInfo.reportId).persistentModel) && !reportInfo.groupBy.Contains(attributeCache[rule.id].attributeName) && !isReportRuleExists)
                    newAllReportRules.Add(rule);
                if (isReportRuleExists)
                {
                    // The aggregate name is the whole value, or the part before the first comma;
                    // only max and min keep the rule, so "max,sales" keeps it and "sum,sales"
                    // drops it.
                    var aggregate = !reportInfo.aggreagateColumns[key].Contains(",") ? reportInfo.aggreagateColumns[key] : reportInfo.aggreagateColumns[key].Split(',')[0];
                    // if reverse works then remove that column from conditon check otherwise this will be error inside rule.ComparereportRuleLists while comparing column dpi.max with data
                    if (aggregate.EqualsAnyOf("max", "min"))
                        newAllReportRules.Add(rule);
                }
            }
            return newAllReportRules;
        }
        /// <summary>
        /// method to populate all initialize the cache, with intermediate persistent model database info
        /// </summary>
        public static void Initialize()
        {
            // The two report-keyed maps are restored from CacheManager before the try block, and
            // each is replaced by an empty map when its entry is absent.
            intermediateViewNames = (Dictionary<int, string>)CacheManager.Get("IntermediatePersistentModel");
            mergedPersistentModelsForGroupyReports = (Dictionary<int, string>)CacheManager.Get("MergedPersistentModelsForGroupByReports");
            intermediateViewNames ??= new Dictionary<int, string>();
            mergedPersistentModelsForGroupyReports ??= new Dictionary<int, string>();
            // Any database failure is logged and leaves whatever was loaded up to that point.
            try
            {
                // Trackers already cached are kept, and only new names are added from the
                // database.
                var relation = DBService.FetchDatabaseItems<IntermediateViewTracker>();
                foreach (var intermediateView in relation)
                {
                    if (!intermediatePersistentModelToRelation.ContainsKey(intermediateView.persistentModel))
                        intermediatePersistentModelToRelation.Add(intermediateView.persistentModel, intermediateView);
                }
                string usageInfo;
                var usageInfoCriteria = Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView);
                // The usage map is rebuilt from the metadata rows using only the first key and its
                // first value, joined as "key:value" to match the format that InsertUsageInfo
                // expects. Unlike InsertUsageInfo, the name is appended without a duplicate check,
                // so repeated initialization can list the same view twice.
                var usageInfoDictionary = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(usageInfoCriteria);
                foreach (var obj in usageInfoDictionary)
                {
                    if (obj.usageInfo != null)
                    {
                        usageInfo = obj.usageInfo.First().Key + ":" + obj.usageInfo.First().Value.First();
                        if (usageInfoToIntermediatePersistentModel.ContainsKey(usageInfo))
                            usageInfoToIntermediatePersistentModel[usageInfo].Add(obj.persistentModel);
                        else usageInfoToIntermediatePersistentModel.Add(usageInfo, new List<string>() { obj.persistentModel });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }
        /// <summary>
        /// With cleanAll the cutoff is the current time, so every intermediate view created until
        /// now is stale. Otherwise the cutoff is now minus BrowserTabCache.StaleTimeConfig; for
        /// example, a 30-minute setting at 12:00 selects rows created at or before 11:30.
        /// </summary>
        public static void CleanUp(bool cleanAll = true)
        {
            var now = DateTime.UtcNow;
            var staleTime = cleanAll ? now : now.Subtract(BrowserTabCache.StaleTimeConfig);
            var criteria = Restrictions.Conjunction()
                .Add(Restrictions.Le("createdTime", staleTime))
                .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView));
            var staleViews = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(criteria);
            var toBeDroppedTables = new StringBuilder();
            var tablesToBeDropped = new List<string>();
            foreach (var staleview in staleViews)
            {
                // it will remove those view in DEV profile in order to match dev environment, this will effect a little bit of performance as last active time will not, be checked.
                if (staleview.usageInfo != null && AppEnvironment.AppConfig.IsDevMode)
                {
                    // In dev mode a view still in use is cascade-dropped and its usageInfo
                    // cleared, but its row, tracker and cache entries are kept, and it is not
                    // added to the batch below.
                    DBService.CascadeDropView(staleview.viewInfo.tableName);
                    staleview.usageInfo = null;
                    DBService.TryInsertOrUpdate(staleview);
                    continue;
                }
                // The table names are joined with commas so that all stale views are dropped in
                // one DropView call.
                if (toBeDroppedTables.Length > 0) toBeDroppedTables.Append(',');
                toBeDroppedTables.Append(staleview.viewInfo.tableName);
                // The tracker and the attribute caches are removed before the drop, while the
                // usage map is left unchanged by this method.
                intermediatePersistentModelToRelation?.Remove(staleview.persistentModel);
                AttributesCache.RemoveCachesForDynamicPersistentModel(staleview.persistentModel);
                tablesToBeDropped.Add(staleview.persistentModel);
            }
            // The views are dropped and their tracker and metadata rows deleted only when at least
            // one stale view was collected.
            if (tablesToBeDropped.Count > 0)
            {
                DBService.DropView(toBeDroppedTables.ToString());
                DBService.DeleteDatabaseItems<IntermediateViewTracker>(Restrictions.In("persistentModel", tablesToBeDropped));
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.In("persistentModel", tablesToBeDropped));
            }
        }
    }
}

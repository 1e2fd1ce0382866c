/*
 * Collects report, persistent-model, filter and dashboard settings from in-memory caches into one
 * string-keyed dictionary for a client request. GetAllConfigs reads the requested ids from its
 * parameter dictionary, where each list may be a typed list or a JSON array. It resolves each
 * report, the report-group tabs under it and the persistent models it needs, and passes a shared
 * MultiType accumulator through the Load* helpers. Each helper looks up one cache by report id,
 * filter id or persistent model name, records what it finds under a fixed enum name when loadData
 * is true, and also returns the entry wrapped by its key, or null. The dictionaries of loaded
 * reports, models and default filters are passed down so nested loads can skip repeats, and
 * LoadEnumDataInResult flattens the accumulator into the result at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.ReportBoard;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// Holds only static methods and no state of its own; every call works on the caches it reads
    /// and on the dictionaries and MultiType passed in.
    /// </summary>
    public class ReportConfigLoader
    {
        /// <summary>
        /// Recognised keys are persistentModels, reportIds, reportBoardIds, defaultFilterUniqueIds
        /// and filterIdList, and they are handled in that order. Reports come before the model loop
        /// so that each report's persistent model is appended to requiredPersistentModels in time
        /// to be loaded. A null parameter dictionary and any exception that escapes the steps below
        /// both give null.
        /// </summary>
        public static Dictionary<string, object> GetAllConfigs(Dictionary<string, object> requiredParams)
        {
            // The single accumulator for side data. Every helper below writes into it, and it only
            // reaches the result through LoadEnumDataInResult at the end.
            MultiType enumData = new MultiType();

            try
            {
                var result = new Dictionary<string, object>();

                List<string> requiredPersistentModels = new List<string>();
                // Persistent model name mapped to that model's attributes keyed by id. Its keys
                // also serve as the set of models already loaded, so each model's enums are loaded
                // once per call.
                Dictionary<string, Dictionary<long, Attributes>> persistentModels = new Dictionary<string, Dictionary<long, Attributes>>();
                // Filled only for requested models that PersistentModelInfo.Items knows. Parent
                // models and models found through report boards get no entry here.
                Dictionary<string, PersistentModelInfo> persistentModelInfos = new();
                // Report id mapped to its cached config. It also works as the visited set, so each
                // report's default filter and enums are loaded once per call.
                Dictionary<int, ReportConfig> reportConfigIds = new Dictionary<int, ReportConfig>();
                Dictionary<string, Dictionary<long, Attributes>> dpmConfigs = new Dictionary<string, Dictionary<long, Attributes>>();
                Dictionary<int, ReportConfigCache.GroupConfig> reportGroupConfigs = new Dictionary<int, ReportConfigCache.GroupConfig>();
                // Keyed by default filter unique id. Entries come from report queryParams, group
                // tabs of config type 20, board view ids and the explicit defaultFilterUniqueIds
                // list.
                Dictionary<int, ReportsFilter> defaultFilters = new Dictionary<int, ReportsFilter>();
                Dictionary<string, bool> showSourceSeparationForPersistentModels = new Dictionary<string, bool>();
                // Built only from dynamically created persistent models in the model loop below.
                Dictionary<string, List<string>> persistentModelParents = new Dictionary<string, List<string>> { };

                // Returns before any cache is read. To the caller this null looks the same as the
                // null returned after a logged exception.
                if (requiredParams == null)
                {
                    return null;
                }
                // A null value counts the same as an absent key, and the list stays empty.
                if (requiredParams.ContainsKey("persistentModels") && requiredParams["persistentModels"] != null)
                {
                    // The check is an exact type match. When it matches, the caller's own list
                    // object is used, so report models added below are appended to the list the
                    // caller passed in. Any other type goes through the JArray cast, with an empty
                    // list given to ExceptionUtil.JustTry.
                    if (requiredParams["persistentModels"].GetType() == typeof(List<string>))
                        requiredPersistentModels = (List<string>)requiredParams["persistentModels"];
                    else
                        requiredPersistentModels = ExceptionUtil.JustTry(() => ((JArray)requiredParams["persistentModels"]).Select(jv => (string)jv).ToList(), new List<string>());
                }
                // Unlike persistentModels, this key has no null check and no fallback: a null
                // value or one that is neither List<int> nor JArray throws, and the outer catch
                // makes the whole call return null.
                if (requiredParams.ContainsKey("reportIds"))
                {
                    var reportIds = new List<int>();

                    if (requiredParams["reportIds"].GetType() == typeof(List<int>))
                        reportIds = (List<int>)requiredParams["reportIds"];
                    else
                        reportIds = ((JArray)requiredParams["reportIds"]).Select(jv => (int)jv).ToList();
                    foreach (var reportId in reportIds)
                    {
                        // Unknown report ids are logged and skipped, and do not stop the remaining
                        // ids.
                        if (ReportConfigCache.Get(reportId, 0L) == null)
                        {
                            Log.Error($"ReportId {reportId} not found in ReportConfig but requested from ReportConfigLoader from client");
                            continue;
                        }
                        // A repeated report id skips the reload of its filter and enums, but the
                        // model, group and interlink steps below still run for it.
                        if (!reportConfigIds.ContainsKey(reportId))
                        {
                            var reportConfig = ReportConfigCache.Get(reportId, 0L);

                            LoadDefaultFilterFromReportConfig(reportConfig, defaultFilters, enumData);
                            reportConfigIds.Add(reportId, reportConfig);
                            LoadReportBasedEnum(enumData, reportConfig);
                        }
                        // Queues the report's model for the model loop further down. The Contains
                        // check keeps each model name in the list once.
                        if (!requiredPersistentModels.Contains(ReportConfigCache.Get(reportId, 0L).persistentModel))
                        {
                            requiredPersistentModels.Add(ReportConfigCache.Get(reportId, 0L).persistentModel);
                        }
                        // Only reports of type ReportGroup have tabs. A group id of 0 or a group
                        // with no cached config is skipped.
                        if (ReportConfigCache.Get(reportId, 0L).reportType == ProfiledAttributesConfigTypes.ReportGroup)
                        {
                            int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(reportId, 0L));
                            var reportGroupConfig = ReportConfigCache.GetReportGroupConfigForGroupId(groupId);

                            if (groupId != 0 && reportGroupConfig != null)
                            {
                                // The indexer means a group reached by two reports is stored once,
                                // with the later write replacing the earlier one.
                                // LoadConfigTypeIdFromReportGroup still runs for every such
                                // report.
                                reportGroupConfigs[groupId] = reportGroupConfig;
                                LoadConfigTypeIdFromReportGroup(reportGroupConfig, reportConfigIds, persistentModels, defaultFilters, enumData);
                            }
                        }
                        //Interlink process For system report
                        var systemReportConfig = ReportConfigCache.Get(reportId, 0L);
                        // The interlink update runs only when the model name matches a PU rule
                        // pattern, meaning the returned pattern is non-null. Setting
                        // puRuleInterLinkProcess on the returned config makes later passes over
                        // that same object skip the update.
                        string matchedPattern = PuRule.CheckIsPuRulePersitentModel(systemReportConfig.persistentModel);
                        if (matchedPattern != null)
                        {
                            if (!systemReportConfig.puRuleInterLinkProcess)
                            {
                                PuRuleTableCreator.updateRuleBasedReportInterlinksForPuRule(systemReportConfig, matchedPattern);
                                systemReportConfig.puRuleInterLinkProcess = true;
                            }
                        }
                    }
                }

                // Each model is loaded once: its enums, its attributes map, its
                // PersistentModelInfo when registered, and extra data when it was created
                // dynamically.
                if (requiredPersistentModels.Count > 0)
                {
                    foreach (var persistentModel in requiredPersistentModels)
                    {
                        if (!persistentModels.ContainsKey(persistentModel))
                        {
                            // LoadPersistentModelBasedEnum may also pull the model's main report
                            // into reportConfigIds and its default filter into defaultFilters,
                            // which is why both are passed in.
                            LoadPersistentModelBasedEnum(enumData, persistentModel, reportConfigIds, defaultFilters);
                            persistentModels.Add(persistentModel, AttributesCache.GetAttributesesByIdMap(persistentModel));

                            if (PersistentModelInfo.Items.ContainsKey(persistentModel))
                            {
                                persistentModelInfos.Add(persistentModel, PersistentModelInfo.Get(persistentModel));
                            }
                            // Only dynamically created models get the show-source flag and the
                            // parent chain. The AddRange result is assigned back, so
                            // persistentModelParents always holds the value returned by the
                            // extension.
                            if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(persistentModel))
                            {
                                showSourceSeparationForPersistentModels[persistentModel] = PersistentModelRelationCache.GetShowSourceSeparationForPersistentModel(persistentModel);
                                var localPrDPMtoPM = PersistentModelRelationCache.GetParentPersistentModelsFullExpandedForUI(persistentModel);
                                persistentModelParents = persistentModelParents.AddRange(localPrDPMtoPM);

                                // Only the parent list stored under this model's own key is
                                // walked. Parents get enums and attributes, but no
                                // PersistentModelInfo entry and no dynamic-model handling of their
                                // own.
                                if (!localPrDPMtoPM.IsNullOrEmpty() && localPrDPMtoPM.ContainsKey(
                                        persistentModel))
                                {
                                    foreach (var parentPm in
                                             localPrDPMtoPM[persistentModel])
                                    {
                                        if (!persistentModels.ContainsKey(parentPm))
                                        {
                                            LoadPersistentModelBasedEnum(enumData, parentPm, reportConfigIds,
                                                defaultFilters);
                                            persistentModels.Add(parentPm,
                                                AttributesCache.GetAttributesesByIdMap(parentPm));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // This key is read only as a JArray; a typed list or null throws and turns the
                // whole call into null. A board id missing from boardItems also throws at the
                // indexer below, with the same result.
                if (requiredParams.ContainsKey("reportBoardIds"))
                {
                    var reportBoardIds = ((JArray)requiredParams["reportBoardIds"]).Select(jv => (int)jv).ToList();

                    foreach (var reportBoardId in reportBoardIds)
                    {
                        // Two item kinds are handled: Report items whose config is cached, and
                        // Dashboard items found in the dashboards of their serviceId. Every other
                        // item is ignored.
                        foreach (var boardItem in ReportBoard.ReportBoard.boardItems[reportBoardId])
                        {
                            // If item is report
                            if (boardItem.type == (int)ReportBoard.BoardItemType.Report && ReportConfigCache.Get(boardItem.id, 0L) != null)
                            {
                                // Models reached here load their attributes and enums, but they
                                // arrive after the model loop has run, so they get no
                                // PersistentModelInfo entry and no parent data.
                                string pmReportBoard = ReportConfigCache.Get(boardItem.id, 0L).persistentModel;

                                // Load Persistent Models into client-end
                                if (!persistentModels.ContainsKey(pmReportBoard))
                                {
                                    persistentModels.Add(pmReportBoard, AttributesCache.GetAttributesesByIdMap(pmReportBoard));
                                    LoadPersistentModelBasedEnum(enumData, pmReportBoard, reportConfigIds, defaultFilters);
                                }

                                // The same three steps as the reportIds path: default filter,
                                // config, then report enums. The PU rule interlink step is not run
                                // for board reports.
                                if (!reportConfigIds.ContainsKey(boardItem.id))
                                {
                                    var reportConfig = ReportConfigCache.Get(boardItem.id, 0L);

                                    LoadDefaultFilterFromReportConfig(ReportConfigCache.Get(boardItem.id, 0L), defaultFilters, enumData);
                                    reportConfigIds.Add(boardItem.id, ReportConfigCache.Get(boardItem.id, 0L));
                                    LoadReportBasedEnum(enumData, reportConfig);
                                }

                                // Here a group is stored only the first time its id is seen. Its
                                // tabs are walked on every visit either way.
                                if (ReportConfigCache.Get(boardItem.id, 0L).reportType == ProfiledAttributesConfigTypes.ReportGroup)
                                {
                                    int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(boardItem.id, 0L));
                                    var reportGroupConfig = ReportConfigCache.GetReportGroupConfigForGroupId(groupId);

                                    if (groupId != 0 && reportGroupConfig != null && !reportGroupConfigs.ContainsKey(groupId))
                                    {
                                        reportGroupConfigs.Add(groupId, reportGroupConfig);
                                    }
                                    LoadConfigTypeIdFromReportGroup(reportGroupConfig, reportConfigIds, persistentModels, defaultFilters, enumData);
                                }
                                // A positive view id with a cached default filter replaces any
                                // entry already stored under that id. Unlike LoadDefaultFilter,
                                // this path loads no filter-based enums.
                                if (boardItem.viewId > 0 && ReportConfigCache.defaultFilterCache.ContainsKey(boardItem.viewId))
                                {
                                    defaultFilters[boardItem.viewId] = ReportConfigCache.defaultFilterCache[boardItem.viewId];
                                }
                            }
                            // If item is a dashboard
                            else if (boardItem.type == (int)ReportBoard.BoardItemType.Dashboard && DashboardConfigCache.dashboards[(int)boardItem.serviceId].ContainsKey(boardItem.id))
                            {
                                // Dashboards go only into the accumulator, under "dashboards"
                                // keyed by dashboard id, and get no top-level result key of their
                                // own.
                                LoadEnumData("dashboards", boardItem.id, DashboardConfigCache.dashboards[(int)boardItem.serviceId][boardItem.id], enumData);
                            }
                        }
                    }
                }

                // Get defaultFilter Load
                if (requiredParams.ContainsKey("defaultFilterUniqueIds"))
                {
                    var defaultFilterUniqueIds = new List<int>();

                    // The same typed-list-or-JArray handling as reportIds, with no fallback for
                    // other types.
                    if (requiredParams["defaultFilterUniqueIds"].GetType() == typeof(List<int>))
                        defaultFilterUniqueIds = (List<int>)requiredParams["defaultFilterUniqueIds"];
                    else
                        defaultFilterUniqueIds = ((JArray)requiredParams["defaultFilterUniqueIds"]).Select(jv => (int)jv).ToList();
                    foreach (var defaultFilterUniqueId in defaultFilterUniqueIds)
                    {
                        // An id already loaded by a report, a group tab or a board view is left as
                        // it is. An id missing from the cache is skipped without logging.
                        if (!defaultFilters.ContainsKey(defaultFilterUniqueId))
                        {
                            if (ReportConfigCache.defaultFilterCache.ContainsKey(defaultFilterUniqueId))
                            {
                                defaultFilters[defaultFilterUniqueId] = ReportConfigCache.defaultFilterCache[defaultFilterUniqueId];
                            }
                        }
                    }
                }

                // Load FilterIds
                if (requiredParams.ContainsKey("filterIdList"))
                {
                    // Each id is handled as a filter, config type 20, so only its attributes
                    // config and display names are loaded. Nothing is added to defaultFilters.
                    List<int> filterIdList = new List<int>();

                    if (requiredParams["filterIdList"].GetType() == typeof(List<int>))
                        filterIdList = (List<int>)requiredParams["filterIdList"];
                    else
                        filterIdList = ((JArray)requiredParams["filterIdList"]).Select(jv => (int)jv).ToList();
                    foreach (var filterId in filterIdList)
                    {
                        LoadFilterIdBasedEnum(enumData, filterId);
                    }
                }

                // Each collection is added only when non-empty, so an absent key tells the client
                // nothing of that kind was found.
                if (reportConfigIds.Count > 0)
                {
                    result.Add("ReportConfigs", reportConfigIds);
                }
                if (persistentModels.Count > 0)
                {
                    result.Add("PersistentModels", persistentModels);
                }
                // Nothing in this method writes to dpmConfigs, so this key appears only if that
                // changes.
                if (dpmConfigs.Count > 0)
                {
                    result.Add("DpmConfigs", dpmConfigs);
                }
                if (reportGroupConfigs.Count > 0)
                {
                    result.Add("ReportGroupConfig", reportGroupConfigs);
                }
                if (persistentModelInfos.Count > 0)
                {
                    result.Add("PersistentModelInfos", persistentModelInfos);
                }
                if (defaultFilters.Count > 0)
                {
                    result.Add("defaultFilters", defaultFilters);
                }
                if (!showSourceSeparationForPersistentModels.IsNullOrEmpty())
                {
                    result.Add("ShowSourceSeparationForPersistentModels", showSourceSeparationForPersistentModels);
                }
                if (!persistentModelParents.IsNullOrEmpty())
                {
                    result.Add("PersistentModelParents", persistentModelParents);
                }

                // Added on every successful call, whatever was requested.
                result.Add("needRecompute", ComputedLicenseDetails.needRecompute);
                // Runs last so that enums gathered by every step above are included. Any Add
                // failure here is caught by the outer handler and the call returns null.
                LoadEnumDataInResult(result, enumData);
                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        /// <summary>
        /// Copies each enum name and its dictionary object into result with Add. The enum names
        /// used in this class differ from the fixed result keys and from each other across the two
        /// levels, so these adds don't clash; any new enum name has to keep that true. An exception
        /// here is not caught in this method.
        /// </summary>
        public static void LoadEnumDataInResult(Dictionary<string, object> result, MultiType enumData)
        {
            foreach (var obj in enumData.twoLevelData)
            {
                result.Add(obj.Key, obj.Value);
            }

            foreach (var obj in enumData.threeLevelData)
            {
                result.Add(obj.Key, obj.Value);
            }
        }

        /// <summary>
        /// Builds a request for one report (and its parent report when parentReportId is positive)
        /// and merges the answer into result. Existing keys in result are overwritten; a failed
        /// build (null answer) leaves result as it is. filterId and filterIdList are combined, and
        /// filterIds above 0 count. An empty dynamicClass adds no persistent model.
        /// </summary>
        public static void LoadForSelectedColumnList(Dictionary<string, object> result, int reportId, string dynamicClass = "", int filterId = 0, List<int> filterIdList = null, int parentReportId = 0)
        {
            var tempDic = new Dictionary<string, object>();
            var filterIds = new List<int>();
            var reportIds = new List<int>();

            // reportId 7 with parentReportId 3 gives reportIds [7, 3]. A parentReportId of 0 or
            // less sends just [7].
            if (parentReportId > 0)
                reportIds.AddMany(reportId, parentReportId);
            else
                reportIds.Add(reportId);
            // Fresh typed lists pass the exact-type checks in GetAllConfigs, so no JSON parsing
            // happens. Appending the report's model to the persistentModels list only changes this
            // local list.
            tempDic["reportIds"] = reportIds;
            if (!dynamicClass.IsNullOrEmpty())
                tempDic["persistentModels"] = new List<string>() { dynamicClass };
            // Only the single filterId is checked against 0. The entries of filterIdList are
            // appended as given: filterId 5 with filterIdList [5, 9] yields [5, 5, 9], and the
            // repeated 5 simply loads the same entries twice.
            if (filterId > 0)
                filterIds.Add(filterId);
            if (!filterIdList.IsNullOrEmpty())
                filterIds.AddRange(filterIdList);
            if (!filterIds.IsNullOrEmpty())
                tempDic["filterIdList"] = filterIds;
            var reportData = GetAllConfigs(tempDic);

            // A null answer, from an exception or a null request, is replaced by an empty
            // dictionary, so nothing is merged.
            foreach (var KeyValue in reportData ?? new Dictionary<string, object>())
            {
                result[KeyValue.Key] = KeyValue.Value;
            }
        }

        /// <summary>
        /// Config type 10 is the report scope used across this class, and 20 is the filter scope.
        /// Every helper called here catches its own exceptions, so one failing lookup still lets
        /// the later ones run. LoadDynamicColumn is not part of this set.
        /// </summary>
        public static void LoadReportBasedEnum(MultiType enumData, ReportConfig reportConfig)
        {
            LoadIncludedFromDefaultColumns(reportConfig.reportId, 10, true, enumData);
            LoadReportBasedTransformers(reportConfig, true, enumData);
            LoadexcludeAttributesToReports(reportConfig, true, enumData);
            LoadReportBasedAttributesConfig(10, reportConfig.reportId, true, enumData);
            LoadReportsAttributesDisplayName(10, reportConfig.reportId, true, enumData);
            LoadAuditEventById(reportConfig, true, enumData);
            LoadMergedColumn(reportConfig, true, enumData);
            LoadLhsConfigForReportId(reportConfig, enumData);
        }

        /// <summary>
        /// All six helpers catch their own exceptions. LoadPersistentModelInfo is the only one that
        /// uses tempConfigIds and defaulFilters, to pull in the model's main report and that
        /// report's default filter.
        /// </summary>
        public static void LoadPersistentModelBasedEnum(MultiType enumData, string persistentModel, Dictionary<int, ReportConfig> tempConfigIds, Dictionary<int, ReportsFilter> defaulFilters)
        {
            LoadProGroupList(persistentModel, true, enumData);
            LoadPropGroupSelection(persistentModel, true, enumData);
            LoadSyncSource(persistentModel, true, enumData);
            LoadPersistentModelInfo(persistentModel, true, enumData, tempConfigIds, defaulFilters);
            LoadGeoAttributeList(persistentModel, true, enumData);
            LoadGlobalIdentifiersAndReference(persistentModel, true, enumData);
        }
        
        /// <summary>
        /// Uses the same two caches as the report path, but with config type 20 and the filter id
        /// as the inner key.
        /// </summary>
        public static void LoadFilterIdBasedEnum(MultiType enumData, int filterId)
        {
            LoadReportBasedAttributesConfig(20, filterId, true, enumData);
            LoadReportsAttributesDisplayName(20, filterId, true, enumData);
        }
        
        /// <summary>
        /// Walks the group's top-level tabs and then the nested tabs of each, starting the depth
        /// counter at 0. A null group config throws in the foreach and is only logged, and the
        /// caller goes on.
        /// </summary>
        public static void LoadConfigTypeIdFromReportGroup(ReportConfigCache.GroupConfig groupconfig, Dictionary<int, ReportConfig> tempConfigIds, Dictionary<string, Dictionary<long, Attributes>> tempPMs, Dictionary<int, ReportsFilter> defaultFilters, MultiType enumData)
        {
            try
            {
                int count = 0;
                foreach (KeyValuePair<int, ReportConfigCache.ReportGroupTab> tabDetail in groupconfig.tabs)
                {
                    LoadConfigTypeIdsData(tabDetail.Value.configType, tabDetail.Value.configTypeId, tempConfigIds, tempPMs, defaultFilters, enumData);
                    if (!tabDetail.Value.tabs.IsNullOrEmpty())
                        LoadConfigTypeIdFromTabs(tabDetail.Value.tabs, tempConfigIds, tempPMs, defaultFilters, enumData, count);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        /// <summary>
        /// configType 10 treats configTypeId as a report id and 20 as a default filter unique id.
        /// Any other value does nothing. Unlike GetAllConfigs, the report and model enums here are
        /// reloaded even when the report or model was loaded already; LoadEnumData overwrites, so
        /// the repeat stores the same entries again.
        /// </summary>
        public static void LoadConfigTypeIdsData(int configType, int configTypeId, Dictionary<int, ReportConfig> tempConfigIds, Dictionary<string, Dictionary<long, Attributes>> tempPMs, Dictionary<int, ReportsFilter> defaultFilters, MultiType enumData)
        {
            try
            {
                if (configType == 10)
                {
                    if (ReportConfigCache.Get(configTypeId, 0L) != null)
                    {
                        var persistentModel = ReportConfigCache.Get(configTypeId, 0L).persistentModel;

                        // The report's own default filter from queryParams is not loaded on this
                        // path; only LoadReportBasedEnum runs for it.
                        if (tempConfigIds.NotContainsKey(configTypeId))
                            tempConfigIds.Add(configTypeId, ReportConfigCache.Get(configTypeId, 0L));
                        LoadReportBasedEnum(enumData, ReportConfigCache.Get(configTypeId, 0L));

                        // The model gets its attributes map and enums, but no PersistentModelInfo
                        // entry or dynamic-model parents, because those are collected only in
                        // GetAllConfigs' model loop.
                        if (tempPMs.NotContainsKey(persistentModel))
                            tempPMs.Add(persistentModel, AttributesCache.GetAttributesesByIdMap(persistentModel));
                        LoadPersistentModelBasedEnum(enumData, persistentModel, tempConfigIds, defaultFilters);

                        //Interlink process For system report
                        var systemReportConfig = ReportConfigCache.Get(configTypeId, 0L);
                        // The same one-time PU rule interlink step as in GetAllConfigs, keyed on
                        // the puRuleInterLinkProcess flag of the config object.
                        string matchedPattern = PuRule.CheckIsPuRulePersitentModel(systemReportConfig.persistentModel);
                        if (matchedPattern != null)
                        {
                            if (!systemReportConfig.puRuleInterLinkProcess)
                            {
                                PuRuleTableCreator.updateRuleBasedReportInterlinksForPuRule(systemReportConfig, matchedPattern);
                                systemReportConfig.puRuleInterLinkProcess = true;
                            }
                        }
                    }
                }
                else if (configType == 20)
                {
                    // Loads the cached filter and its filter-based enums, unless the id is already
                    // in defaultFilters.
                    LoadDefaultFilter(configTypeId, enumData, defaultFilters);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        /// <summary>
        /// Tabs are processed only while recursionLimit is 5 or less. The counter is raised for
        /// each tab in the loop that has children, not once per level, so later siblings use up the
        /// budget too. Starting from 0, the third tab with children in one list recurses with 3,
        /// and any call that receives 6 loads nothing.
        /// </summary>
        public static void LoadConfigTypeIdFromTabs(Dictionary<int, ReportConfigCache.ReportGroupTab> tabs, Dictionary<int, ReportConfig> tempConfigIds, Dictionary<string, Dictionary<long, Attributes>> tempPMs, Dictionary<int, ReportsFilter> defaultFilters, MultiType enumData, int recursionLimit)
        {
            try
            {
                if (recursionLimit <= 5)
                {
                    foreach (KeyValuePair<int, ReportConfigCache.ReportGroupTab> tabDetail in tabs)
                    {
                        LoadConfigTypeIdsData(tabDetail.Value.configType, tabDetail.Value.configTypeId, tempConfigIds, tempPMs, defaultFilters, enumData);
                        if (!tabDetail.Value.tabs.IsNullOrEmpty())
                        {
                            // The raised value stays raised for the rest of this loop, so it
                            // carries over to later siblings in this list.
                            recursionLimit++;
                            LoadConfigTypeIdFromTabs(tabDetail.Value.tabs, tempConfigIds, tempPMs, defaultFilters, enumData, recursionLimit);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        /// <summary>
        /// Only ids present in defaultFilterCache load. The first stored entry for an id wins, and
        /// the filter's own filterId then has its attributes config and display names loaded under
        /// config type 20.
        /// </summary>
        public static void LoadDefaultFilter(int defaultFilterUniqueId, MultiType enumData, Dictionary<int, ReportsFilter> defaultFilters)
        {
            try
            {
                if (ReportConfigCache.defaultFilterCache.ContainsKey(defaultFilterUniqueId))
                {
                    int keyForDefaultFilterCache = defaultFilterUniqueId;

                    // This check makes a second request for the same id skip the filter-based
                    // enums as well.
                    if (defaultFilters.NotContainsKey(keyForDefaultFilterCache))
                    {
                        defaultFilters.Add(keyForDefaultFilterCache, ReportConfigCache.defaultFilterCache[keyForDefaultFilterCache]);
                        LoadFilterIdBasedEnum(enumData, ReportConfigCache.defaultFilterCache[keyForDefaultFilterCache].filterId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        
        /// <summary>
        /// Reads the default filter id from the report's queryParams. A value Convert.ToInt32
        /// cannot parse throws; the exception is logged and the report keeps loading without its
        /// default filter. A null value converts to 0.
        /// </summary>
        public static void LoadDefaultFilterFromReportConfig(ReportConfig reportConfig, Dictionary<int, ReportsFilter> defaultFilters, MultiType enumData)
        {
            try
            {
                if (!reportConfig.queryParams.IsNullOrEmpty() && reportConfig.queryParams.ContainsKey("defaultFilterUniqueId"))
                {
                    int defaultFilterUniqueId = Convert.ToInt32(reportConfig.queryParams["defaultFilterUniqueId"]);

                    LoadDefaultFilter(defaultFilterUniqueId, enumData, defaultFilters);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns a dictionary keyed by column id, or null when no column matches or anything
        /// throws. A dynamic column of the current microservice is included when its required
        /// global identifiers match the model's global-id keys, or when an attribute of the model
        /// has its column id.
        /// </summary>
        public static object LoadDynamicColumn(ReportConfig reportConfig, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<long, DynamicColumns> includedColumns = new Dictionary<long, DynamicColumns>();
                string microserviceNamedId = "";
                var attributesConfigKeyArray = new List<string>();
                // The column list is chosen by the NameIdentifier of the current product's
                // microservice.
                var currentMicroserviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

                microserviceNamedId = MicroserviceConfigCache.GetMicroserviceById(currentMicroserviceId).NameIdentifier;

                var dynamicColumnsList = DynamicColumnsCache.GetDynamicColumnsList(microserviceNamedId);

                // The indexer throws if the model has no entry in persistentModelToGlobalId; the
                // catch then returns null for the whole call.
                if (!GlobalAttributeReference.persistentModelToGlobalId[reportConfig.persistentModel].IsNullOrEmpty())

                    attributesConfigKeyArray = GlobalAttributeReference.persistentModelToGlobalId[reportConfig.persistentModel].Keys.ToList();
                var attributesConfig = AttributesCache.GetAttributesesByIdMap(reportConfig.persistentModel);

                foreach (var dynamicColumns in dynamicColumnsList)
                {
                    var requiredGlobalIdentifier = dynamicColumns.requiredGlobalIdentifier;

                    // Both lists are sorted and compared element by element, so order doesn't
                    // matter but repeats do: ["b", "a"] matches keys ["a", "b"], while ["a", "a"]
                    // does not match ["a"].
                    if (!attributesConfigKeyArray.IsNullOrEmpty() && requiredGlobalIdentifier.OrderBy(x => x).SequenceEqual(attributesConfigKeyArray.OrderBy(x => x)))
                    {
                        includedColumns.Add(dynamicColumns.columnId, dynamicColumns);
                        if (loadData && enumData != null)
                            LoadEnumData("dynamicColumns", dynamicColumns.columnId, dynamicColumns, enumData);
                        // A column that matches by identifiers skips the attribute check, so it
                        // can't be added twice that way.
                        continue;
                    }
                    if (!attributesConfig.IsNullOrEmpty())
                    {
                        foreach (var attributes in attributesConfig)
                        {
                            // If more than one attribute has this column id, the second Add throws
                            // and the catch returns null for every column.
                            if (attributes.Value.attributeId == dynamicColumns.columnId)
                            {
                                if (loadData && enumData != null)
                                    LoadEnumData("dynamicColumns", dynamicColumns.columnId, dynamicColumns, enumData);
                                includedColumns.Add(dynamicColumns.columnId, dynamicColumns);
                            }
                        }
                    }
                }

                if (!includedColumns.IsNullOrEmpty())
                    return includedColumns;
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// A merged header of the current microservice is included when an attribute of the
        /// report's model, or a dynamic column of the report, has its column id. The result is
        /// keyed by column id, or null when nothing matched or anything threw.
        /// </summary>
        public static object LoadMergedColumn(ReportConfig reportConfig, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<long, MergeColumns> includedColumns = new Dictionary<long, MergeColumns>();
                string microserviceNamedId = "";
                var currentMicroserviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

                microserviceNamedId = MicroserviceConfigCache.GetMicroserviceById(currentMicroserviceId).NameIdentifier;

                // Headers come from MergedHeadersCache.PrepareSubHeaders for the current
                // microservice's NameIdentifier, and dynamic columns from the report id.
                var mergedHeaders = MergedHeadersCache.PrepareSubHeaders(microserviceNamedId);
                var attributesConfig = AttributesCache.GetAttributesesByIdMap(reportConfig.persistentModel);
                var dynamicLariableColumns = DynamicColumnsCache.GetDynamicColumnsByReportId(reportConfig.reportId);

                foreach (var mergedColumns in mergedHeaders)
                {
                    if (!attributesConfig.IsNullOrEmpty())
                    {
                        foreach (var attributes in attributesConfig)
                        {
                            if (attributes.Value.attributeId == mergedColumns.columnId)
                            {
                                if (loadData && enumData != null)
                                    LoadEnumData("mergedColumns", mergedColumns.columnId, mergedColumns, enumData);

                                // Add throws if a header matches more than one attribute. The
                                // catch then returns null for the whole set.
                                includedColumns.Add(mergedColumns.columnId, mergedColumns);
                            }
                        }
                    }

                    // The indexer here, unlike the Add above, lets a header already added through
                    // an attribute be matched again without throwing.
                    if (!dynamicLariableColumns.IsNullOrEmpty())
                    {
                        foreach (var dynamicColumns in dynamicLariableColumns)
                        {
                            if (dynamicColumns.columnId == mergedColumns.columnId)
                            {
                                if (loadData && enumData != null)
                                    LoadEnumData("mergedColumns", mergedColumns.columnId, mergedColumns, enumData);

                                includedColumns[mergedColumns.columnId] = mergedColumns;
                            }
                        }
                    }
                }
                if (!includedColumns.IsNullOrEmpty())
                    return includedColumns;
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the sidebar key from the current product's board id, the Report item type and the
        /// report id, as in "4/T/12" for board 4, type value T and report 12. The config is loaded
        /// only when the sidebar config for the current id is prepared and holds that key. Returns
        /// true whether or not anything was loaded, and false only on an exception.
        /// </summary>
        public static bool LoadLhsConfigForReportId(ReportConfig reportConfig, MultiType enumData)
        {
            try
            {
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                int boardId = MicroserviceConfigCache.GetMicroserviceById(productId).boardId;

                var key = $"{boardId}/{(int)ReportBoard.BoardItemType.Report}/{reportConfig.reportId}";
                string idForLhsConfig = SidebarLinks.GetCurrentIdForGetLhsConfig();

                if (SidebarLinks.IsLhsConfigPrepared(idForLhsConfig))
                {
                    var lhsConfigCache = SidebarLinks.GetLhsConfigCache();

                    if (lhsConfigCache.ContainsKey(key))
                    {
                        LoadEnumData("lhsConfig", key, lhsConfigCache[key], enumData);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Looks up the entry for the report under configType and, with loadData, stores it three
        /// levels deep as includedFromDefaultColumns, then configType, then reportId. Returns
        /// {configType: {reportId: entry}}. An unknown configType throws at the outer indexer and
        /// yields null.
        /// </summary>
        public static object LoadIncludedFromDefaultColumns(int reportId, int configType = 10, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<object, Dictionary<object, object>> result = new Dictionary<object, Dictionary<object, object>>();

                if (ReportsAttributesCache.includedFromDefaultColumns[configType].ContainsKey(reportId))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("includedFromDefaultColumns", configType, reportId, ReportsAttributesCache.includedFromDefaultColumns[configType][reportId], enumData);
                    result[configType] = new Dictionary<object, object>() { { reportId, ReportsAttributesCache.includedFromDefaultColumns[configType][reportId] } };
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Collects operation ids from the report's filters and returns the known audit operations
        /// by id. The result is null when the report has no filters, empty when nothing matches,
        /// and null after any exception, including a duplicate id reaching Add.
        /// </summary>
        public static Dictionary<int, AuditOperation> LoadAuditEventById(ReportConfig reportConfig, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                var filters = reportConfig.filters;
                List<long> operationIds = new List<long>();
                int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

                if (!filters.IsNullOrEmpty())
                {
                    if (filters.ContainsKey("OperationId"))
                    {
                        // The clause is read as a list whose first element selects the form. With
                        // 11, element 1 holds a list of ids; with 0, element 1 is one id; with 3
                        // and element 2 equal to 5, elements 1 and 3 bound an inclusive range.
                        List<object> whereClause = filters["OperationId"].ToJsonString().DeserializeFromJson<List<object>>();
                        if ((long)whereClause[0] == 11L)
                        {
                            operationIds = whereClause[1].ToJsonString().DeserializeFromJson<List<long>>();
                        }
                        else if ((long)whereClause[0] == 0L)
                        {
                            operationIds.Add((long)whereClause[1]);
                        }
                        else if ((long)whereClause[0] == 3L && (long)whereClause[2] == 5L)
                        {
                            // [3, 10, 5, 12] adds 10, 11 and 12. A lower bound above the upper
                            // bound adds nothing.
                            for (long i = (long)whereClause[1]; i <= (long)whereClause[3]; i++)
                                operationIds.Add(i);
                        }
                    }
                    else if (filters.ContainsKey("Operation"))
                    {
                        var operationName = filters["Operation"].ToJsonString().DeserializeFromJson<List<object>>();

                        // With 6 as the first element, every operation of the current product
                        // whose name contains element 1 of the Operation filter is selected.
                        if ((long)operationName[0] == 6L)
                        {
                            var selectedOperations = AuditOperation.itemsById[productId].Values.Where(item => item.operation.Contains((string)filters["Operation"][1]));

                            foreach (var selectedOperation in selectedOperations)
                            {
                                operationIds.Add((long)selectedOperation.operationId);
                            }
                        }
                    }
                    Dictionary<int, AuditOperation> localTempAuditOperationCache = new Dictionary<int, AuditOperation>();
                    foreach (var operationId in operationIds)
                    {
                        // Ids not known for the current product are skipped. The long id is cast
                        // to int for the lookup and for the key.
                        if (AuditOperation.itemsById[productId].ContainsKey((int)operationId))
                        {
                            var operation = AuditOperation.itemsById[productId][(int)operationId];

                            localTempAuditOperationCache.Add((int)operationId, operation);
                            if (loadData && enumData != null)
                                LoadEnumData("auditEventsById", operationId, operation, enumData);
                        }
                    }
                    return localTempAuditOperationCache;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// configType 10 means configTypeId is a report id, and 20 a filter id. With loadData, the
        /// entry is stored under reportBasedAttributesConfig, then configType, then configTypeId.
        /// Returns {configType: {configTypeId: entry}}, or null when absent or on an exception.
        /// </summary>
        public static object LoadReportBasedAttributesConfig(int configType, int configTypeId, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<object, Dictionary<object, object>> result = new Dictionary<object, Dictionary<object, object>>();

                if (ReportsAttributesCache.reportBasedAttributesConfig[configType].ContainsKey(configTypeId))
                {
                    Dictionary<int, Dictionary<string, object>> reportBasedAttributesConfig = ReportsAttributesCache.reportBasedAttributesConfig[configType][configTypeId];

                    if (loadData && enumData != null)
                    {
                        LoadEnumData("reportBasedAttributesConfig", configType, configTypeId, reportBasedAttributesConfig, enumData);
                    }
                    result[configType] = new Dictionary<object, object>() { { configTypeId, reportBasedAttributesConfig } };
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LoadReportBasedAttributesConfig, but reads display-name lists and stores
        /// them under reportsAttributesDisplayNames.
        /// </summary>
        public static object LoadReportsAttributesDisplayName(int configType, int configTypeId, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<object, Dictionary<object, object>> result = new Dictionary<object, Dictionary<object, object>>();

                if (ReportsAttributesCache.reportsAttributesDisplayNames[configType].ContainsKey(configTypeId))
                {
                    Dictionary<int, List<string>> reportsAttributesDisplayName = ReportsAttributesCache.reportsAttributesDisplayNames[configType][configTypeId];

                    if (loadData && enumData != null)
                    {
                        LoadEnumData("reportsAttributesDisplayNames", configType, configTypeId, reportsAttributesDisplayName, enumData);
                    }
                    result[configType] = new Dictionary<object, object>() { { configTypeId, reportsAttributesDisplayName } };
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the whole report-to-transformer map on each call and picks the report's own entry.
        /// It is stored two levels deep under reportBasedTransformerNames, keyed by report id.
        /// </summary>
        public static object LoadReportBasedTransformers(ReportConfig reportConfig, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<object, object> result = new Dictionary<object, object>();

                Dictionary<int, Dictionary<long, ClientTransformer>> reportBasedTransformer = ProfiledReportAttributesCache.GetReportBasedAttributesObject(true);

                if (reportBasedTransformer.ContainsKey(reportConfig.reportId))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("reportBasedTransformerNames", reportConfig.reportId, reportBasedTransformer[reportConfig.reportId], enumData);
                    result[reportConfig.reportId] = reportBasedTransformer[reportConfig.reportId];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Picks the report's entry from ReportAttributesConstraintCache.items and stores it under
        /// excludeAttributesToReports, keyed by report id.
        /// </summary>
        public static object LoadexcludeAttributesToReports(ReportConfig reportConfig, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<object, object> result = new Dictionary<object, object>();

                if (ReportAttributesConstraintCache.items.ContainsKey(reportConfig.reportId))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("excludeAttributesToReports", reportConfig.reportId, ReportAttributesConstraintCache.items[reportConfig.reportId], enumData);
                    result[reportConfig.reportId] = ReportAttributesConstraintCache.items[reportConfig.reportId];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Picks the model's sync source entry and stores it under syncSource, keyed by model name.
        /// </summary>
        public static object LoadSyncSource(string persistentModel, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                if (SyncSourceConfig.ItemsByPersistentModel.ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("syncSource", persistentModel, SyncSourceConfig.ItemsByPersistentModel[persistentModel], enumData);
                    result[persistentModel] = SyncSourceConfig.ItemsByPersistentModel[persistentModel];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads only the PropGroup classification of the attribute group mapping and stores the
        /// model's entry under propGroupList.
        /// </summary>
        public static object LoadProGroupList(string persistentModel, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                var attributesGroupConfigs = AttributesCache.attributesGroupMappingList[GroupClassificationType.PropGroup];

                if (attributesGroupConfigs.ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("propGroupList", persistentModel, AttributesCache.attributesGroupMappingList[GroupClassificationType.PropGroup][persistentModel], enumData);
                    result[persistentModel] = AttributesCache.attributesGroupMappingList[GroupClassificationType.PropGroup][persistentModel];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the PropGroup classification of the group selection cache and stores the model's
        /// entry under propGroupSelection.
        /// </summary>
        public static object LoadPropGroupSelection(string persistentModel, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                if (AttributesCache.attributesGroupSelection[GroupClassificationType.PropGroup].ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                        LoadEnumData("propGroupSelection", persistentModel, AttributesCache.attributesGroupSelection[GroupClassificationType.PropGroup][persistentModel], enumData);
                    result[persistentModel] = AttributesCache.attributesGroupSelection[GroupClassificationType.PropGroup][persistentModel];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the model's PersistentModelInfo wrapped by model name. With loadData, it also
        /// records the info and pulls in the model's main report. The main report is loaded only
        /// when its id is positive, it is cached and it isn't loaded yet; it then goes through the
        /// same three steps as GetAllConfigs' report path. The main report's own model is not
        /// queued.
        /// </summary>
        public static object LoadPersistentModelInfo(string persistentModel, bool loadData = false, MultiType enumData = null, Dictionary<int, ReportConfig> tempConfigIds = null, Dictionary<int, ReportsFilter> defaultFilters = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                if (PersistentModelInfo.Items.ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                    {
                        LoadEnumData("persistentModelInfo", persistentModel, PersistentModelInfo.Items[persistentModel], enumData);
                        int mainReportId = PersistentModelInfo.Items[persistentModel].mainReport;
                        if (mainReportId > 0 && ReportConfigCache.Get(mainReportId, 0L) != null)
                        {
                            if (tempConfigIds.NotContainsKey(mainReportId))
                            {
                                var reportConfig = ReportConfigCache.Get(mainReportId, 0L);

                                LoadDefaultFilterFromReportConfig(reportConfig, defaultFilters, enumData);
                                tempConfigIds.Add(mainReportId, reportConfig);
                                LoadReportBasedEnum(enumData, reportConfig);
                            }
                        }
                    }
                    result[persistentModel] = PersistentModelInfo.Items[persistentModel];
                    return result;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// With loadData, it stores the model's global identifier map under "globaIdentifiers".
        /// Then, for each key, the part before the first ':' is looked up as a global reference,
        /// and the name of that reference's data source is stored under globalReferences. A key
        /// "orders:2" is looked up as "orders"; a key without ':' is used whole.
        /// </summary>
        public static object LoadGlobalIdentifiersAndReference(string persistentModel, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                if (GlobalAttributeReference.persistentModelToGlobalId.ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                    {
                        var globalIdentifierMap = GlobalAttributeReference.persistentModelToGlobalId[persistentModel];
                        var globalIdentifierKeys = globalIdentifierMap.Keys.Select(key => key.Split(':')[0]).ToList();

                        LoadEnumData("globaIdentifiers", persistentModel, globalIdentifierMap, enumData);

                        //load global reference name
                        foreach (var globalIdentifier in globalIdentifierKeys)
                        {
                            var globalReference = DelegationManager.GetGlobalRefrenceByIdentifier(globalIdentifier);
                            if (globalReference != null)
                            {
                                // A reference whose dataSource is null is still recorded, with a
                                // null value.
                                LoadEnumData("globalReferences", globalIdentifier, globalReference.dataSource?.Name, enumData);
                            }
                        }
                    }
                    result[persistentModel] = GlobalAttributeReference.persistentModelToGlobalId[persistentModel];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Picks the model's geo attribute details and stores them under geoAttributesList, keyed
        /// by model name.
        /// </summary>
        public static object LoadGeoAttributeList(string persistentModel, bool loadData = false, MultiType enumData = null)
        {
            try
            {
                Dictionary<string, object> result = new Dictionary<string, object>();

                if (AttributesCache.geoAttributeDetails.ContainsKey(persistentModel))
                {
                    if (loadData && enumData != null)
                    {
                        LoadEnumData("geoAttributesList", persistentModel, AttributesCache.geoAttributeDetails[persistentModel], enumData);
                    }
                    result[persistentModel] = AttributesCache.geoAttributeDetails[persistentModel];
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        
        /// <summary>
        /// Uses the current or default installation product. Ids unknown to that product are
        /// skipped. There is no catch here: a product missing from the cache or a repeated id in
        /// dashboardIds throws to the caller.
        /// </summary>
        public static Dictionary<int, DashboardConfig> GetDashboardConfig(List<int> dashboardIds)
        {
            int productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();

            Dictionary<int, DashboardConfig> dashboardConfigs = new Dictionary<int, DashboardConfig>();

            foreach (int dashboardId in dashboardIds)
            {
                if (DashboardConfigCache.dashboards[productId].ContainsKey(dashboardId))
                {
                    dashboardConfigs.Add(dashboardId, DashboardConfigCache.dashboards[productId][dashboardId]);
                }
            }
            return dashboardConfigs;
        }
        
        /// <summary>
        /// Searches the dashboards of every product. If the same id exists under two products, or
        /// appears twice in dashboardIds, the second Add throws, and with no catch here it reaches
        /// the caller.
        /// </summary>
        public static Dictionary<int, DashboardConfig> GetDashboardConfigWithoutProductCheck(List<int> dashboardIds)
        {
            Dictionary<int, DashboardConfig> dashboardConfigs = new Dictionary<int, DashboardConfig>();
            foreach (int dashboardId in dashboardIds)
            {
                foreach (var microservice in DashboardConfigCache.dashboards)
                {
                    if (microservice.Value.ContainsKey(dashboardId))
                    {
                        dashboardConfigs.Add(dashboardId, microservice.Value[dashboardId]);
                    }
                }
            }
            return dashboardConfigs;
        }
        
        /// <summary>
        /// Creates the outer and middle dictionaries on first use, then sets the value, so a
        /// repeated enumName, key1 and key2 triple keeps the last value written. A null enumData
        /// throws here and is only logged.
        /// </summary>
        public static void LoadEnumData(string enumName, object key1, object key2, object value, MultiType enumData)
        {
            try
            {
                if (enumData.threeLevelData.NotContainsKey(enumName)) enumData.threeLevelData[enumName] = new Dictionary<object, Dictionary<object, object>>();

                if (enumData.threeLevelData[enumName].NotContainsKey(key1)) enumData.threeLevelData[enumName][key1] = new Dictionary<object, object>();

                enumData.threeLevelData[enumName][key1][key2] = value;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The two-level form creates the dictionary for enumName on first use, and the last value
        /// written for a key wins.
        /// </summary>
        public static void LoadEnumData(string enumName, object key1, object value, MultiType enumData)
        {
            try
            {
                if (enumData.twoLevelData.NotContainsKey(enumName)) enumData.twoLevelData[enumName] = new Dictionary<object, object>();

                enumData.twoLevelData[enumName][key1] = value;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Maps each cached report id to its reportName. Unknown ids are skipped, a repeated id
        /// keeps its first name, and any exception, such as a null list, yields an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<int, string> GetReportNameAndDescription(List<int> reportIds)
        {
            try
            {
                Dictionary<int, string> localTempReportNames = new Dictionary<int, string>();

                foreach (var reportId in reportIds)
                {
                    var reportConfig = ReportConfigCache.Get(reportId, 0L);

                    if(reportConfig != null)
                    {
                        if (localTempReportNames.NotContainsKey(reportId))
                        {
                            localTempReportNames[reportId] = reportConfig.reportName;
                        }
                    }
                }
                return localTempReportNames;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new Dictionary<int, string>();
            }
        }
    }
}

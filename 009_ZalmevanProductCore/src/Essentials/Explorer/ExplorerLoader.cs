/*
 * Builds static in-memory caches of explorer configurations from the sheets of one explorer.xls
 * workbook, and records which reports and dashboards each loaded explorer depends on. LoadExplorer
 * reads the sheets in a fixed order. Sub-categories come first. Then tab mappings and explorer
 * headers create ExplorerConfig entries, the four tab-view sheets attach per-tab configs, and
 * activity, stat and table rows are added by explorerId. Each explorer collected from the mapping
 * or header sheets then gets its module and scope and runs ComputeDependentItems. loadLhsConfig
 * finally regroups the tabs of explorers whose explorerId is 0 by lhsId into a second cache, and
 * GetExplorer reads the main cache.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zalmevan.ProductCore.Essentials.Explorer
{
    public class Explorer
    {
        /// <summary>
        /// Keyed by explorerId. It is static and nothing here clears it, so each LoadExplorer call
        /// merges into existing entries instead of replacing them; a second load appends its tabs
        /// to lists that are already filled.
        /// </summary>
        public static Dictionary<int, ExplorerConfig> explorerCache = new Dictionary<int, ExplorerConfig>();
        /// <summary>
        /// Filled only by loadLhsConfig and keyed by lhsId; each value holds the tab objects with
        /// that lhsId and, at most, that lhsId's view config.
        /// </summary>
        public static Dictionary<int, ExplorerLHSConfig> explorerLHSCache = new Dictionary<int, ExplorerLHSConfig>();
        /// <summary>
        /// SubCategoryConfig rows keyed by lhsId, where the last row for an lhsId wins. The four
        /// tab-view sheet callbacks read it, so it must be filled before they run.
        /// </summary>
        public static Dictionary<int, Object> subCategory = new Dictionary<int, Object>();
        /// <summary>
        /// module and scopeType are stamped onto each explorer collected during this load just
        /// before its dependencies are computed. An exception inside a row callback is logged and
        /// affects only that row. Any other exception ends the whole load and skips later sheets,
        /// dependency computation and loadLhsConfig.
        /// </summary>
        public static void LoadExplorer(ModulesEnum module, int scopeType, String configDirectory)
        {

            // Holds the explorers whose dependencies are computed at the end. LhsMapping adds an
            // explorer once per mapping row, while the Explorer sheet adds it only when it creates
            // it, so the list can hold the same object several times.
            List<ExplorerConfig> loadingObjects = new List<ExplorerConfig>();
            try
            {
                string excelPath = $"{configDirectory}/explorer.xls";

                ExcelLoader.LoadExcelSheet1<SubCategoryConfig>(excelPath, sheetName: "SubCategoryConfig", callbackWithMissingProps: (subConfig, metaprops) =>
                {
                    try
                        {
                        // The entry is overwritten on the next line either way, so a repeated
                        // lhsId keeps only its last row.
                        if (!subCategory.ContainsKey(subConfig.lhsId)) subCategory[subConfig.lhsId] = new SubCategoryConfig();

                        subCategory[subConfig.lhsId] = subConfig;
                        return true;
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, $"explorer-SubCategoryConfig:{subConfig}");
                        }
                        // Reached only after the row's handling threw and was logged.
                        return false;
                });
                
                // Runs before the Explorer sheet. An explorer can therefore exist with tabs while
                // its title, explorerId and other header fields stay at their defaults until its
                // Explorer row is read. Each row appends a new LHSTab whose lhsType stays 0 until
                // a tab-view sheet matches it.
                ExcelLoader.LoadExcelSheet1<LhsMapping>(excelPath, "LhsMapping", lhsConfig =>
                {
                    try
                    {
                        if (explorerCache.NotContainsKey(lhsConfig.explorerId)) explorerCache[lhsConfig.explorerId] = new ExplorerConfig();
                        loadingObjects.Add(explorerCache[lhsConfig.explorerId]);
                        if (explorerCache[lhsConfig.explorerId].lhsTab == null) explorerCache[lhsConfig.explorerId].lhsTab = new List<ExplorerConfig.LHSTab>();
                        var LHSTab1 = new ExplorerConfig.LHSTab();
                        LHSTab1.lhsId = lhsConfig.lhsId;
                        LHSTab1.displayName = lhsConfig.displayName;
                        LHSTab1.description = lhsConfig.description;
                        LHSTab1.icon = lhsConfig.icon;
                        LHSTab1.maintainLastView = lhsConfig.maintainLastView;
                        explorerCache[lhsConfig.explorerId].lhsTab.Add(LHSTab1);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-lhsConfig:{lhsConfig}");
                    }
                    return false;
                });
                ExcelLoader.LoadExcelSheet1<ExplorerView>(excelPath, "Explorer", null, (explorerConfig, metaProps) =>
                {
                    try
                    {
                        // Explorers created by LhsMapping are already in loadingObjects, so only
                        // explorers first seen here are added.
                        if (explorerCache.NotContainsKey(explorerConfig.explorerId))
                        {
                            explorerCache[explorerConfig.explorerId] = new ExplorerConfig();
                            loadingObjects.Add(explorerCache[explorerConfig.explorerId]);
                        }

                        explorerCache[explorerConfig.explorerId].title = explorerConfig.title;
                        // The explorerId property is set only here. An explorer created by
                        // LhsMapping without an Explorer row keeps explorerId 0 even though its
                        // cache key differs, and both loadLhsConfig and the dependency source id
                        // read this property.
                        explorerCache[explorerConfig.explorerId].explorerId = explorerConfig.explorerId;
                        explorerCache[explorerConfig.explorerId].description = explorerConfig.description;
                        explorerCache[explorerConfig.explorerId].syncJobs = explorerConfig.syncJobs;
                        explorerCache[explorerConfig.explorerId].managementActionsTabIds = explorerConfig.managementActionsTabIds;
                        explorerCache[explorerConfig.explorerId].isCompactLHS = explorerConfig.isCompactLHS;
                        explorerCache[explorerConfig.explorerId].applyLoggedInUserFilter = explorerConfig.applyLoggedInUserFilter;
                        explorerCache[explorerConfig.explorerId].delegationControls = explorerConfig.delegationControls;

                    return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-explorerConfig:{explorerConfig}");
                    }
                    return false;
                });

                // The four tab-view sheets follow one pattern. Each explorer gets an lhsTabConfig
                // dictionary, and each of its tabs whose lhsId matches the row gets a view type (1
                // tree view, 2 ps object, 4 quick view, 3 drill-down) and the row as its config.
                // The sub-category for that lhsId is attached when one was loaded. The same row
                // object is shared by all explorers that have a tab with that lhsId. Because the
                // sheets run in this order, an lhsId present in several sheets ends with the
                // drill-down type and config.
                ExcelLoader.LoadExcelSheet1<LhsConfigTreeView>(excelPath, sheetName: "LhsConfigTreeView", callbackWithMissingProps: (treeViewConfig, metaProps) =>
                {
 

                    try
                    {
                        foreach (var explorer in explorerCache)
                        {
                            // Created even for explorers with no matching tab, so after any row of
                            // this sheet the dictionary is non-null but may be empty.
                            if (explorer.Value.lhsTabConfig == null) explorer.Value.lhsTabConfig = new Dictionary<int, object>();

                            // lhsTab is only set by the LhsMapping sheet. An explorer created from
                            // the "Explorer" sheet alone has a null list here and is skipped.
                            foreach (var lhsTab in explorer.Value.lhsTab ?? new List<ExplorerConfig.LHSTab>())
                            {
                                if (lhsTab.lhsId == treeViewConfig.lhsId)
                                {
                                    lhsTab.lhsType = 1;
                                    if (subCategory.ContainsKey(treeViewConfig.lhsId))
                                    {
                                        // The cast holds because subCategory is only ever given
                                        // SubCategoryConfig values in this code.
                                        treeViewConfig.subCategoryConfig = (SubCategoryConfig)subCategory[treeViewConfig.lhsId];
                                    }
                                    explorer.Value.lhsTabConfig[treeViewConfig.lhsId] = treeViewConfig;
                                    
                                }
                            }
                        }
                    return true;
                    }catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-treeViewConfig:{treeViewConfig}");
                    }
                    return false;
                });
                ExcelLoader.LoadExcelSheet1<LhsConfigPsObject>(excelPath, "LhsConfigPsObject", psObjectConfig =>
                {
                    try
                    {
                        foreach (var explorer in explorerCache)
                        {
                            if (explorer.Value.lhsTabConfig == null) explorer.Value.lhsTabConfig = new Dictionary<int, object>();

                            foreach (var lhsTab in explorer.Value.lhsTab ?? new List<ExplorerConfig.LHSTab>())
                            {
                                if (lhsTab.lhsId == psObjectConfig.lhsId)
                                {
                                    lhsTab.lhsType = 2;
                                    if (subCategory.ContainsKey(psObjectConfig.lhsId))
                                    {
                                        psObjectConfig.subCategoryConfig = (SubCategoryConfig)subCategory[psObjectConfig.lhsId];
                                    }
                                    explorer.Value.lhsTabConfig[psObjectConfig.lhsId] = psObjectConfig;
                                }
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-psObjectConfig:{psObjectConfig}");
                    }
                    return false;
                });
                ExcelLoader.LoadExcelSheet1<LhsQuickView>(excelPath, "LhsQuickView", qvObjectConfig =>
                {
                    try
                    {
                        foreach (var explorer in explorerCache)
                        {
                            if (explorer.Value.lhsTabConfig == null) explorer.Value.lhsTabConfig = new Dictionary<int, object>();

                            foreach (var lhsTab in explorer.Value.lhsTab ?? new List<ExplorerConfig.LHSTab>())
                            {
                                if (lhsTab.lhsId == qvObjectConfig.lhsId)
                                {
                                    lhsTab.lhsType = 4;
                                    if (subCategory.ContainsKey(qvObjectConfig.lhsId))
                                    {
                                        qvObjectConfig.subCategoryConfig = (SubCategoryConfig)subCategory[qvObjectConfig.lhsId];
                                    }
                                    explorer.Value.lhsTabConfig[qvObjectConfig.lhsId] = qvObjectConfig;
                                }
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-qvObjectConfig:{qvObjectConfig}");
                    }
                    return false;
                });
                ExcelLoader.LoadExcelSheet1<LhsConfigDrillDown>(excelPath, "LhsConfigDrillDown", drillDownConfig =>
                {
                    try
                    {
                        foreach (var explorer in explorerCache)
                        {
                            if (explorer.Value.lhsTabConfig == null) explorer.Value.lhsTabConfig = new Dictionary<int, object>();

                            foreach (var lhsTab in explorer.Value.lhsTab ?? new List<ExplorerConfig.LHSTab>())
                            {
                                if (lhsTab.lhsId == drillDownConfig.lhsId)
                                {
                                    lhsTab.lhsType = 3;
                                    if (subCategory.ContainsKey(drillDownConfig.lhsId))
                                    {
                                        drillDownConfig.subCategoryConfig = (SubCategoryConfig)subCategory[drillDownConfig.lhsId];
                                    }
                                    explorer.Value.lhsTabConfig[drillDownConfig.lhsId] = drillDownConfig;
                                }
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-drillDownConfig:{drillDownConfig}");
                    }
                    return false;
                });
                // Matched on the explorerId property, which is set by the Explorer sheet, not on
                // the cache key.
                ExcelLoader.LoadExcelSheet1<ActivityConfig>(excelPath, sheetName: "ActivityConfig", callbackWithMissingProps: (activityConfig, metaProps) =>
                {


                    try
                    {
                        foreach (var explorer in explorerCache)
                        {
                            if (explorer.Value.activityConfig == null) explorer.Value.activityConfig = new List<Dictionary<string, object>>();
                            // Comma-separated integers, e.g. "3,7" becomes [3, 7]. Parsing repeats
                            // for each cached explorer before the id check and is skipped when the
                            // cache is empty. A non-numeric piece throws on the first pass, so the
                            // row is logged and no activity is added for it.
                            if (!string.IsNullOrEmpty(activityConfig.specificAttributes)) activityConfig.specificAttributesList = activityConfig.specificAttributes.Split(",").Select(x => int.Parse(x)).ToList();
                            if (explorer.Value.explorerId == activityConfig.explorerId)
                            {
                                // Stored as a loosely typed dictionary; ComputeDependentItems
                                // reads back the "reportId" entry with an (int) cast.
                                var activity = new Dictionary<string, object>();
                                activity["reportId"] = activityConfig.reportId;
                                activity["allowDefaultView"] = activityConfig.allowDefaultView;
                                activity["specificAttributesList"] = activityConfig.specificAttributesList;
                                activity["filters"] = activityConfig.filters;
                                activity["showAsStat"] = activityConfig.showAsStat;
                                activity["displayName"] = activityConfig.displayName;
                                activity["icon"] = activityConfig.icon;
                                activity["queryRule"] = activityConfig.queryRule;
                                explorer.Value.activityConfig.Add(activity);
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-activityConfig:{activityConfig}");
                    }
                    return false;
                });
                ExcelLoader.LoadExcelSheet1<StatMapping>(excelPath, sheetName: "StatMapping", callbackWithMissingProps: (statConfig, metaProps) =>
                {
                    try
                    {
                        // Uses the indexer, so a row whose explorerId was not created by an
                        // earlier sheet throws KeyNotFoundException and is logged and skipped.
                        // Rows are keyed by clientMappingId, which ComputeDependentItems treats as
                        // a dashboard id, and a repeated id keeps the last row.
                        if (explorerCache[statConfig.explorerId].statConfig == null) explorerCache[statConfig.explorerId].statConfig = new Dictionary<int, StatMapping>();

                        explorerCache[statConfig.explorerId].statConfig[statConfig.clientMappingId] = statConfig;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-statConfig:{statConfig}");
                    }
                    return false;
                }); 
                ExcelLoader.LoadExcelSheet1<TableMapping>(excelPath, sheetName: "TableMapping", callbackWithMissingProps: (tableConfig, metaProps) =>
                {
                    try
                    {
                        if (explorerCache[tableConfig.explorerId].tableConfigs == null) explorerCache[tableConfig.explorerId].tableConfigs = new Dictionary<int, TableConfig>();

                        // Uses the same lookup rule as StatMapping, keyed by id with the later row
                        // winning. Storing a TableMapping in a TableConfig dictionary means
                        // TableMapping is a TableConfig.
                        explorerCache[tableConfig.explorerId].tableConfigs[tableConfig.id] = tableConfig;
                        return true;
                    }catch (Exception ex)
                    {
                        Log.Exception(ex, $"explorer-tableConfig:{tableConfig}");
                    }
                    return false;
                }); 

                // Runs after all sheets, so the activity, stat, table and tab configs are in place
                // before dependencies are computed. A throw here, such as a non-numeric report id
                // key, leaves the remaining explorers uncomputed and skips loadLhsConfig.
                foreach (var rb in loadingObjects)
                {

                    rb.module = module;
                    rb.scopeType = scopeType;
                    rb.ComputeDependentItems(BoardItemPartitionType.Default);
                }
                // Must follow the tab-view sheets, since it copies the lhsTabConfig entries they
                // created.
                loadLhsConfig(); 

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Copies the tabs of the explorer with explorerId 0 into a cache keyed by lhsId. A tab
        /// with no view config gets no config entry; other errors are logged.
        /// </summary>
        public static void loadLhsConfig()
        {
            try
            {
                foreach (var explorer in explorerCache)
                {
                    // This tests the property set from the Explorer sheet, so it also picks up
                    // explorers known only from LhsMapping.
                    if(explorer.Value.explorerId == 0)
                    {
                        foreach (var lhsTab in explorer.Value.lhsTab ?? new List<ExplorerConfig.LHSTab>())
                        {

                            if (explorerLHSCache.NotContainsKey(lhsTab.lhsId))
                            {
                                explorerLHSCache[lhsTab.lhsId] = new ExplorerLHSConfig();
                                explorerLHSCache[lhsTab.lhsId].lhsTab = new List<ExplorerConfig.LHSTab>();
                            }
                            // LHSTab does not override Equals, so this is a reference check.
                            // Calling loadLhsConfig again does not add the same tab object twice,
                            // but a reloaded tab object with the same lhsId is added.
                            if (!explorerLHSCache[lhsTab.lhsId].lhsTab.Contains(lhsTab))
                            {
                                explorerLHSCache[lhsTab.lhsId].lhsTab.Add(lhsTab);
                            }

                            if (explorerLHSCache[lhsTab.lhsId].lhsTabConfig == null) explorerLHSCache[lhsTab.lhsId].lhsTabConfig = new Dictionary<int, object>();
                            // Only the config keyed by this tab's own lhsId is copied. When
                            // several explorers with id 0 have that tab, the one enumerated last
                            // overwrites the others.
                            if (explorer.Value.lhsTabConfig != null && explorer.Value.lhsTabConfig.TryGetValue(lhsTab.lhsId, out var tabConfig))
                                explorerLHSCache[lhsTab.lhsId].lhsTabConfig[lhsTab.lhsId] = tabConfig;
                        }
                    }
                }
            }catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Returns null after logging an error when the id is not cached, so callers must check for
        /// null.
        /// </summary>
        public static ExplorerConfig GetExplorer(int id)
        {
            if (explorerCache.TryGetValue(id, out var explorerConfig))
                return explorerConfig;

            Log.Error($"Explorer config not found, Id:{id}");
            return null;
        }
    }
    /// <summary>
    /// Per-lhsId grouping built by loadLhsConfig; lhsTabConfig is only written under the same lhsId
    /// as its outer key.
    /// </summary>
    public class ExplorerLHSConfig
    {
        public List<ExplorerConfig.LHSTab> lhsTab { get; set; }
        public Dictionary<int, Object> lhsTabConfig { get; set; }
    }
    /// <summary>
    /// One explorer's configuration assembled from several sheets. Which lists and dictionaries
    /// stay null depends on which sheets had rows for it, so readers must expect nulls.
    /// </summary>
    public class ExplorerConfig : IFeatureType
    {
        public ModulesEnum module { get; set; }
        /// <summary>
        /// LoadExplorer assigns it a non-null value for each explorer it collects.
        /// </summary>
        public virtual int? scopeType { get; set; }
        public int explorerId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public List<string> syncJobs { get; set; }
        public List<int> managementActionsTabIds { get; set; }
        public bool isCompactLHS { get; set; }
        public List<string> delegationControls { get; set; } = null;
        public bool applyLoggedInUserFilter { get; set; } = false;

        public List<LHSTab> lhsTab { get; set; }
        
        /// <summary>
        /// Keyed by lhsId. The values are the row objects of the tab-view sheets
        /// (LhsConfigTreeView, LhsConfigPsObject, LhsQuickView or LhsConfigDrillDown), which
        /// ComputeDependentItems tells apart by type test.
        /// </summary>
        public Dictionary<int, Object> lhsTabConfig { get; set; }
        public class LHSTab
        {
            public int lhsId { get; set; }
            /// <summary>
            /// 0 until a tab-view sheet matches the tab, then 1, 2, 4 or 3 according to the last
            /// sheet that matched.
            /// </summary>
            public int lhsType { get; set; }
            public string displayName { get; set; }
            public Object description { get; set; }
            public string icon { get; set; }
            public bool maintainLastView { get; set; }
        }
        public FeatureType GetFeatureType() => FeatureType.ExplorerView;
        public List<Dictionary<string, object>> activityConfig { get; set; } = null;
        public Dictionary<int, StatMapping> statConfig { get; set; } = null;
        public Dictionary<int, TableConfig> tableConfigs { get; set; }
        
        /// <summary>
        /// Collects the report and dashboard ids this explorer uses and persists them as its
        /// dependents for the given partition. Dashboards referenced from tables or stats are
        /// expanded into their reports, but only dashboards that DashboardHelper resolves
        /// successfully are recorded. Example: an activity with reportId 12, a table row with
        /// configType 1001 and configTypeId 30, and a stat with clientMappingId 5 whose dashboard
        /// yields {12, 40} give ReportView {12, 30, 40} and Dashboard {5}.
        /// </summary>
        public virtual void ComputeDependentItems(BoardItemPartitionType partitionType)
        {
            HashSet<int> reportIdsSet = new HashSet<int>();
            HashSet<int> dashboardIdsSet = new HashSet<int>();
            if (activityConfig != null && activityConfig.Count != 0)
            {
                foreach (var config in activityConfig)
                {
                    if (config != null)
                    {
                        // The (int) cast unboxes the stored value, so reportId must have been
                        // stored as an int; null entries in the list are skipped.
                        reportIdsSet.Add((int)config["reportId"]);
                    }
                }
            }
            if (tableConfigs?.Any() == true)
            {
                foreach (var tableConfig in tableConfigs.Values)
                {
                    // configType 1001 names a report directly; 1002 names a dashboard whose
                    // reports are pulled in.
                    if (tableConfig.configType == 1001)
                    {
                        reportIdsSet.Add(tableConfig.configTypeId);
                    }
                    if (tableConfig.configType == 1002)
                    {
                        (bool success, HashSet<int> reportIds) = DashboardHelper.GetReportIdsFromDashboard(tableConfig.configTypeId);
                        if (success)
                        {
                            dashboardIdsSet.Add(tableConfig.configTypeId);
                            reportIdsSet.UnionWith(reportIds);
                        }
                    }
                    if (tableConfig.attributeSpecificReportMapping?.Any() == true)
                    {
                        foreach (var reportId in tableConfig.attributeSpecificReportMapping.Keys)
                        {
                            // Mapping keys are strings. int.Parse throws on a non-numeric key, and
                            // nothing in this method catches it.
                            reportIdsSet.Add(int.Parse(reportId));
                        }
                    }
                }
            }
            if (statConfig?.Any() == true)
            {
                foreach (var dashboardConfig in statConfig.Values)
                {
                    // The stat mapping key doubles as the dashboard id.
                    int dashboardId = System.Convert.ToInt32(dashboardConfig.clientMappingId);
                    (bool success, HashSet<int> reportIds) = DashboardHelper.GetReportIdsFromDashboard(dashboardId);
                    if (success)
                    {
                        dashboardIdsSet.Add(dashboardId);
                        reportIdsSet.UnionWith(reportIds);
                    }
                }
            }
            // Drill-down configs match none of these type tests and add no ids.
            if (lhsTabConfig?.Any() == true)
            {
                foreach (var lhsConfigEntry in lhsTabConfig.Values)
                {
                    if (lhsConfigEntry is LhsConfigPsObject psObjectConfig)
                    {
                        if (psObjectConfig.lhsMainReportId != 0)
                            reportIdsSet.Add(psObjectConfig.lhsMainReportId);
                        if (psObjectConfig.subCategoryConfig?.configTypeId != null && psObjectConfig.subCategoryConfig.configTypeId != 0)
                            reportIdsSet.Add(psObjectConfig.subCategoryConfig.configTypeId);
                    }
                    if ( lhsConfigEntry is LhsQuickView qvConfig)
                    {
                        if (qvConfig.lhsMainReportId != 0)
                            reportIdsSet.Add(qvConfig.lhsMainReportId);
                        if (qvConfig.subCategoryConfig?.configTypeId != null && qvConfig.subCategoryConfig.configTypeId != 0)
                            reportIdsSet.Add(qvConfig.subCategoryConfig.configTypeId);
                    }
                    if (lhsConfigEntry is LhsConfigTreeView treeViewConfig)
                    {
                        if (treeViewConfig.lhsMainReportId != 0)
                            reportIdsSet.Add(treeViewConfig.lhsMainReportId);
                        if (treeViewConfig.baseReportId != 0)
                            reportIdsSet.Add(treeViewConfig.baseReportId);
                    }
                }
            }

            Dictionary<FeatureType, HashSet<int>> boardTypeVsBoardItemId = new Dictionary<FeatureType, HashSet<int>>();
            // Zero ids from unset fields are dropped here rather than at each Add.
            boardTypeVsBoardItemId[FeatureType.ReportView] = reportIdsSet.Where(x => x != 0).ToHashSet();
            boardTypeVsBoardItemId[FeatureType.Dashboard] = dashboardIdsSet.Where(x => x != 0).ToHashSet();

            // The source id is the explorerId property, not the cache key.
            BoardItemDependentBuilder.CreateForPartition(partitionType)
                .ForSource(FeatureType.ExplorerView, explorerId)
                .SetDependents(boardTypeVsBoardItemId)
                .Persist();
        }
    }
    /// <summary>
    /// Row shape of the Explorer sheet; its fields are copied one by one onto the cached
    /// ExplorerConfig.
    /// </summary>
    public class ExplorerView
    {
        public int explorerId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public List<string> syncJobs { get; set; }
        public List<int> managementActionsTabIds { get; set; }
        public bool isCompactLHS { get; set; }
        public List<string> delegationControls { get; set; } = null;
        public bool applyLoggedInUserFilter { get; set; } = false;
    }
}

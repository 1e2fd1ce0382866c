/*
 * Loads role-template configuration from named Excel sheets into in-memory caches, one
 * TemplateLoader per TemplateType, indexed both by module category and by delegation id. Sheets
 * are read in a fixed order because each later sheet attaches its rows to objects created by the
 * earlier ones: categories, then tabs, templates, filter categories and source-board rules. Tabs
 * that point at another tab are held back and expanded at the end by copying the referenced tab's
 * values, templates and filter categories. Dynamic updates can later add tabs and filter
 * categories to the same caches, and the static readers return filtered or JSON-copied views of
 * the category cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.Delegation.Roles;

public class TemplateLoader
{
    /// <summary>
    /// Indexed as delegation id, then module category id, then tab id. It holds the same Tab
    /// instances as templateCache, so a template added through one index is visible through the
    /// other.
    /// </summary>
    public Dictionary<int, Dictionary<int, Dictionary<int, RoleTemplateCategory.Tab>>> delegationIdtoTabs = new();
    /// <summary>
    /// Keyed by moduleCategoryId; each category owns its tabs, and each tab owns its templates and
    /// filter categories.
    /// </summary>
    public Dictionary<int, RoleTemplateCategory> templateCache = new();
    public Dictionary<int, List<DelegationFilterCategory>> delegationFilterCategory = new();
    /// <summary>
    /// Created together with the matching delegationFilterCategory entry, so both dictionaries
    /// always share the same delegation-id keys.
    /// </summary>
    public Dictionary<int, List<string>> delegationFilterClasses = new();

    /// <summary>
    /// Tabs whose refTab is set are parked here by AddOrUpdate(Tab) until ExpandRefTabs runs.
    /// </summary>
    public List<RoleTemplateCategory.Tab> tempRefTabs = new List<RoleTemplateCategory.Tab>();

    /// <summary>
    /// Keyed by the integer value of TemplateType.
    /// </summary>
    private static Dictionary<int, TemplateLoader> templatesByType = new Dictionary<int, TemplateLoader>();

    /// <summary>
    /// An existing loader for the type is reused, so loading another file for the same type merges
    /// into the current caches instead of starting empty.
    /// </summary>
    public static void Load(string configFile, TemplateType type)
    {
        if (!templatesByType.ContainsKey((int)type))
            templatesByType[(int)type] = new TemplateLoader();
            
        templatesByType[(int)type].Load(configFile);
    }


    /// <summary>
    /// Returns null when no loader exists for the type. GetTemplatesByProductId uses the Roles
    /// loader without a null check, so Roles must be loaded or updated first.
    /// </summary>
    public static TemplateLoader Get(TemplateType type)
    {
        return templatesByType.ContainsKey((int)type) ? templatesByType[(int)type] : null;
    }

    
    /// <summary>
    /// Only tempRefTabs is reset, so reference tabs come from this file alone. The sheet order
    /// matters: AddOrUpdate(Tab) indexes templateCache by category id and throws
    /// KeyNotFoundException if that category was not loaded first.
    /// </summary>
    public void Load(string configFile)
    {
        tempRefTabs = new List<RoleTemplateCategory.Tab>();
        ExcelLoader.LoadExcelSheet1<RoleTemplateCategory>(configFile, "Categories", AddOrUpdate);
        ExcelLoader.LoadExcelSheet1<RoleTemplateCategory.Tab>(configFile, "Tabs", AddOrUpdate);
        ExcelLoader.LoadExcelSheet1<ManagementProfileDetail>(configFile, "Templates", AddOrUpdate);
        ExcelLoader.LoadExcelSheet1<DelegationFilterCategory>(configFile, "DelegationFilterCategories", AddOrUpdate);
        // Must follow the Tabs sheet, because AddSourceConfig writes into the sourceBoardConfig
        // that tab registration creates.
        ExcelLoader.LoadExcelSheet1<SourceBoardConfig>(configFile, "sourceBoardConfig", AddSourceConfig);
        // Expansion runs last so the referenced tabs already hold their templates and filter
        // categories.
        ExceptionUtil.Try(() => ExpandRefTabs());
    }

    /// <summary>
    /// Creates the loader when the type was never loaded, so dynamic tabs can be registered before,
    /// or without, any Excel load.
    /// </summary>
    public static void UpdateDynamicDelegationTab(TemplateType type, List<RoleTemplateCategory.Tab> Tabs)
    {
        if (!templatesByType.ContainsKey((int)type))
            templatesByType[(int)type] = new TemplateLoader();
        
        templatesByType[(int)type].UpdateDelegationTabs(Tabs);
    }

    public void ExpandRefTabs()
    {
        foreach (var tab in tempRefTabs)
        {
            if (tab.refTab != null)
            {
                // refTab[0] is read as a category id and refTab[1] as a tab id; for example [3, 7]
                // resolves to templateCache[3].tabs[7]. A shorter list or a missing key throws.
                var registeredTab = templateCache[tab.refTab[0]].tabs[tab.refTab[1]];
                // Also clears refTab, so the AddOrUpdate call below registers the tab normally
                // instead of parking it again.
                tab.FillNullValuesFrom(registeredTab);
                AddOrUpdate(tab);
                foreach (var template in registeredTab.templates)
                {
                    // Copies are re-pointed at this tab's category and tab ids so they attach here
                    // and not to the referenced tab. They keep their own delegationId, so they are
                    // indexed under that id.
                    ManagementProfileDetail tempTemplate = template.DeepCopy();
                    tempTemplate.moduleCategoryId = tab.moduleCategoryId;
                    tempTemplate.tabId = tab.tabId;
                    AddOrUpdate(tempTemplate);
                }
                foreach (var filterCategory in registeredTab.filterCategories)
                {
                    DelegationFilterCategory tempFilterCategory = filterCategory.DeepCopy();
                    tempFilterCategory.moduleCategoryId = tab.moduleCategoryId;
                    tempFilterCategory.tabId = tab.tabId;
                    AddOrUpdate(tempFilterCategory);
                }
            }
        }
    }

    public bool AddOrUpdate(RoleTemplateCategory templateCategory)
    {
        // Stores the incoming category when none, or only null, is cached under its id.
        if (!templateCache.TryGetValue(templateCategory.moduleCategoryId, out var category) || category == null)
        {
            templateCache[templateCategory.moduleCategoryId] = templateCategory;
        }
        else
        {
            bool isAnyTabsAdded = false;
            // Moves the cached category's tabs into the incoming one; TryAdd keeps the incoming
            // tab when both have the same tab id.
            foreach (var (id, Tab) in category.tabs)
            {
                if (templateCategory.tabs.TryAdd(id, Tab))
                {
                    isAnyTabsAdded=true;
                }
            }
            // When nothing was moved, the cached category is kept and the incoming one is dropped.
            // This happens when the same id repeats in one sheet, since categories still have no
            // tabs then; on a second file load the cached tabs move across and the new object
            // replaces the cached one.
            if (!isAnyTabsAdded)
                Log.Error($"category id: {templateCategory.moduleCategoryId} is already added. Tabs & templates under the '{templateCategory.name}' category will be added to '{templateCache[templateCategory.moduleCategoryId].name}' category.");
            else
                templateCache[templateCategory.moduleCategoryId] = templateCategory;
        }
        // Returns true on every path.
        return true;
    }

    public bool AddOrUpdate(RoleTemplateCategory.Tab tab)
    {
        // Reference tabs are registered later, in ExpandRefTabs.
        if (tab.refTab != null)
        {
            // Fill with Ref Tab's values;
            tempRefTabs.Add(tab);
            return true;
        }
        // A later tab with the same category and tab id replaces the earlier one.
        templateCache[tab.moduleCategoryId].tabs[tab.tabId] = tab;
        // Tabs of a category with a nonzero sourceBoardId get an empty source config and are not
        // indexed by delegation id here.
        if (templateCache[tab.moduleCategoryId].sourceBoardId != 0)
        {
            tab.sourceBoardConfig = new SourceConfigCache();
            return true;
        }
        if (!delegationIdtoTabs.ContainsKey(tab.delegationId))
            delegationIdtoTabs[tab.delegationId] = new Dictionary<int, Dictionary<int, RoleTemplateCategory.Tab>>();
        if (!delegationIdtoTabs[tab.delegationId].ContainsKey(tab.moduleCategoryId))
            delegationIdtoTabs[tab.delegationId][tab.moduleCategoryId] = new Dictionary<int, RoleTemplateCategory.Tab>();
        delegationIdtoTabs[tab.delegationId][tab.moduleCategoryId][tab.tabId] = tab;
        return true;
    }

    /// <summary>
    /// Marks the template as included. When the tab is not yet indexed under the template's
    /// delegation id, it is taken from templateCache and indexed, so a template can link a tab into
    /// a delegation other than the tab's own. That lookup throws if the tab was never registered.
    /// </summary>
    public bool AddOrUpdate(ManagementProfileDetail mgmtProfile)
    {
        mgmtProfile.toInclude = true;
        if (!delegationIdtoTabs.ContainsKey(mgmtProfile.delegationId))
            delegationIdtoTabs[mgmtProfile.delegationId] = new Dictionary<int, Dictionary<int, RoleTemplateCategory.Tab>>();
        if (!delegationIdtoTabs[mgmtProfile.delegationId].ContainsKey(mgmtProfile.moduleCategoryId))
            delegationIdtoTabs[mgmtProfile.delegationId][mgmtProfile.moduleCategoryId] = new Dictionary<int, RoleTemplateCategory.Tab>();
        if (!delegationIdtoTabs[mgmtProfile.delegationId][mgmtProfile.moduleCategoryId].ContainsKey(mgmtProfile.tabId))
            delegationIdtoTabs[mgmtProfile.delegationId][mgmtProfile.moduleCategoryId][mgmtProfile.tabId] = templateCache[mgmtProfile.moduleCategoryId].tabs[mgmtProfile.tabId];
        // Appends even if the same template arrives twice; it does not replace.
        delegationIdtoTabs[mgmtProfile.delegationId][mgmtProfile.moduleCategoryId][mgmtProfile.tabId].templates.Add(mgmtProfile);
        return true;
    }

    /// <summary>
    /// Adds the filter to the per-delegation lists and to its tab. None of the delegationIdtoTabs
    /// levels are created here, so the tab must already be indexed under the filter's delegation id
    /// or a KeyNotFoundException is thrown.
    /// </summary>
    public bool AddOrUpdate(DelegationFilterCategory filterCategory)
    {
        filterCategory.toInclude = true;
        if (!delegationFilterCategory.ContainsKey(filterCategory.delegationId))
        {
            delegationFilterCategory[filterCategory.delegationId] = new List<DelegationFilterCategory>();
            delegationFilterClasses[filterCategory.delegationId] = new List<string>();
        }
        delegationFilterCategory[filterCategory.delegationId].Add(filterCategory);
        delegationFilterClasses[filterCategory.delegationId].Add(filterCategory.filterPersistentModel);
        delegationIdtoTabs[filterCategory.delegationId][filterCategory.moduleCategoryId][filterCategory.tabId].filterCategories.Add(filterCategory);
        return true;
    }

    /// <summary>
    /// Rows whose category is missing or null are skipped. Parts that IsNullOrEmpty rejects are
    /// left out of the path; boardId "12", tabId "3", itemId "9" give "12/3/9", and an empty
    /// boardId with tabId "3" gives "/3".
    /// </summary>
    public bool AddSourceConfig(SourceBoardConfig config)
    {
        if (templateCache.ContainsKey(config.moduleCategoryId) && templateCache[config.moduleCategoryId] is not null)
        {
            var boardTabCategoryItem = "";
            if (!config.boardId.IsNullOrEmpty())
            {
                boardTabCategoryItem += config.boardId;
            }
            if (!config.tabId.IsNullOrEmpty())
            {
                boardTabCategoryItem += "/" + config.tabId;
            }
            if (!config.categoryId.IsNullOrEmpty())
            {
                boardTabCategoryItem += "/" + config.categoryId;
            }
            if (!config.itemId.IsNullOrEmpty())
            {
                boardTabCategoryItem += "/" + config.itemId;
            }
            // Writes into the sourceBoardConfig of tab moduleTabId; that object is created only
            // for tabs of categories with a nonzero sourceBoardId. Being a HashSet, repeated paths
            // are stored once.
            if (config.toInclude)
                templateCache[config.moduleCategoryId].tabs[config.moduleTabId].sourceBoardConfig.included
                    .Add(boardTabCategoryItem);
            else
                templateCache[config.moduleCategoryId].tabs[config.moduleTabId].sourceBoardConfig.excluded
                    .Add(boardTabCategoryItem);
        }

        return true;
    }

    /// <summary>
    /// Creates a placeholder category when the category id is new, then indexes each tab in both
    /// caches. The incoming object replaces any existing tab, so templates and filter categories
    /// attached to the old instance drop out of both indexes unless the new tab carries them. There
    /// is no reference or source-board handling here.
    /// </summary>
    public void UpdateDelegationTabs(List<RoleTemplateCategory.Tab> Tabs)
    {
        foreach (RoleTemplateCategory.Tab tab in Tabs)
        {
            if (!templateCache.ContainsKey(tab.moduleCategoryId))
                templateCache.Add(tab.moduleCategoryId, new RoleTemplateCategory());
            if (!templateCache[tab.moduleCategoryId].tabs.ContainsKey(tab.tabId))
                templateCache[tab.moduleCategoryId].tabs.Add(tab.tabId, new RoleTemplateCategory.Tab());
            templateCache[tab.moduleCategoryId].tabs[tab.tabId] = tab;
            if (!delegationIdtoTabs.ContainsKey(tab.delegationId))
                delegationIdtoTabs[tab.delegationId] = new Dictionary<int, Dictionary<int, RoleTemplateCategory.Tab>>();
            if (!delegationIdtoTabs[tab.delegationId].ContainsKey(tab.moduleCategoryId))
                delegationIdtoTabs[tab.delegationId][tab.moduleCategoryId] = new Dictionary<int, RoleTemplateCategory.Tab>();
            delegationIdtoTabs[tab.delegationId][tab.moduleCategoryId][tab.tabId] = tab;
        }
    }

    /// <summary>
    /// Unlike UpdateDynamicDelegationTab, this does not create a loader, so the type must already
    /// be loaded or updated.
    /// </summary>
    public static void UpdateDynamicDelegationFilters(TemplateType type, List<DelegationFilterCategory> filterCategories)
    {
        templatesByType[(int)type].UpdateDelegationFilters(filterCategories);
    }

    /// <summary>
    /// Does the same as AddOrUpdate(DelegationFilterCategory) for each item, including the need for
    /// the tab to be indexed under the filter's delegation id.
    /// </summary>
    public void UpdateDelegationFilters(List<DelegationFilterCategory> filterCategories)
    {
        foreach (var delegationFilterCategory in filterCategories)
        {
            delegationFilterCategory.toInclude = true;
            if (!this.delegationFilterCategory.ContainsKey(delegationFilterCategory.delegationId))
            {
                this.delegationFilterCategory[delegationFilterCategory.delegationId] =
                    new List<DelegationFilterCategory>();
                delegationFilterClasses[delegationFilterCategory.delegationId] = new List<string>();
            }

            this.delegationFilterCategory[delegationFilterCategory.delegationId]
                .Add(delegationFilterCategory);
            delegationFilterClasses[delegationFilterCategory.delegationId].Add(delegationFilterCategory.filterPersistentModel);
            delegationIdtoTabs[delegationFilterCategory.delegationId][delegationFilterCategory.moduleCategoryId][delegationFilterCategory.tabId].filterCategories.Add(delegationFilterCategory);
        }
    }

    /// <summary>
    /// The JSON round trip gives a separate copy, so rewriting descriptions does not change the
    /// cached categories. Any exception is logged and null is returned.
    /// </summary>
    public static object GetModifyTemplateCache(Dictionary<int, RoleTemplateCategory> templateCache)
    {
        try
        {
            var result = templateCache.ToJsonString().DeserializeFromJson<Dictionary<int, RoleTemplateCategory>>();
            foreach (var templateCategory in result)
            {
                templateCategory.Value.description = ProductConfig.ReplaceProductName(templateCategory.Value.description, false);
            }
            return result;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return null;
    }

    /// <summary>
    /// Keeps categories of the product whose moduleType bits are all contained in
    /// requestedModuleType. For example, a category value of 1 with a request of 3 gives 1|3 = 3
    /// and matches, while 4 with a request of 3 gives 7 and does not. A category moduleType of 0
    /// always matches. The returned dictionary is new, but the category objects are shared with the
    /// cache.
    /// </summary>
    public static Dictionary<int, RoleTemplateCategory> GetTemplatesByProductId(int productId,
        ModuleType requestedModuleType)
    {
        var templateLoader = Get(TemplateType.Roles);
        return templateLoader.templateCache
            .Where(x => x.Value.productId == productId && requestedModuleType == (x.Value.moduleType | requestedModuleType))
            .ToDictionary(x => x.Key, x => x.Value);
    }

    [Obsolete]
    public static List<ManagementProfileDetail> GetDefaultBoardDelegationForNonSuperAdmin(int delegationId)
    {
        // The dictionary starts empty here, so the board loop below adds nothing and the result
        // depends only on restricted reports.
        var boards = new Dictionary<int, HashSet<int>>() ;
        var restrictedReports = ReportAccessVerifier.GetRestrictedReportBoardForNonSuperAdmin();
        // Returns an empty list when there is nothing to restrict.
        if (!boards.Any() && !restrictedReports.Any())
            return new List<ManagementProfileDetail>();
        var toReturn = new Dictionary<int, List<ManagementProfileDetail>>();
        // board config
        if (boards.Any())
        {
            foreach (var boardId in boards.Keys)
            {
                // A board set {2, 5} gives the value "[2,5]".
                var reportRule = new ReportRule
                {
                    id = (int)ReportList.id.R_ID,
                    condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN,
                    value = $"[{String.Join(",", boards[boardId])}]"
                };
                var profileDetail = new ManagementProfileDetail()
                {
                    delegationId = boardId,
                    _filterObj = new List<ReportRule>()
                    {
                        reportRule
                    },
                    toInclude = true
                };
                if (!toReturn.ContainsKey(boardId))
                    toReturn[boardId] = new List<ManagementProfileDetail>();
                toReturn[boardId].Add(profileDetail);
            }
        }

        if (restrictedReports.Any())
        {
            // At this point toReturn can only hold the report id if a board key equals it, so
            // normally both report rules are added.
            if (!toReturn.ContainsKey(EssentialsDelegationControl.Report.id))
            {
                // This include rule (R_IS_DISPLAYABLE equal to 1) is added after the exclude rule
                // for the restricted report ids.
                var reportRuleAll = new ReportRule
                {
                    id = (int)ReportList.id.R_IS_DISPLAYABLE,
                    condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                    value = $"{1}"
                    
                };
                var profileDetailAll = new ManagementProfileDetail()
                {
                    delegationId = EssentialsDelegationControl.Report.id,
                    _filterObj = new List<ReportRule>()
                    {
                        reportRuleAll
                    },
                    toInclude = true
                };
                // Restricted ids {4, 9} give "[4,9]"; the detail below uses toInclude false to
                // mark these reports as excluded.
                var reportRule = new ReportRule
                {
                    id = (int)ReportList.id.R_ID,
                    condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN,
                    value = $"[{String.Join(",", restrictedReports)}]"
                };
                var profileDetail = new ManagementProfileDetail()
                {
                    delegationId = EssentialsDelegationControl.Report.id,
                    _filterObj = new List<ReportRule>()
                    {
                        reportRule
                    },
                    toInclude = false
                };
                if (!toReturn.ContainsKey(EssentialsDelegationControl.Report.id))
                    toReturn[EssentialsDelegationControl.Report.id] = new List<ManagementProfileDetail>();
                toReturn[EssentialsDelegationControl.Report.id].Add(profileDetail);
                toReturn[EssentialsDelegationControl.Report.id].Add(profileDetailAll);
            }
        }

        // Only the rules built for the requested delegation id are returned; any other id gets an
        // empty list.
        if (toReturn.ContainsKey(delegationId))
            return toReturn[delegationId];
        return new List<ManagementProfileDetail>();
    }
}

public class RoleTemplateCategory
{
    /// <summary>
    /// A tab belongs to one category (moduleCategoryId) and one delegation (delegationId), and
    /// holds the templates and filter categories attached to it during loading.
    /// </summary>
    public class Tab
    {
        public int moduleCategoryId { get; set; }
        public int tabId { get; set; }
        public int delegationId { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string imageClass { get; set; }
        public string theme { get; set; }
        public int boardId { get; set; }
        public int reportId { get; set; }
        public MgmtActionFormIds mgmtActionFormIds { get; set; }

        public List<ManagementProfileDetail> templates { get; set; }
        public List<DelegationFilterCategory> filterCategories { get; set; }
        /// <summary>
        /// Read as a category id followed by a tab id. While set, the loader defers the tab until
        /// expansion.
        /// </summary>
        public List<int> refTab { get; set; }
        public bool isScopeTab { get; set; }
        public SourceConfigCache sourceBoardConfig { get; set; }
        public List<RuleModes> hiddenRuleModes { get; set; }
        /// <summary>
        /// The lists are created so loaders can add to them directly; sourceBoardConfig, refTab and
        /// hiddenRuleModes stay null until set.
        /// </summary>
        public Tab()
        {
            templates = new List<ManagementProfileDetail>();
            filterCategories = new List<DelegationFilterCategory>();
        }

        /// <summary>
        /// Zero counts as unset for the int fields and null for the strings. For example,
        /// delegationId 0 with a referenced tab's 14 becomes 14. Theme, mgmtActionFormIds,
        /// isScopeTab and hiddenRuleModes are not inherited.
        /// </summary>
        public void FillNullValuesFrom(RoleTemplateCategory.Tab refTab)
        {
            if (delegationId == 0)    delegationId = refTab.delegationId;
            name = name ?? refTab.name;
            description = description ?? refTab.description;
            imageClass = imageClass ?? refTab.imageClass;
            boardId = boardId != 0 ? boardId : refTab.boardId;
            reportId = reportId != 0 ? reportId : refTab.reportId;
            this.refTab = null;
        }
    }

    public int productId { get; set; }
    public int moduleCategoryId { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public string imageClass { get; set; }
    public string selectionSingular { get; set; }
    public string selectionPlural { get; set; }
    /// <summary>
    /// A nonzero value makes tab registration create a source config for the category's tabs and
    /// skip indexing them by delegation id.
    /// </summary>
    public int sourceBoardId { get; set; }
    public ModuleType moduleType { get; set; }

    /// <summary>
    /// Created by the constructor, so category merging and the tab loaders can read and add tabs
    /// without null checks.
    /// </summary>
    public Dictionary<int, Tab> tabs { get; set; }

    public RoleTemplateCategory()
    {
        tabs = new Dictionary<int, Tab>();
    }
}

/// <summary>
/// The loaders force toInclude to true, and filterPersistentModel is also collected into
/// delegationFilterClasses.
/// </summary>
public class DelegationFilterCategory
{
    public int moduleCategoryId { get; set; }
    public int tabId { get; set; }
    public int delegationId { get; set; }
    public int templateId { get; set; }
    public int showOrder { get; set; }
    public bool toInclude { get; set; }
    public string filterPersistentModel { get; set; }
    public int reportId { get; set; }
    public string filterName { get; set; }
    public string description { get; set; }
    public string defaultColumn { get; set; }
    public bool isPickerMode { get; set; }
}

public class MgmtActionFormIds
{
    public string addAction { get; set; }
    public string removeAction { get; set; }
    public Dictionary<string, object> additionalData { get; set; }
}

/// <summary>
/// moduleCategoryId and moduleTabId pick the tab to update; boardId, tabId, categoryId and itemId
/// form the slash-joined path; toInclude chooses the included or the excluded set.
/// </summary>
public class SourceBoardConfig
{
    public int moduleCategoryId { get; set; }
    public int moduleTabId { get; set; }
    public string boardId { get; set; }
    public string tabId { get; set; }
    public string categoryId { get; set; }
    public string itemId { get; set; }
    public bool toInclude { get; set; }
}

/// <summary>
/// The sets start empty, so AddSourceConfig can add paths without null checks.
/// </summary>
public class SourceConfigCache
{
    public HashSet<string> included { get;set; }
    public HashSet<string> excluded { get;set; }

    public SourceConfigCache()
    {
        included = new();
        excluded = new();
    }
}

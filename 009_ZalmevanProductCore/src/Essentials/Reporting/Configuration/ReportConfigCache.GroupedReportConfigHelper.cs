/*
 * Builds each report group's tab tree from three sheets of one Excel file and keeps the results in
 * static dictionaries. LoadGroupedReportConfig reads the item sheet into reportGroupItemsCache and
 * the group sheet into reportGroupTabsConfigCache before the mapping sheet. It must do so first
 * because PrepareGroupConfigCache, run for each mapping row, deep-copies cached items into the
 * tree of a cached group. Each mapping row places tabs at up to three levels (report, filter,
 * column), orders them with GetPriority and records their configTypeId in reportIdsOfReportGroup.
 * The lookup methods resolve a report id to its group through Get and return that group's tabs or
 * report ids.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Newtonsoft.Json.Converters;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{    
    public partial class ReportConfigCache
    {
        /// <summary>
        /// One node of a report group's tab tree. Sheet rows become templates in
        /// reportGroupItemsCache, and PrepareGroupConfigCache places deep copies in the tree. Each
        /// placed node therefore gets its own priority and child tabs without changing the
        /// template.
        /// </summary>
        public class ReportGroupTab
        {
            public int id { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string icon { get; set; }
            /// <summary>
            /// The tree builders record configTypeId in reportIdsOfReportGroup only when this is 10
            /// or 20. Any other value places the tab without recording an id.
            /// </summary>
            public int configType { get; set; }
            public int configTypeId { get; set; }
            public List<string> filters { get; set; }
            /// <summary>
            /// Children are keyed by item id. At the filter and column levels a default "All" entry
            /// is keyed by its parent's item id.
            /// </summary>
            public Dictionary<int, ReportGroupTab> tabs { get; set; }
            /// <summary>
            /// The 1-based display order that GetPriority computes when the node is placed.
            /// </summary>
            public int priority { get; set; }
        }

        /// <summary>
        /// A group's row from the ReportGroupInfo sheet. Its three order lists drive GetPriority at
        /// the report, filter and column levels in that order.
        /// </summary>
        public class GroupConfig
        {
            public int groupId { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string icon { get; set; }
            /// <summary>
            /// These lists default to empty so that GetPriority falls back to insertion order when
            /// the sheet gives no order.
            /// </summary>
            public List<int> reportLevelOrder {get;set;} = new List<int>();
            public List<int> filterLevelOrder {get;set;}= new List<int>();
            public List<int> columnLevelOrder {get;set;}= new List<int>();
            /// <summary>
            /// Root of the tab tree. PrepareGroupConfigCache creates it on the first mapping row
            /// that places a tab for the group.
            /// </summary>
            public Dictionary<int, ReportGroupTab> tabs { get; set; }
        }

        /// <summary>
        /// One row of the ReportGroupMappings sheet. It gives a path of item ids from the report
        /// level down to the column level, where 0 means no item at that level.
        /// </summary>
        public class ReportGroupMappings
        {
            public int groupId { get; set; }
            public int reportLevelItems { get; set; }
            public int filterLevelItems { get; set; }
            public int columnLevelItems { get; set; }
        }

        /// <summary>
        /// Maps item id to template tab. The first row with an id wins, and later duplicates are
        /// only logged.
        /// </summary>
        public static readonly Dictionary<int, ReportGroupTab> reportGroupItemsCache;
        /// <summary>
        /// Maps group id to its config and tab tree. A duplicate group id also keeps the first row.
        /// </summary>
        public static readonly Dictionary<int, GroupConfig> reportGroupTabsConfigCache;
        /// <summary>
        /// Maps group id to two sets, keyed 10 and 20, of configTypeId values of placed tabs. The
        /// static constructor does not create it; PrepareGroupConfigCache creates it when it is
        /// null or empty.
        /// </summary>
        public static Dictionary<int, Dictionary<int,HashSet<int>>> reportIdsOfReportGroup;
        /// <summary>
        /// Maps filter unique id to filter. UpdateDefaultFilterCache overwrites it entry by entry.
        /// </summary>
        public static Dictionary<int, ReportsFilter> defaultFilterCache;
        public static Dictionary<int, List<int>> subReportIdCache;

        /// <summary>
        /// A mapping row that names an item or level missing from the caches throws inside
        /// PrepareGroupConfigCache, where it is logged. Such a row places only the levels reached
        /// before the throw.
        /// </summary>
        public static void LoadGroupedReportConfig(String fileLocation)
        {
            try
            {
                ExcelLoader.LoadExcelSheet1<ReportGroupTab>(fileLocation, "ItemsSheet", delegate (ReportGroupTab items)
                {
                    try
                    {
                        // A duplicate id keeps the first row, and the callback still returns true
                        // so that later rows load.
                        if (reportGroupItemsCache.NotContainsKey(items.id))
                        {
                            reportGroupItemsCache.Add(items.id, items);
                        }
                        else
                        {
                            Log.Enabled($"Duplicate report group item id is provided - {items.id}");
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        return false;
                    }
                });


                ExcelLoader.LoadExcelSheet1<GroupConfig>(fileLocation, "ReportGroupInfo", delegate (GroupConfig config)
                {
                    try
                    {
                        if (reportGroupTabsConfigCache.NotContainsKey(config.groupId))
                        {
                            reportGroupTabsConfigCache.Add(config.groupId, config);
                        }
                        else
                        {
                            Log.Enabled($"Duplicate report group id is provided - {config.groupId}");
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        return false;
                    }

                });

                ExcelLoader.LoadExcelSheet1<ReportGroupMappings>(fileLocation, "ReportGroupMappings", PrepareGroupConfigCache);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Adds only when the group id is absent, so an existing config is never replaced.
        /// </summary>
        public static void AddReportGroupInfo(int groupId, GroupConfig groupConfig)
        {
            if (reportGroupTabsConfigCache.NotContainsKey(groupId))
                reportGroupTabsConfigCache.Add(groupId, groupConfig);
        }
        /// <summary>
        /// Keyed by the tab's own id; an existing entry with that id is kept.
        /// </summary>
        public static void AddReportGroupItemsCache(int groupId, ReportGroupTab groupConfigTab)
        {
            if (reportGroupItemsCache.NotContainsKey(groupConfigTab.id))
                reportGroupItemsCache.Add(groupConfigTab.id, groupConfigTab);
        }

        /// <summary>
        /// Worked example for group 5, report 3, filter 7, column 0. A copy of item 3 goes under
        /// tabs[3]. Because 3 is the first filter-level entry, an "All" entry keyed 3 is added
        /// under it, then a copy of item 7 keyed 7. Nothing is placed at the column level.
        /// </summary>
        public static bool PrepareGroupConfigCache(ReportGroupMappings config)
        {
            try
            {
                // The dictionary is rebuilt when null or empty, so the first mapping row creates
                // it.
                if (reportIdsOfReportGroup.IsNullOrEmpty())
                {
                    reportIdsOfReportGroup = new Dictionary<int, Dictionary<int, HashSet<int>>>();
                }
                if (reportIdsOfReportGroup.NotContainsKey(config.groupId))
                {
                    // Every group in the mapping sheet gets a pair of id sets, even when no tab is
                    // placed for it. GetReportGroupConfigForGroupId tests this dictionary.
                    reportIdsOfReportGroup.Add(config.groupId, new Dictionary<int, HashSet<int>>
                    {
                        { 10,new HashSet<int>()},
                        { 20,new HashSet<int>()}
                    });
                }
                // Nothing is placed for a group with no ReportGroupInfo row, or for a row whose
                // three items are all 0.
                if (reportGroupTabsConfigCache.ContainsKey(config.groupId) && (config.reportLevelItems > 0 || config.filterLevelItems > 0 || config.columnLevelItems > 0))
                {
                    if (reportGroupTabsConfigCache[config.groupId].tabs == null)
                    {
                        reportGroupTabsConfigCache[config.groupId].tabs = new Dictionary<int, ReportGroupTab>();
                    }
                    if (reportGroupTabsConfigCache[config.groupId].tabs.NotContainsKey(config.reportLevelItems))
                    {
                        // Item 0 gives an empty tab with configType 0, so no report id is recorded
                        // for it.
                        var reportGroupTab = config.reportLevelItems > 0 ? reportGroupItemsCache[config.reportLevelItems].DeepCopy() : new ReportGroupTab();
                        reportGroupTab.priority = GetPriority(reportGroupTabsConfigCache[config.groupId].reportLevelOrder, config.reportLevelItems, reportGroupTabsConfigCache[config.groupId].tabs);

                        reportGroupTabsConfigCache[config.groupId].tabs.Add(config.reportLevelItems, reportGroupTab);
                        if (reportGroupTab.configType == 10)
                        {
                            reportIdsOfReportGroup[config.groupId][10].Add(reportGroupTab.configTypeId);
                        }
                        else if (reportGroupTab.configType == 20)
                        {
                            reportIdsOfReportGroup[config.groupId][20].Add(reportGroupTab.configTypeId);
                        }
                    }


                    if (config.filterLevelItems > 0 || config.columnLevelItems > 0)
                    {
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs == null)
                        {
                            reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs = new Dictionary<int, ReportGroupTab>();
                        }
                        // The first filter under a report item gets a default "All" entry keyed by
                        // that report item. When reportLevelItems is 0, no default is added.
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs.Count == 0 && config.filterLevelItems > 0)
                        {
                            if (config.reportLevelItems > 0)
                                AddFilterItemInTabsConfigCache(config.groupId, config.reportLevelItems, config.reportLevelItems, true);
                        }
                        // When only columnLevelItems is set, filterLevelItems is 0, and this adds
                        // an empty tab keyed 0 to serve as the parent at the column level.
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs.NotContainsKey(config.filterLevelItems))
                        {
                            AddFilterItemInTabsConfigCache(config.groupId, config.reportLevelItems, config.filterLevelItems);
                        }

                    }
                    if (config.columnLevelItems > 0)
                    {
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs[config.filterLevelItems].tabs == null)
                        {
                            reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs[config.filterLevelItems].tabs = new Dictionary<int, ReportGroupTab>();
                        }
                        // Likewise, the first column under a filter gets an "All" entry keyed by
                        // the filter item id.
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs[config.filterLevelItems].tabs.Count == 0 )
                        {
                            AddColumnItemInTabsConfigCache(config.groupId, config.reportLevelItems, config.filterLevelItems, config.filterLevelItems, true);
                        }
                        // A column equal to the filter or report item is added again even when
                        // present, so it replaces the "All" placeholder (see the example on
                        // AddColumnItemInTabsConfigCache).
                        var isDefaultItem = config.filterLevelItems == config.columnLevelItems || config.reportLevelItems == config.columnLevelItems;
                        if (reportGroupTabsConfigCache[config.groupId].tabs[config.reportLevelItems].tabs[config.filterLevelItems].tabs.NotContainsKey(config.columnLevelItems) || isDefaultItem)
                        {
                            AddColumnItemInTabsConfigCache(config.groupId, config.reportLevelItems, config.filterLevelItems, config.columnLevelItems);
                        }

                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Three cases, chosen by which ids are set. Example: with parentTabId 3, subParentId 0 and
        /// childId 3 the result is true, while subParentId 7 gives false.
        /// </summary>
        public static bool IsDefaultReportForReportGroup(int parentTabId, int subParentId, int childId, int reportId)
        {
            try
            {
                if (parentTabId > 0)
                {
                    // When a parent tab is given, only the parent's own default path counts: each
                    // lower id must equal the parent or be 0.
                    return (subParentId == parentTabId || subParentId == 0) && (childId == parentTabId || childId == 0) ? true : false;
                }
                else if (parentTabId == 0 && subParentId > 0)
                {
                    // With no parent, the sub-parent item's configTypeId must name a report that
                    // Get can find.
                    var subParentReportId = reportGroupItemsCache[subParentId].configTypeId;
                    return (Get(subParentReportId) != null && (childId == subParentId || childId == 0)) ? true : false;

                }
                // This case is reached when parentTabId is 0 and subParentId is not positive, or
                // when parentTabId is negative. An item id missing from reportGroupItemsCache
                // throws KeyNotFoundException, which yields false.
                var childReportId = reportGroupItemsCache[childId].configTypeId;
                return Get(childReportId) != null ? true : false;

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Writes through the indexer, so an existing entry under filterItem is replaced.
        /// </summary>
        private static bool AddFilterItemInTabsConfigCache(int groupId, int reportItem, int filterItem, bool loadDefault = false)
        {
            try
            {

                var filterReportGroupTab = filterItem > 0 ? reportGroupItemsCache[filterItem].DeepCopy() : new ReportGroupTab();

                // The default entry is a copy of the report item renamed "All" and keyed by the
                // report item id. It gets its own empty child dictionary, so columns added under
                // it do not share the template's children.
                if ((filterItem == reportItem) && loadDefault)
                {
                    filterReportGroupTab = reportItem > 0 ? reportGroupItemsCache[reportItem].DeepCopy() : new ReportGroupTab();
                    filterReportGroupTab.id = reportItem;
                    filterReportGroupTab.name = "All";
                    filterReportGroupTab.tabs = new Dictionary<int, ReportGroupTab>();
                }
                // Priority is computed before the insert. With an empty order list, the "All"
                // entry gets 1 and the next filter gets 2.
                filterReportGroupTab.priority = GetPriority(reportGroupTabsConfigCache[groupId].filterLevelOrder, filterItem, reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs);

                reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs[filterItem] = filterReportGroupTab;

                if (filterReportGroupTab.configType == 10)
                {
                    reportIdsOfReportGroup[groupId][10].Add(filterReportGroupTab.configTypeId);
                }
                else if (filterReportGroupTab.configType == 20)
                {
                    reportIdsOfReportGroup[groupId][20].Add(filterReportGroupTab.configTypeId);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

        }
        /// <summary>
        /// Example for report 3, filter 0, column 3. The default call stores an empty "All" tab
        /// under key 0. Because the column equals the report, a second call follows: it copies item
        /// 3, removes the key-0 entry and stores item 3 in its place.
        /// </summary>
        private static bool AddColumnItemInTabsConfigCache(int groupId, int reportItem, int filterItem, int columnItem, bool loadDefault = false)
        {
            try
            {
                var columnReportGroupTab = columnItem > 0 ? reportGroupItemsCache[columnItem].DeepCopy() : new ReportGroupTab();

                if ((filterItem == columnItem) && loadDefault)
                {
                    columnReportGroupTab = filterItem > 0 ? reportGroupItemsCache[filterItem].DeepCopy() : new ReportGroupTab();
                    columnReportGroupTab.id = filterItem;
                    columnReportGroupTab.name = "All";
                    columnReportGroupTab.tabs = new Dictionary<int, ReportGroupTab>();
                }
                if ((columnItem == reportItem) && filterItem == 0)
                {
                    if (reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs[filterItem].tabs.ContainsKey(filterItem))
                    {
                        reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs[filterItem].tabs.Remove(filterItem);
                    }
                }
                columnReportGroupTab.priority = GetPriority(reportGroupTabsConfigCache[groupId].columnLevelOrder, columnItem, reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs[filterItem].tabs);

                reportGroupTabsConfigCache[groupId].tabs[reportItem].tabs[filterItem].tabs[columnItem] = columnReportGroupTab;
                AddReportsIdOfReportGroupCache(columnReportGroupTab.configType, columnReportGroupTab.configTypeId, groupId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

        }
        /// <summary>
        /// Adds configtypeId to the group's set 10 for configType 10. Values other than 10 and 20
        /// change nothing. A group missing from reportIdsOfReportGroup throws KeyNotFoundException,
        /// which is logged and returns false.
        /// </summary>
        private static bool AddReportsIdOfReportGroupCache(int configType, int configtypeId, int groupId)
        {
            try
            {
                if (configType == 10)
                {
                    if (!reportIdsOfReportGroup[groupId][10].Contains(configtypeId))
                        reportIdsOfReportGroup[groupId][10].Add(configtypeId);
                }
                else if (configType == 20)
                {
                    if (!reportIdsOfReportGroup[groupId][10].Contains(configtypeId))
                        reportIdsOfReportGroup[groupId][20].Add(configtypeId);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Gives a 1-based rank. With order [4, 9, 2], target 9 gives 2, and an unlisted 7 gives 4,
        /// a rank shared by every unlisted item. An exception, such as from a null list, leaves 0.
        /// </summary>
        private static int GetPriority(List<int> orderedList, int targetValue, Dictionary<int, ReportGroupTab> tabs)
        {
            int result = 0;
            try
            {
                var index = orderedList.IndexOf(targetValue);
                if (index >= 0)
                {
                    result = index + 1;
                }
                else
                {
                    var orderedListCount = orderedList.Count;
                    if (orderedListCount > 0)
                    {
                        result = orderedListCount + 1;
                    }
                    else
                    {
                        // With no order list, the rank is one more than the number of tabs already
                        // present. With two tabs placed, the next one gets 3, which keeps
                        // insertion order.
                        result = tabs.Count + 1;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return result;
        }

        /// <summary>
        /// Reads the group id from the report config's "groupId" dynamic segment. A report that is
        /// not grouped, or any error, gives an empty set.
        /// </summary>
        public static HashSet<int> GetReportsInsideReportGroupForReportId(int reportId)
        {
            
            try
            {
                if (isGroupedReport(reportId))
                {

                    int groupId = GetGroupId(Get(reportId));
                    return GetAllReportIdsOfReportGroup(groupId);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new HashSet<int>();

        }

        /// <summary>
        /// Returns a new set copied from set 10, so callers can change it without touching the
        /// cache; set 20 is not included. A missing group gives an empty set.
        /// </summary>
        public static HashSet<int> GetAllReportIdsOfReportGroup(int groupId)
        {
            try
            {
                if (reportIdsOfReportGroup.ContainsKey(groupId))
                {
                    HashSet<int> GroupReportIds = new HashSet<int>(reportIdsOfReportGroup[groupId][10]);
                    return GroupReportIds;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return new HashSet<int>();
        }

        /// <summary>
        /// Only ReportGroup reports with a "groupId" segment have a group config. A segment value
        /// that Convert.ToInt32 cannot parse throws, which is logged and returns null.
        /// </summary>
        public static GroupConfig GetReportGroupConfig(ReportConfig reportConfig)
        {
            try
            {
                if (reportConfig.reportType == ProfiledAttributesConfigTypes.ReportGroup && reportConfig.dynamicSegments != null && reportConfig.dynamicSegments.ContainsKey("groupId"))
                {
                    return GetReportGroupConfigForGroupId(Convert.ToInt32(reportConfig.dynamicSegments["groupId"]));
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static GroupConfig GetReportGroupConfigForGroupId(int groupId)
        {

            // Presence is tested in reportIdsOfReportGroup, which PrepareGroupConfigCache fills
            // for each group in the mapping sheet. The config itself is read from
            // reportGroupTabsConfigCache.
            if (reportIdsOfReportGroup.ContainsKey(groupId))
            {
                return reportGroupTabsConfigCache[groupId];
            }
            else
            {
                Log.Error($"Group Id - {groupId} is not found in the report group cache");
                return null;
            }

        }

        /// <summary>
        /// Returns 0 when the config is null, is not a ReportGroup report, lacks the segment, or
        /// fails to convert.
        /// </summary>
        public static int GetGroupId(ReportConfig reportConfig)
        {
            try
            {
                if (reportConfig != null && reportConfig.reportType == ProfiledAttributesConfigTypes.ReportGroup && reportConfig.dynamicSegments != null && reportConfig.dynamicSegments.ContainsKey("groupId"))
                {
                    return Convert.ToInt32(reportConfig.dynamicSegments["groupId"]);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return 0;
        }

        public static bool isGroupedReport(int reportId)
        {
            try
            {
                // A missing report makes the null-conditional yield null, which does not equal
                // ReportGroup, so the result is false.
                return Get(reportId)?.reportType == ProfiledAttributesConfigTypes.ReportGroup;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Adds or replaces entries by defaultFilterUniqueId. Entries absent from the new list are
        /// never removed.
        /// </summary>
        public static void UpdateDefaultFilterCache()
        {
            try
            {
                var defaultFilters = ReportHelper.GetDefaultFilters();
                foreach (var filter in defaultFilters)                
                    defaultFilterCache[filter.defaultFilterUniqueId] = filter; 

            }
            catch(Exception e){
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the cached tabs dictionary itself, so changes made by the caller show in the
        /// cache. A non-grouped report, an empty tree or an error gives a new empty dictionary.
        /// </summary>
        public static Dictionary<int, ReportGroupTab> GetReportGroupTabs(int reportId)
        {
            try
            {
                if (isGroupedReport(reportId))
                {
                    var RestrictGroupConfigReportIds = ReportConfigCache.GetReportGroupConfig(ReportConfigCache.Get(reportId));
                    if (RestrictGroupConfigReportIds != null && RestrictGroupConfigReportIds.tabs.Count > 0)
                    {
                        return RestrictGroupConfigReportIds.tabs;
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new Dictionary<int, ReportGroupTab>();
            }
            return new Dictionary<int, ReportGroupTab>();
        }

    }
}

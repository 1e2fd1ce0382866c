/*
 * Static helpers turn board items held in the ReportBoard caches into navigation URLs, node keys
 * and route names, and rebuild the scheduled-report detail maps from stored board rules.
 * SetUrlForItem is the main path. It gathers query parameters from the dashboard, report or route
 * configuration and adds report-board extras. It then picks a path by item type, appends a nodeId
 * found through GetItemNodeKey and GetNodeIdForItemOf, and serializes everything with
 * PrepareQueryParamString. Report-group items detour through GetReportGroupUrlObject, which walks
 * up to three tab levels. Most methods catch exceptions, log them and fall back to a default value
 * instead of throwing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting;
using ItemType = Zalmevan.ProductCore.Essentials.ReportBoard.BoardItemType;
using System.Web;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Newtonsoft.Json;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.ReportBoard;

/// <summary>
/// Holds no state of its own; every member is static and works against the shared dictionaries on
/// ReportBoard and the report and dashboard config caches.
/// </summary>
public class ReportBoardHelper
{

    /// <summary>
    /// Serves a board from the in-memory reportBoard dictionary when it is present, otherwise falls
    /// back to ReportBoard.Fetch; any exception is logged with the id and yields null.
    /// </summary>
    public static Board? GetReportBoard(int boardId)
    {
        try
        {
            if (Essentials.ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId))
            {
                return Essentials.ReportBoard.ReportBoard.reportBoard[boardId];

            }

            return Essentials.ReportBoard.ReportBoard.Fetch(boardId);
        }
        catch (Exception e)
        {
            Log.Exception(e, $"boardId:{boardId}");
            return null;
        }
    }

    /// <summary>
    /// For every stored schedule flagged with toUpdateBoard, re-runs its saved board rule against
    /// BoardItem rows and replaces its reportsDetailsObject to match the current report items.
    /// Existing entries keep their settings, new reports get a fresh ReportDetails with only
    /// reportId set, and reports no longer matched are dropped. Each schedule runs in its own try
    /// block, so one failure is logged and the loop goes on.
    /// </summary>
    public static void UpdateExistingScheduleReports()
    {
        try
        {
            Log.Info("Updating schedule reportDetailsObject from reportBoard rule");

            var allSchedules = ScheduledReportInfo.GetReportSchedules();

            foreach (var scheduleInfo in allSchedules)
            {
                try
                {
                var additionalInfo = scheduleInfo.additionalInfo;

                // The cast throws when "toUpdateBoard" is missing; the error is logged and the
                // remaining schedules are still processed.
                if (additionalInfo != null && (bool)additionalInfo["toUpdateBoard"] && additionalInfo["boardRule"] != null)
                {
                    // boardRule is stored as a list of rule groups; each inner list becomes one
                    // restriction, and the groups are ORed together by
                    // GetCriteriaFromReportBoardRule.
                    List<List<ReportRule>> boardRules = JsonConvert.DeserializeObject<List<List<ReportRule>>>(additionalInfo["boardRule"].ToString());

                    var criteria = GetCriteriaFromReportBoardRule(boardRules);

                    // Items of any type can match the rule; only Report items are carried into the
                    // new map below.
                    var boardItemsForSchedule = DBService.FetchDatabaseItems<BoardItem>(criteria).ToList();

                    var initialReportsDetailsObject = scheduleInfo.reportsDetailsObject;

                    // Built fresh rather than edited in place, so keys missing from the query
                    // result disappear. Example: old keys {5, 7} and matched reports {7, 9} give
                    // {7 with its old details, 9 with new details}.
                    Dictionary< int, ReportDetails> updatedReportsDetailObject = new ();

                    foreach (var boardItem in boardItemsForSchedule)
                    {
                        if (boardItem.type == (int)ItemType.Report && initialReportsDetailsObject.ContainsKey(boardItem.id))
                        {
                            updatedReportsDetailObject[boardItem.id] = initialReportsDetailsObject[boardItem.id];
                        }
                        else if (boardItem.type == (int)ItemType.Report && !initialReportsDetailsObject.ContainsKey(boardItem.id))
                        {
                            ReportDetails reportDetails = new ReportDetails();
                            reportDetails.reportId = boardItem.id;
                            updatedReportsDetailObject[boardItem.id] = reportDetails;
                        }
                    }

                    scheduleInfo.reportsDetailsObject = updatedReportsDetailObject;

                    // Persists the schedule with its replaced map; the log line below records the
                    // count before and after.
                    DBService.Update(scheduleInfo);

                    Log.Info($"Schedule {scheduleInfo?.id} - {scheduleInfo?.name} reports count updated from {initialReportsDetailsObject.Count} to {updatedReportsDetailObject.Count} - {updatedReportsDetailObject.Keys?.ToJsonString()}");
                }
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"scheduleId:{scheduleInfo?.id}");
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    /// <summary>
    /// Builds an NHibernate disjunction with one restriction per inner rule list, so a BoardItem
    /// matches when it satisfies any one group; how rules inside a group combine is decided by
    /// CustomFilterHelper.GetRestriction.
    /// </summary>
    public static Disjunction GetCriteriaFromReportBoardRule(List<List<ReportRule>> boardRules)
    {
        Disjunction bigQuestionCritera = new Disjunction();
        foreach (var boardRule in boardRules)
        {
            bigQuestionCritera.Add(CustomFilterHelper.GetRestriction<BoardItem>(boardRule));
        }
        return bigQuestionCritera;
    }



    /// <summary>
    /// Reads only the in-memory cache, unlike GetReportBoard; an unknown id throws inside the try
    /// and returns an empty string.
    /// </summary>
    public static string GetBoardName(int boardId)
    {
        try
        {
            return Essentials.ReportBoard.ReportBoard.reportBoard[boardId].title;
        }
        catch (Exception)
        {
            return "";
        }

    }

    /// <summary>
    /// Same cache-only lookup as GetBoardName, returning an empty string for an unknown id.
    /// </summary>
    public static string GetBoardDescription(int boardId)
    {
        try
        {
            return Essentials.ReportBoard.ReportBoard.reportBoard[boardId].description;
        }
        catch (Exception)
        {
            return "";
        }

    }

    /// <summary>
    /// Indexes the boardItems dictionary directly with no guard, so an id not in the cache throws
    /// KeyNotFoundException to the caller.
    /// </summary>
    public static List<BoardItem> GetBoardItems(int boardId)
    {

        return Essentials.ReportBoard.ReportBoard.boardItems[boardId];

    }

    /// <summary>
    /// Builds the key used to look up a node id in nodeIdForItems, always led by sourceId. Type 0
    /// items use their route name. Other items use type/id, report-board reports use
    /// type/boardId/tabId/categoryId/id/seqId, and report-group reports append the item id again
    /// (report board only) and then their group id. Example: a plain report-group item with Report
    /// type value T, id 12, group 4 and source 1 gives "1/T/12/4". Errors give an empty string.
    /// </summary>
    public static string? GetItemNodeKey(BoardItem item, int sourceId)
    {
        try
        {
            string itemKey = "";
            if (item.type == 0)
            {
                itemKey = GetRouteNameForTypeUndefined(item);
            }
            else
            {
                // for report Group type nodeKey should has report group Id also to identify it 
                itemKey = item.type + "/" + item.id;
                if (item.type == (int)ItemType.Report)
                {
                    // A null config counts as not a group, because the null-conditional comparison
                    // is then false.
                    bool isReportTypeGroup = ReportConfigCache.Get(item.id)?.reportType == ProfiledAttributesConfigTypes.ReportGroup;
                    if (isReportboardBoardId(item.boardId))
                    {
                        // Overwrites the plain type/id key, so the same report placed at different
                        // tab, category or seq positions gets different keys.
                        itemKey = item.type + "/" + item.boardId + "/" + item.tabId + "/" + item.categoryId + "/" + item.id + "/" + item.seqId;
                        if (isReportTypeGroup)
                        {
                            itemKey += "/" + item.id;
                        }
                    }

                    if (isReportTypeGroup)
                    {
                        // A group id of 0 means none was configured; the key is left without it
                        // and an error is logged.
                        if (ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id)) != 0)
                        {
                            itemKey += "/" + ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id));
                        }
                        else
                        {
                            Log.Error($"Report Id {item.id} is mentioned as 'report Group' type but no groupId is given in reportConfig dynamic segments");
                        }
                    }
                }
            }

            return sourceId + "/" + itemKey;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return "";
        }
    }

    /// <summary>
    /// Looks up the node id for a key built by GetItemNodeKey; a missing key is logged and yields
    /// 0.
    /// </summary>
    public static long GetNodeIdForItemOf(string key)
    {
        try
        {
            return Essentials.ReportBoard.ReportBoard.nodeIdForItems[key];
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return 0;
        }
    }

    /// <summary>
    /// Returns a relative URL, a path plus an encoded query string, for a board item. Query
    /// parameters come first from configuration by type. Report-board extras then fill only keys
    /// not yet present, the path is chosen, and a nodeId is added unless the caller supplied one.
    /// customQueryParams are merged last inside PrepareQueryParamString. On an exception, the URL
    /// built so far is returned, possibly empty.
    /// </summary>
    public static string SetUrlForItem(BoardItem item, int sourceId, Dictionary<String, Object>? customQueryParams = null)
    {

        string url = "";
        try
        {

            string nodeKey = "";
            var queryParamObject = new Dictionary<String, Object>();

            Dictionary<string, object> itemData = new Dictionary<string, object>();
            // Falls back to an empty map so the later ContainsKey calls on itemData do not throw.
            if (item.data != null)
            {
                itemData = item.data;
            }


            //getting queryParamObject from item table
            if (item.type == (int)ItemType.Dashboard)
            {
                var dashboardQueryParams = DashboardConfigCache.Get(item.id, item.serviceId).queryParams;
                dashboardQueryParams = dashboardQueryParams ?? new Dictionary<string, object>();

                // A configured default filter is translated into its concrete filterId through the
                // default-filter cache; a missing cache entry throws and ends the whole URL build.
                if (dashboardQueryParams.ContainsKey("defaultFilterUniqueId"))
                {
                    var defaultFilterUniqueId = Convert.ToInt32(dashboardQueryParams["defaultFilterUniqueId"]);
                    var filterId = ReportConfigCache.defaultFilterCache[defaultFilterUniqueId].filterId;
                    queryParamObject.Add("filterId", filterId);
                }

                // The dashboard's own query params are concatenated after filterId; ToDictionary
                // throws on a duplicate key, so a config that also defines filterId sends the
                // build to the catch.
                queryParamObject = Enumerable.ToDictionary(
                queryParamObject.Concat(dashboardQueryParams),
                x => x.Key,
                x => x.Value);
            }
            else if (item.type == (int)ItemType.Report)
            {
                // Same merge as for dashboards, using the report's own config entry.
                var reportQueryParams = ReportConfigCache.Get(item.id).queryParams;
                reportQueryParams = reportQueryParams ?? new Dictionary<string, object>();

                if (reportQueryParams.ContainsKey("defaultFilterUniqueId"))
                {
                    var defaultFilterUniqueId = Convert.ToInt32(reportQueryParams["defaultFilterUniqueId"]);
                    var filterId = ReportConfigCache.defaultFilterCache[defaultFilterUniqueId].filterId;
                    queryParamObject.Add("filterId", filterId);
                }

                queryParamObject = Enumerable.ToDictionary(
                queryParamObject.Concat(reportQueryParams),
                x => x.Key,
                x => x.Value);
            }
            else if (item.type == (int)ItemType.Route)
            {
                // A route item with empty data returns an empty URL at once, with no path and no
                // nodeId.
                if (itemData == null || itemData.Count == 0)
                {
                    return url;
                }
                if (itemData.ContainsKey("queryParams"))
                {
                    // The stored value may be a JObject or a plain map; round-tripping it through
                    // JSON turns either into a Dictionary.
                    var queryParams = JsonConvert.SerializeObject(itemData["queryParams"]);
                    var allQueryParams = JsonConvert.DeserializeObject<Dictionary<string, object>>(queryParams) ?? new Dictionary<string, object>();

                    queryParamObject = Enumerable.ToDictionary(
                    queryParamObject.Concat(allQueryParams),
                    x => x.Key,
                    x => x.Value);
                }
            }

            // On report boards, the item's own easy filter, saved view and source board are added,
            // but only under keys the configuration did not already set, so the configuration wins
            // on conflict.
            if (item.type == (int)ItemType.Report && isReportboardBoardId(item.boardId))
            {
                var reportBoardQueryParams = new Dictionary<string, object>();

                if (item.filters != null && item.filters.Length > 0)
                {
                    reportBoardQueryParams["easyFilter"] = item.filters.DeserializeFromJson<Dictionary<string, object>>();
                }

                if (item.viewId != 0)
                {
                    reportBoardQueryParams["defaultFilterUniqueId"] = item.viewId;
                }
                reportBoardQueryParams["source"] = new Dictionary<string, object>()
                {
                    {"boardId",item.boardId},
                };

                foreach (var reportBoardQueryParam in reportBoardQueryParams)
                {
                    if (queryParamObject.NotContainsKey(reportBoardQueryParam.Key))
                    {
                        queryParamObject.Add(reportBoardQueryParam.Key, reportBoardQueryParam.Value);
                    }
                }
            }

            // usePathForUrl forces the path-template route for any item type. Substring(1) drops
            // the extra leading slash: path "/x/:id" with id 8 yields "//x/8", which becomes
            // "/x/8".
            if (itemData != null && itemData.ContainsKey("usePathForUrl"))
            {
                url = GetUrlForTypeUndefined(item).Substring(1);
            }
            else
            {
                if (item.type == (int)ItemType.Dashboard)
                {
                    url = $"/dashboards/{item.id}";
                }
                else if (item.type == (int)ItemType.Report)
                {
                    // Report groups take their path and query parameters from
                    // GetReportGroupUrlObject with all tab ids 0, which selects the first tab at
                    // each level. This replaces everything gathered above, including the board
                    // extras, and a null result throws into the outer catch.
                    if (ReportConfigCache.Get(item.id).reportType == ProfiledAttributesConfigTypes.ReportGroup)
                    {
                        int parentTabId = 0;
                        int subParentId = 0;
                        int childTabId = 0;

                        var parentUrl = GetReportGroupUrlObject(item, parentTabId, subParentId, childTabId);
                        url = parentUrl["urlWithOutScope"].ToString(); ;

                        queryParamObject = parentUrl["queryParamObject"].ToJsonString().DeserializeFromJson<Dictionary<string, Object>>();
                    }
                    else if (isReportboardBoardId(item.boardId))
                    {
                        // The trailing 1/20 is fixed in every report path built here and is not
                        // read from the item.
                        url = $"/reportboard/{item.boardId}/{item.tabId}/{item.categoryId}/{item.seqId}/reports/{item.id}/1/20";
                    }
                    else
                    {
                        url = $"/reports/{item.id}/1/20";
                    }
                }
                else if (item.type == (int)ItemType.Board)
                {
                    url = $"/reportboard/{item.id}";
                }
                else if (item.type == (int)ItemType.Axon)
                {
                    url = $"/explorer/{item.id}";
                    // Only a dynamicId segment extends explorer URLs; the other entries
                    // GetDynamicSegments adds are ignored here.
                    var dynamicSegments = GetDynamicSegments(item);
                    if (dynamicSegments.ContainsKey("dynamicId"))
                    {
                        url += "/" + dynamicSegments["dynamicId"]?.ToString();
                    }
                }
                else if (item.type == (int)ItemType.IPA)
                {
                    url = $"/addon/deep-insights/{item.id}";
                }
                else if (item.type == (int)ItemType.Route)
                {
                    url = GetUrlForTypeUndefined(item).Substring(1);
                }
            }


            // A caller-supplied nodeId wins; otherwise the node key is computed and looked up,
            // giving 0 when unmapped. Add throws if the configuration already put a nodeId in the
            // map.
            if ((customQueryParams == null) || (customQueryParams != null && customQueryParams.NotContainsKey("nodeId")))
            {
                //getting nodeKey for nodeId mapping for Moving swivel chair effect 
                nodeKey = GetItemNodeKey(item, sourceId);
                queryParamObject.Add("nodeId", GetNodeIdForItemOf(nodeKey));
            }

            // prepare querystring with given queryparamObject
            string queryParamString = PrepareQueryParamString(queryParamObject, item, customQueryParams);

            // An empty parameter string leaves the URL without a question mark.
            if (queryParamString.Length != 0)
            {

                url += "?" + queryParamString;
            }

        }
        catch (Exception e)
        {
            Log.Exception(e, $"urlpreparation:{item.id}");
            return url;
        }

        return url;

    }

    /// <summary>
    /// Expands the path template stored under "path" in item.data_json. Each ":name" segment is
    /// replaced by dynamicSegments[name], or by item.id for ":id" when no id segment is given. The
    /// result begins with an extra slash, which callers trim with Substring(1). Any error, such as
    /// a missing path, an empty segment from a double or trailing slash, or a missing segment
    /// value, is logged and the partial URL is returned.
    /// </summary>
    public static string GetUrlForTypeUndefined(BoardItem item)
    {
        string url = "/";

        try
        {
            var routedata = JsonConvert.DeserializeObject<Dictionary<string, object>>(item.data_json);
            var path = routedata["path"].ToString();
            var dynamicSegements = new Dictionary<string, object>();

            // dynamicSegments normally arrives as a JObject from Newtonsoft, but a Dictionary is
            // accepted too; any other shape leaves the map empty.
            if (routedata.ContainsKey("dynamicSegments"))
            {
                if (routedata["dynamicSegments"] is JObject)
                {
                    dynamicSegements = ((JToken)routedata["dynamicSegments"]).ToObject<Dictionary<string, object>>();

                }
                else if (routedata["dynamicSegments"] is Dictionary<string, object>)
                {
                    dynamicSegements = (Dictionary<string, object>)routedata["dynamicSegments"];
                }
            }

            path = path.Substring(1);

            var pathsSplittedForSegment = path.Split('/');

            foreach (var splittedPath in pathsSplittedForSegment)
            {
                if (splittedPath[0] == ':')
                {
                    if (splittedPath == ":id" && !dynamicSegements.ContainsKey("id"))
                    {
                        url += "/" + item.id;
                    }
                    else
                    {
                        url += "/" + dynamicSegements[splittedPath.Substring(1)];
                    }

                }
                else
                {
                    url += "/" + splittedPath;
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);

        }

        return url;
    }

    /// <summary>
    /// Builds the route-name key GetItemNodeKey uses for type 0 items, from item.data rather than
    /// data_json. Only dynamic ":name" segments contribute; literal segments are skipped. Example:
    /// path "/a/:id" with id 3 gives "//3", and with routeName "orders" it gives "orders/3". With
    /// no dynamic segments, routeName alone is used.
    /// </summary>
    public static string GetRouteNameForTypeUndefined(BoardItem item)
    {
        string routename = "/";
        var dynamicSegements = new Dictionary<string, Object>();
        string path = null;

        try
        {
            if (!item.data.IsNullOrEmpty())
            {
                if (item.data.ContainsKey("dynamicSegments"))
                {
                    if (item.data["dynamicSegments"] is JObject)
                    {
                        dynamicSegements = ((JToken)item.data["dynamicSegments"]).ToObject<Dictionary<string, object>>();

                    }
                    else if (item.data["dynamicSegments"] is Dictionary<string, object>)
                    {
                        dynamicSegements = (Dictionary<string, object>)item.data["dynamicSegments"];
                    }
                }

                // Throws when path is missing; the catch then returns whatever routename held,
                // possibly just "/".
                path = item.data["path"].ToString().Substring(1);

                var pathsSplittedForSegment = path.Split('/');

                foreach (var singlePath in pathsSplittedForSegment)
                {
                    if (singlePath[0] == ':')
                    {
                        if (singlePath == ":id" && !dynamicSegements.ContainsKey("id"))
                        {
                            routename += "/" + item.id;
                        }
                        else
                        {
                            routename += "/" + dynamicSegements[singlePath.Substring(1)];
                        }
                    }
                }

                //Check route name is exist in item.data 
                if (item.data.ContainsKey("routeName"))
                {
                    var routeNamePath = item.data["routeName"].ToString();

                    routename = routename.Length > 1 ? routeNamePath + routename.Substring(1) : routeNamePath;
                }
            }

        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return routename;
    }

    /// <summary>
    /// Returns the item's stored dynamicSegments plus an id entry named by item type: dashboardId,
    /// reportId, boardId, explorerId or entityId, added only when not already present. Report-board
    /// reports instead get boardId, tabId, categoryId, seqId and reportId.
    /// </summary>
    public static Dictionary<string, object> GetDynamicSegments(BoardItem item)
    {
        var dynamicSegements = new Dictionary<string, object>();
        var itemData = item.data;

        if (itemData != null && itemData.ContainsKey("dynamicSegments"))
        {
            // This deserialization runs outside the try, so malformed segment data throws to the
            // caller.
            dynamicSegements = JsonConvert.DeserializeObject<Dictionary<string, object>>(itemData["dynamicSegments"].ToJsonString());
        }

        try
        {
            var key = "";

            if (item.type == (int)ItemType.Dashboard)
            {
                key = "dashboardId";
                // Add throws if dashboardId is already stored; the catch logs it, and the stored
                // segments are returned unchanged.
                dynamicSegements.Add("dashboardId", item.id);
            }
            else if (item.type == (int)ItemType.Report && isReportboardBoardId(item.boardId))
            {
                key = "";
                // Union keeps stored pairs and drops new pairs equal to them; a stored key such as
                // boardId with an unequal value appears twice, so ToDictionary throws and the
                // catch returns the stored segments.
                dynamicSegements = dynamicSegements.Union(new Dictionary<string, object>()
                {
                    {"boardId",item.boardId},
                    {"tabId",item.tabId},
                    {"categoryId",item.categoryId},
                    {"seqId",item.seqId},
                    {"reportId",item.id}
                }).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            }
            else if (item.type == (int)ItemType.Report)
            {
                key = "reportId";
            }
            else if (item.type == (int)ItemType.Board)
            {
                key = "boardId";
            }
            else if (item.type == (int)ItemType.Axon)
            {
                key = "explorerId";
            }
            else if (item.type == (int)ItemType.IPA)
            {
                key = "entityId";
            }

            if (!key.IsNullOrEmpty() && dynamicSegements != null && dynamicSegements.NotContainsKey(key))
            {
                dynamicSegements.Add(key, item.id);
            }

        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return dynamicSegements;
    }



    /// <summary>
    /// have to use incase of report type config group 
    ///     set tabIds based on passed configTypeId 
    ///     and fetch parent tabId and subParentId based on order values of all tabs refer config
    ///     
    /// </summary>
    /// <param name="item"></param>
    /// <param name="parentTabId"></param>
    /// <param name="subParentId"></param>
    /// <param name="childTabId"></param>
    /// <returns>urlWithOutScope,queryParams</returns>
    public static Dictionary<string, Object>? GetReportGroupUrlObject(BoardItem item, int parentTabId, int subParentId = 0, int childTabId = 0)
    {
        string url = "";

        try
        {
            var reportGroupTabsConfigCache = ReportConfigCache.reportGroupTabsConfigCache;
            int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id));
            var queryParamObject = new Dictionary<String, Object>();
            var filters = new List<int>();
            int configTypeId = item.id;

            // Unknown groups skip tab resolution, leaving the tab ids as passed and configTypeId
            // as the item id.
            if (reportGroupTabsConfigCache.ContainsKey(groupId))
            {
                if (reportGroupTabsConfigCache[groupId].tabs != null && reportGroupTabsConfigCache[groupId].tabs.Count > 0) // if tabs exist
                {
                    // A tab id of 0 means none was chosen and selects the first key at that level.
                    if (parentTabId == 0) //if tabId not given,use first node id
                    {
                        parentTabId = reportGroupTabsConfigCache[groupId].tabs.Keys.First();
                    }

                    // A ConfigId tab switches the shown report to its configTypeId; a FilterId tab
                    // instead contributes the filterId of the default filter its configTypeId
                    // names.
                    if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].configType == (int)ReportConfig.ConfigTypeGroup.ConfigId)
                    {
                        configTypeId = reportGroupTabsConfigCache[groupId].tabs[parentTabId].configTypeId;
                    }
                    else if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].configType == (int)ReportConfig.ConfigTypeGroup.FilterId)
                    {
                        filters.Add(ReportConfigCache.defaultFilterCache[reportGroupTabsConfigCache[groupId].tabs[parentTabId].configTypeId].filterId);
                    }

                    // The same choice repeats one level down, so a deeper ConfigId overrides the
                    // parent's, while filters from all levels accumulate.
                    if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs != null && reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs.Count > 0) // parent child tabs exist
                    {
                        if (subParentId == 0)
                        {
                            subParentId = reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs.Keys.First(); // auto select first subparent if not given 
                        }

                        if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].configType == (int)ReportConfig.ConfigTypeGroup.ConfigId) // to apply last destination config id
                        {
                            configTypeId = reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].configTypeId;
                        }
                        else if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].configType == (int)ReportConfig.ConfigTypeGroup.FilterId)
                        {
                            // Only this level swallows a missing default-filter entry; at the
                            // other levels the lookup error aborts the method, which returns null.
                            try
                            {
                                filters.Add(ReportConfigCache.defaultFilterCache[reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].configTypeId].filterId);
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e, $" groupId : {groupId}, {parentTabId}, {subParentId} ");

                            }
                        }

                        if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs != null && reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs.Count > 0) // third tab exist 
                        {
                            if (childTabId == 0)
                            {
                                childTabId = reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs.Keys.First(); // auto select first child if not given 
                            }

                            // At the third level a config id is applied in the same way and
                            // overrides any picked at earlier levels.
                            if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs[childTabId].configType == (int)ReportConfig.ConfigTypeGroup.ConfigId) // to apply last destination config id
                            {
                                configTypeId = reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs[childTabId].configTypeId;

                            }
                            else if (reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs[childTabId].configType == (int)ReportConfig.ConfigTypeGroup.FilterId)
                            {
                                filters.Add(ReportConfigCache.defaultFilterCache[reportGroupTabsConfigCache[groupId].tabs[parentTabId].tabs[subParentId].tabs[childTabId].configTypeId].filterId);
                            }
                        }
                    }

                    // Filter ids are sent as one comma-joined value, e.g. [11, 14] becomes
                    // "11,14".
                    if (filters.Count > 0)
                    {
                        queryParamObject.Add("filterIdList", string.Join(',', filters));
                    }
                }
            }

            if (isReportboardBoardId(item.boardId))
            {
                url = $"/reportboard/{item.boardId}/{item.tabId}/{item.categoryId}/{item.seqId}";
            }

            // Example: item 30 in group 4 with resolved tabs 2, 5 and no third level, showing
            // config 31, gives "/report-group/30/4/2/5/0/reports/31/1/20".
            url += $"/report-group/{item.id}/{groupId}/{parentTabId}/{subParentId}/{childTabId}/reports/{configTypeId}/1/20";

            // Query params come from the finally chosen config, not the item's own; a filterIdList
            // key in that config would make ToDictionary throw.
            var queryParams = ReportConfigCache.Get(configTypeId).queryParams;
            queryParams = queryParams ?? new Dictionary<string, object>();
            queryParamObject = Enumerable.ToDictionary(
            queryParamObject.Concat(queryParams),
            x => x.Key,
            x => x.Value);


            // reportId is stored as a string; GetUrlForReportGroup converts it back with
            // Convert.ToInt32.
            Dictionary<string, Object> response = new Dictionary<string, Object>()
            {
                {"urlWithOutScope",url},
                {"queryParamObject",queryParamObject},
                {"reportId",configTypeId.ToString()}
            };

            return response;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }


    }

    /// <summary>
    /// Used for getting url when report type is 'group'
    /// </summary>
    /// <param name="item"></param>
    /// <param name="reportGroupUrlObject"></param>
    /// <returns>complete Url</returns>
    public static string GetUrlForReportGroup(BoardItem item, Dictionary<string, Object> reportGroupUrlObject, int sourceId = 0, long nodeId = 0)
    {
        // Nothing here is caught, so a null object or a missing "queryParamObject" or
        // "urlWithOutScope" entry throws to the caller.
        var queryParamObject = reportGroupUrlObject["queryParamObject"].ToJsonString().DeserializeFromJson<Dictionary<string, Object>>();

        string nodeKey = GetItemNodeKey(item, sourceId);

        // A non-zero nodeId from the caller is used as is; 0 triggers the cache lookup through the
        // node key.
        nodeId = nodeId == 0 ? GetNodeIdForItemOf(nodeKey) : nodeId;

        queryParamObject.Add("nodeId", nodeId);

        // The resolved config id is passed on, so easy-filter defaults come from the shown report
        // rather than the group item.
        var reportId = reportGroupUrlObject.ContainsKey("reportId") ? Convert.ToInt32(reportGroupUrlObject["reportId"]) : 0;

        string queryParamString = PrepareQueryParamString(queryParamObject, item, null, reportId);

        return reportGroupUrlObject["urlWithOutScope"] + "?" + queryParamString;
    }

    /// <summary>
    /// Serializes parameters as key=value pairs joined by '&amp;', URL-encoding both sides. Custom
    /// parameters are concatenated after the given ones; a key present in both makes ToDictionary
    /// throw, and the method returns an empty string. Values are JSON-serialized with surrounding
    /// quotes trimmed, so a string abc becomes abc, while maps stay JSON.
    /// </summary>
    public static string PrepareQueryParamString(Dictionary<string, Object> queryParamObject, BoardItem item, Dictionary<String, Object>? customQueryParams = null, int configTypeId = 0)
    {
        try
        {
            var queryParamString = "";

            if (customQueryParams != null && customQueryParams.Count > 0)
            {
                if (queryParamObject == null)
                {
                    queryParamObject = new Dictionary<string, Object>(); // if custom urlParam given 
                }

                queryParamObject = Enumerable.ToDictionary(
                queryParamObject.Concat(customQueryParams),
                x => x.Key,
                x => x.Value);
            }

            // preparing queryParamString with queryparamObject
            if (queryParamObject != null && queryParamObject.Count > 0)
            {
                var reportId = (configTypeId != 0) ? configTypeId : item.id;

                foreach (var parameter in queryParamObject)
                {
                    // Report easy filters are normalized to a map and passed through
                    // ReportHelper.UpdateDefaulEasyFilterValue for the effective report id; a null
                    // or empty result drops the parameter entirely.
                    if (parameter.Key == "easyFilter" && item.type == (int)ItemType.Report)
                    {

                        Dictionary<String, Object>? filterObject = null;

                        // The type-name check catches Newtonsoft JObject values; any other value
                        // that is not a dictionary makes the cast throw.
                        if (parameter.Value.GetType().Name == "JObject")
                        {
                            filterObject = (parameter.Value.ToJsonString().DeserializeFromJson<Dictionary<String, Object>>());
                        }
                        else
                        {
                            filterObject = (Dictionary<String, Object>)parameter.Value;
                        }

                        var updatedFilterObject = ReportHelper.UpdateDefaulEasyFilterValue(reportId, filterObject);

                        if (updatedFilterObject != null && updatedFilterObject.Count > 0)
                            queryParamString += HttpUtility.UrlEncode(parameter.Key) + "=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(updatedFilterObject)) + "&";
                    }
                    else
                    {
                        queryParamString += HttpUtility.UrlEncode(parameter.Key) + "=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(parameter.Value).Trim('"')) + "&";
                    }

                }
                // Removes the trailing '&'. If every parameter was dropped, the string is empty,
                // Substring(0, -1) throws, and the catch returns an empty string.
                queryParamString = queryParamString.Substring(0, queryParamString.Count() - 1);
            }

            return queryParamString;
        }
        catch (Exception e)
        {
            Log.Exception(e, $"Error occured in {item.id}");
            return "";
        }

    }

    /// <summary>
    /// Builds a source-prefixed key: "source/type/id" when a module type is given, else
    /// "source/routeName". Example: id 12, source 1 and type 3 give "1/3/12". With neither, an
    /// error is logged and just "1/" is returned.
    /// </summary>
    public static string? GetLhsConfigKey(int id, int sourceId, int urlModuleType = 0, string routeName = "")
    {
        try
        {
            // get data for frontend mapping
            string lhsConfigKey = sourceId + "/";
            if (urlModuleType != 0)
            {
                lhsConfigKey += urlModuleType + "/" + id; //aka module type id
            }
            else if (!routeName.IsNullOrEmpty())
            {
                lhsConfigKey += routeName;
            }
            else
            {
                Log.Error($"Error in LHS config : LHS Entry neither have route-name nor type/id : id : {id} , type : {urlModuleType}, routeName : {routeName}");
            }

            return lhsConfigKey;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return null;
        }

    }

    /// <summary>
    /// True only for a cached board whose data_json holds a boardType equal to
    /// BoardItemType.ReportBoard; boards not in the cache, with no data_json or with unparsable
    /// JSON give false.
    /// </summary>
    public static bool isReportboardBoardId(int boardId)
    {
        try
        {
            if (Essentials.ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId))
            {
                Board currentItemBoard = Essentials.ReportBoard.ReportBoard.reportBoard[boardId];

                if (currentItemBoard.data_json != null && !currentItemBoard.data_json.IsNullOrEmpty())
                {
                    var jsonObject = currentItemBoard.data_json.DeserializeFromJson<Dictionary<string, Object>>();
                    return jsonObject.ContainsKey("boardType") && Convert.ToInt32(jsonObject["boardType"]) == (int)BoardItemType.ReportBoard;
                }

            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return false;
    }
}

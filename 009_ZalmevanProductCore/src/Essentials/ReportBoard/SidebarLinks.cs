/*
 * Builds the sidebar and the product-search links from the board structures held in ReportBoard,
 * filtered by the delegation rules of the current user or impersonated role. PrepareO365Links
 * loads the board spreadsheets through ReportBoard.Initialize. The Set*Link methods then register
 * or update ProductLink entries in ProductSearch for each board item. GetLhsDataFor walks a JSON
 * clone of ReportBoard.lhsData through PrepareDelegatedLhsData, pruning what the caller may not
 * see, and caches the result in static dictionaries keyed by a caller string: an account id, "-"
 * plus a role id, or "0". The same walk in selection mode turns a role's choices into
 * ManagementProfileDetail rules, while the Clear*, onRoleUpdate and tracking-id members invalidate
 * the caches and mark clients for a refresh.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.DataSync.DefaultStores;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Explorer;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoardTypes;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;
using FeatureName = Zalmevan.ProductCore.Essentials.ProductSearch.FeatureName;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{

    /// <summary>
    /// Every member is static, so the caches below are process-wide and shared by all requests.
    /// </summary>
    public class SidebarLinks
    {
        /// <summary>
        /// Sidebar trees computed by GetLhsDataFor for normal viewing. The outer key is the caller
        /// string (an account id, or "-" plus the role id under role impersonation) and the inner
        /// key is the service id. Entries are removed by ClearForUser, onRoleUpdate,
        /// ClearSiderbarImpersonatedCache and ResetCacheForFreshLHSPreparaion.
        /// </summary>
        public static Dictionary<string, Dictionary<int, SideBarCache>> sidebarData = new Dictionary<string, Dictionary<int, SideBarCache>>();

        /// <summary>
        /// Same layout as sidebarData, but filled when a request asks for role-edit or delegation
        /// data; a full-access super admin viewing delegation data is stored under "0". Keeping the
        /// two apart stops a pruned normal view and a selection-annotated view for the same caller
        /// from overwriting each other.
        /// </summary>
        public static Dictionary<string, Dictionary<int, SideBarCache>> delegationAppliedSidebarData = new Dictionary<string, Dictionary<int, SideBarCache>>();

        /// <summary>
        /// Tracking id per caller string, set by AddUsersForRefreshPrompt; GetLhsDataFor returns it
        /// to the client, or Guid.Empty when the caller has none.
        /// </summary>
        static Dictionary<string, Guid> sidebarTrackingId = new Dictionary<string, Guid>();
        /// <summary>
        /// Key under which tracking ids are written to KeyValueStore, either for one user or for a
        /// batch of users.
        /// </summary>
        static string storeKey = "zalmevan.sidebarTrackingId";

        /// <summary>
        /// Reply shape for GetLhsDataFor; it is filled only through UpdateProps, so a reply whose
        /// requested level or key was not found keeps default values.
        /// </summary>
        public class SideBarDataForClient
        {
            public Guid trackingId { get; set; }
            public object sideBarData { get; set; }
            public string initialLandingUrl { get; set; }
            /// <summary>
            /// Ids of reports the caller may open, read from DelegatedItemCache for the Report
            /// delegation control.
            /// </summary>
            public HashSet<object> allowedReportIds { get; set; }

            public void UpdateProps(Guid trackingId, object data, string InitialUrl, HashSet<object> allowedReports)
            {
                this.trackingId = trackingId;
                sideBarData = data;
                initialLandingUrl = InitialUrl;
                allowedReportIds = allowedReports;
            }
        }

        /// <summary>
        /// One cached sidebar per caller and service: the pruned level dictionary plus the landing
        /// URL already expanded by GetInitialLandingUrl, so a cache hit returns the URL as stored.
        /// </summary>
        public class SideBarCache
        {
            public string initialLandingUrl { get; set; }

            /// <summary>
            /// Outer key is the menu level and inner key the mapping key of a GeneralSideBarObject
            /// at that level; level 1 holds the root node.
            /// </summary>
            public Dictionary<int, Dictionary<string, GeneralSideBarObject>> sidebarData { get; set; }
        }

        /// <summary>
        /// Either levels (a batch) or level plus key (one node) selects what is returned, and
        /// levels takes precedence when it is non-empty. getDataForRoleEdit and getLhsForDelegation
        /// switch GetLhsDataFor to the delegation-applied cache and to the traversal mode that
        /// drops items not enabled for delegation.
        /// </summary>
        public class SideBarRequestParams
        {
            public int level { get; set; }
            public string key { get; set; }
            public List<int> levels { get; set; }
            /// <summary>
            /// The incoming value is not echoed: GetLhsDataFor replaces it with the tracking id
            /// stored for the caller, or Guid.Empty.
            /// </summary>
            public Guid trackingId { get; set; }
            /// <summary>
            /// When true, GetLhsDataFor writes the reply's tracking id to KeyValueStore for the
            /// current user in its finally block.
            /// </summary>
            public bool isInitialRequest { get; set; }
            public bool getDataForRoleEdit { get; set; }
            public bool getLhsForDelegation { get; set; }

            /// <summary>
            /// Starts levels as an empty list, so GetLhsDataFor can read levels.Count when a
            /// request carries no batch.
            /// </summary>
            private SideBarRequestParams()
            {
                levels = new List<int>();
            }

        }

        /// <summary>
        /// Returns a two-element list: the caller's allowed report ids, then Board objects holding
        /// only the items the caller may add. Non-impersonated results are cached in
        /// DelegatedItemCache per user and per product-id hash string, so a change in the current
        /// product set forces a recompute. Under role impersonation the role's allowed items are
        /// read and that role's cache is then cleared. A failure during computation is logged, and
        /// the boards gathered so far are still returned.
        /// </summary>
        public static object GetSidebarLinks(int serviceId)
        {
            var context = DelegationContext.GetCurrentContext();
            // Under impersonation, access checks use the impersonated account rather than the
            // context user.
            var currentUser = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;
            List<Board> boards = new List<Board>();
            try
            {

                Log.Info("Loading Sidebar Links....");
                // The cached value maps a product-id hash string to a board list and is stored
                // under slot 0 of the Dashboard delegation control for this user.
                Dictionary<string, List<Board>> allowedData = (Dictionary<string, List<Board>>)DelegatedItemCache.GetData(currentUser.id, 0, EssentialsDelegationControl.Dashboard.id);
                // Impersonated sessions never read this cache, so an impersonated view is always
                // recomputed and, as shown below, never stored.
                if (!context.impersonation.isSet && allowedData != null)
                {
                    if (allowedData.ContainsKey(MicroserviceContext.GetCurrentContext().GetProductIdsHashString()))
                    {
                        return new List<object> { DelegatedItemCache.GetAllowedItems(currentUser.id, EssentialsDelegationControl.Report.id), allowedData[MicroserviceContext.GetCurrentContext().GetProductIdsHashString()] };
                    }
                    Log.Info("DelegationContext changed, should start compute");
                }
                // Entries for other product hashes are kept, so the write-back below adds to them
                // instead of dropping them.
                allowedData = allowedData ?? new Dictionary<string, List<Board>>();


                Log.Info("Computing...");
                // These three maps make sure each board, tab and category object is created once
                // per id. Every item lands under that single object, and each object is appended
                // to its parent list only once, in the order first met. Example: two items with
                // boardId 4 and tabId 2 produce one board with one tab that holds both items'
                // categories.
                Dictionary<int, Board> boardCache = new Dictionary<int, Board>();
                Dictionary<int, Dictionary<int, BoardTab>> tabCache = new Dictionary<int, Dictionary<int, BoardTab>>();
                var categoryCache = new Dictionary<int, Dictionary<int, Dictionary<int, BoardCategory>>>();

                // Items are limited to the boards that ReportBoard.Getlhs returns for the service
                // and to the microservice delegation criterion. They are sorted by seqId, so
                // submenus and the first-seen order of boards, tabs and categories follow that
                // sequence.
                var restriction = new Conjunction();

                restriction.Add(Reporting.ReportHelper.GetRestriction("boardId", ComparisonOperator.In, value: ReportBoard.Getlhs(serviceId).Cast<object>().ToArray()));
                var sortingOrder = new List<Order>() { Order.Asc("seqId") };
                restriction.Add(MicroserviceManager.GetMicroserviceDelegationRuleAsCriterion<BoardItem>());
                foreach (BoardItem item in DBService.FetchDatabaseItems<BoardItem>(restriction, sortingOrder, 1000))
                {
                    var boardObj = new Board();
                    var tabObj = new BoardTab();
                    var categoryOb = new BoardCategory();
                    // Items failing the type-specific access check are skipped before any board,
                    // tab or category is created, so a board with no allowed items never appears.
                    if (!CanAddItem(currentUser.id, item))
                        continue;
                    try
                    {
                        if (boardCache.ContainsKey(item.boardId))
                            boardObj = boardCache[item.boardId];
                        else
                        {
                            boardObj = ReportBoard.reportBoard[item.boardId]?.GetCopyWithoutTabs();
                            boards.Add(boardObj);
                            boardCache[item.boardId] = boardObj;
                            tabCache[item.boardId] = new Dictionary<int, BoardTab>();

                            categoryCache[item.boardId] = new Dictionary<int, Dictionary<int, BoardCategory>>();
                        }

                        if (tabCache[item.boardId].ContainsKey(item.tabId))
                            tabObj = tabCache[item.boardId][item.tabId];
                        else
                        {
                            tabObj = ReportBoard.boardTab[item.boardId][item.tabId]?.GetCopyWithoutCategory();
                            boardObj.tabs.Add(tabObj);
                            tabCache[item.boardId][item.tabId] = tabObj;

                            categoryCache[item.boardId][item.tabId] = new Dictionary<int, BoardCategory>();
                        }

                        if (categoryCache[item.boardId][item.tabId].ContainsKey(item.categoryId))
                            categoryOb = categoryCache[item.boardId][item.tabId][item.categoryId];
                        else
                        {
                            categoryOb = ReportBoard.boardCategory[item.boardId][item.tabId][item.categoryId]?.GetCopyWithoutSubMenu();
                            tabObj.categoryList.Add(categoryOb);
                            categoryCache[item.boardId][item.tabId][item.categoryId] = categoryOb;
                        }

                        categoryOb.subMenu.Add(item);
                        // A report-group item whose id is also a loaded board id takes its icon,
                        // full name and description from that board.
                        if (item.type == (int)FeatureType.REPORT_GROUP_TYPE && ReportBoard.reportBoard.ContainsKey(item.id))
                        {
                            item.icon = ReportBoard.reportBoard[item.id].icon;
                            item.fullName = ReportBoard.reportBoard[item.id].title;
                            item.description = ReportBoard.reportBoard[item.id].description;
                        }

                        if (item.type == (int)FeatureType.DASHBOARD_TYPE)
                        {
                            var dashBoardObj = DashboardConfigCache.Get(item.id, item.serviceId);

                            if (dashBoardObj?.reportsUsed is not null)
                            {
                                foreach (var reportId in dashBoardObj.reportsUsed)
                                {
                                    bool hasAccess = ReportAccessVerifier.Verify(reportId);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure on one item is logged with the item's JSON, and the loop
                        // continues with the next item.
                        Log.Error($"Cannot load the item - {item?.ToJsonString(false)} - {ex.ToString()}");
                    }
                }

                // Bottom boards are appended after the computed boards as the ReportBoard
                // instances themselves, without item filtering; ids that are not loaded are only
                // logged.
                foreach (int id in ReportBoard.GetBottomlhs(serviceId))
                {
                    if (ReportBoard.reportBoard.ContainsKey(id)) boards.Add(ReportBoard.reportBoard[id]);
                    else Log.Info("Report Board ID not Present : " + id);
                }

                DelegateAlertAuditBoard(currentUser.id);

                // Only non-impersonated results are written back, under the current product hash,
                // alongside the entries kept from other hashes.
                if (!context.impersonation.isSet)
                {
                    allowedData[MicroserviceContext.GetCurrentContext().GetProductIdsHashString()] = boards;
                    DelegatedItemCache.AddData(currentUser.id, 0, EssentialsDelegationControl.Dashboard.id, allowedData);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // For a role impersonation the allowed reports are read under the role's key, the
            // negated role id, and that role's cache is then cleared before returning.
            if (context.impersonation.isSet && context.impersonation.roleId != 0)
            {
                var roleSidebarLinks = new List<object> { DelegatedItemCache.GetAllowedItems(-context.impersonation.roleId, EssentialsDelegationControl.Report.id), boards };
                DelegatedItemCache.ClearRoleCache(-context.impersonation.roleId);
                return roleSidebarLinks;
            }
            // For other callers the key is the negated role id when a role id is set, otherwise
            // the user id.
            return new List<object> { DelegatedItemCache.GetAllowedItems(context.impersonation?.roleId != 0 ? -context.impersonation.roleId : currentUser.id, EssentialsDelegationControl.Report.id), boards };
        }



        /// <summary>
        /// Finds the board row whose title equals the given model name, inside the
        /// DelegationContext.App scope, and returns the in-memory ReportBoard entry for its boardId
        /// rather than the row itself. Returns null when no row matches or when the lookup throws,
        /// which includes a boardId absent from ReportBoard.reportBoard.
        /// </summary>
        public static Board GetDetailViewConfig(string persistentModelFullName)
        {
            try
            {
                using (DelegationContext.App)
                {
                    Board item = DBService.FetchDatabaseFirstItem<Board>(Restrictions.Eq("title", persistentModelFullName));
                    if (item is not null)
                    {
                        return ReportBoard.reportBoard[item.boardId];
                    }
                    else
                    {
                        Log.Error("Requested Detailed view config for " + persistentModelFullName + " was not found in the reportboard table");
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Not able to prepare detailViewConfig data " + persistentModelFullName);
            }

            return null;
        }
        /// <summary>
        /// Matches rows by title in one query and returns the in-memory boards for those whose
        /// boardId is loaded; titles with no row or no loaded board are skipped. An empty input or
        /// no match gives an empty list, and null is returned only after an exception.
        /// </summary>
        public static List<Board> GetDetailViewConfig(List<String> persistentModels)
        {
            try
            {
                List<Board> boards = new List<Board>();
                using (DelegationContext.App)
                {
                    List<Board> items = DBService.FetchDatabaseItems<Board>(Restrictions.In("title", persistentModels)).ToList();
                    foreach (Board board in items)
                    {
                        if (ReportBoard.reportBoard.ContainsKey(board.boardId))
                        {
                            boards.Add(ReportBoard.reportBoard[board.boardId]);
                        }
                    }

                }

                return boards;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Not able to prepare detailViewConfig data" + persistentModels.ToJsonString(false));
            }

            return null;
        }

        /// <summary>
        /// Hands the decision to the handler registered for the item's type in
        /// BoardItemAccessChecker.Items. Types without a handler are allowed only for a super admin
        /// who is not impersonating, and any exception yields false.
        /// </summary>
        public static bool CanAddItem(long userId, BoardItem item)
        {
            try
            {
                if (BoardItemAccessChecker.Items.ContainsKey(item.type))
                {
                    var handler = BoardItemAccessChecker.Items[item.type];
                    return handler.CanAddItem(userId, item);
                }
                else
                {
                    var context = DelegationContext.GetCurrentContext();
                    if (!context.impersonation.isSet && AccountManager.GetTechnicianById(userId).isSuperAdmin)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, item.ToJsonString(false) ?? "");
            }
            return false;
        }

        /// <summary>
        /// Evaluates the access flags in item data in a fixed order, where a later flag can
        /// overwrite hasAccess. Flag values are compared as lower-cased, trimmed strings, so a
        /// boolean true (ToString gives "True") and the text " TRUE " both count. A null or
        /// flag-free dictionary yields false.
        /// </summary>
        public static bool CheckForAdminAccess(Dictionary<string, object> data, int serviceId)
        {
            bool hasAccess = false;
            try
            {
                long loggedInAccountId = AppAuthenticator.GetLoggedInUserId();
                // hasDelegation is true when the logged-in user has any applied management profile
                // for the service's delegation control or for the Report delegation control.
                var hasM365Delegation = ExceptionUtil.Try(() => DelegationRuleManager.GetAppliedManagementProfileForUser(loggedInAccountId, AppSettings.DelegationControlUserIdUsingServerId(serviceId)).Any(), false);
                var hasDelegation = hasM365Delegation || ExceptionUtil.Try(() => DelegationRuleManager.GetAppliedManagementProfileForUser(loggedInAccountId, EssentialsDelegationControl.Report.id).Any(), false);
                bool isSuperAdmin = false;
                // An isSuperAdmin flag of "true" needs a real super admin with no impersonation,
                // and it skips the full-access, delegated and manager checks below.
                if (data != null && data.ContainsKey("isSuperAdmin"))
                {
                    isSuperAdmin = data["isSuperAdmin"].ToString()?.ToLower().Trim() == "true";
                    if (isSuperAdmin)
                        hasAccess = !DelegationContext.GetCurrentContext().impersonation.isSet && AccountManager.GetTechnicianById(loggedInAccountId).isSuperAdmin;
                }
                if (!isSuperAdmin)
                {
                    if (data != null && data.ContainsKey("isFullAccess"))
                    {
                        // Full access matches when the flag equals the absence of delegation.
                        // Example: "true" with no delegation gives true, "false" with some
                        // delegation also gives true, and "true" with delegation gives false.
                        hasAccess = (data["isFullAccess"].ToString()?.ToLower().Trim() == "true") == !hasDelegation;
                    }
                    // isDelegatedAccess is read only when the full-access check did not already
                    // grant access.
                    if (!hasAccess)
                    {
                        if (data != null && data.ContainsKey("isDelegatedAccess"))
                        {
                            hasAccess = data["isDelegatedAccess"].ToString()?.ToLower().Trim() == "true";
                        }
                    }
                    // isManagerRoleAccess set to "true" replaces the earlier result with the
                    // management-access or virtual-tenant check; any other value leaves the
                    // earlier result unchanged.
                    if (data != null && data.ContainsKey("isManagerRoleAccess"))
                    {
                        if (data["isManagerRoleAccess"].ToString()?.ToLower().Trim() == "true")
                        {
                            hasAccess = AccountManager.IsCurrentContextHasManagementAccess() || DelegatedItemCache.IsVirtualTenantImpersonation();
                        }
                    }


                }
                // isDev overrides every earlier result: access holds only when the flag matches
                // AppConfig.IsDevMode, so "false" grants access outside dev mode and denies it in
                // dev mode.
                if (data != null && data.ContainsKey("isDev"))
                {
                    hasAccess = (data["isDev"].ToString()?.ToLower() == "true") == AppConfig.IsDevMode;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return hasAccess;
        }
        /// <summary>
        /// True when item data carries any of the five flags that CheckForAdminAccess reads;
        /// PrepareDelegatedLhsData uses it to decide whether that check applies to items outside
        /// delegation control.
        /// </summary>
        public static bool DoesItemHaveAdminAccessRestriction(BoardItem item)
        {
            return item.data != null
                    && (item.data.ContainsKey("isSuperAdmin") || item.data.ContainsKey("isFullAccess") || item.data.ContainsKey("isDelegatedAccess") || item.data.ContainsKey("isDev") || item.data.ContainsKey("isManagerRoleAccess"));
        }

        /// <summary>
        /// Fetches every item row on the alert board and passes each one through CanAddItem for the
        /// given profile id.
        /// </summary>
        private static void DelegateAlertAuditBoard(long profileId)
        {
            var boardItems = DBService.FetchDatabaseItems<BoardItem>(Restrictions.Eq("boardId", ReportBoard.AlertBoard));
            foreach (BoardItem boardItem in boardItems)
            {
                CanAddItem(profileId, boardItem);
            }
        }


        /// <summary>
        /// Registers the product-search link "productName/Reports/reportId" for a report config,
        /// filling its dynamic segments, its facets and, when eligible, its schedule types.
        /// dynamicSegments must not already hold "reportId" and facets must not already hold
        /// "type", since Dictionary.Add would throw; the outer catch then logs and registers
        /// nothing.
        /// </summary>
        public static void SetReportLink(ReportConfig reportConfig, string sheetName, string productName = null)
        {
            try
            {
                string reportLink = productName + "/Reports/" + reportConfig.reportId;
                if (reportConfig.dynamicSegments == null)
                {
                    reportConfig.dynamicSegments = new Dictionary<string, object>()
                    {
                        { "reportId", reportConfig.reportId }
                    };
                }
                else
                {
                    reportConfig.dynamicSegments.Add("reportId", reportConfig.reportId);
                }

                // The Reports category is added only when it is missing. Example: facets null,
                // productName "P", sheet "Alerts" and packName other than "Internal" end with
                // productName ["P"], category ["Reports", "Alert"] and type ["External"].
                if (!(reportConfig.facets != null && reportConfig.facets.Any()) || !reportConfig.facets["category"].Contains("Reports"))
                {
                    if (reportConfig.facets != null && reportConfig.facets.ContainsKey("category"))
                    {
                        reportConfig.facets.Add("productName", new List<string> { productName });
                        reportConfig.facets["category"].Add("Reports");
                    }
                    else
                    {

                        reportConfig.facets = new Dictionary<string, List<string>>();
                        reportConfig.facets.Add("productName", (new List<string> { productName }));
                        reportConfig.facets.Add("category", new List<string> { "Reports" });

                    }

                }
                // packName is compared case-sensitively here, unlike SetDashboardLink, which
                // lower-cases it first.
                reportConfig.facets.Add("type", new List<string> { (reportConfig.packName == "Internal") ? "Internal" : "External" });
                // Alert and audit sheets are tagged by sheet kind instead of by product name.
                if (sheetName == "Alerts" || sheetName == "accountAudit")
                {
                    reportConfig.facets["category"].Add(sheetName == "Alerts" ? "Alert" : "Audit");
                }
                else
                {
                    reportConfig.facets["category"].Add(productName);
                }
                // Only workload values defined in WorkloadType are added, by their enum name and
                // without duplicates.
                if (Enum.IsDefined(typeof(WorkloadType), reportConfig.workloadType))
                {
                    if (reportConfig.facets.NotContainsKey("searchType"))
                        reportConfig.facets["searchType"] = new List<string>();

                    if (!reportConfig.facets["searchType"].Contains(Enum.GetName(typeof(WorkloadType), reportConfig.workloadType)))
                        reportConfig.facets["searchType"].Add(Enum.GetName(typeof(WorkloadType), reportConfig.workloadType));

                }

                // The link is registered before schedule types are computed, so a failure in the
                // block below leaves the link in place.
                ProductLink productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, reportLink, reportConfig.reportName, (int)FeatureType.REPORT, "", reportConfig.dynamicSegments, null, "", reportConfig.facets, reportConfig.keywords, reportConfig.labels);
                productLink.linkDescription = reportConfig.reportDescription;
                productLink.itemId = reportConfig.reportId;
                ProductSearch.ProductSearch.AddProductLink(productLink);

                try
                {
                    // The two base report types are resolved by full name from the report class's
                    // assembly and, when absent there, through ExcelLoader. A null classType makes
                    // this line throw; the inner catch logs it and no schedule is set.
                    var assembly = reportConfig.classType.Assembly;
                    Type usageType = assembly.GetType("Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport");
                    Type summaryType = assembly.GetType("Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.SummaryReportObject");
                    if (usageType == null)
                    {
                        usageType = ExcelLoader.GetBaseTypeFromClassName("Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.UsageReport");
                    }
                    if (summaryType == null)
                    {
                        summaryType = ExcelLoader.GetBaseTypeFromClassName("Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject.BaseReportObject");
                    }

                    // Schedules are set only for reports that are neither audit-monitoring nor
                    // monitoring-restricted and that have no aggregate columns and an empty
                    // serialized groupBy.
                    if (!ReportConfigCache.GetIsAuditMonitoringReport(reportConfig.reportId) && !ReportConfigCache.GetIsMonitoringRestrictedReport(reportConfig.reportId)
                        && reportConfig.aggreagateColumns == null && reportConfig.groupBy.ToJsonString(false).IsNullOrEmpty())
                    {
                        // Subclasses of the usage or summary base types get daily only; other
                        // reports get daily, weekly and monthly when their primary and filter
                        // columns are dates; otherwise scheduleType keeps its earlier value.
                        if (reportConfig.classType != null && (reportConfig.classType.IsSubclassOf(usageType) || reportConfig.classType.IsSubclassOf(summaryType)))
                            reportConfig.scheduleType = new() { (int)ReportFrequency.Daily_Report };
                        else if (ReportConfigCache.GetIsReportHasPrimaryAndFilterAsDate(reportConfig, false))
                            reportConfig.scheduleType = new() { (int)ReportFrequency.Daily_Report, (int)ReportFrequency.Weekly_Report, (int)ReportFrequency.Monthly_Any };

                        // Email sharing is appended for notification-enabled reports, and the list
                        // is created when no frequency was set.
                        if (NotificationService.GetIsNotificationEnabledReport(reportConfig))
                        {
                            if (reportConfig.scheduleType == null)
                                reportConfig.scheduleType = new() { (int)ReportFrequency.Share_report_as_email };
                            else
                                reportConfig.scheduleType.Add((int)ReportFrequency.Share_report_as_email);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Because of exception, reportConfig.scheduleType was not set for " + productLink.ToJsonString(false));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo($"{reportConfig.reportName}:{reportConfig.reportId}", sheetName, productName));
            }

        }

        /// <summary>
        /// Registers "productName/Dashboards/id" for a dashboard config. Unlike the report overload
        /// it has no try/catch, so an existing "dashboardId" segment or "type" facet makes
        /// Dictionary.Add throw to the caller.
        /// </summary>
        public static void SetDashboardLink(DashboardConfig dashboard, string productName = null)
        {
            string dashboardLink = productName + "/Dashboards/" + dashboard.id;
            Dictionary<string, object> dynamicSegments = new Dictionary<string, object>()
            {
                { "dashboardId", dashboard.id }
            };
            // isExternal is decided before the facets are filled below; after that the facets are
            // never empty, so this check has to come first.
            bool isExternal = false;
            if (dashboard.searchTypes > 0 || !dashboard.facets.IsNullOrEmpty())
                isExternal = true;
            if (dashboard.dynamicSegments == null)
            {
                dashboard.dynamicSegments = dynamicSegments;
            }
            else dashboard.dynamicSegments.Add("dashboardId", dashboard.id);

            if (!(dashboard.facets != null && dashboard.facets.Any()) || !dashboard.facets["category"].Contains("Dashboards"))
            {
                if (dashboard.facets != null && dashboard.facets.ContainsKey("category"))
                {
                    dashboard.facets.Add("productName", new List<string> { productName });
                    dashboard.facets["category"].Add("Dashboards");
                }
                else
                {

                    dashboard.facets = new Dictionary<string, List<string>>();
                    dashboard.facets.Add("productName", (new List<string> { productName }));
                    dashboard.facets.Add("category", new List<string> { "Dashboards" });
                }

            }
            // A pack named "internal" in any case always gives Internal; otherwise the link is
            // External only when the dashboard had search types or its own facets. Example:
            // packName "Core", searchTypes 0 and facets null give Internal.
            dashboard.facets.Add("type", new List<string> { (dashboard.packName.ToLower() == "internal") ? "Internal" : (isExternal ? "External" : "Internal") });
            // Unlike reports, the product name is always appended to the category.
            dashboard.facets["category"].Add(productName);
            ProductLink dashboardProductLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, dashboardLink, dashboard.title, (int)FeatureType.DASHBOARD_TYPE, dashboard.title, dashboard.dynamicSegments, dashboard.queryParams, dashboard.iconClassName, dashboard.facets, dashboard.keywords, new List<string>());
            dashboardProductLink.linkDescription = dashboard.description;
            dashboardProductLink.itemId = dashboard.id;
            // searchTypes is looked up as a single WorkloadType value; a value not defined in that
            // enum adds nothing.
            if (Enum.IsDefined(typeof(WorkloadType), dashboard.searchTypes))
            {
                if (dashboard.facets.NotContainsKey("searchType"))
                    dashboard.facets["searchType"] = new List<string>();

                if (!dashboard.facets["searchType"].Contains(Enum.GetName(typeof(WorkloadType), dashboard.searchTypes)))
                    dashboard.facets["searchType"].Add(Enum.GetName(typeof(WorkloadType), dashboard.searchTypes));

            }
            ProductSearch.ProductSearch.AddProductLink(dashboardProductLink);
        }

        public static void SetProductLink(BoardItem item, Board board, BoardCategory category, BoardTab tab = null, int serviceId = 0, List<string> labels = null, int sourceId = 0)
        {
            // The product name used in every link comes from the microservice config for
            // serviceId.
            string productName = MicroserviceConfigCache.GetMicroserviceByNameIdentyName(serviceId).productNameIdentifier;
            // Dispatches by item type. Explorer items and all types not listed here need a
            // "psCategory" entry in data; otherwise nothing is registered.
            if (item.type == (int)FeatureType.REPORT_TYPE)
            {
                SetReportLink(item, board, category, tab, productName, labels, sourceId);
            }
            else if (item.type == (int)FeatureType.DASHBOARD_TYPE)
            {
                SetDashboardLink(item, board, category, tab, productName, labels, sourceId);
            }
            else if (item.type == (int)FeatureType.MANAGEMENT_TOOL_TYPE)
            {
                SetActionLink(item, board, category, tab, productName, labels, sourceId);
            }
            else if (item.type == (int)FeatureType.EXPLORER_TYPE && item.data is not null && item.data.ContainsKey("psCategory"))
            {
                SetExplorerLink(item, board, category, tab, productName, labels, sourceId);
            }
            else if (!item.data.IsNullOrEmpty() && item.data.ContainsKey("psCategory"))
            {
                SetOtherItemInPSLink(item, board, category, tab, productName, labels, sourceId);
            }
        }

        /// <summary>
        /// Creates "productName/Explorer/id" once, leaving an already registered link untouched. It
        /// needs data["psCategory"] and, when labels is null, a non-null tab. Keywords are read by
        /// serializing the stored value to JSON and deserializing it as a map from name to int.
        /// Errors are logged.
        /// </summary>
        public static void SetExplorerLink(BoardItem item, Board board, BoardCategory category, BoardTab tab = null, string productName = null, List<string> labels = null, int sourceId = 0)
        {
            try
            {
                string link = productName + "/Explorer/" + item.id;
                var facets = new Dictionary<string, List<string>>();
                facets.Add("productName", new List<string> { productName });
                facets.Add("category", new List<string> { item.data["psCategory"].ToString() });
                facets.Add("type", new List<string> { "External" });
                Dictionary<string, int> keywordsIds = (item.data.ContainsKey("keywords") && item.data["keywords"] is not null) ?
                                        ((item.data["keywords"]).ToJsonString(false)).DeserializeFromJson<Dictionary<string, int>>() : null;
                ExplorerConfig explorer = Explorer.Explorer.GetExplorer(item.id);
                var label = explorer.title;

                if (labels is null)
                {
                    labels = new List<string> { tab.name, category.name };
                }

                if (!ProductSearch.ProductSearch.CheckProductLink(link))
                {
                    ProductLink productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, link, label, item.type, "", null, null, item.icon, facets, keywordsIds, labels);
                    if (sourceId > 0)
                    {
                        // A positive sourceId replaces the URL with the one ReportBoardHelper
                        // derives for that board source.
                        productLink.urlLink = ReportBoardHelper.SetUrlForItem(item, sourceId);
                    }
                    productLink.itemId = item.id;
                    ProductSearch.ProductSearch.AddProductLink(productLink);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void SetOtherItemInPSLink(BoardItem item, Board board, BoardCategory category, BoardTab tab = null, string productName = null, List<string> labels = null, int sourceId = 0)
        {
            try
            {
                // Items without a "path" entry in data are ignored.
                if (item.data.ContainsKey("path"))
                {
                    string psCategory = item.data["psCategory"].ToString();
                    string link = "";
                    string productLinkName = "";
                    // Positive types link by their FeatureType name; other items link by category,
                    // type and path. Example: productName "P", psCategory "Cat", type 0 and path
                    // "/x/y" give "P/Cat/0/x/y", because the leading slash is dropped before
                    // joining.
                    if (item.type > 0)
                    {
                        string featureName = Enum.GetName(typeof(FeatureType), item.type);
                        link = productName + "/" + featureName + "/" + item.id;
                        // Monitoring bulk groups use their entity config title as the link name;
                        // other items fall back to item.name below.
                        if (item.type == (int)FeatureType.MONITORING_BULK_GROUP)
                        {
                            MonitoringEntityConfig bulkGroupConfigFromBoard = MonitoringEntityConfig.Get(item.id);
                            productLinkName = bulkGroupConfigFromBoard.Title;
                        }
                    }
                    else
                    {
                        string path = item.data["path"].ToString();
                        if (path.StartsWith("/")) path = path.Substring(1);
                        link = productName + "/" + psCategory + "/" + (item.type) + "/" + path;
                    }

                    if (productLinkName.IsNullOrEmpty()) productLinkName = item.name;
                    var facets = new Dictionary<string, List<string>>();
                    facets.Add("productName", new List<string> { productName });
                    facets.Add("category", new List<string> { item.data["psCategory"].ToString() });
                    facets.Add("type", new List<string> { "External" });
                    Dictionary<string, int> keywordsIds = (item.data.ContainsKey("keywords") && item.data["keywords"] is not null) ?
                                        ((item.data["keywords"]).ToJsonString(false)).DeserializeFromJson<Dictionary<string, int>>() : null;
                    if (labels is null)
                    {
                        labels = new List<string> { tab.name, category.name };
                    }
                    if (!ProductSearch.ProductSearch.CheckProductLink(link))
                    {
                        ProductLink productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, link, productLinkName, item.type, "", null, null, item.icon, facets, keywordsIds, labels);
                        if (sourceId > 0)
                        {
                            productLink.urlLink = ReportBoardHelper.SetUrlForItem(item, sourceId);
                        }
                        // The whole data dictionary of the item is attached to the link.
                        productLink.data = item.data;
                        productLink.itemId = item.id;
                        ProductSearch.ProductSearch.AddProductLink(productLink);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Builds "productName/featureName/id" with actionId and tabId segments; tab must be
        /// non-null, because tabId is read while building the segments. The link is added only when
        /// it is not yet registered and the item's board is one of ReportBoard.ManagementActions.
        /// </summary>
        public static void SetActionLink(BoardItem item, Board board, BoardCategory category, BoardTab tab = null, string productName = null, List<string> labels = null, int sourceId = 0)
        {
            string cat = FeatureName.GetFeatureName(item.type);
            string link = productName + "/" + cat + "/" + item.id;
            Dictionary<string, object> dynamicSegments = new Dictionary<string, object>()
            {
                { "actionId", item.id },
                { "tabId", tab.tabId }
            };
            var queryParams = new Dictionary<string, object>();
            var facets = new Dictionary<string, List<string>>();
            facets.Add("productName", new List<string> { productName });
            facets.Add("category", new List<string> { cat });
            facets.Add("type", new List<string> { "External" });
            // A non-empty tab name becomes the searchType facet.
            if (tab != null && !String.IsNullOrEmpty(tab.name))
            {
                if (facets.NotContainsKey("searchType"))
                    facets["searchType"] = new List<string>();
                if (!facets["searchType"].Contains(tab.name))
                    facets["searchType"].Add(tab.name);
            }

            if (labels is null)
            {
                labels = new List<string> { tab.name, category.name };
            }

            if (!ProductSearch.ProductSearch.CheckProductLink(link))
            {
                if (ReportBoard.ManagementActions.Contains(item.boardId))
                {
                    ProductLink productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, link, item.name, item.type, "", dynamicSegments, queryParams, item.icon, facets, null, labels);

                    if (sourceId > 0)
                    {
                        productLink.urlLink = ReportBoardHelper.SetUrlForItem(item, sourceId);
                    }
                    // The description comes from the management function when one exists for the
                    // item id.
                    ManagementFunctionInfo managementFunction = ManagementFunctionInfo.Get(item.id);
                    if (managementFunction is not null)
                        productLink.linkDescription = managementFunction.description;
                    productLink.itemId = item.id;
                    ProductSearch.ProductSearch.AddProductLink(productLink);
                }
            }
        }


        /// <summary>
        /// Updates the link already registered for the report rather than creating one; a report
        /// absent from ReportConfigCache is only logged. For report groups it then calls
        /// SetReportGroupLink, even when no link exists, in which case parentProductLink is null.
        /// </summary>
        public static void SetReportLink(BoardItem item, Board board, BoardCategory category, BoardTab tab = null, string productName = null, List<string> labels = null, int sourceId = 0)
        {
            if (ReportConfigCache.Get(item.id, 0) is null)
            {
                Log.Error($"Report not found for the id: {item.id}");
                return;
            }

            // The second label is the tab name when it is set, otherwise the category name.
            // Example: board "B", tab name "" and category "C" give ["B", "C", "C"].
            string LabelName = tab != null && tab.name != "" ? tab.name : category.name;
            if (labels is null)
            {
                labels = new List<string> { board.title, LabelName, category.name };
            }

            var reportConfig = ReportConfigCache.Get(item.id, 0);
            // The report config's labels are set only while they are empty, so later items
            // pointing at the same report keep the first labels unless the audit or alert branch
            // below overwrites them.
            if (reportConfig.labels is null || reportConfig.labels.Count == 0)
            {
                reportConfig.labels = labels;
            }

            string reportLink = productName + "/Reports/" + item.id;
            ProductLink productLink = ProductSearch.ProductSearch.GetProductLink(reportLink);
            if (productLink != null)
            {
                // Alert-board items always overwrite the placement, audit-board items only when no
                // boardId has been recorded, and other boards never touch it. The stored board,
                // tab, category and seq ids place the report on that board, and the "source" query
                // parameter carries {"boardId":N} as JSON.
                if ((reportConfig.dynamicSegments.NotContainsKey("boardId") || item.boardId == ReportBoard.AlertBoard) && (item.boardId == ReportBoard.AuditBoardId || item.boardId == ReportBoard.AlertBoard))
                {
                    reportConfig.dynamicSegments["boardId"] = item.boardId;
                    reportConfig.dynamicSegments["tabId"] = item.tabId;
                    reportConfig.dynamicSegments["categoryId"] = item.categoryId;
                    reportConfig.dynamicSegments["seqId"] = item.seqId;

                    if (productLink.queryParams == null)
                    {
                        productLink.queryParams = new Dictionary<string, object>()
                            {
                                { "source", JsonConvert.SerializeObject(new Dictionary<string, int>() { { "boardId", item.boardId } }) }
                            };
                    }
                    else
                    {
                        productLink.queryParams["source"] = JsonConvert.SerializeObject(new Dictionary<string, int>() { { "boardId", item.boardId } });
                    }
                    // Links placed by this branch are routed with the Explorer feature type.
                    productLink.urlModuleType = (int)Zalmevan.Configurations.Enums.FeatureType.Explorer;
                    reportConfig.labels = labels;
                }
                productLink.labels = reportConfig.labels;
                productLink.iconClassName = category.icon;
                productLink.itemId = item.id;
                if (sourceId > 0)
                {
                    productLink.urlLink = ReportBoardHelper.SetUrlForItem(item, sourceId);
                }
                // The searchType facet is created here because LoadSearchTypeInReportLink indexes
                // it directly.
                if (productLink.facets.NotContainsKey("searchType"))
                    productLink.facets["searchType"] = new List<string>();
                LoadSearchTypeInReportLink(labels, productLink);
            }
            if (reportConfig.reportType == ProfiledAttributesConfigTypes.ReportGroup)
            {
                SetReportGroupLink(item, board, category, tab, productName, labels, sourceId, productLink);
            }

        }

        /// <summary>
        /// Registers one link per member report of a report group, addressed as
        /// reportLink/ReportGroup/groupItemId/groupId/parentId/subParentId/childId. Example:
        /// product "P", member 55, group item 9, groupId 2, parentId 3, subParentId 0 and childId 1
        /// give "P/Reports/55/ReportGroup/9/2/3/0/1". The group's own standalone link, and each
        /// member's standalone link that existed, are removed at the end, so search shows the
        /// grouped entries in their place.
        /// </summary>
        public static void SetReportGroupLink(BoardItem item, Board board, BoardCategory category, BoardTab? tab = null, string productName = null, List<string> labels = null, int sourceId = 0, ProductLink parentProductLink = null)
        {
            HashSet<string> linkSetToRemove = new();
            linkSetToRemove.Add($"{productName}/Reports/{item.id}");
            // Tab configs without "reportId" are skipped; the others must carry groupId, parentId,
            // subParentId, childId, iconClass and url.
            foreach (var dashboardTabConfig in ReportBoard.AddReportGroupReportsToProductSearch(item, labels, sourceId))
            {
                if (dashboardTabConfig.ContainsKey("reportId"))
                {
                    int reportId = Convert.ToInt32(dashboardTabConfig["reportId"]);
                    string reportLink = $"{productName}/Reports/{reportId}";
                    ReportConfig? associatedReport = ReportConfigCache.Get(reportId, 0);
                    // Member reports with no labels take the group's labels.
                    if (associatedReport != null && associatedReport.labels.IsNullOrEmpty())
                    {
                        associatedReport.labels = labels;
                    }
                    ProductLink productLink = null;
                    ProductLink associatedReportProductLink = ProductSearch.ProductSearch.GetProductLink(reportLink);

                    var dynamicSegments = new Dictionary<string, object>
                    {
                        { "groupId", dashboardTabConfig["groupId"] },
                        { "parentReportId", item.id },
                        { "parentId", dashboardTabConfig["parentId"] },
                        { "subParentId", dashboardTabConfig["subParentId"] },
                        { "childId", dashboardTabConfig["childId"] }
                    };

                    if (ReportConfigCache.Get(reportId, 0) is not null)
                    {
                        bool isValidReportGroupReport = !(ReportBoard.itemIdsbyType[1].Contains(reportId) && ReportBoard.itemIdsbyType[4].Contains(reportId)) || ReportConfigCache.isGroupedReport(reportId);

                        string reportLinkWithParentReportId = $"{reportLink}/ReportGroup/{item.id}/{dashboardTabConfig["groupId"]}/{dashboardTabConfig["parentId"]}/{dashboardTabConfig["subParentId"]}/{dashboardTabConfig["childId"]}";
                        ProductLink existinglink = ProductSearch.ProductSearch.GetProductLink(reportLinkWithParentReportId);
                        // When the member already had a standalone link, its name, facets and
                        // keywords are reused and that link is queued for removal; otherwise the
                        // values come from the member's ReportConfig. A non-empty linkName in the
                        // tab config overrides the name in both cases.
                        if (associatedReportProductLink != null)
                        {
                            // mergeDynamicSegments writes the group parameters first and the
                            // report's segments second, so on a shared key the report's own value
                            // wins.
                            var productLinkDynamicSegment = mergeDynamicSegments(associatedReportProductLink.dynamicSegments, GetReportGroupParams(dashboardTabConfig, item.id));

                            productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, reportLinkWithParentReportId, associatedReportProductLink.linkName, (int)FeatureType.REPORT, "", productLinkDynamicSegment, null, (string)dashboardTabConfig["iconClass"], associatedReportProductLink.facets, associatedReportProductLink.keywords, labels);

                            if (dashboardTabConfig.ContainsKey("linkName") && (string)dashboardTabConfig["linkName"] != "")
                            {
                                productLink.linkName = (string)dashboardTabConfig["linkName"];
                            }
                            linkSetToRemove.Add(reportLink);
                        }
                        else
                        {
                            ReportConfig reportConfig = ReportConfigCache.Get(reportId, 0);
                            var productLinkDynamicSegment = mergeDynamicSegments(reportConfig.dynamicSegments, GetReportGroupParams(dashboardTabConfig, item.id));
                            var linkName = dashboardTabConfig.ContainsKey("linkName") && (string)dashboardTabConfig["linkName"] != "" ? (string)dashboardTabConfig["linkName"] : reportConfig.reportName;

                            productLink = new ProductLink(ProductSearchSettings.ProductLinksUsage, reportLinkWithParentReportId, linkName, (int)FeatureType.REPORT, "", productLinkDynamicSegment, null, (string)dashboardTabConfig["iconClass"], reportConfig.facets, reportConfig.keywords, labels);
                        }

                        productLink.urlLink = dashboardTabConfig["url"].ToString();
                        productLink.itemId = reportId;
                        if (productLink.facets.NotContainsKey("searchType"))
                            productLink.facets["searchType"] = new List<string>();
                        // The group's searchType facet replaces the member's facet when the parent
                        // link has one.
                        if (parentProductLink != null && parentProductLink.facets.ContainsKey("searchType"))
                            productLink.facets["searchType"] = parentProductLink.facets["searchType"];
                        if (associatedReport != null)
                            productLink.linkDescription = associatedReport.reportDescription;
                        // The edition label and icon come from the shared "0" LHS config entry for
                        // the member report; when no icon results, the category icon and then the
                        // tab icon are used.
                        string lhsConfigKey = ReportBoardHelper.GetLhsConfigKey(reportId, sourceId, (int)FeatureType.REPORT);
                        if (!String.IsNullOrEmpty(lhsConfigKey))
                        {
                            if (ReportBoard.lhsConfigCache["0"].ContainsKey(lhsConfigKey))
                            {
                                productLink.edition = ReportBoard.lhsConfigCache["0"][lhsConfigKey].lableConfig.editionLabel;
                                productLink.iconClassName = ReportBoard.lhsConfigCache["0"][lhsConfigKey].iconClassName;
                            }
                        }
                        if (productLink.iconClassName.IsNullOrEmpty())
                        {
                            if (!string.IsNullOrEmpty(category.icon))
                                productLink.iconClassName = category.icon;
                            else if (tab != null && !string.IsNullOrEmpty(tab.icon))
                                productLink.iconClassName = tab.icon;
                        }


                        // An existing grouped link is updated field by field; its facets and
                        // keywords are not replaced.
                        if (existinglink == null)
                        {
                            ProductSearch.ProductSearch.AddProductLink(productLink);
                        }
                        else
                        {
                            existinglink.uniqueString = productLink.uniqueString;
                            existinglink.linkName = productLink.linkName;
                            existinglink.urlLink = productLink.urlLink;
                            existinglink.dynamicSegments = productLink.dynamicSegments;
                            existinglink.labels = productLink.labels;
                            existinglink.iconClassName = productLink.iconClassName;
                            existinglink.linkDescription = productLink.linkDescription;
                            existinglink.edition = productLink.edition;

                        }
                    }

                }
            }

            // Removal runs after all members are processed and always includes the group's own
            // standalone link.
            foreach (string link in linkSetToRemove)
            {
                ProductSearch.ProductSearch.RemoveProductLink(link);
            }


        }

        /// <summary>
        /// Needs at least five labels and an existing searchType facet. Example: ["B", "All
        /// Reports", "x", "Insights", "y"] adds "Insights", and "Deep Insights" in the fourth
        /// position adds "DeepInsights"; any other label set changes nothing.
        /// </summary>
        public static void LoadSearchTypeInReportLink(List<string> lables, ProductLink productLink)
        {
            try
            {
                if (!lables.IsNullOrEmpty() && lables.Count > 4)
                {
                    if (lables[1] == "All Reports" && lables[3] == "Insights")
                    {
                        if (!productLink.facets["searchType"].Contains("Insights"))
                            productLink.facets["searchType"].Add("Insights");
                    }
                    else if (lables[1] == "All Reports" && lables[3] == "Deep Insights")
                    {
                        if (!productLink.facets["searchType"].Contains("DeepInsights"))
                            productLink.facets["searchType"].Add("DeepInsights");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns a new dictionary: the second argument is copied first and the first argument
        /// overwrites it, so keys in reportGroupDynamicSegemnts win. A null argument throws inside
        /// the try, and the entries copied so far are returned.
        /// </summary>
        public static Dictionary<string, object> mergeDynamicSegments(Dictionary<string, object> reportGroupDynamicSegemnts, Dictionary<string, object> dynamicSegments)
        {
            var customFilterData = new Dictionary<string, object>();
            try
            {
                foreach (var entry in dynamicSegments)
                {
                    customFilterData[entry.Key] = entry.Value;
                }
                foreach (var entry in reportGroupDynamicSegemnts)
                {
                    customFilterData[entry.Key] = entry.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return customFilterData;
        }

        /// <summary>
        /// Copies the group coordinates and adds parentReportId. A missing key stops the copying;
        /// the catch logs it and the partial dictionary is returned, so a missing "parentId" leaves
        /// only groupId and parentReportId.
        /// </summary>
        public static Dictionary<string, object> GetReportGroupParams(Dictionary<string, object> tabConfig, int parentReportId)
        {
            var queryParams = new Dictionary<string, object>();
            try
            {
                queryParams["groupId"] = tabConfig["groupId"];
                queryParams["parentReportId"] = parentReportId;
                queryParams["parentId"] = tabConfig["parentId"];
                queryParams["subParentId"] = tabConfig["subParentId"];
                queryParams["childId"] = tabConfig["childId"];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return queryParams;
        }

        /// <summary>
        /// Logs and returns without changes when no link exists yet for the dashboard.
        /// </summary>
        public static void SetDashboardLink(BoardItem item, Board board, BoardCategory category, BoardTab? tab = null, string productName = null, List<string> labels = null, int sourceId = 0)
        {

            // The dashboard is looked up in the cache for the item's service;
            // dashboards[item.serviceId] must exist, because it is indexed directly.
            if (DashboardConfigCache.dashboards[item.serviceId].ContainsKey(item.id))
            {

                DashboardConfig dashboardConfig = DashboardConfigCache.dashboards[item.serviceId][item.id];

                string link = productName + "/Dashboards/" + item.id;
                if (labels is null)
                {
                    // The default labels are the board title, the category name and the item name.
                    labels = new List<string> { board.title, category.name, item.name };
                }

                ProductLink productLink = ProductSearch.ProductSearch.GetProductLink(link);
                if (productLink is null)
                {
                    Log.Error($"Product link not found for the dashboard id: {item.id}");
                    return;
                }
                // An icon already set on the link is kept; otherwise the category icon is used,
                // then the tab icon.
                if (string.IsNullOrEmpty(productLink.iconClassName))
                {
                    if (!string.IsNullOrEmpty(category.icon))
                        productLink.iconClassName = category.icon;
                    else if (tab != null && !string.IsNullOrEmpty(tab.icon))
                        productLink.iconClassName = tab.icon;
                }
                productLink.labels = labels;
                productLink.itemId = item.id;
                if (sourceId > 0)
                {
                    productLink.urlLink = ReportBoardHelper.SetUrlForItem(item, sourceId);
                }
            }
            else
            {
                Log.Error($"Dashboard not found for the id: {item.id}");
            }

        }

        #region PrepareO365Links

        /// <summary>
        /// On first setup each spreadsheet is loaded only if it exists; afterwards only when
        /// LocalUtil reports it changed, and the detailed-view sheet only when hasDetailedViewXls
        /// is true. The detailed view is loaded before the report board. The stored modified time
        /// is updated only after Initialize returns, so a throwing Initialize leaves it unrecorded;
        /// the catch logs and prints the ReportBoard state.
        /// </summary>
        public static void PrepareO365Links(ModulesEnum module, int scopeType, string configDirectory, bool isFirstTimeSetup = false, bool hasDetailedViewXls = true)
        {
            try
            {
                bool loadDetailedViewConfig = isFirstTimeSetup && ExcelLoader.FileExists(configDirectory + "/detailedViewConfig.xls");
                bool loadReportBoard = isFirstTimeSetup && ExcelLoader.FileExists(configDirectory + "/reportBoard.xls");

                if (!isFirstTimeSetup)
                {
                    loadDetailedViewConfig = hasDetailedViewXls ? LocalUtil.hasFileChanged(configDirectory + "/detailedViewConfig.xls") : false;
                    loadReportBoard = LocalUtil.hasFileChanged(configDirectory + "/reportBoard.xls");
                }

                if (loadDetailedViewConfig)
                {
                    Log.Info("Loading detailed view xls");
                    ReportBoard.Initialize(module, scopeType, configDirectory + "/detailedViewConfig.xls", "detailViewConfig", null, true);
                    LocalUtil.updateFileModifiedTime(configDirectory + "/detailedViewConfig.xls");
                }

                if (loadReportBoard)
                {
                    Log.Info("Preparing to Load ReportBoard And ProductLink Json");
                    ReportBoard.Initialize(module, scopeType, configDirectory + "/reportBoard.xls", "reportBoard", null, true);
                    LocalUtil.updateFileModifiedTime(configDirectory + "/reportBoard.xls");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ReportBoard.Print();
            }

        }
        #endregion

        /// <summary>
        /// Scans the config directory of every plugin for either spreadsheet and stops at the first
        /// existing file that LocalUtil reports as changed. Errors give false.
        /// </summary>
        public static bool hasAnyReportBoardRelatedXlsModified()
        {
            try
            {
                var xlsTypes = new HashSet<string>() { "/detailedViewConfig.xls", "/reportBoard.xls" };
                bool hasModified = false;
                foreach (Plugin plugin in Plugin.GetPlugin.Values)
                {
                    foreach (var xlsType in xlsTypes)
                    {
                        string filePath = plugin.configDirectory + xlsType;
                        if (ExcelLoader.FileExists(filePath) && LocalUtil.hasFileChanged(filePath))
                        {
                            hasModified = true;
                            break;
                        }
                    }
                    if (hasModified)
                    {
                        break;
                    }
                }
                return hasModified;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }


        /// <summary>
        /// Only the tenant-manager product can switch sheets. The first call stores false under
        /// ReportBoard.boardConfigKey, and later calls return "/old-reportBoard.xls" while that
        /// cached flag is true. Every other product gets "/reportBoard.xls".
        /// </summary>
        public static string GetBoardSheetName()
        {
            int currentServiceId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            string reportBoardXlsForCurrentProduct = "/reportBoard.xls";

            if (currentServiceId == (int)PredefinedMicroserviceNameAndIdentifiers.ZalmeVanTenantManager.Id)
            {
                long userId = AppAuthenticator.GetLoggedInUserId();
                if (!CacheManager.HasKey(ReportBoard.boardConfigKey))
                {
                    CacheManager.Put(ReportBoard.boardConfigKey, false);
                }
                else
                {
                    var configChanged = CacheManager.Get<bool>(ReportBoard.boardConfigKey);
                    if (configChanged)
                    {
                        reportBoardXlsForCurrentProduct = "/old-reportBoard.xls";
                    }
                }
            }

            return reportBoardXlsForCurrentProduct;
        }

        /// <summary>
        /// Deletes the board, tab, category and item rows of the given boards for one service,
        /// parent tables first. The in-memory ReportBoard structures are not changed by this
        /// method.
        /// </summary>
        public static void DeleteReportRelatedBoardItems(object[] boardId = null, int serviceId = 0)
        {
            Log.Info("Deleting Reportboard: Board Id's deleted in DeleteReportRelatedBoardItems method : " + boardId.ToJsonString(false));
            DBService.DeleteDatabaseItems<Board>(Restrictions.And(Restrictions.Eq(ReportBoardColumnConstants.serviceId, serviceId), Restrictions.In(ReportBoardColumnConstants.boardId, boardId)));
            DBService.DeleteDatabaseItems<BoardTab>(Restrictions.And(Restrictions.Eq(ReportBoardColumnConstants.serviceId, serviceId), Restrictions.In(ReportBoardColumnConstants.boardId, boardId)));
            DBService.DeleteDatabaseItems<BoardCategory>(Restrictions.And(Restrictions.Eq(ReportBoardColumnConstants.serviceId, serviceId), Restrictions.In(ReportBoardColumnConstants.boardId, boardId)));
            DBService.DeleteDatabaseItems<BoardItem>(Restrictions.And(Restrictions.Eq(ReportBoardColumnConstants.serviceId, serviceId), Restrictions.In(ReportBoardColumnConstants.boardId, boardId)));
        }

        #region Updating created links

        /// <summary>
        /// Refreshes product links for every loaded board in the service's LHS list, then for the
        /// alert, audit and management-action boards. Those last boards are indexed directly, so
        /// each of them must be loaded.
        /// </summary>
        public static void PrepareOtherThanO365Links(int serviceId)
        {
            foreach (int boardId in ReportBoard.Getlhs(serviceId))
            {
                if (ReportBoard.reportBoard.ContainsKey(boardId))
                    PrepareReportBoardLables(ReportBoard.reportBoard[boardId], serviceId);
            }
            PrepareReportBoardLables(ReportBoard.reportBoard[ReportBoard.AlertBoard], serviceId);
            PrepareReportBoardLables(ReportBoard.reportBoard[ReportBoard.AuditBoardId], serviceId);
            foreach (int boardId in ReportBoard.ManagementActions)
            {
                PrepareReportBoardLables(ReportBoard.reportBoard[boardId], serviceId);
            }
        }


        /// <summary>
        /// Visits every item of the board in tab, category and submenu order and passes it to
        /// SetProductLink together with its board, category and tab.
        /// </summary>
        public static void PrepareReportBoardLables(Board board, int serviceId = 0)
        {
            foreach (BoardTab tab in board.tabs)
            {
                foreach (BoardCategory category in tab.categoryList)
                {
                    foreach (BoardItem item in category.subMenu)
                    {
                        SetProductLink(item, board, category, tab, serviceId);
                    }
                }
            }
        }

        #endregion

        #region Sidebar

        /// <summary>
        /// Returns either several menu levels or one node of the caller's sidebar, along with the
        /// tracking id, landing URL and allowed report ids. Super admins without sidebar delegation
        /// get the shared ReportBoard.lhsData; everyone else gets a pruned copy for the caller,
        /// cached in sidebarData or delegationAppliedSidebarData. Returns null after a logged
        /// exception.
        /// </summary>
        public static SideBarDataForClient GetLhsDataFor(SideBarRequestParams requestParams, int serviceID, string appName)
        {
            Guid trackingId = requestParams.trackingId;
            var context = DelegationContext.GetCurrentContext();
            Account currentUser = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;
            try
            {
                HashSet<object> allowedReports = new HashSet<object>();
                string initialUrl = "";
                SideBarDataForClient dataForClient = new SideBarDataForClient();

                // The service's boardId is the root source of its sidebar in ReportBoard.lhsData.
                int sourceId = MicroserviceConfigCache.GetMicroserviceById(serviceID).boardId;
                var hasDelegation = MicroserviceConfigCache.GetSideBarDelegationRoleIdsByServiceItemId(serviceID).Any();
                // An empty key means the service's root board.
                if (requestParams.key == "")
                {
                    requestParams.key = sourceId.ToString();
                }
                Dictionary<int, Dictionary<string, GeneralSideBarObject>> dataToSend = null;
                // Caller string: the negated role id under role impersonation (role 12 gives
                // "-12"), otherwise the account id. onRoleUpdate and ClearForUser use the same
                // format.
                string cacheId = Convert.ToString(context.impersonation?.roleId != 0 ? -context.impersonation.roleId : currentUser.id);
                // The stored tracking id is echoed back, and callers without one get Guid.Empty.
                if (!sidebarTrackingId.ContainsKey(cacheId))
                {
                    trackingId = Guid.Empty;
                }
                else if (sidebarTrackingId.ContainsKey(cacheId))
                {
                    trackingId = sidebarTrackingId[cacheId];
                }
                // hasDelegation is true when the service defines sidebar delegation roles; only
                // then are super admins filtered like other users.
                if (!context.impersonation.isSet && currentUser.isSuperAdmin && !hasDelegation && !requestParams.getDataForRoleEdit && !requestParams.getLhsForDelegation)
                {
                    dataToSend = ReportBoard.lhsData[sourceId];
                    initialUrl = GetInitialLandingUrl(true);
                }
                else
                {
                    bool isComputeData = true;
                    // A super admin asking for delegation data without role editing is computed
                    // with full access and shares one cache entry under "0".
                    bool usingSuperAdminAccess = !context.impersonation.isSet && currentUser.isSuperAdmin && requestParams.getLhsForDelegation && !requestParams.getDataForRoleEdit;
                    var cache = (requestParams.getDataForRoleEdit || requestParams.getLhsForDelegation) ? delegationAppliedSidebarData : sidebarData;
                    if (usingSuperAdminAccess)
                    {
                        cacheId = "0";
                    }
                    // A cache hit returns the stored tree and landing URL without any traversal.
                    if (cache.ContainsKey(cacheId) && cache[cacheId].ContainsKey(serviceID))
                    {
                        dataToSend = cache[cacheId][serviceID].sidebarData;
                        initialUrl = cache[cacheId][serviceID].initialLandingUrl;
                        isComputeData = false;
                    }

                    // On a cache miss a fresh clone is traversed and pruned; a null result is not
                    // cached.
                    if (isComputeData)
                    {


                        var OtherThanO365ProductSw = new Stopwatch();
                        OtherThanO365ProductSw.Start();
                        dataToSend = PrepareLhsDataForDelegatedUser(sourceId, serviceID, ref initialUrl, requestParams.getDataForRoleEdit, usingSuperAdminAccess, requestParams.getLhsForDelegation);
                        OtherThanO365ProductSw.Stop();
                        if (dataToSend != null)
                        {
                            if (cache.NotContainsKey(cacheId))
                            {
                                cache.Add(cacheId, new());
                            }
                            if (cache[cacheId].NotContainsKey(serviceID))
                            {
                                cache[cacheId].Add(serviceID, new());
                            }
                            // The landing URL from the traversal is expanded once before caching,
                            // so later cache hits reuse it unchanged.
                            initialUrl = GetInitialLandingUrl(false, initialUrl);
                            cache[cacheId][serviceID].sidebarData = dataToSend;
                            cache[cacheId][serviceID].initialLandingUrl = initialUrl;
                        }
                        // Under role impersonation the role's allowed reports are captured here
                        // only when computing, and the role's DelegatedItemCache entry is then
                        // cleared; on a cache hit they are read by the fallback below.
                        if (context.impersonation.isSet && context.impersonation.roleId != 0)
                        {
                            allowedReports = DelegatedItemCache.GetAllowedItems(-context.impersonation.roleId, EssentialsDelegationControl.Report.id);
                            DelegatedItemCache.ClearRoleCache(-context.impersonation.roleId);
                        }
                    }
                }
                if (allowedReports.IsNullOrEmpty())
                {
                    // The fallback read uses the same key format as the caller string.
                    allowedReports = DelegatedItemCache.GetAllowedItems(context.impersonation?.roleId != 0 ? -context.impersonation.roleId : currentUser.id, EssentialsDelegationControl.Report.id);
                }
                // Batch mode returns each requested level that has at least one node, plus its
                // paired level from ReportBoard.specialLevels when present and not already added.
                // A level absent from the data is skipped. Null data makes this lookup throw,
                // which is logged, and null is returned.
                if (requestParams.levels.Count > 0)
                {
                    Dictionary<int, Dictionary<string, GeneralSideBarObject>> mergedLhs = new();
                    foreach (int level in requestParams.levels)
                    {
                        if (dataToSend.ContainsKey(level) && dataToSend[level].Count > 0)
                        {
                            if (mergedLhs.NotContainsKey(level))
                            {
                                mergedLhs.Add(level, dataToSend[level]);
                            }

                            if (ReportBoard.specialLevels.ContainsKey(level) && mergedLhs.NotContainsKey(ReportBoard.specialLevels[level]) && dataToSend.ContainsKey(ReportBoard.specialLevels[level]))
                            {
                                mergedLhs.Add(ReportBoard.specialLevels[level], dataToSend[ReportBoard.specialLevels[level]]);
                            }
                        }
                    }


                    dataForClient.UpdateProps(trackingId, mergedLhs, initialUrl, allowedReports);
                }
                else if (requestParams.level > 0 && !requestParams.key.IsNullOrEmpty())
                {
                    // Single mode returns the node under level and key; a missing node leaves the
                    // reply with default values.
                    if (dataToSend.ContainsKey(requestParams.level) && dataToSend[requestParams.level].ContainsKey(requestParams.key))
                    {
                        dataForClient.UpdateProps(trackingId, dataToSend[requestParams.level][requestParams.key], initialUrl, allowedReports);
                    }
                }
                else
                {
                    Log.Enabled("No levels is passed for sidebar preparation method");
                }
                return dataForClient;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                // Runs on every path, including after an exception, so initial requests always
                // store their tracking id.
                if (requestParams.isInitialRequest)
                {
                    KeyValueStore.Add(storeKey, trackingId, currentUser.id);
                }
            }
            return null;
        }

        /// <summary>
        /// Role impersonation yields the negated role id (role 5 gives -5); account impersonation
        /// with a non-zero account id yields that id; otherwise the context user id, or 0 when
        /// nothing is set. These values name the per-caller LHS config buckets.
        /// </summary>
        public static long GetCurrentContextUserId()
        {
            var currentContext = DelegationContext.GetCurrentContext();
            long userId = 0;
            if (currentContext.impersonation.isSet && currentContext.impersonation.roleId != 0)
                userId = -currentContext.impersonation.roleId;
            else if ((currentContext.impersonation.isSet && currentContext.impersonation.accountId != 0) || currentContext.userId != 0)
                userId = currentContext.impersonation.isSet && currentContext.impersonation.accountId != 0 ? currentContext.impersonation.accountId : currentContext.userId;

            return userId;
        }

        /// <summary>
        /// Clones ReportBoard.lhsData through JSON, so pruning and selection flags land on the
        /// clone and the shared tree is left as it was, then drills down from the first level-1
        /// node of sourceId. Returns the clone's level dictionary for that source; without access
        /// and outside selection mode the root node is removed first. A missing source is logged
        /// with the calling mode, and null is returned.
        /// </summary>
        public static Dictionary<int, Dictionary<string, GeneralSideBarObject>> PrepareLhsDataForDelegatedUser(int sourceId, int serviceId, ref string initialLandingUrl, bool sendDataWithSelection = false, bool preparingForFullAccessAdmin = false, bool getLhsForDelegation = false, bool prepareAllowedItemCache = true)
        {
            try
            {
                const int rootLevel = 1;
                var lhsDataClone = ReportBoard.lhsData?.CloneByJson();
                if (lhsDataClone is { } && lhsDataClone.ContainsKey(sourceId))
                {
                    // Full-access admins get an empty access map, since PrepareDelegatedLhsData
                    // grants every leaf in that mode.
                    var allowedItems = (preparingForFullAccessAdmin) ? new Dictionary<int, HashSet<object>>() : DelegatedItemCache.PrepareAccessEntryCache(sourceId);
                    string rootKey = lhsDataClone[sourceId][rootLevel].Keys.First();
                    var sidebarLoadResult = PrepareDelegatedLhsData(lhsDataClone[sourceId][rootLevel][rootKey], lhsDataClone[sourceId], allowedItems, serviceId, sourceId, ref initialLandingUrl, sendDataWithSelection, preparingForFullAccessAdmin, getLhsForDelegation, prepareAllowedItemCache);
                    // In selection mode the root records how many allowed items exist per feature
                    // type, mapping each delegation id to its feature type.
                    if (sendDataWithSelection && allowedItems.Count > 0)
                    {
                        var temp = new Dictionary<int, int>();
                        foreach (var tuple in allowedItems)
                        {
                            temp[(int)DelegatedItemCache.GetFeatureTypeFromDelegationId(tuple.Key)] = tuple.Value.Count();
                        }
                        lhsDataClone[sourceId][rootLevel][rootKey].selection.selectedItemByType = temp;
                    }
                    if (!sidebarLoadResult && !sendDataWithSelection)
                    {
                        lhsDataClone[sourceId][rootLevel].Remove(rootKey);
                    }
                    return lhsDataClone[sourceId];
                }
                throw new InvalidOperationException("Source board ID missing in LHS data");
            }
            catch (Exception ex)
            {
                var operationType = "Preparing data for sidebar";
                if (!prepareAllowedItemCache)
                {
                    operationType = "Updating rules during patch in ManagementProfileInfo";
                }
                else if (sendDataWithSelection)
                {
                    operationType = "Preparing rules for role editing";
                }
                else if (preparingForFullAccessAdmin)
                {
                    operationType = "Preparing full-access admin rules";
                }
                Log.Error($"Source board ID '{sourceId}' for service ID '{serviceId}' is missing in the LHS data. Error occurred while preparing data for module: {operationType}.");
                Log.Exception(ex);
            }
            return null;
        }
        /// <summary>
        /// Recursively decides whether a node is visible, pruning its children in place, and
        /// returns true when the node or any descendant is accessible. It handles three cases: a
        /// node with child menus, a node that points by mappingKey to a node at another level, and
        /// a leaf item checked against allowedItems, admin flags or type handlers. In selection
        /// mode nodes are kept and their selection counts and rule sets are filled instead.
        /// Exceptions are logged and yield false.
        /// </summary>
        public static bool PrepareDelegatedLhsData(object objectToDrillDown, Dictionary<int, Dictionary<string, GeneralSideBarObject>> cache, Dictionary<int, HashSet<object>> allowedItems, int serviceId, int sourceId, ref string initialLandingUrl, bool sendDataWithSelection = false, bool preparingForFullAccessAdmin = false, bool getLhsForDelegation = false, bool prepareAllowedItemCache = true)
        {
            try
            {
                long userId = GetCurrentContextUserId();

                Dictionary<int, SidebarObject> menus = new();
                List<int> order = new List<int>();
                SelectionConfig selection = new SelectionConfig();
                DelegationConfig delegationConfig = new DelegationConfig();
                string menuKey;
                SidebarObject sidebarObject = null;
                // Both node types expose the same fields; they are read into locals so the
                // branches below work on either type.
                if (objectToDrillDown.GetType() == typeof(GeneralSideBarObject))
                {
                    var obj = (GeneralSideBarObject)objectToDrillDown;
                    menus = obj.menus;
                    menuKey = obj.mappingKey;
                    order = obj.order;
                    selection = obj.selection;
                    delegationConfig = obj.delegationConfig;
                    sidebarObject = obj;
                }
                else
                {
                    var obj = (SideBarItemObject)objectToDrillDown;
                    menus = obj.menus;
                    menuKey = obj.mappingKey;
                    order = obj.order;
                    selection = obj.selection;
                    delegationConfig = obj.delegationConfig;
                    sidebarObject = obj;
                }

                bool doesItHasAccess = false;
                // The flag is true for SideBarItemObject nodes, so the child-menu and mappingKey
                // branches handle only GeneralSideBarObject nodes, and items always reach the leaf
                // branch.
                bool isGeneralSidebarObject = objectToDrillDown.GetType() == typeof(SideBarItemObject);

                if (!isGeneralSidebarObject && menus.Count > 0)
                {
                    var parentTempRuleSet = new Dictionary<int, SelectionConfig.RulesConfig>();
                    // Children are visited from last to first, so removing the current key leaves
                    // the lower indexes in place.
                    for (int i = menus.Count - 1; i >= 0; i--)
                    {
                        int key = menus.Keys.ToList()[i];
                        // In delegation views, children not enabled for delegation and children
                        // with negative keys are dropped without being visited.
                        if ((sendDataWithSelection || getLhsForDelegation) && (menus[key].delegationConfig.isEnabledForDelegation == false || key < 0))
                        {
                            menus.Remove(key);
                            order.Remove(key);
                            continue;
                        }
                        bool returnValue = PrepareDelegatedLhsData(menus[key], cache, allowedItems, serviceId, sourceId, ref initialLandingUrl, sendDataWithSelection, preparingForFullAccessAdmin, getLhsForDelegation, prepareAllowedItemCache);
                        // checkForMenuAccessOnly set to true makes access depend only on whether
                        // the child still has menus after pruning.
                        if (menus[key].dataJson != null && menus[key].dataJson.ContainsKey("checkForMenuAccessOnly"))
                        {
                            returnValue = Convert.ToBoolean(menus[key].dataJson["checkForMenuAccessOnly"]) ? menus[key].menus.Count > 0 : returnValue;
                        }
                        // A child whose remaining menus all have negative ids is treated as having
                        // no access.
                        if (returnValue && menus[key].menus.Count > 0)
                        {

                            returnValue = menus[key].menus.Values.Any(x => x.id >= 0) ? returnValue : false;
                        }
                        if (returnValue)
                        {
                            doesItHasAccess = returnValue;
                            int itemId = menus[key].GetType() == typeof(GeneralSideBarObject) ? ((GeneralSideBarObject)(object)menus[key]).id : ((SideBarItemObject)(object)menus[key]).id;
                            // Selection counting skips negative-id children. A fully selected
                            // child adds to selectedCount, a partly selected child marks the
                            // parent partial, and either merges its rules into the parent's
                            // temporary set.
                            if (sendDataWithSelection && !(itemId < 0))
                            {
                                var selectionData = menus[key].GetType() == typeof(GeneralSideBarObject) ? ((GeneralSideBarObject)(object)menus[key]).selection : ((SideBarItemObject)(object)menus[key]).selection;
                                if (selectionData.isSelected)
                                {
                                    selection.selectedCount++;
                                }
                                else if (selectionData.isPartiallySelected)
                                {
                                    selection.isPartiallySelected = true;
                                }
                                MergeRuleSets(parentTempRuleSet, selectionData.ruleSet);
                            }
                        }
                        else if (!sendDataWithSelection)
                        {
                            // Outside selection mode, inaccessible children are removed from both
                            // menus and order.
                            menus.Remove(key);
                            order.Remove(key);
                        }
                        // set first url
                        if (menus.Values.Count > 0)
                        {
                            // firstItemUrl is reset after every step, so after the loop it holds
                            // the URL of the first child that survived.
                            sidebarObject.firstItemUrl = menus.Values.First().firstItemUrl;
                        }
                    }

                    // Example: totalCount 4 and selectedCount 4 give selected, while 2 of 4 gives
                    // partial. A partial parent takes the merged rules of its children; a fully
                    // selected parent builds rules from its own sourceByDelegationId.
                    if (sendDataWithSelection)
                    {
                        selection.isSelected = (selection.selectedCount > 0 && selection.totalCount > 0 && selection.selectedCount == selection.totalCount);
                        selection.isPartiallySelected = (!selection.isPartiallySelected) ? (selection.selectedCount > 0 && selection.totalCount > 0 && selection.selectedCount < selection.totalCount) : (selection.isPartiallySelected);
                        if (selection.isSelected)
                        {
                            if (selection.ruleSet.IsNullOrEmpty())
                            {
                                selection.ruleSet = new Dictionary<int, SelectionConfig.RulesConfig>();
                            }
                            PrepareRules(delegationConfig.sourceByDelegationId, selection.ruleSet);
                        }
                        else if (selection.isPartiallySelected)
                        {
                            selection.ruleSet = parentTempRuleSet;
                        }
                    }
                    return doesItHasAccess;
                }
                else if (!isGeneralSidebarObject && !string.IsNullOrEmpty(menuKey))
                {
                    // mappingKey has the form "level/key", so "3/reports" resolves to
                    // cache[3]["reports"]. The target node is visited in the shared level
                    // dictionary and removed there when it has no access and, in delegation views,
                    // is not enabled for delegation. An unresolved key ends with false.
                    int getType = Convert.ToInt32(menuKey.Split('/')[0]);
                    if (cache.ContainsKey(getType) && cache[getType].ContainsKey(menuKey.Split('/')[1]))
                    {
                        bool returnValue = PrepareDelegatedLhsData(cache[getType][menuKey.Split('/')[1]], cache, allowedItems, serviceId, sourceId, ref initialLandingUrl, sendDataWithSelection, preparingForFullAccessAdmin, getLhsForDelegation, prepareAllowedItemCache);
                        if (returnValue == false && ((sendDataWithSelection || getLhsForDelegation) && cache[getType][menuKey.Split('/')[1]].delegationConfig.isEnabledForDelegation == false))
                        {
                            cache[getType].Remove(menuKey.Split('/')[1]);
                        }
                        // In selection mode the referring node mirrors the target's selection
                        // state and rules.
                        if (sendDataWithSelection)
                        {
                            selection.selectedCount = cache[getType][menuKey.Split('/')[1]].selection.selectedCount;
                            selection.isSelected = cache[getType][menuKey.Split('/')[1]].selection.isSelected;
                            selection.isPartiallySelected = cache[getType][menuKey.Split('/')[1]].selection.isPartiallySelected;
                            selection.ruleSet = cache[getType][menuKey.Split('/')[1]].selection.ruleSet;
                        }
                        return returnValue;
                    }
                }
                else
                {
                    if (objectToDrillDown.GetType() == typeof(SideBarItemObject))
                    {
                        var itemObject = (SideBarItemObject)objectToDrillDown;
                        // The sidebar item is converted to a BoardItem so the checks used for
                        // board items apply to it.
                        var item = new BoardItem { id = itemObject.id, name = itemObject.name, type = itemObject.type, data_json = itemObject.dataJson?.ToJsonString(false) ?? "", data = itemObject.dataJson };

                        // A delegation id of -1 means the type is not under delegation control,
                        // and access then depends on admin flags only; an item with neither
                        // delegation control nor admin flags stays denied at this point.
                        int componentDelegationid = DelegatedItemCache.GetDelegationId(item.type);
                        if (!preparingForFullAccessAdmin)
                        {
                            if (componentDelegationid != -1)
                            {
                                if (allowedItems is not null && allowedItems.ContainsKey(componentDelegationid))
                                {
                                    doesItHasAccess = allowedItems[componentDelegationid].Contains(item.id);
                                }
                            }
                            else if (DoesItemHaveAdminAccessRestriction(item))
                            {
                                doesItHasAccess = CheckForAdminAccess(item.data, serviceId);
                            }
                            // With prepareAllowedItemCache set, types with a registered handler
                            // are checked again through CanAddItem for the effective user.
                            if (doesItHasAccess && prepareAllowedItemCache)
                            {
                                if (BoardItemAccessChecker.Items.ContainsKey(item.type))
                                {
                                    var context = DelegationContext.GetCurrentContext();
                                    Account currentUser = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;
                                    doesItHasAccess = CanAddItem(currentUser.id, item);

                                    // For grouped reports, child reports without a cached and
                                    // verified access entry for this user are removed, from last
                                    // to first. The item's URL then becomes that of the first
                                    // remaining child in order, or empty.
                                    if (doesItHasAccess && item.type == (int)FeatureType.REPORT_TYPE && ReportConfigCache.isGroupedReport(item.id) && itemObject.menus.Count > 0)
                                    {
                                        for (int i = itemObject.menus.Count - 1; i >= 0; i--)
                                        {
                                            int childId = itemObject.menus.Keys.ToList()[i];
                                            var child = (object)itemObject.menus[childId] as SideBarItemObject;
                                            if (child != null && child.type == (int)FeatureType.REPORT && (!DelegatedItemCache.HasCache(userId, componentDelegationid, childId) || !DelegatedItemCache.VerifyAccess(userId, componentDelegationid, childId)))
                                            {
                                                itemObject.menus.Remove(childId);
                                                itemObject.order.Remove(childId);
                                            }

                                        }

                                        itemObject.urlWithoutScope = (itemObject.menus.Count > 0) ? ((SideBarItemObject)itemObject.menus[itemObject.order.First()]).urlWithoutScope : "";
                                    }
                                }
                                else if (item.type == (int)FeatureType.BOARD_TYPE && itemObject.mappedConfig is not null && itemObject.mappedConfig.ContainsKey("display") && itemObject.mappedConfig["display"].ToLower() == "showLinkedTabs".ToLower())
                                {
                                    // A board displayed as linked tabs is granted only when at
                                    // least one tab of the linked board still has an allowed item;
                                    // the board id is read from the JSON in linkTo.
                                    if (!string.IsNullOrEmpty(itemObject.linkTo) && itemObject.linkedToName == "board")
                                    {
                                        var link = JsonConvert.DeserializeObject<Dictionary<string, string>>(itemObject.linkTo);
                                        doesItHasAccess = DoesLinkedTabsHasAccess(Convert.ToInt32(link["boardId"]), itemObject, allowedItems);
                                    }
                                }
                            }

                            // Each accessible item registers its LHS config under the user's key,
                            // the text of GetCurrentContextUserId, copied from the shared "0"
                            // entry. Grouped reports also register each allowed config-id tab, in
                            // priority order.
                            if (doesItHasAccess && !sendDataWithSelection)
                            {
                                string routeName = itemObject.dataJson is not null && itemObject.dataJson.ContainsKey("routeName") ? itemObject.dataJson["routeName"].ToString() : "";
                                string uniqueSidebarKey = ReportBoardHelper.GetLhsConfigKey(itemObject.id, sourceId, itemObject.type, routeName);
                                if (ReportBoard.lhsConfigCache["0"].ContainsKey(uniqueSidebarKey))
                                {
                                    var uniqueId = userId.ToString();
                                    UpdateLhsConfig(ReportBoard.lhsConfigCache["0"][uniqueSidebarKey], sourceId, uniqueId);
                                    if (item.type == (int)FeatureType.REPORT_TYPE && ReportConfigCache.isGroupedReport(item.id))
                                    {
                                        foreach (var tab in ReportConfigCache.GetReportGroupTabs(item.id).Values.OrderBy(tab => tab.priority))
                                        {
                                            if (tab.configType == (int)ReportConfig.ConfigTypeGroup.ConfigId &&
                                            DelegatedItemCache.HasCache(userId, componentDelegationid, tab.configTypeId) &&
                                            DelegatedItemCache.VerifyAccess(userId, componentDelegationid, tab.configTypeId))
                                            {
                                                var reportGroupTabobject = new BoardItem { id = tab.configTypeId, type = item.type };
                                                string reportGroupLhsConfigKey = ReportBoardHelper.GetLhsConfigKey(reportGroupTabobject.id, sourceId, reportGroupTabobject.type);
                                                if (ReportBoard.lhsConfigCache["0"].ContainsKey(reportGroupLhsConfigKey))
                                                {
                                                    UpdateLhsConfig(ReportBoard.lhsConfigCache["0"][reportGroupLhsConfigKey], sourceId, uniqueId);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // A negative-id item without access is a continuation entry: its URL,
                            // count and scope flag come from GetFirstItemUrlForMoreHintLink, which
                            // can also grant access.
                            if (doesItHasAccess == false && item.id < 0 && !sendDataWithSelection)
                            {
                                var urlForContinueMenu = ReportBoard.GetFirstItemUrlForMoreHintLink<object>(objectToDrillDown, sourceId, false, allowedItems);
                                if (urlForContinueMenu is not null)
                                {
                                    if (urlForContinueMenu.ContainsKey("hasAccess"))
                                    {
                                        doesItHasAccess = (bool)urlForContinueMenu["hasAccess"];
                                    }
                                    itemObject.urlWithoutScope = (string)urlForContinueMenu["url"];
                                    if (itemObject.dataJson == null)
                                    {
                                        itemObject.dataJson = new Dictionary<string, object>();
                                    }
                                    itemObject.dataJson["count"] = Convert.ToInt64(urlForContinueMenu["count"]);
                                    itemObject.dataJson["isScopeDisabled"] = (bool)urlForContinueMenu["isScopeDisabled"];
                                }
                            }
                        }
                        else
                        {
                            // Full-access admins get every leaf.
                            doesItHasAccess = true;
                        }
                        if (doesItHasAccess)
                        {
                            // Each accessible dashboard overwrites the landing URL, so the last
                            // one visited wins.
                            if (item.type == (int)FeatureType.DASHBOARD_TYPE)
                            {
                                initialLandingUrl = itemObject.urlWithoutScope;
                            }
                            // In selection mode an accessible leaf is selected and adds rules from
                            // its delegation sources.
                            if (sendDataWithSelection)
                            {
                                selection.isSelected = true;
                                if (selection.ruleSet.IsNullOrEmpty())
                                {
                                    selection.ruleSet = new Dictionary<int, SelectionConfig.RulesConfig>();
                                }
                                PrepareRules(delegationConfig.sourceByDelegationId, selection.ruleSet);
                            }
                        }
                        return doesItHasAccess;
                    }
                    // A GeneralSideBarObject with no menus and no mapping key reaches this point
                    // and counts as inaccessible.
                    Log.Enabled("Check if this case arises while preparing sidebar cache");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Route-level configuration for one sidebar item, stored in ReportBoard.lhsConfigCache per
        /// caller string under a key from ReportBoardHelper.GetLhsConfigKey.
        /// </summary>
        public class LhsConfig
        {
            public int id { get; set; }
            public long nodeId { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string iconClassName { get; set; }
            public int urlModuleType { get; set; }
            public string routeName { get; set; }
            public Dictionary<string, dynamic> dynamicSegments { get; set; }
            public string urlWithoutScope { get; set; }
            public bool isScopeDisabled { get; set; }
            public bool superAdminOnly { get; set; }
            public bool isDisabledForLowLevelDelegation { get; set; }
            public List<int> idsEnabledForLowLevelDelegation { get; set; }
            public LabelConfig lableConfig { get; set; }

            public bool isDisabled { get; set; }
            /// <summary>
            /// Extra routes of the same item, keyed by route name; each one takes the parent's
            /// scope, admin and delegation flags.
            /// </summary>
            public Dictionary<string, LhsConfig> childRouteConfig { get; set; }


        }

        /// <summary>
        /// Copies the display fields from the board item and reads routeName and three boolean
        /// flags from data_json, where only the text "true" in any case counts. The flags come from
        /// the keys isScopeDisabled, superAdminOnly and isDisbaledForLowLevelDelegation. A failure
        /// while reading child routes is caught on its own, so the parent fields stay set.
        /// </summary>
        public static LhsConfig PrepareLhsConfig(BoardItem item, long nodeId, string url, LabelConfig label, int sourceId)
        {
            LhsConfig config = new LhsConfig();
            try
            {
                config.id = item.id;
                config.name = item.name;
                config.description = item.description;
                config.nodeId = nodeId;
                config.iconClassName = item.icon;
                config.urlModuleType = item.type;
                config.urlWithoutScope = url;
                config.dynamicSegments = ReportBoardHelper.GetDynamicSegments(item);
                config.lableConfig = label;
                if (!string.IsNullOrEmpty(item.data_json))
                {
                    var _data = JsonConvert.DeserializeObject<Dictionary<string, object>>(item.data_json);
                    if (_data is { })
                    {
                        config.routeName = _data.ContainsKey("routeName") ? _data["routeName"].ToString() : "";
                        config.isScopeDisabled = _data.ContainsKey("isScopeDisabled") && _data["isScopeDisabled"].ToString().ToLower() == "true";
                        config.superAdminOnly = _data.ContainsKey("superAdminOnly") && _data["superAdminOnly"].ToString().ToLower() == "true";
                        config.isDisabledForLowLevelDelegation = _data.ContainsKey("isDisbaledForLowLevelDelegation") && _data["isDisbaledForLowLevelDelegation"].ToString().ToLower() == "true";
                        try
                        {
                            if (_data.ContainsKey("childRouteConfig"))
                            {
                                // childRouteConfig must be a JSON list of route names. Each name
                                // becomes a child whose name and routeName are that name, with the
                                // parent's node id and module type and an id of 0.
                                var childroutes = _data["childRouteConfig"].ToJsonString(false).DeserializeFromJson<List<string>>();
                                foreach (var cr in childroutes)
                                {
                                    if (config.childRouteConfig.IsNullOrEmpty())
                                        config.childRouteConfig = new Dictionary<string, LhsConfig>();
                                    config.childRouteConfig[cr] = new LhsConfig();
                                    config.childRouteConfig[cr].nodeId = config.nodeId;
                                    config.childRouteConfig[cr].name = cr;
                                    config.childRouteConfig[cr].routeName = cr;
                                    config.childRouteConfig[cr].isScopeDisabled = config.isScopeDisabled;
                                    config.childRouteConfig[cr].superAdminOnly = config.superAdminOnly;
                                    config.childRouteConfig[cr].isDisabledForLowLevelDelegation = config.isDisabledForLowLevelDelegation;
                                    config.childRouteConfig[cr].urlModuleType = config.urlModuleType;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return config;
        }

        /// <summary>
        /// Adds the config and its child routes to the bucket for uniqueId, creating the bucket
        /// when needed. An existing key is never replaced, so the first config registered for a key
        /// wins; an empty key skips the parent but not its children.
        /// </summary>
        public static void UpdateLhsConfig(LhsConfig config, int sourceId, string uniqueId = "0")
        {
            try
            {
                var cache = ReportBoard.lhsConfigCache;

                string key = ReportBoardHelper.GetLhsConfigKey(config.id, sourceId, config.urlModuleType, config.routeName);
                if (cache.NotContainsKey(uniqueId))
                {
                    cache.Add(uniqueId, new Dictionary<string, LhsConfig>());
                }
                if (!String.IsNullOrEmpty(key) && cache[uniqueId].NotContainsKey(key))
                    cache[uniqueId].Add(key, config);

                if (!config.childRouteConfig.IsNullOrEmpty())
                {
                    foreach (var childroute in config.childRouteConfig)
                    {
                        key = ReportBoardHelper.GetLhsConfigKey(childroute.Value.id, sourceId, childroute.Value.urlModuleType, childroute.Value.routeName);
                        if (cache[uniqueId].NotContainsKey(key))
                            cache[uniqueId].Add(key, childroute.Value);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Builds a config from the item and adds it under its key if the key is absent. The bucket
        /// for uniqueId must already exist; otherwise the lookup throws and is logged.
        /// </summary>
        public static void UpdateLhsConfigForReportGroup(SideBarItemObject itemObject, BoardItem item, int sourceId, string uniqueId = "0")
        {
            try
            {
                var config = PrepareLhsConfig(item, itemObject.nodeId, itemObject.urlWithoutScope, itemObject.labelConfig, sourceId);

                string key = ReportBoardHelper.GetLhsConfigKey(config.id, sourceId, config.urlModuleType, config.routeName);

                if (!String.IsNullOrEmpty(key) && ReportBoard.lhsConfigCache[uniqueId].NotContainsKey(key))
                    ReportBoard.lhsConfigCache[uniqueId].Add(key, config);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Non-impersonating super admins read the shared "0" bucket; others read the bucket for
        /// their caller string, such as "-12" for role 12. A missing bucket is logged and null is
        /// returned, so a sidebar computation must have filled it first.
        /// </summary>
        public static Dictionary<string, LhsConfig> GetLhsConfigCache()
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                Account currentUser = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;
                long cacheKeyId = context.impersonation?.roleId != 0 ? -context.impersonation.roleId : currentUser.id;
                string id = cacheKeyId.ToString();
                if (!context.impersonation.isSet && currentUser.isSuperAdmin)
                {
                    return ReportBoard.lhsConfigCache["0"];
                }
                else if (ReportBoard.lhsConfigCache.ContainsKey(id))
                {
                    return ReportBoard.lhsConfigCache[id];
                }
                else
                {
                    Log.Error($"LhsConfig is not prepared for the userId : {cacheKeyId}");
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Errors give false.
        /// </summary>
        public static bool IsLhsConfigPrepared(string id)
        {
            try
            {
                return ReportBoard.lhsConfigCache.ContainsKey(id);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the key GetLhsConfigCache would read: "0" for a non-impersonating super admin,
        /// otherwise the caller string; an empty string after an error.
        /// </summary>
        public static string GetCurrentIdForGetLhsConfig()
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                Account currentUser = context.impersonation.isSet ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;
                if (!context.impersonation.isSet && currentUser.isSuperAdmin)
                    return "0";
                return (context.impersonation?.roleId != 0 ? -context.impersonation.roleId : currentUser.id).ToString();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "";
            }
        }
        /// <summary>
        /// Clears the normal sidebar and the LHS config of every non-super-admin account that has a
        /// sidebarData entry; role keys and the delegation-applied cache are left alone.
        /// </summary>
        public static void ClearSidebarCache()
        {
            try
            {
                var accountList = TableCache.Get<Account>().ToList();
                foreach (var user in accountList)
                {
                    if (!user.isSuperAdmin && sidebarData.ContainsKey(user.id.ToString()))
                    {
                        ClearForUser(user.id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same as ClearSidebarCache for one account; unknown ids and super admins are ignored.
        /// </summary>
        public static void ClearSidebarCacheForUser(long userId)
        {
            try
            {
                Account user = AccountManager.GetTechnicianById(userId);
                if (user is not null && !user.isSuperAdmin && sidebarData.ContainsKey(user.id.ToString()))
                {
                    ClearForUser(user.id);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Removes the account's normal sidebar and its LHS config bucket; the delegation-applied
        /// entry and the tracking id stay.
        /// </summary>
        public static void ClearForUser(long userId)
        {
            try
            {
                if (sidebarData.ContainsKey(userId.ToString()))
                {
                    sidebarData.Remove(userId.ToString());
                }
                if (ReportBoard.lhsConfigCache.ContainsKey(userId.ToString()))
                {
                    ReportBoard.lhsConfigCache.Remove(userId.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Clears the account's caches and records the tracking id, adding or replacing it, so the
        /// next GetLhsDataFor recomputes and returns this id.
        /// </summary>
        public static void AddUsersForRefreshPrompt(long userId, Guid trackingId)
        {
            ClearForUser(userId);
            string impKey = userId.ToString();
            if (sidebarTrackingId.NotContainsKey(impKey))
            {
                sidebarTrackingId.Add(impKey, trackingId);
            }
            else sidebarTrackingId[impKey] = trackingId;
        }

        /// <summary>
        /// All given users share one new tracking id. A single user is stored in KeyValueStore by
        /// id, and several users in one call with 0 and the set; an empty set gets the id but no
        /// store write. With a roleId, the role's "-roleId" entries are dropped from both sidebar
        /// caches and the LHS config cache.
        /// </summary>
        public static void onRoleUpdate(HashSet<long> userIds, int roleId = 0)
        {
            if (userIds is { })
            {
                var trackingId = Guid.NewGuid();
                foreach (var userId in userIds)
                {
                    AddUsersForRefreshPrompt(userId, trackingId);
                }
                if (userIds.Count == 1)
                    KeyValueStore.Add(storeKey, trackingId, userIds.First());
                else if (userIds.Count > 1)
                    KeyValueStore.Add(storeKey, trackingId, 0, userIds);
            }
            if (roleId > 0)
            {
                string impKey = "-" + roleId;
                if (delegationAppliedSidebarData.ContainsKey(impKey))
                {
                    delegationAppliedSidebarData.Remove(impKey);
                }
                if (sidebarData.ContainsKey(impKey))
                {
                    sidebarData.Remove(impKey);
                }
                if (ReportBoard.lhsConfigCache.ContainsKey(impKey))
                {
                    ReportBoard.lhsConfigCache.Remove(impKey);
                }
            }
        }

        /// <summary>
        /// Drops every entry whose key starts with "-", that is every role key, from the tracking
        /// ids and all three caches. It builds new dictionaries and reassigns the static fields to
        /// them.
        /// </summary>
        public static void ClearSiderbarImpersonatedCache()
        {
            try
            {
                if (sidebarTrackingId.Keys.Count > 0)
                {
                    sidebarTrackingId = sidebarTrackingId.Where(kvp => !kvp.Key.StartsWith("-"))
                                         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                if (sidebarData.Count > 0)
                {
                    sidebarData = sidebarData.Where(kvp => !kvp.Key.StartsWith("-"))
                                         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                if (delegationAppliedSidebarData.Count > 0)
                {
                    delegationAppliedSidebarData = delegationAppliedSidebarData.Where(kvp => !kvp.Key.StartsWith("-"))
                                         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                if (ReportBoard.lhsConfigCache.Count() > 0)
                {
                    ReportBoard.lhsConfigCache = ReportBoard.lhsConfigCache.Where(kvp => !kvp.Key.StartsWith("-"))
                                         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Empties both sidebar caches and the tracking ids; ReportBoard.lhsConfigCache is not
        /// cleared here.
        /// </summary>
        public static void ResetCacheForFreshLHSPreparaion()
        {
            sidebarData.Clear();
            sidebarTrackingId.Clear();
            delegationAppliedSidebarData.Clear();
        }

        /// <summary>
        /// Each scope string is made of integers separated by slashes: 1 part is a board, 2 parts a
        /// board and tab, 3 parts a board, tab and category, and 5 parts an item keyed by its fifth
        /// part with the fourth part as its id. Example: "3/7/9/44/2" adds 44 under items[2], which
        /// GetDelegationRulesForFullAccessAdmin turns into type 2 with id 44. Other lengths are
        /// logged, empty strings are skipped, and a non-numeric part makes int.Parse throw to the
        /// caller.
        /// </summary>
        public static void PrepareRules(Dictionary<int, HashSet<string>> sourceByDelegationId, Dictionary<int, SelectionConfig.RulesConfig> ruleSet)
        {
            if (sourceByDelegationId.IsNullOrEmpty())
                return;

            foreach (int delegationId in sourceByDelegationId.Keys)
            {
                if (ruleSet.NotContainsKey(delegationId))
                {
                    ruleSet.Add(delegationId, new SelectionConfig.RulesConfig());
                }
                foreach (string scope in sourceByDelegationId[delegationId])
                {
                    if (!string.IsNullOrEmpty(scope))
                    {
                        var part = scope.Split("/");
                        int[] value = Array.ConvertAll(part, s => int.Parse(s));
                        switch (part.Length)
                        {
                            case 1:
                                ruleSet[delegationId].boards.Add(value[0]);
                                break;
                            case 2:
                                if (ruleSet[delegationId].tabs.NotContainsKey(value[0]))
                                {
                                    ruleSet[delegationId].tabs.Add(value[0], new HashSet<int>());
                                }
                                ruleSet[delegationId].tabs[value[0]].Add(value[1]);
                                break;
                            case 3:
                                if (ruleSet[delegationId].categories.NotContainsKey(value[0]))
                                {
                                    ruleSet[delegationId].categories.Add(value[0], new Dictionary<int, HashSet<int>>());
                                }
                                if (ruleSet[delegationId].categories[value[0]].NotContainsKey(value[1]))
                                {
                                    ruleSet[delegationId].categories[value[0]].Add(value[1], new HashSet<int>());
                                }
                                ruleSet[delegationId].categories[value[0]][value[1]].Add(value[2]);
                                break;
                            case 5:
                                if (ruleSet[delegationId].items.NotContainsKey(value[4]))
                                {
                                    ruleSet[delegationId].items.Add(value[4], new HashSet<int>());
                                }
                                ruleSet[delegationId].items[value[4]].Add(value[3]);
                                break;
                            default:
                                Log.Error("Length mismatch : please Check the source delegation by Id value " + scope);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unions rules per delegation id. A delegation id new to the target gets new outer
        /// collections, but the inner sets of tabs, categories and items are the source's own
        /// instances, so later unions into them also change the source.
        /// </summary>
        public static void MergeRuleSets(Dictionary<int, SelectionConfig.RulesConfig> tempRuleSet, Dictionary<int, SelectionConfig.RulesConfig> ruleSetToMerge)
        {
            if (ruleSetToMerge.IsNullOrEmpty())
                return;

            foreach (var kvp in ruleSetToMerge)
            {
                int delegationId = kvp.Key;
                SelectionConfig.RulesConfig sourceConfig = kvp.Value;

                if (!tempRuleSet.TryGetValue(delegationId, out var targetConfig))
                {
                    tempRuleSet[delegationId] = new SelectionConfig.RulesConfig
                    {
                        boards = new HashSet<int>(sourceConfig.boards),
                        tabs = new Dictionary<int, HashSet<int>>(sourceConfig.tabs),
                        categories = new Dictionary<int, Dictionary<int, HashSet<int>>>(sourceConfig.categories),
                        items = new Dictionary<int, HashSet<int>>(sourceConfig.items)
                    };
                }
                else
                {
                    targetConfig.boards.UnionWith(sourceConfig.boards);
                    MergeDictionaries(targetConfig.tabs, sourceConfig.tabs);
                    MergeNestedDictionaries(targetConfig.categories, sourceConfig.categories);
                    MergeDictionaries(targetConfig.items, sourceConfig.items);
                }
            }
        }

        /// <summary>
        /// Missing keys get a new set copied from the source, and existing keys are unioned.
        /// </summary>
        private static void MergeDictionaries(Dictionary<int, HashSet<int>> target, Dictionary<int, HashSet<int>> source)
        {
            foreach (var kvp in source)
            {
                int key = kvp.Key;
                HashSet<int> value = kvp.Value;

                if (!target.TryGetValue(key, out var targetSet))
                {
                    target[key] = new HashSet<int>(value);
                }
                else
                {
                    targetSet.UnionWith(value);
                }
            }
        }

        /// <summary>
        /// New board keys get a copy of the tab dictionary, which shares its sets with the source;
        /// existing board keys are merged tab by tab.
        /// </summary>
        private static void MergeNestedDictionaries(Dictionary<int, Dictionary<int, HashSet<int>>> target, Dictionary<int, Dictionary<int, HashSet<int>>> source)
        {
            foreach (var kvp in source)
            {
                int key = kvp.Key;
                Dictionary<int, HashSet<int>> value = kvp.Value;

                if (!target.TryGetValue(key, out var targetDict))
                {
                    target[key] = new Dictionary<int, HashSet<int>>(value);
                }
                else
                {
                    MergeDictionaries(targetDict, value);
                }
            }
        }

        /// <summary>
        /// Runs the traversal in selection mode for the product's root board under the current
        /// context and turns the root's rule set into management profile rules. Returns null when
        /// the service is unknown, when the root has no rule set, or after an exception.
        /// </summary>
        public static List<ManagementProfileDetail> GetRulesForProductId(int productId, bool prepareAllowedItemCache = false)
        {
            List<ManagementProfileDetail> rulesMappedForProduct = null;
            try
            {
                const int rootLevel = 1;
                MicroserviceInfo serviceInfo = MicroserviceConfigCache.GetMicroserviceById(productId);
                if (serviceInfo is not null)
                {
                    int boardId = serviceInfo.boardId;
                    string _initialLandingUrl = "";
                    var lhsLoadData = PrepareLhsDataForDelegatedUser(boardId, productId, ref _initialLandingUrl, true, false, false, prepareAllowedItemCache);
                    string rootKeyOfLoaedData = lhsLoadData[rootLevel].Keys.First();
                    if (lhsLoadData[rootLevel][rootKeyOfLoaedData].selection.ruleSet is { } ruleSetForRole)
                    {
                        return GetDelegationRulesForFullAccessAdmin(ruleSetForRole);
                    }
                }
                else
                {
                    Log.Error($"ServiceInfo is null for the productId {productId}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return rulesMappedForProduct;
        }

        /// <summary>
        /// Emits one include rule for the board set, one per tab group, one per category group and
        /// one per item type. Example: boards {1,2} give boardId In {1,2}; tabs {1:{5}} give
        /// boardId = 1 and tabId = 5; items {2:{44,45}} give type = 2 and id In {44,45}. Errors
        /// return an empty list.
        /// </summary>
        public static List<ManagementProfileDetail> GetDelegationRulesForFullAccessAdmin(Dictionary<int, SelectionConfig.RulesConfig> ruleSet)
        {
            var managementProfileRules = new List<ManagementProfileDetail>();
            try
            {
                if (ruleSet.IsNullOrEmpty())
                {
                    return managementProfileRules;
                }
                foreach (var delegation in ruleSet)
                {
                    int delegationId = delegation.Key;
                    SelectionConfig.RulesConfig delegationRule = delegation.Value;
                    if (delegationRule.boards.Count > 0)
                    {
                        UpdateManagementProfileRules(delegationId, new List<ReportRule> { PrepareReportRule("boardId", delegationRule.boards) }, managementProfileRules);
                    }
                    if (delegationRule.tabs.Count > 0)
                    {
                        foreach (var tab in delegationRule.tabs)
                        {
                            if (tab.Value.Count > 0)
                                UpdateManagementProfileRules(delegationId, new List<ReportRule> { PrepareReportRule("boardId", new() { tab.Key }), PrepareReportRule("tabId", tab.Value) }, managementProfileRules);
                        }
                    }
                    if (delegationRule.categories.Count > 0)
                    {
                        foreach (var board in delegationRule.categories)
                        {
                            foreach (var tab in board.Value)
                            {
                                if (tab.Value.Count > 0)
                                    UpdateManagementProfileRules(delegationId, new List<ReportRule> { PrepareReportRule("boardId", new() { board.Key }), PrepareReportRule("tabId", new() { tab.Key }), PrepareReportRule("categoryId", tab.Value) }, managementProfileRules);
                            }
                        }
                    }

                    if (delegationRule.items.Count > 0)
                    {
                        foreach (var type in delegationRule.items)
                        {
                            if (type.Value.Count > 0)
                                UpdateManagementProfileRules(delegationId, new List<ReportRule> { PrepareReportRule("type", new() { type.Key }), PrepareReportRule("id", type.Value) }, managementProfileRules);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                managementProfileRules = new List<ManagementProfileDetail>();
            }
            return managementProfileRules;
        }

        /// <summary>
        /// A single value uses Equal with that value, and several values use In with the set. An
        /// empty set throws on First, is logged, and null is returned.
        /// </summary>
        public static ReportRule PrepareReportRule(string propertyName, HashSet<int> value)
        {
            try
            {
                var comparisonOperator = value.Count > 1 ? ComparisonOperator.In : ComparisonOperator.Equal;
                var rhs = (object)value;
                if (comparisonOperator == ComparisonOperator.Equal)
                {
                    rhs = value.First();
                }
                var rule = ReportRule.Create<BoardItem>(propertyName, comparisonOperator, rhs);
                return rule;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Appends an include rule that holds the filter list and its JSON text.
        /// </summary>
        public static void UpdateManagementProfileRules(int delegationId, List<ReportRule> reportRules, List<ManagementProfileDetail> managementProfileRules)
        {
            try
            {
                var rule = new ManagementProfileDetail();
                rule.delegationId = delegationId;
                rule._filterObj = reportRules;
                rule.filter = reportRules.ToJsonString(false);
                rule.toInclude = true;
                managementProfileRules.Add(rule);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Runs license recomputation over the normal sidebar cached for the service under every
        /// caller string; delegation-applied entries are not visited.
        /// </summary>
        public static void RecomputeLicenseForDelegatedAdmin(int serviceId)
        {
            try
            {
                foreach (var entry in sidebarData)
                {
                    string userId = entry.Key;
                    if (sidebarData[userId].ContainsKey(serviceId))
                    {
                        Log.Info($"License Change : Recomputing LHS for service : {serviceId} , userId : {userId}");
                        ReportBoard.ProcessLicenseRecomputationFor(sidebarData[userId][serviceId].sidebarData, serviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error while recomputing LHS data for license change in serviceId : {serviceId} ");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Super admins get "/" plus the product's base URL. Otherwise a non-empty URL is prefixed
        /// with the short name, the scope id and the literal text "{tenantId}": short name "abc",
        /// scope 3 and "/Dashboards/5" give "/abc/3/{tenantId}/Dashboards/5". An empty URL, or an
        /// error, gives "/" plus the URL passed in.
        /// </summary>
        public static string GetInitialLandingUrl(bool isSuperAdmin, string urlWithoutScope = "")
        {
            string initialLandingUrl = urlWithoutScope;
            try
            {
                MicroserviceInfo currentProductInfo = MicroserviceContext.GetCurrentContext().GetCurrentProductInfo();
                if (isSuperAdmin)
                {
                    initialLandingUrl = currentProductInfo.baseURL;
                }
                else if (!urlWithoutScope.IsNullOrEmpty())
                {
                    initialLandingUrl = currentProductInfo.ShortName + "/" + currentProductInfo.scopeId + "/{tenantId}" + urlWithoutScope;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while getting initial landing url");
            }
            return "/" + initialLandingUrl;
        }

        /// <summary>
        /// Removes from the item's menus each tab of the linked board that has no allowed item in
        /// any category, and returns whether any menus remain. A board that is not loaded gives
        /// false without changes.
        /// </summary>
        public static bool DoesLinkedTabsHasAccess(int boardId, SideBarItemObject itemObject, Dictionary<int, HashSet<object>> allowedItems)
        {
            try
            {
                if (ReportBoard.reportBoard.ContainsKey(boardId))
                {
                    var board = ReportBoard.reportBoard[boardId];
                    foreach (var tab in board.tabs)
                    {
                        bool isItemAllowed = false;
                        foreach (var category in tab.categoryList)
                        {
                            foreach (var item in category.subMenu)
                            {
                                var componentDelegationid = DelegatedItemCache.GetDelegationId(item.type);
                                if (allowedItems.ContainsKey(componentDelegationid) && allowedItems[componentDelegationid].Contains(item.id))
                                {
                                    isItemAllowed = true;
                                    break;
                                }
                            }
                            if (isItemAllowed)
                            {
                                break;
                            }
                        }
                        if (!isItemAllowed)
                        {
                            if (itemObject.menus.ContainsKey(tab.tabId))
                            {
                                itemObject.menus.Remove(tab.tabId);
                                itemObject.order.Remove(tab.tabId);
                            }
                        }
                    }
                    return (itemObject.menus.Count > 0);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while checking access for linked tabs");
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Rewrites the stored rules of each non-default, non-deprecated management profile that
        /// uses one of the listed delegation ids. The profile is impersonated as a role, its rules
        /// are regenerated from the sidebar selection, and its rows with a delegation id above 100
        /// are replaced. A failing profile is logged and skipped, and the profile manager is
        /// reinitialized when any profile was found.
        /// </summary>
        public static bool UpdateMangementProfileDetailFor6k()
        {
            try
            {
                var profiles = DBService.FetchDatabaseItems<ManagementProfileInfo>().Where(x => x.profileType == (int)ConfigurationProfileType.ManagementProfile && !x.isDeprecated && !x.isDefault).Select(x => x.profileId).ToList();
                var delegationIdsInvolvedInLHS = new List<int>() { 101, 102, 103, 210 };
                foreach (int profileId in profiles)
                {
                    try
                    {
                        ManagementProfileInfo profileInfo = ConfigurationProfileInfo.Get<ManagementProfileInfo>(profileId, false, 1);
                        // Profiles with no rule for the listed ids are left unchanged.
                        if (profileInfo.managementProfiles is null || profileInfo.managementProfiles.Count <= 0 || !profileInfo.managementProfiles.Any(detail => delegationIdsInvolvedInLHS.Contains(detail.delegationId)))
                            continue;
                        using (DelegationContext.App)
                        {
                            Log.Info($"Updating Management profile rules for profile. ({profileInfo.name},{profileInfo.profileType},{profileInfo.profileId},{profileInfo.version}).");
                            var context = DelegationContext.GetCurrentContext();
                            // The App scope gets a role impersonation of this profile, so the
                            // traversal computes the role's selection instead of the caller's.
                            context.impersonation = new ImpersonationConfig()
                            {
                                roleId = profileInfo.profileId,
                                impersonationType = ImpersonationType.Role,
                                isSet = true
                            };
                            context.isUserScope = false;
                            context.isSystemScope = false;
                            int serviceId = ConfigurationProfileServiceIdMap.GetProductIdForCPI(profileInfo.profileType, profileId).ServiceId;
                            List<ManagementProfileDetail> mgmProfileDetails = GetRulesForProductId(serviceId);
                            if (mgmProfileDetails != null)
                            {
                                List<ManagementProfileDetail> mgmProfileToInsert = new List<ManagementProfileDetail>();
                                // New rules get item ids from 1001 upward and carried rules
                                // continue the count; with three new rules they take 1001 to 1003,
                                // and the first carried rule gets 1004.
                                int itemId = 1000;
                                foreach (var rule in mgmProfileDetails)
                                {
                                    rule.profileId = profileInfo.profileId;
                                    rule.profileType = (int)ConfigurationProfileType.ManagementProfile;
                                    rule.categoryId = 4;
                                    rule.version = profileInfo.version;
                                    rule.itemId = ++itemId;
                                    mgmProfileToInsert.Add(rule);
                                }
                                // Old rules for other delegation ids are carried over so that they
                                // are part of the bulk insert below.
                                foreach (var oldRule in profileInfo.managementProfiles)
                                {
                                    if (!delegationIdsInvolvedInLHS.Contains(oldRule.delegationId))
                                    {
                                        oldRule.itemId = ++itemId;
                                        mgmProfileToInsert.Add(oldRule);
                                    }
                                }
                                // Delete, then bulk insert; the delete covers this profile's rows
                                // with a delegation id above 100.
                                var conjunction = Restrictions.And(Restrictions.And(Restrictions.Eq("profileType", (int)ConfigurationProfileType.ManagementProfile), Restrictions.Eq("profileId", profileInfo.profileId)), Restrictions.Gt("delegationId", 100));
                                DBService.DeleteDatabaseItems<ManagementProfileDetail>(conjunction);
                                DBService.BulkInsertStreamWriter<ManagementProfileDetail>(mgmProfileToInsert);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Rule Updation Failed for profileId {profileId}");
                        Log.Exception(ex);
                    }
                }
                if (profiles.Count > 0)
                {
                    DelegationProfileManager.Initialize();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }

}

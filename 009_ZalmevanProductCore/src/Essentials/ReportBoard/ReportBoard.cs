/*
 * Keeps a process-wide, static model of report boards in nested dictionaries (board, tab,
 * category, item) and turns it into a sidebar tree. Initialize reads a workbook's Board sheet, and
 * CheckXlsChanges compares the sheet's versionIds with the database rows held in BoardTableCache.
 * Only the boards it collects in UpdateBoardID get their tab, category and item rows inserted,
 * through the Insert overloads that are called by reflection. UpdateReportBoardLocalCache rebuilds
 * the dictionaries from the database parent-first, because each Set method indexes the
 * dictionaries its parent created. PrepareBoardData then walks each microservice's sidebar board
 * through PrepareTargetObject and its helpers, gives every path a persistent node id from
 * nodeCache, and bulk-writes expanded items and nodes at the end. All state lives in static fields
 * shared by every caller, and this code takes no locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NHibernate;
using ISession = NHibernate.ISession;
using NHibernate.Criterion;
using NHibernate.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    public class ReportBoard
    {
        /// <summary>
        /// Maps boardId to Board and is filled by SetBoard. SetBoardTab and SetBoardItem look up
        /// their parent in these dictionaries, so a board must be set before its tabs, and a
        /// category before its items. If the order is wrong, the lookup throws and the row is only
        /// logged.
        /// </summary>
        public static Dictionary<int, Board> reportBoard;

        /// <summary>
        /// Maps boardId to tabId to BoardTab. SetBoard creates the inner dictionary, SetBoardTab
        /// fills it, and sticky-tab handling and linkTo resolution read it.
        /// </summary>
        public static Dictionary<int, Dictionary<int, BoardTab>> boardTab;

        /// <summary>
        /// Maps boardId to tabId to categoryId to BoardCategory. Categories with a negative id
        /// never land here; SetBoardCategory keeps them only as sub-groups on the tab's subCategory
        /// list.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Dictionary<int, BoardCategory>>> boardCategory;

        /// <summary>
        /// Maps boardId to tabId to categoryId to item id to BoardItem. processLinkTo and
        /// GetFirstItemForLinkedObject use it to turn a linkTo JSON object with an itemId into the
        /// actual item.
        /// </summary>
        public static
            Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<int, BoardItem>>>> reportBoardItems;

        /// <summary>
        /// Flat per-board item list. SetBoardItem uses it for its duplicate check, and
        /// ValidateReportBoardCount compares its size with reportBoard.
        /// </summary>
        public static Dictionary<int, List<BoardItem>> boardItems;

        /// <summary>
        /// Banner store keyed in two ways, see Insert(Banner): under -1 by boardId for board-level
        /// banners, and under boardId by tabId for tab banners.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Banner>> banners;

        /// <summary>
        /// Board ids whose tab, category and item rows the current Initialize run should load. The
        /// BoardTab, BoardCategory and BoardItem Insert overloads ignore rows of boards not listed
        /// here. Initialize replaces the list at its start.
        /// </summary>
        public static List<int> UpdateBoardID;

        public static List<int> DeleteBoardID;

        /// <summary>
        /// Maps serviceId to boardId to the board read from sheets. Initialize does not reset it,
        /// so it accumulates across runs. Adding a boardId that is already present for the same
        /// service throws inside loadedValueFromXls.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Board>> CurrentXlsLoaded;

        /// <summary>
        /// Same shape as CurrentXlsLoaded but recreated on every Initialize, so it only holds
        /// boards from the workbook currently being loaded. CheckXlsChanges compares these against
        /// the database.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Board>> TempXlsLoaded;

        /// <summary>
        /// Maps serviceId to boardId to Board rows read from the database by LoadTableValueInCache.
        /// It serves as the baseline that CheckXlsChanges compares sheet versionIds against.
        /// </summary>
        public static Dictionary<int, Dictionary<int, Board>> BoardTableCache;

        /// <summary>
        /// Sidebar objects by sourceId (the sidebar board id), then level, then key. The root board
        /// is keyed by its boardId string. Deeper levels are created by TryAddKeyOfLhsDataFor under
        /// the id part of a mapping key such as "50.2".
        /// </summary>
        public static Dictionary<int, Dictionary<int, Dictionary<string, GeneralSideBarObject>>> lhsData;

        /// <summary>
        /// Cleared by ReinitCache before every sidebar rebuild.
        /// </summary>
        public static Dictionary<string, Dictionary<string, SidebarLinks.LhsConfig>> lhsConfigCache;

        public static Dictionary<int, int> specialLevels;

        public static int Max_Recursion_Count;

        /// <summary>
        /// Maps a node path to its SidebarNodes row, so a path keeps the same node id across
        /// rebuilds. It also holds a pseudo-entry under the key "maxNode" that carries the highest
        /// node id handed out so far.
        /// </summary>
        public static Dictionary<string, SidebarNodes> nodeCache;

        /// <summary>
        /// Maps nodeId to the chain of parent levels (level as string to node info).
        /// UpdateParentNode writes it once per node id, and getDataforNodeId reads it.
        /// </summary>
        public static Dictionary<long, Dictionary<string, object>> parentNodesCache;

        /// <summary>
        /// Maps an item key (from ReportBoardHelper.GetItemNodeKey, or sourceId/route for child
        /// routes) to the node id of its sidebar entry. The first mapping written for a key is
        /// kept.
        /// </summary>
        public static Dictionary<string, long> nodeIdForItems;
        /// <summary>
        /// Collects the item objects flagged with moreInsights during one microservice's walk.
        /// PrepareMoreInsightsObject fills in their URL and count afterwards, and PrepareBoardData
        /// clears the list before and after each microservice.
        /// </summary>
        private static List<SideBarItemObject> MoreInsightObject;

        /// <summary>
        /// Maps an item type key to the item ids loaded from the database with that key. Report
        /// items on report-board boards are filed under key 4 instead of their own type.
        /// </summary>
        public static Dictionary<int, List<int>> itemIdsbyType;

        /// <summary>
        /// Buffer of ExpandedBoardItem rows. PrepareExpandedBoardItem fills it, and
        /// PrepareBoardData bulk-inserts and clears it.
        /// </summary>
        public static List<ExpandedBoardItem> expandedBoardItemtoInsert;
        /// <summary>
        /// Becomes true once UpdateReportBoardLocalCache has loaded boards from the database.
        /// PrepareBoardData skips its sidebar build until then.
        /// </summary>
        private static bool isReportBoardCacheInitialized;

        /// <summary>
        /// Sidebar board ids used when serviceId is 1; Getlhs returns this set. adlhsBoards is
        /// returned for every other service.
        /// </summary>
        public static HashSet<int> lhsBoards;
        public static HashSet<int> adlhsBoards;

        /// <summary>
        /// Bottom sidebar board ids used when serviceId is 1, returned by GetBottomlhs.
        /// adLhsBottomBoards is returned for every other service.
        /// </summary>
        public static HashSet<int> lhsBottomBoards;
        public static HashSet<int> adLhsBottomBoards;


        public static int DashboardId;
        public static int AuditBoardId;
        public static int AlertBoard;
        /// <summary>
        /// Counter for the seqId of sidebar boards. SetBoard hands out 100, 101 and so on to
        /// sidebar boards and increments it, while other boards get reportBoard.Count + 1.
        /// </summary>
        public static int LHS_BOARD_SEQID;
        public static int ReportBoardLhsId;
        /// <summary>
        /// Boards whose items get a product link through SidebarLinks.SetProductLink while
        /// UpdateReportBoardLocalCache loads them.
        /// </summary>
        public static List<int> ManagementActions;
        /// <summary>
        /// Holds the sheet name passed to Initialize while it runs. It is reset to an empty string
        /// after a successful load.
        /// </summary>
        public static String InitializingBoard;
        /// <summary>
        /// Product id taken from the microservice context at the start of Initialize.
        /// loadedValueFromXls, CheckXlsChanges and every Insert overload use it, so rows get the
        /// service of the most recent Initialize call.
        /// </summary>
        public static int serviceId;
        public static string Name;
        public static HashSet<int> newLhsBoard;
        public static int O365BoardId;

        /// <summary>
        /// Cache key that PrepareBoardData checks. When CacheManager returns true for it, only
        /// expanded board items are prepared.
        /// </summary>
        public static string boardConfigKey = "isOldReportBoard";

        /// <summary>
        /// Sets up every collection and the fixed board ids before first use. The
        /// ReportAccessVerifier calls are wrapped in an empty catch: an exception escaping a static
        /// constructor would make every later access to the type throw TypeInitializationException.
        /// </summary>
        static ReportBoard()
        {
            reportBoard = new Dictionary<int, Board>();
            boardTab = new Dictionary<int, Dictionary<int, BoardTab>>();
            boardCategory = new Dictionary<int, Dictionary<int, Dictionary<int, BoardCategory>>>();
            reportBoardItems = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<int, BoardItem>>>>();
            boardItems = new Dictionary<int, List<BoardItem>>();
            banners = new Dictionary<int, Dictionary<int, Banner>>();
            UpdateBoardID = new List<int>();
            DeleteBoardID = new List<int>();
            CurrentXlsLoaded = new Dictionary<int, Dictionary<int, Board>>();
            TempXlsLoaded = new Dictionary<int, Dictionary<int, Board>>();
            BoardTableCache = new Dictionary<int, Dictionary<int, Board>>();
            lhsData = new Dictionary<int, Dictionary<int, Dictionary<string, GeneralSideBarObject>>>();
            lhsConfigCache = new Dictionary<string, Dictionary<string, SidebarLinks.LhsConfig>>();
            specialLevels = new Dictionary<int, int>();
            Max_Recursion_Count = 10;
            nodeCache = new Dictionary<string, SidebarNodes>();
            parentNodesCache = new Dictionary<long, Dictionary<string, object>>();
            nodeIdForItems = new Dictionary<string, long>();
            MoreInsightObject = new List<SideBarItemObject>();
            itemIdsbyType = new Dictionary<int, List<int>>();
            expandedBoardItemtoInsert = new List<ExpandedBoardItem>();
            isReportBoardCacheInitialized = false;
            lhsBoards = new HashSet<int>
                {49, 50, 66, 67, 71, 79, 61, 54, 55, 58, 80, 68, 110};
            adlhsBoards = new HashSet<int> {50000, 660, 670, 50001, 610, 80, 550};
            lhsBottomBoards = new HashSet<int> {56, 61, 54, 55, 58, 80, 109, 111, 79, 49};
            adLhsBottomBoards = new HashSet<int> {50001, 610, 80, 550};
            DashboardId = 50;
            AuditBoardId = 11;
            AlertBoard = 12;
            LHS_BOARD_SEQID = 100;
            ReportBoardLhsId = 79;
            ManagementActions = new List<int> {1000, 10001};
            newLhsBoard = new HashSet<int> {1111};
            O365BoardId = 1111;
            try
            {
                // Registers the audit board as restricted to super admins, and registers
                // AlertBoard, 14 and 2000 with AllowedReportBoardForAll using the given flag.
                // UpdateBoardItemDelegationType later reads the restricted list.
                ReportAccessVerifier.RestrictReportBoardForNonSuperAdmin(AuditBoardId);
                ReportAccessVerifier.AllowedReportBoardForAll(AlertBoard, true);
                ReportAccessVerifier.AllowedReportBoardForAll(14, false);
                ReportAccessVerifier.AllowedReportBoardForAll(2000, true);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Picks the sidebar board set by product. Service 1 gets lhsBoards and any other id gets
        /// adlhsBoards. The shared static set is returned, not a copy.
        /// </summary>
        public static HashSet<int> Getlhs(int serviceId)
        {
            if (serviceId == 1)
            {
                return lhsBoards;
            }
            return adlhsBoards;

        }

        /// <summary>
        /// Same rule as Getlhs, for the bottom sidebar boards: service 1 gets lhsBottomBoards and
        /// every other id gets adLhsBottomBoards.
        /// </summary>
        public static HashSet<int> GetBottomlhs(int serviceId)
        {
            if (serviceId == 1)
            {
                return lhsBottomBoards;
            }
            return adLhsBottomBoards;

        }


       

        /// <summary>
        /// Loads one workbook for the current product. The Board sheet is read first, one row at a
        /// time through loadedValueFromXls. CheckXlsChanges then decides which boards changed and
        /// inserts those boards. Only if it found any are the Banner, BoardTab, BoardCategory and
        /// BoardItem sheets read, in that parent-first order. For a correct version check,
        /// LoadTableValueInCache should have run first. Otherwise BoardTableCache has no entry for
        /// the service and every board in the sheet counts as new.
        /// </summary>
        public static void Initialize(ModulesEnum module, int scopeType, string fileLocation,
            string uniqueSheetName = "Board", Func<BoardItem, bool> callBackFunctionBoardItem = null, bool DBInsert = true)
        {
            try
            {
                Log.Info("Loading -> {0}".FormatWith(fileLocation));
                serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                // Fresh lists per run, so rows from a previous workbook cannot pass the
                // UpdateBoardID filter in the Insert overloads.
                UpdateBoardID = new List<int>();
                TempXlsLoaded = new Dictionary<int, Dictionary<int, Board>>();
                InitializingBoard = uniqueSheetName;
                ExcelToTable.ExcelLoader.LoadExcelSheet1<Board>(fileLocation, "Board",
                    (board) => loadedValueFromXls(board, module, scopeType));
                CheckXlsChanges();
                // When no board has a higher version or is new, the child sheets are not read at
                // all. The cache then keeps whatever it had for those boards.
                if (UpdateBoardID.Count != 0)
                {
                    List<string> availableSheetNames = ExcelLoader.ListSheetNames(fileLocation);
                    if (availableSheetNames.Contains("Banner"))
                    {
                        // Banners are read before the tab sheet so that SetBoardTab's UpdateBanner
                        // call can find tab banners. The Banner sheet is optional and is skipped
                        // when the workbook lacks it.
                        loadExternalReportBoardData<Banner>(fileLocation, "Banner", null, DBInsert);
                    }
                    loadExternalReportBoardData<BoardTab>(fileLocation, "BoardTab", null, DBInsert);
                    loadExternalReportBoardData<BoardCategory>(fileLocation, "BoardCategory", null, DBInsert);
                    loadExternalReportBoardData<BoardItem>(fileLocation, "BoardItem", callBackFunctionBoardItem, DBInsert);
                }

                // Indexing CurrentXlsLoaded throws when no board was loaded for this service; the
                // catch below logs it.
                Log.Info("Loaded Report Boards - " + CurrentXlsLoaded[serviceId].Keys.ToList().ToJsonString());
                InitializingBoard = "";
            }
            catch (Exception e)
            {
                Log.Exception(e, "ReportBoard initialization error- fileLocation " + fileLocation +" and sheetName:" + uniqueSheetName);
            }
            finally{
                // Runs even when loading failed, so items on restricted boards still get the Admin
                // delegation type.
                UpdateBoardItemDelegationType();
            }
            
        }

        /// <summary>
        /// Runs two bulk column updates that set delegation_type (the column name is derived from
        /// "delegationType" by StringUtil) to Admin. The first covers every item placed on a
        /// restricted board. The second covers ReportBoard-type items whose id is a restricted
        /// board, so a link to a restricted board from any other board also needs admin.
        /// </summary>
        public static void UpdateBoardItemDelegationType(){
            var restrictedBoardIds=ReportAccessVerifier.GetRestrictedReportBoardForNonSuperAdmin();
            using ISession session = DBService.GetSession();
            session.CreateCriteria<BoardItem>().Add(Restrictions.In("boardId",restrictedBoardIds.ToArray())).Update($"{StringUtil.CamelCaseToUnderscroreCase("delegationType")} = {(int)DelegationType.Admin}");
            session.CreateCriteria<BoardItem>().Add(Restrictions.Eq("type", (int)BoardItemType.ReportBoard)).Add(Restrictions.In("id", restrictedBoardIds.ToArray())).Update($"{StringUtil.CamelCaseToUnderscroreCase("delegationType")} = {(int)DelegationType.Admin}");
        }
        /// <summary>
        /// Returns the sidebar and bottom-sidebar board ids present in the current sheet, but only
        /// if at least one of them changed in this run. The changed ones are also removed from
        /// UpdateBoardID, so the Insert overloads then skip their rows. Example for service 1:
        /// UpdateBoardID {50, 300} leaves {50} after the intersection. The result holds every
        /// sidebar id found in TempXlsLoaded, for example {49, 50}, and UpdateBoardID becomes
        /// {300}.
        /// </summary>
        public static HashSet<int> GetLhsBoardInSeqOrder(int serviceId)
        {
            HashSet<int> seqByBoardIds = new HashSet<int>();
            try
            {
                HashSet<int> UpdatedLhsBoards = new HashSet<int>(UpdateBoardID);
                HashSet<int> allLhsBoards = new HashSet<int>(Getlhs(serviceId).Union(GetBottomlhs(serviceId)));
                UpdatedLhsBoards.IntersectWith(allLhsBoards);
                if (UpdatedLhsBoards.Count > 0)
                {
                    // Throws when TempXlsLoaded has nothing for the service; the catch then
                    // returns the still-empty set.
                    foreach (int boardId in TempXlsLoaded[serviceId].Keys)
                    {
                        if (allLhsBoards.Contains(boardId))
                        {
                            seqByBoardIds.Add(boardId);
                        }
                    }
                    foreach (int boardId in UpdatedLhsBoards)
                    {
                        UpdateBoardID.Remove(boardId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return seqByBoardIds;
        }
        /// <summary>
        /// Builds UpdateBoardID from two cases. A board present in both the database cache and the
        /// sheet is taken when the sheet versionId is strictly higher. A board in the sheet with no
        /// database row is always taken. The related sidebar items of the taken boards are removed,
        /// and then each board is inserted through Insert(Board), which updates the cache and
        /// writes the row.
        /// </summary>
        public static void CheckXlsChanges()
        {
            try
            {
                List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
                List<Board> existingBoardList = new List<Board>();
                if (BoardTableCache.ContainsKey(serviceId) && TempXlsLoaded.ContainsKey(serviceId))
                {
                    existingBoardList = BoardTableCache?[serviceId]?.Values.ToList();
                    foreach (Board board in existingBoardList)
                    {
                        
                        if (TempXlsLoaded[serviceId].Keys.Contains(board.boardId))
                        {
                            int? existingBoardInXlsVersionId = TempXlsLoaded[serviceId][board.boardId]?.versionId;
                            int? existingBoardInTableVersionId = board?.versionId;

                            // Lifted comparison on nullable ints: if either version is null the
                            // result is false, so the board is not taken. Example: table 3 and
                            // sheet 4 is taken; table 3 and sheet 3 is skipped.
                            if (existingBoardInXlsVersionId > existingBoardInTableVersionId)
                            {
                                UpdateBoardID.Add(board.boardId);
                            }
                        }
                    }
                }
                HashSet<int> existingBoardTableBoardIds=existingBoardList?.Select(board => board.boardId).ToHashSet();
                // Despite the name, these are sheet boards with no row in BoardTableCache, that
                // is, new boards. When the cache has no entry for the service, the set is empty
                // and every sheet board ends up here.
                IEnumerable<int> deletedBoardsFromXls = TempXlsLoaded.ContainsKey(serviceId)?TempXlsLoaded[serviceId].Keys.Except(existingBoardTableBoardIds) : new List<int>();
                foreach (int board in deletedBoardsFromXls)
                {
                    UpdateBoardID.Add(board);
                }
                
                // Related sidebar links are only deleted when a database baseline for the service
                // exists.
                if (UpdateBoardID.Count > 0 && BoardTableCache.ContainsKey(serviceId))
                {
                    SidebarLinks.DeleteReportRelatedBoardItems(UpdateBoardID.Cast<object>().ToArray(), serviceId);
                }
                foreach (int boardId in UpdateBoardID)
                {
                    // Only ids from this run's sheet are inserted.
                    if (TempXlsLoaded[serviceId].ContainsKey(boardId))
                    {
                        Insert(TempXlsLoaded[serviceId][boardId]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("null" + ex);
            }
        }


        /// <summary>
        /// Row callback for the Board sheet. It stamps the module and uses the scopeType argument
        /// only when the sheet left the column empty. The board is added first to CurrentXlsLoaded
        /// and then to TempXlsLoaded. A boardId already loaded for this service by an earlier
        /// Initialize makes the first Add throw, so that row never reaches TempXlsLoaded and the
        /// method returns false.
        /// </summary>
        public static bool loadedValueFromXls(Board board, ModulesEnum module, int scopeType)
        {
            try
            {
                board.module = module;
                board.scopeType = (board.scopeType == null) ? scopeType : board.scopeType;
                if (CurrentXlsLoaded.NotContainsKey(serviceId)) CurrentXlsLoaded[serviceId] = new Dictionary<int, Board>();
                CurrentXlsLoaded[serviceId].Add(board.boardId, board);
                if (TempXlsLoaded.NotContainsKey(serviceId)) TempXlsLoaded[serviceId] = new Dictionary<int, Board>();
                TempXlsLoaded[serviceId].Add(board.boardId, board);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"The CurrentXlsLoaded failed : {e}");
                return false;
            }
        }

        /// <summary>
        /// Fills BoardTableCache from the database. Without loadForAll, only the current product's
        /// rows are fetched, and only when that product has no cache entry yet. With loadForAll,
        /// the criteria is null and all services are fetched. Existing entries are never replaced,
        /// so fresh data needs DeleteTableValueCache first. The return value is always true.
        /// </summary>
        public static bool LoadTableValueInCache(bool loadForAll = false)
        {
            List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
            Conjunction criteria = Restrictions.Conjunction();
            if (!loadForAll)
            {
                int currentServiceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                criteria.Add(Restrictions.Eq("serviceId", currentServiceId));
                // loadForAll is reused here as "fetch needed": a product that is already cached
                // skips the query.
                loadForAll = BoardTableCache.NotContainsKey(currentServiceId);
            }
            else
                criteria = null;

            if (loadForAll)
            {
                List<Board> BoardTableList = DBService.FetchDatabaseItems<Board>(criteria, sortOrder,
                    pageSize: 1000).ToList();
                foreach (Board board in BoardTableList)
                {
                    if (BoardTableCache.NotContainsKey(board.serviceId)) BoardTableCache[board.serviceId] = new Dictionary<int, Board>();
                    if (BoardTableCache[board.serviceId].NotContainsKey(board.boardId))
                    {
                        BoardTableCache[board.serviceId].Add(board.boardId, board);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Empties the whole database baseline, so the next LoadTableValueInCache queries again.
        /// </summary>
        public static void DeleteTableValueCache()
        {
            BoardTableCache.Clear();
        }


        /// <summary>
        /// Wrapper that clears BoardTableCache and reports success as a bool.
        /// </summary>
        public static bool DeleteBoardIdsForTable()
        {
            try
            {
                DeleteTableValueCache();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one child sheet and hands each row to the optional sub-callback, whose result is
        /// ignored. The row is then passed to the static Insert overload of ReportBoard that takes
        /// the row's type and a bool. Both types are found by name from the namespace string below,
        /// so renaming the namespace or a persistent class breaks the lookup. When no (T, bool)
        /// overload matches, GetMethod returns null and the row is skipped without an error.
        /// </summary>
        public static void loadExternalReportBoardData<T>(string fileLocation, string sheetName,
            Func<T, bool> subCallBackFunction = null, bool DBInsert = true)
        {
            string TypeName = "Zalmevan.ProductCore.Essentials.ReportBoard";
            Func<T, bool> callBackFunction = (reportBoardItems) =>
            {
                try

                {
                    if (subCallBackFunction != null)
                    {
                        subCallBackFunction?.Invoke(reportBoardItems);
                    }

                    Type ReportBoardType =
                        Type.GetType(TypeName + ".ReportBoard");

                    Type BoardItemType =
                        ExcelLoader.GetBaseTypeFromClassName(
                            TypeName + ".PersistentObjects." + sheetName);

                    MethodInfo InsertMethod = ReportBoardType?.GetMethod("Insert", new Type[] {BoardItemType, typeof(bool)});
                    InsertMethod?.Invoke(null, new object[] {reportBoardItems, DBInsert});

                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e, reportBoardItems?.ToJsonString() ?? "");
                    return false;
                }
            };

            ExcelLoader.LoadExcelSheet1(fileLocation, sheetName, callBackFunction);
        }

        /// <summary>
        /// Rebuilds the in-memory board model from the database, restricted to default boards
        /// (boardId below Board.CustomProfileIdStartRange). Boards, tabs, categories and items are
        /// loaded in that order because each Set method indexes what its parent set up. The old
        /// cache is cleared only when the database returned boards. It returns true only when
        /// ValidateReportBoardCount passes; otherwise it logs the whole cache through Print and
        /// returns false.
        /// </summary>
        public static bool UpdateReportBoardLocalCache()
        {
            try
            {

                Log.Info("Try to update Report Board local cache...");

                List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
                SimpleExpression expression = Restrictions.Lt("boardId", Board.CustomProfileIdStartRange);

                List<Board> boardList = DBService.FetchDatabaseItems<Board>(expression, sortOrder, pageSize: 1000).ToList();
                if (boardList != null && boardList.Count > 0)
                {
                    // ClearCache does not reset reportBoardItems or itemIdsbyType; SetBoard
                    // replaces each board's reportBoardItems entry as it is set again.
                    ClearCache();
                    Log.Info("Updating ReportBoard Cache");

                    foreach (Board board in boardList)
                    {
                        SetBoard(board, true);
                    }

                    foreach (BoardTab boardTabItem in DBService
                        .FetchDatabaseItems<BoardTab>(expression, sortOrder, pageSize: 1000).ToList())
                        SetBoardTab(boardTabItem, true);

                    // Categories and items are sorted by board, tab and category id before seqId.
                    // Ascending categoryId puts negative sub-group rows ahead of the categories
                    // whose groupId points at them, which SetBoardCategory relies on.
                    sortOrder = new List<Order>
                    {
                        Order.Asc("boardId"), Order.Asc("tabId"), Order.Asc("categoryId"), Order.Asc("seqId")
                    };
                    foreach (BoardCategory boardCategory in DBService
                        .FetchDatabaseItems<BoardCategory>(expression, sortOrder, pageSize: 1000).ToList())
                        SetBoardCategory(boardCategory, true);


                    foreach (BoardItem boardItem in DBService.FetchDatabaseItems<BoardItem>(expression, sortOrder, pageSize: 1000).ToList())
                    {
                        try
                        {
                            SetBoardItem(boardItem, true);
                            // For ManagementActions boards, registers a product link with the
                            // item's board, category and tab. A missing parent key throws and is
                            // logged for that item only.
                            if (ManagementActions.Contains(boardItem.boardId))
                            {
                                SidebarLinks.SetProductLink(boardItem, reportBoard[boardItem.boardId],
                                    boardCategory[boardItem.boardId][boardItem.tabId][boardItem.categoryId],
                                    boardTab[boardItem.boardId][boardItem.tabId], boardItem.serviceId);
                            }
                        }
                        catch (Exception)
                        {
                            Log.Error("The Board Item ID not in Dictionary : " + boardItem.boardId + " Item ID : " +
                                      boardItem.tabId + " - " + boardItem.categoryId);
                        }
                    }

                    // Set before validation, so PrepareBoardData can run even when the count check
                    // below fails.
                    isReportBoardCacheInitialized = true;
                    if (ValidateReportBoardCount())
                    {
                        Log.Info("Successfully updated the reportboard cache");
                        return true;
                    }
                }
                else
                {
                    Log.Info("No ReportBoard found in db");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            Print();
            return false;
        }

        /// <summary>
        /// Cache lookup only. An unknown id logs an error and returns null rather than throwing.
        /// </summary>
        public static Board GetBoardFromCache(int boardId)
        {
            if (reportBoard.ContainsKey(boardId)) return reportBoard[boardId];

            Log.Error($"Report board not found. Id:{boardId}");
            return null;
        }

        /// <summary>
        /// True when any board row has this module. A database error is logged and also reported as
        /// false.
        /// </summary>
        public static bool DoesBoardTablehasEntryForModule(ModulesEnum module)
        {
            try
            {
                Conjunction conj = Restrictions.Conjunction();
                conj.Add(Restrictions.Eq("module", module));
                List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
                Board board = DBService.FetchDatabaseFirstItem<Board>(conj, null);
                return board != null;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while checking for presence of Module = {module} in Reportboard board table");
                return false;
            }
        }

        /// <summary>
        /// serviceId 0 means any service; otherwise the row must match both ids. Errors read as
        /// false.
        /// </summary>
        public static bool DoesBoardTablehasEntry(int boardId, int serviceId =0)
        {
            try
            {
                Conjunction conj = Restrictions.Conjunction();
                conj.Add(Restrictions.Eq("boardId", boardId));
                if (serviceId != 0){
                    conj.Add(Restrictions.Eq("serviceId", serviceId));
                }
                List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
                Board board = DBService.FetchDatabaseFirstItem<Board>(conj, null);
                return board != null;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while checking for presence of boardId = {boardId} in Reportboard board table");
                return false;
            }
        }

        /// <summary>
        /// Builds the full board tree from the database, not from the cache. serviceId 0 leaves out
        /// the service filter. Returns null on any failure.
        /// </summary>
        public static Board Fetch(int boardId, int serviceId =0)
        {
            try
            {
                Conjunction criteria = Restrictions.Conjunction();
                if (serviceId != 0){
                    criteria.Add(Restrictions.Eq("serviceId", serviceId));
                }
                return LocalFetch(boardId, criteria);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while fetching data for boardID : {boardId}, serviceId : {serviceId}");
            }

            return null;
        }

        /// <summary>
        /// The module filter applies only to the board row. Tabs, categories and items are then
        /// fetched by boardId alone (isFromModuleEnum).
        /// </summary>
        public static Board Fetch(int boardId, ModulesEnum module)
        {
            try
            {
                Conjunction criteria = Restrictions.Conjunction();
                criteria.Add(Restrictions.Eq("module", module));
                return LocalFetch(boardId, criteria, isFromModuleEnum: true);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while fetching data for ModuleId : {module}");
            }

            return null;
        }

        /// <summary>
        /// Adds the boardId restriction to the caller's criteria, loads the board, and attaches
        /// tabs, then categories by tabId, then items by categoryId. Unless called for a module,
        /// the same criteria (service plus board) also filters the child tables. No board, a
        /// category whose tab is missing, or two categories with the same categoryId make a step
        /// throw, and null is returned. CreateOrUpdate numbers categories across the whole board,
        /// which keeps categoryId unique for boards it wrote.
        /// </summary>
        public static Board LocalFetch(int boardId, Conjunction criteria, bool isFromModuleEnum = false)
        {
            try
            {
                criteria.Add(Restrictions.Eq("boardId", boardId));
                List<Order> sortOrder = new List<Order> {Order.Asc("seqId")};
                Board board = DBService.FetchDatabaseFirstItem<Board>(criteria, null);
                board.tabs = new List<BoardTab>();
                Dictionary<int, BoardTab> tabMap = new Dictionary<int, BoardTab>();
                Dictionary<int, BoardCategory> cateMap = new Dictionary<int, BoardCategory>();
                Conjunction boardTabConjuction = Restrictions.Conjunction();
                if(isFromModuleEnum)
                {
                    boardTabConjuction.Add(Restrictions.Eq("boardId", boardId));
                }else {
                    boardTabConjuction = criteria;
                }
                foreach (BoardTab tab in DBService.FetchDatabaseItems<BoardTab>(boardTabConjuction, sortOrder,
                    pageSize: 1000).ToList())
                {
                    board.tabs.Add(tab);
                    tab.categoryList = new List<BoardCategory>();
                    tabMap.Add(tab.tabId, tab);
                }

                foreach (BoardCategory cate in DBService.FetchDatabaseItems<BoardCategory>(boardTabConjuction, sortOrder,
                    pageSize: 1000).ToList())
                {
                    tabMap[cate.tabId].categoryList.Add(cate);
                    cate.subMenu = new List<BoardItem>();
                    cateMap.Add(cate.categoryId, cate);
                }

                foreach (BoardItem item in DBService.FetchDatabaseItems<BoardItem>(boardTabConjuction, sortOrder,
                    pageSize: 1000).ToList())
                {
                    cateMap[item.categoryId].subMenu.Add(item);

                }

                return board;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"boardId:{boardId}");
                return null;
            }
        }

        /// <summary>
        /// New boards get the current delegation user as creator and a fresh id from
        /// Board.GetNextBoardId.
        /// </summary>
        public static Board Create(Board board, FeatureType boardItemType = FeatureType.None)
        {
            board.createdBy = DelegationContext.GetCurrentContext().userId;
            CreateOrUpdate(board, false, boardItemType);
            return board;
        }

        /// <summary>
        /// Renumbers the whole tree before inserting it. Tabs are numbered 1..n, categories are
        /// numbered across the entire board, and items get seqId 1..k within their category.
        /// Example: tab A has two categories with 3 and 1 items, tab B has one category with 2
        /// items. That gives tab ids 1 and 2, category ids 1, 2, 3, totals of 2 tabs, 3 categories
        /// and 6 items, and tab A totalItems 4. Children are inserted before their parents, every
        /// row takes board.serviceId, and the in-memory caches are not touched.
        /// </summary>
        public static Board CreateOrUpdate(Board board, bool toUpdate, FeatureType boardItemType = FeatureType.None)
        {
            int serviceId =board.serviceId;
            if (!toUpdate) board.boardId = Board.GetNextBoardId();
            // data_json is only overwritten when data has entries, so an empty or missing data
            // dictionary keeps the previous JSON.
            if (board.data != null && !board.data.IsNullOrEmpty<KeyValuePair<string, object>>()) board.data_json = board.data.ToJsonString();
            board.totalTabs = 0;
            board.totalCategories = 0;
            board.totalItems = 0;
            foreach (BoardTab tab in board.tabs)
            {
                board.totalTabs++;
                tab.boardId = board.boardId;
                tab.tabId = board.totalTabs;
                tab.totalCategories = 0;
                tab.totalItems = 0;
                tab.serviceId = serviceId;
                foreach (BoardCategory category in tab.categoryList)
                {
                    board.totalCategories++;
                    tab.totalCategories++;
                    category.boardId = tab.boardId;
                    category.tabId = tab.tabId;
                    category.categoryId = board.totalCategories;
                    category.totalItems = 0;
                    category.serviceId = serviceId;
                    int i = 1;
                    foreach (BoardItem item in category.subMenu)
                    {
                        item.serviceId = serviceId;
                        board.totalItems++;
                        category.totalItems++;
                        tab.totalItems++;
                        item.boardId = category.boardId;
                        item.tabId = category.tabId;
                        item.categoryId = category.categoryId;
                        item.seqId = i;
                        i++;
                        // A FeatureType other than None overrides the type of every item in the
                        // board.
                        if (boardItemType != FeatureType.None) item.type = (int)boardItemType;
                        if (item.data != null) item.data_json = item.data.ToJsonString();
                        DBService.Insert(item);
                    }

                    DBService.Insert(category);
                }

                DBService.Insert(tab);
            }

            DBService.Insert(board);
            return board;
        }

        /// <summary>
        /// Replaces a stored board by deleting all four tables' rows for the boardId and inserting
        /// the new tree under the same id. The original creator is kept. The lookup and deletes
        /// filter by boardId only, across services. Returns null when no board with that id exists.
        /// </summary>
        public static Board Update(Board board, FeatureType boardItemType = FeatureType.None)
        {
            SimpleExpression expression = Restrictions.Eq("boardId", board.boardId);
            Board boardDb = DBService.FetchDatabaseFirstItem<Board>(expression);
            if (boardDb != null)
            {
                Log.Info($"Deleting Reportboard: Board id in Update method: {board.boardId}");
                DBService.GetSession().CreateCriteria<Board>().Add(expression).Delete();
                DBService.GetSession().CreateCriteria<BoardTab>().Add(expression).Delete();
                DBService.GetSession().CreateCriteria<BoardCategory>().Add(expression).Delete();
                DBService.GetSession().CreateCriteria<BoardItem>().Add(expression).Delete();
                board.createdBy = boardDb.createdBy;
                CreateOrUpdate(board, true, boardItemType);
                return board;
            }

            return null;
        }

        /// <summary>
        /// Deletes the board and its tabs, categories and items for one service. Caches are left
        /// unchanged, and the result is always true.
        /// </summary>
        public static bool Delete(int boardId, int serviceId)
        {
            Log.Info($"Deleting Reportboard: Board id in delete method: {boardId}");
            AbstractCriterion expression = Restrictions.And(Restrictions.Eq("boardId", boardId), Restrictions.Eq("serviceId",serviceId));
            DBService.DeleteDatabaseItems<Board>(expression);
            DBService.DeleteDatabaseItems<BoardTab>(expression);
            DBService.DeleteDatabaseItems<BoardCategory>(expression);
            DBService.DeleteDatabaseItems<BoardItem>(expression);
            Log.Info($"Deleted board id {boardId}");
            return true;
        }

        /// <summary>
        /// Puts a board into the cache and resets all of its child dictionaries. Setting a board
        /// again therefore drops its cached tabs, categories and items. Outside a cache load, the
        /// seqId comes from LHS_BOARD_SEQID for sidebar boards of the product in the static
        /// serviceId, and from the current board count plus one for any other board. Example: with
        /// 3 boards cached, a new non-sidebar board gets seqId 4.
        /// </summary>
        public static void SetBoard(Board board, bool isFromCache = false)
        {
            try
            {
                if (!isFromCache)
                {
                    if (Getlhs(serviceId).Contains(board.boardId))
                        board.seqId = LHS_BOARD_SEQID++;
                    else
                        board.seqId = reportBoard.Count + 1;
                }

                if (!board.data_json.IsNullOrEmpty()) board.data = board.data_json.DeserializeFromJson<Dictionary<string, object>>();
                board.tabs = new List<BoardTab>();
                reportBoard[board.boardId] = board;
                boardTab[board.boardId] = new Dictionary<int, BoardTab>();
                boardCategory[board.boardId] = new Dictionary<int, Dictionary<int, BoardCategory>>();
                boardItems[board.boardId] = new List<BoardItem>();
                reportBoardItems[board.boardId] = new Dictionary<int, Dictionary<int, Dictionary<int, BoardItem>>>();
                UpdateBanner(board);
            }
            catch
            {
                Log.Error($"The BoardId in not Present {board.ToJsonString()}");
            }
        }

        /// <summary>
        /// Adds a tab to its board and starts empty category and item dictionaries for it. A tab
        /// whose board is not cached throws on the first lookup, and only an error is logged. When
        /// not loading from the database, a zero seqId becomes the tab's position on the board; for
        /// example, the third tab gets 3.
        /// </summary>
        public static void SetBoardTab(BoardTab tab, bool isFromCache = false)
        {
            try
            {
                tab.categoryList = new List<BoardCategory>();
                tab.subCategory = new List<BoardCategory>();
                
                if (!tab.data_json.IsNullOrEmpty()) tab.data = tab.data_json.DeserializeFromJson<Dictionary<string, object>>();
                reportBoard[tab.boardId].tabs.Add(tab);
                boardTab[tab.boardId][tab.tabId] = tab;
                tab.categoryList = new List<BoardCategory>();
                boardCategory[tab.boardId][tab.tabId] = new Dictionary<int, BoardCategory>();
                reportBoardItems[tab.boardId][tab.tabId] = new Dictionary<int, Dictionary<int, BoardItem>>();
                if (!isFromCache && tab.seqId == 0)
                {
                    tab.seqId = reportBoard[tab.boardId].tabs.Count;
                }
                UpdateBanner(reportBoard[tab.boardId], tab);
            }
            catch
            {
                Log.Error($"The BoardTab in not Present{tab.ToJsonString()}");
            }
        }

        /// <summary>
        /// Adds a category under its tab, and creates a nameless tab first if that tab is missing.
        /// A negative categoryId is kept only as a sub-group on the tab's subCategory list and
        /// never enters boardCategory, so item lookups cannot reach it. A negative groupId adds
        /// this category's id to the matching sub-group, which must already have been set.
        /// Otherwise the category is registered with an empty subMenu and its own item dictionary.
        /// </summary>
        public static void SetBoardCategory(BoardCategory category, bool isFromCache = false)
        {
            try
            {
                if (boardCategory[category.boardId].NotContainsKey(category.tabId))
                {
                    Board board = reportBoard[category.boardId];
                    BoardTab tab = new BoardTab(category.tabId);
                    tab.name = "";
                    tab.boardId = category.boardId;
                    SetBoardTab(tab);
                }
                if (!category.data_json.IsNullOrEmpty()) category.data = category.data_json.DeserializeFromJson<Dictionary<string, object>>();
                if(category.categoryId < 0){
                    BoardCategory subGroup = new BoardCategory();
                    subGroup.categoryId = category.categoryId;
                    subGroup.boardId = category.boardId;
                    subGroup.tabId = category.tabId;
                    subGroup.name = category.name;
                    subGroup.color = category.color;
                    subGroup.icon = category.icon;
                    subGroup.seqId = category.seqId;
                    subGroup.categories = new List<int>();
                    boardTab[category.boardId][category.tabId].subCategory.Add(subGroup);
                    return;
                }else if(category.groupId < 0){
                    // FindIndex returns -1 when the sub-group has not been set; the category is
                    // then only stored normally.
                    int index =boardTab[category.boardId][category.tabId].subCategory.FindIndex(list => list.categoryId == category.groupId);
                    if(index >= 0)
                        boardTab[category.boardId][category.tabId].subCategory[index].categories.Add(category.categoryId);
                }
                category.subMenu = new List<BoardItem>();
                boardCategory[category.boardId][category.tabId][category.categoryId] = category;
                boardTab[category.boardId][category.tabId].categoryList.Add(category);
                // Outside a cache load, a zero seqId becomes the category's position within its
                // tab.
                if (!isFromCache && category.seqId == 0)
                    category.seqId = boardTab[category.boardId][category.tabId].categoryList.Count;
                reportBoardItems[category.boardId][category.tabId][category.categoryId] = new Dictionary<int, BoardItem>();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{category.ToJsonString()} {isFromCache}");
            }
        }

        /// <summary>
        /// Places an item in its category's subMenu, the board's flat list and the id dictionary,
        /// then merges any data it carries for its parents. The category must exist already, or the
        /// lookup throws and is logged. Items of type ReportBoard that point at a cached board take
        /// that board's title and description, and its icon when it has one.
        /// </summary>
        public static void SetBoardItem(BoardItem item, bool isFromCache = false)
        {
            try
            {
                if(item.type == (int)BoardItemType.ReportBoard && reportBoard.ContainsKey(item.id)){
                    item.icon = reportBoard[item.id].icon ?? item.icon;
                    item.fullName = reportBoard[item.id].title;
                    item.description = reportBoard[item.id].description;
                }
                BoardCategory cate = boardCategory[item.boardId][item.tabId][item.categoryId];
                if (!item.data_json.IsNullOrEmpty()) item.data = item.data_json.DeserializeFromJson<Dictionary<string, object>>();
                // The duplicate check uses List.Contains. Items with id 0 are added regardless, so
                // several unnamed entries can share a category.
                if (!boardItems[item.boardId].Contains(item) || item.id == 0)
                {
                    cate.subMenu.Add(item);
                    boardItems[item.boardId].Add(item);
                    // A second item with the same id in one category makes this Add throw. By then
                    // the item is already in subMenu and boardItems.
                    reportBoardItems[item.boardId][item.tabId][item.categoryId].Add(item.id, item);
                    UpdateDataJson(item);
                    if (isFromCache)
                    {
                        int itemIdTypeKey =(item.type == (int)BoardItemType.Report && ReportBoardHelper.isReportboardBoardId(item.boardId)) ? 4 : item.type; // Report Board displayed as items but it should be tread as report boards
                        if(itemIdsbyType.NotContainsKey(itemIdTypeKey)){
                            itemIdsbyType.Add(itemIdTypeKey,new List<int>());
                        }
                        if(!itemIdsbyType[itemIdTypeKey].Contains(item.id)){
                            itemIdsbyType[itemIdTypeKey].Add(item.id);
                        }
                    }
                }
                else
                {
                       // Duplicates on sidebar boards are expected and not logged.
                       if(!lhsBoards.Contains(item.boardId) && !adlhsBoards.Contains(item.boardId))
                       {
                            Log.Error("this Item is already present" + item.ToJsonString());
                       }
                }
                // Only during a database load: a report of type ReportGroup records each report of
                // its group as a dependent of this item, in the item's product context. Failures
                // here are logged without stopping the item load.
                if(isFromCache){
                    try{
                        if(item.type == (int)BoardItemType.Report && ReportConfigCache.Get(item.id)?.reportType == ProfiledAttributesConfigTypes.ReportGroup)
                        {
                            using (MicroserviceContext.ForProduct(item.serviceId))
                            {
                                int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id));
                                HashSet<int> reportIds = ReportConfigCache.GetAllReportIdsOfReportGroup(groupId);

                                BoardItemDependentBuilder.CreateForPartition(BoardItemPartitionType.ReportGroup)
                                    .ForSource(FeatureType.Report, item.id)
                                    .AddDependent(FeatureType.Report, reportIds).Persist();
                            }
                            
                        }
                    }
                    catch(Exception e){
                        Log.Exception(e, "Error while inserting report group reports into dependent items table");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{item.ToJsonString()} {isFromCache}");
            }
        }

        /// <summary>
        /// Lets an item carry data for its ancestors. An entry in item.data keyed by the board, tab
        /// or category id (as a string) is merged into that object's data, or becomes its data if
        /// it had none. Example: item on board 50, tab 2 with data {"50":{"color":"red"}} sets
        /// board 50's data["color"]. The keys are bare ids, so with tabId 2 and categoryId 2 the
        /// same entry is merged into both. A key already present makes Dictionary.Add throw, and
        /// the rest of the merge is skipped.
        /// </summary>
        public static void UpdateDataJson(BoardItem item)
        {
            try
            {
                if (!item.data_json.IsNullOrEmpty() && item.data != null)
                {
                    if (item.data.ContainsKey(item.boardId.ToString()))
                    {
                        if (reportBoard.ContainsKey(item.boardId))
                        {
                            Dictionary<string, object> data2 =
                                item.data[item.boardId.ToString()].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                            if (reportBoard[item.boardId].data != null)
                            {
                                foreach (KeyValuePair<string, object> entry in data2)
                                {
                                    reportBoard[item.boardId].data.Add(entry.Key, entry.Value);
                                }
                            }
                            else
                            {
                                reportBoard[item.boardId].data = data2;
                            }
                        }
                    }

                    if (item.data.ContainsKey(item.tabId.ToString()))
                    {
                        if (boardTab.ContainsKey(item.boardId) && boardTab[item.boardId].ContainsKey(item.tabId))
                        {
                            Dictionary<string, object> data2 =
                                item.data[item.tabId.ToString()].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                            if (boardTab[item.boardId][item.tabId].data != null)
                            {
                                foreach (KeyValuePair<string, object> entry in data2)
                                {
                                    boardTab[item.boardId][item.tabId].data.Add(entry.Key, entry.Value);
                                }
                            }
                            else
                            {
                                boardTab[item.boardId][item.tabId].data = data2;
                            }
                        }
                    }

                    if (item.data.ContainsKey(item.categoryId.ToString()))
                    {
                        if (boardCategory.ContainsKey(item.boardId) && boardCategory[item.boardId].ContainsKey(item.tabId) && boardCategory[item.boardId][item.tabId].ContainsKey(item.categoryId))
                        {
                            Dictionary<string, object> data2 =
                                item.data[item.categoryId.ToString()].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                            if (boardCategory[item.boardId][item.tabId][item.categoryId].data != null)
                            {
                                foreach (KeyValuePair<string, object> entry in data2)
                                {
                                    boardCategory[item.boardId][item.tabId][item.categoryId].data.Add(entry.Key, entry.Value);
                                }
                            }
                            else
                            {
                                boardCategory[item.boardId][item.tabId][item.categoryId].data = data2;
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
        /// Stamps the static serviceId, caches the board with a computed seqId, and writes it
        /// unless DBInsert is false.
        /// </summary>
        public static void Insert(Board board, bool DBInsert = true)
        {
            board.serviceId = serviceId;
            SetBoard(board);
            if (DBInsert)
            {
                DBService.Insert(board);
            }
        }

        /// <summary>
        /// Rows of boards not in UpdateBoardID are dropped, so unchanged boards keep their cached
        /// tabs.
        /// </summary>
        public static void Insert(BoardTab tab, bool DBInsert = true)
        {
            if (UpdateBoardID.Contains(tab.boardId))
            {
                tab.serviceId = serviceId;
                SetBoardTab(tab);
                if (DBInsert)
                {
                    DBService.Insert(tab);
                }
            }
        }

        /// <summary>
        /// Same filter as the tab overload: only categories of boards collected by CheckXlsChanges
        /// are cached and written.
        /// </summary>
        public static void Insert(BoardCategory category, bool DBInsert = true)
        {
            if (UpdateBoardID.Contains(category.boardId))
            {
                category.serviceId = serviceId;
                SetBoardCategory(category);
                if (DBInsert)
                {
                    DBService.Insert(category);
                }
            }
        }

        /// <summary>
        /// Same filter for items. DBInsert false caches the item without writing it.
        /// </summary>
        public static void Insert(BoardItem item, bool DBInsert = true)
        {
            if (UpdateBoardID.Contains(item.boardId))
            {
                item.serviceId = serviceId;
                SetBoardItem(item);
                if (DBInsert)
                {
                    DBService.Insert(item);
                }
            }
        }

        /// <summary>
        /// Stores a banner under two keys. A tabId of 0 means a board banner, stored at
        /// banners[-1][boardId]. Any other tabId is stored at banners[boardId][tabId]. Example:
        /// board 50, tab 0 goes under (-1, 50); board 50, tab 3 goes under (50, 3). The first
        /// banner for a slot wins, and later ones are only logged.
        /// </summary>
        public static void Insert(Banner banner)
        {
            Log.Info("banner - " + banner.ToJsonString());
            int parentId = banner.tabId == 0 ? -1 : banner.boardId;
            int subParentId = banner.tabId == 0 ? banner.boardId : banner.tabId;
            if (banners.NotContainsKey(parentId))
            {
                banners.Add(parentId, new Dictionary<int, Banner>());
            }
            if (banners[parentId].NotContainsKey(subParentId))
            {
                banners[parentId].Add(subParentId, banner);
            }
            else
            {
                Log.Error($"SubparentId {subParentId} already exists in parentId:{parentId} for the banner:{banner?.ToJsonString()}");
            }
        }

        /// <summary>
        /// Copies the stored banner, serialized as JSON, onto the board when no tab is given, or
        /// onto the tab otherwise. Nothing changes when no banner is stored for the slot.
        /// </summary>
        public static void UpdateBanner(Board board, BoardTab tab = null)
        {
            if (tab == null && banners.ContainsKey(-1) && banners[-1].ContainsKey(board.boardId))
            {
                board.banner = JsonConvert.SerializeObject(banners[-1][board.boardId]);
            }
            else if (tab != null)
            {
                if (banners.ContainsKey(tab.boardId) && banners[tab.boardId].ContainsKey(tab.tabId))
                {
                    tab.banner = JsonConvert.SerializeObject(banners[tab.boardId][tab.tabId]);
                }
            }
        }

        /// <summary>
        /// Deletes every default board (below the custom range) for all services from the four
        /// tables. The in-memory caches are not touched.
        /// </summary>
        public static void DeleteDefaultBoards()
        {
            Log.Info("Deleting Reportboard: Deleting all default board's less than custom range");
            try
            {
                SimpleExpression boardIdExpression = Restrictions.Lt("boardId", Board.CustomProfileIdStartRange);
                DBService.GetSession().CreateCriteria<Board>().Add(boardIdExpression).Delete();
                DBService.GetSession().CreateCriteria<BoardTab>().Add(boardIdExpression).Delete();
                DBService.GetSession().CreateCriteria<BoardCategory>().Add(boardIdExpression).Delete();
                DBService.GetSession().CreateCriteria<BoardItem>().Add(boardIdExpression).Delete();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Replaces the main dictionaries with empty ones. Callers holding references to the old
        /// dictionaries keep the old contents.
        /// </summary>
        public static void ClearCache()
        {
            Log.Info("Clearing ReportBoard Cache");
            reportBoard = new Dictionary<int, Board>();
            boardTab = new Dictionary<int, Dictionary<int, BoardTab>>();
            boardCategory = new Dictionary<int, Dictionary<int, Dictionary<int, BoardCategory>>>();
            boardItems = new Dictionary<int, List<BoardItem>>();
            banners = new Dictionary<int, Dictionary<int, Banner>>();
        }

        /// <summary>
        /// SetBoard creates one entry in each of these dictionaries per board, so when boards are
        /// set only through it the counts match. In that flow the check fails only when reportBoard
        /// is empty.
        /// </summary>
        public static bool ValidateReportBoardCount()
        {
            return reportBoard.Count > 0 && boardTab.Count == reportBoard.Count &&
                   boardCategory.Count == reportBoard.Count && boardItems.Count >= reportBoard.Count;
        }

        public static void Print()
        {
            try
            {
                Log.Info("ReportBoard : " + reportBoard.ToJsonString());

                Log.Info("BoardTab : " + boardTab.ToJsonString());

                Log.Info("BoardCategory : " + boardCategory.ToJsonString());

                Log.Info("BoardItem : " + boardItems.ToJsonString());

                Log.Info("Report board Items: " + reportBoardItems.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

      


        /// <summary>
        /// With the flag under boardConfigKey set, it only buffers an ExpandedBoardItem for every
        /// cached item. Otherwise, once the cache is loaded, it rebuilds the whole sidebar.
        /// Existing node ids are read and their rows deleted, all ExpandedBoardItem rows are
        /// deleted, and lhsData and the sidebar caches are reset. Each distinct microservice board
        /// is then walked once under its product's context, and finally the buffered items and
        /// every nodeCache entry, the "maxNode" entry included, are bulk-inserted.
        /// </summary>
        public static void PrepareBoardData()
        {
            if (CacheManager.Get<bool>(boardConfigKey))
            {
                PutDataIntoExpandedBoardItem();
            }
            else
            {
                if (isReportBoardCacheInitialized)
                {
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
                    List<MicroserviceInfo> availableMicroService = MicroserviceConfigCache.GetAllMicroservices();
                    List<int> preparedMenuForBoardIds = new List<int>();
                    ReinitNode();
                    DBService.DeleteDatabaseItems<ExpandedBoardItem>(null);
                    lhsData = new Dictionary<int, Dictionary<int, Dictionary<string, GeneralSideBarObject>>>();
                    ReinitCache();
                    foreach (MicroserviceInfo microservice in availableMicroService )
                    {
                        // Several microservices can share a sidebar board; it is walked only for
                        // the first of them.
                        if (!preparedMenuForBoardIds.Contains(microservice.boardId))
                        {
                            preparedMenuForBoardIds.Add(microservice.boardId);
                            int boardId = microservice.boardId; // lhs board id because each microservice have their own lhs for within product life cycle they are not changing
                            MoreInsightObject.Clear();
                            using (MicroserviceContext.ForProduct(microservice.ServiceId))
                            {
                                // A microservice whose board is not in reportBoard throws here,
                                // and the exception is not caught in this method.
                                PrepareLhsData(reportBoard[boardId], boardId, 1);
                            }

                            PrepareMoreInsightsObject(boardId);
                        }
                    }
                    DBService.BulkInsertStreamWriter<ExpandedBoardItem>(expandedBoardItemtoInsert);
                    List<SidebarNodes> _nodes = nodeCache.Values.ToList();
                    DBService.BulkInsertStreamWriter<SidebarNodes>(_nodes);
                    expandedBoardItemtoInsert.Clear();
                    nodeCache.Clear();
                    MoreInsightObject.Clear();
                    stopWatch.Stop();
                }
            }            
        }

        /// <summary>
        /// Entry point for one sidebar board. It makes sure lhsData has a level dictionary for the
        /// source and then walks the root board with no parent object. The level dictionary is only
        /// created together with a new sourceId entry.
        /// </summary>
        public static void PrepareLhsData(Board board, int sourceId, int level, string path = "")
        {
            try
            {
                Log.Info($"Starting to preare LHS for sourceId {sourceId}");
                if (lhsData.NotContainsKey(sourceId))
                {
                    lhsData.Add(sourceId, new Dictionary<int, Dictionary<string, GeneralSideBarObject>>());
                    if (lhsData[sourceId].NotContainsKey(level))
                    {
                        lhsData[sourceId].Add(level, new Dictionary<string, GeneralSideBarObject>());
                    }
                }
                ReportBoard.PrepareTargetObject<Board>(board, sourceId, level, path:path);
                Log.Info($"LHS preparation completed for sourceId {sourceId}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Recursive core of the sidebar build; it returns a ReturnConfig carrying item counts,
        /// license labels and the first URL up to the caller. For each node it first works out the
        /// sidebar object: a fresh object for a new level, a child object attached to the parent,
        /// or, on a linked pass, the linking object itself. Next it either follows linkTo through
        /// processLinkTo, or handles an item in PrepareItemCache, or recurses into the children of
        /// a board, tab or category. Finally UpdateProps folds the collected config into the
        /// object.
        /// </summary>
        public static ReturnConfig PrepareTargetObject<T>(T sourceData, int sourceId, int level,
            SidebarObject targetObject = null, bool isNewLevel = false, string path = "", string mappedKey = "",
            bool isLinked = false) where T : class
        {
            ReturnConfig returnConfig = new ReturnConfig();
            try
            {   
                string linkConfig = "";
                string linkTo = "";
                Dictionary<int, Dictionary<string, object>> parentNodes = GetParentNode(targetObject);
                Dictionary<string, object> linkObject = new Dictionary<string, object>();
                // These two maps drive the reflective recursion: Board's tabs hold BoardTabs, a
                // tab's categoryList holds BoardCategories, and a category's subMenu holds
                // BoardItems.
                Dictionary<Type, string> typeToListKeyMap = new Dictionary<Type, string>
                {
                    {typeof(Board), "tabs"},
                    {typeof(BoardTab), "categoryList"},
                    {typeof(BoardCategory), "subMenu"}
                };
                Dictionary<Type, Type> typeToListValueMap = new Dictionary<Type, Type>
                {
                    {typeof(Board), typeof(BoardTab)},
                    {typeof(BoardTab), typeof(BoardCategory)},
                    {typeof(BoardCategory), typeof(BoardItem)}
                };
                bool isGetAccessibleItemsRequired = true;
                bool isGetInsightsRequired = true;
                bool isReportBoard = false;
                bool insertIndelegation;

                insertIndelegation = toIncludeIndelegation(sourceData, sourceId);

                // A new level gets its own object in lhsData, keyed by the mapping key. A linked
                // pass (isLinked without a new level) skips this whole block and merges into the
                // object it was given.
                if (isNewLevel)
                {
                    targetObject = TryAddKeyOfLhsDataFor(mappedKey, level, sourceData, sourceId, targetObject, isLinked);
                }
                else if (!isLinked)
                {
                    if (sourceData is Board board)
                    {
                        targetObject = PrepareLhsBoardData(board, level, targetObject, sourceId, isLinked);
                        linkConfig = board.linkConfig;
                        targetObject.linkTo = board.linkTo;
                    }
                    else if (sourceData is BoardTab tab)
                    {
                        targetObject = PrepareLhsTabData(tab, level, targetObject, sourceId, isLinked);
                        linkConfig = tab.linkConfig;
                        targetObject.linkTo = tab.linkTo;
                    }
                    else if (sourceData is BoardCategory category)
                    {
                        targetObject = PrepareLhsCategoryData(category, level, targetObject, sourceId, isLinked);
                        linkConfig = category.linkConfig;
                        targetObject.linkTo = category.linkTo;
                    }
                    else if (sourceData is BoardItem item)
                    {
                        targetObject = PrepareLhsItemData(item, level, sourceId, targetObject, path, isLinked);
                        targetObject.linkTo = item.linkTo;
                        linkConfig = item.linkConfig;
                        Dictionary<string, string> tempLinkconfig = item.linkConfig != null
                            ? item.linkConfig.DeserializeFromJson<Dictionary<string, string>>()
                            : new Dictionary<string, string>();
                        // mapping to boardId , linkedTo boardId flatten the sidebar
                        bool isDisplayStickyTabs = (tempLinkconfig != null && tempLinkconfig.ContainsKey("display") && tempLinkconfig["display"].ToLower().EqualsAnyOf("stickyCardTabs".ToLower(), "showLinkedTabs".ToLower())); 
                        // Sticky-tab items are not followed through linkTo; PrepareItemCache
                        // expands the linked board's tabs itself.
                        isGetAccessibleItemsRequired = !(item.linkTo != null && isDisplayStickyTabs);
                        // A moreInsights item is only registered here. Setting
                        // isGetInsightsRequired to false skips the node, children and UpdateProps
                        // steps below for it, and PrepareMoreInsightsObject fills its URL later.
                        // The cast needs a JSON boolean in data.
                        if (item.linkTo != null && item.data != null && item.data.ContainsKey("moreInsights") && (bool)item.data["moreInsights"]) // handling more insights button
                        {
                            MoreInsightObject.Add((SideBarItemObject) targetObject);
                            isGetInsightsRequired = false;
                        }

                        isReportBoard = ReportBoardHelper.isReportboardBoardId(item.boardId);
                    }
                    // Passing mapped key when isNewLevel only because for the next time sourceType is single entity (Like if we want single tab we will map key with item)
                    SetMappedKey(targetObject, mappedKey, linkConfig, isNewLevel, GetLinkedToName(targetObject));
                }

                PropertyInfo existingProperty = typeof(T).GetProperty("linkTo");

                linkTo = (sourceData != null && existingProperty.GetValue(sourceData) != null)
                    ? existingProperty.GetValue(sourceData).ToString()
                    : "";

                if (isGetAccessibleItemsRequired)
                {
                    if (existingProperty != null && existingProperty.GetValue(sourceData) != null)
                    {
                        // linkTo is read as name-to-int pairs; an empty object such as {} parses
                        // to an empty dictionary and is not followed.
                        Dictionary<string, int> tempLinkObject = linkTo.DeserializeFromJson<Dictionary<string, int>>();
                        isGetAccessibleItemsRequired = !tempLinkObject.IsNullOrEmpty();
                    }
                    else
                    {
                        isGetAccessibleItemsRequired = false;
                    }
                }

                if (isGetInsightsRequired)
                {
                    // Path, node id and parent chain are computed only for objects this call
                    // created. A linked pass keeps the linking object's node.
                    if (isNewLevel || !isLinked)
                    {
                        path = GetPathFor(path, targetObject, isReportBoard);
                        UpdateNodeId(path, targetObject);
                        UpdateParentNode(targetObject, parentNodes, level, mappedKey);
                    }

                    if (isGetAccessibleItemsRequired)
                    {
                        returnConfig = processLinkTo(sourceData, sourceId, level, targetObject, path);
                        AddLinkedSources(linkTo, returnConfig);
                    }
                    else
                    {
                        if (sourceData is BoardItem item)
                        {
                            PrepareItemCache(item, sourceId, level, returnConfig, targetObject, path, mappedKey);
                        }
                        else
                        {
                            Type typeInfo = sourceData.GetType();
                            // Children are passed to the generic PrepareMenusAndUpdateReturnConfig
                            // through reflection, at the same level and under the same
                            // targetObject. The level only grows through new-level links and
                            // report-board items.
                            Type listType = typeof(IEnumerable<>).MakeGenericType(typeToListValueMap[typeInfo]);
                            object tempValue = typeInfo.GetProperty(typeToListKeyMap[typeInfo])
                                ?.GetValue(sourceData);
                            if (tempValue != null)
                            {
                                IEnumerable<dynamic> menus = ((IEnumerable) tempValue).Cast<dynamic>();
                                if (menus.Any())
                                {
                                    MethodInfo method = typeof(ReportBoard)
                                        .GetMethod("PrepareMenusAndUpdateReturnConfig");
                                    MethodInfo genericMethod =
                                        method.MakeGenericMethod(typeToListValueMap[typeInfo]);
                                    genericMethod.Invoke(null,
                                        new object[]
                                        {
                                            menus, linkTo, returnConfig, sourceId, level, targetObject, false, path,
                                            mappedKey, false
                                        });
                                }
                            }
                        }
                    }
                    targetObject.UpdateProps<T>(sourceData, returnConfig, sourceId, insertIndelegation);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return returnConfig;
        }

        /// <summary>
        /// Processes the children of one container in ascending seqId and merges each child's
        /// ReturnConfig into the parent's. The first child URL found becomes the parent's URL.
        /// Nothing happens when the container itself has a linkTo value. Example of the new-label
        /// rule: children new and new give isNewItem true; new and old give isNewItem false and
        /// isPartialNew true; old and old give both false unless a child was partial.
        /// </summary>
        public static void PrepareMenusAndUpdateReturnConfig<T>(IEnumerable<T> menus, string linkTo, 
            ReturnConfig returnConfig, int sourceId, int level, SidebarObject targetObject = null, bool isNewLevel = false, string path="",
            string mappedKey = "", bool isLinked = false) where T : class
        {
            try
            {
                if(linkTo.IsNullOrEmpty()){
                    bool tempNewItemsFound  = false;
                    foreach (T data in menus.OrderBy(i => ((dynamic)i).seqId))
                    {
                        ReturnConfig tempReturn = PrepareTargetObject<T>(data, sourceId, level, targetObject,
                            isNewLevel, path, mappedKey, isLinked);
                        if (returnConfig.firstItemUrl.IsNullOrEmpty())
                        {
                            returnConfig.firstItemUrl = tempReturn.firstItemUrl;
                        }
                        SetItemsCountByType(returnConfig, tempReturn);
                        UpdateLabelConfigUsingReturnConfig(returnConfig,tempReturn, ref tempNewItemsFound);
                    }
                    // isNewItem ends up true only when no child reported itself as not new; a
                    // fully new container is not also partial.
                    returnConfig.isNewItem = !tempNewItemsFound;
                    if(returnConfig.isNewItem)
                    {
                        returnConfig.isPartialNew = false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Builds the sidebar entry for one item. License labels are attached when the item is not
        /// allowed. A ReportBoard-type item recurses into that board one level deeper. An item
        /// without linkTo, or showing sticky tabs, gets its node id, URL, sidebar config, expanded
        /// row, new, deprecated and retiring flags, sticky tab children, report-group children,
        /// counts and product link.
        /// </summary>
        public static void PrepareItemCache<T>(T item, int sourceId, int level, ReturnConfig returnConfig,
            SidebarObject targetObject = null, string path = "", string mappedKey = "") where T : BoardItem
        {
            try
            {
                SideBarItemObject targetItem = targetObject as SideBarItemObject;
                ProductItem item_product = LicenseManagement.GetReportItem(item.type, item.id);
                if (item_product != null && !item_product.isAllowed)
                {
                    targetItem.labelConfig.editionLabel = item_product.edition;
                    if (!string.IsNullOrEmpty(item_product.availableIn))
                    {
                        targetItem.labelConfig.availableIn.Add(
                            LicenseManagement.GetPackIdEnumByPackName(item_product.availableIn));
                    }
                }

                if (item.type == (int)BoardItemType.ReportBoard && reportBoard.ContainsKey(item.id))
                {
                    // The mapping key has the form "level/boardId", for example "3/120" for board
                    // 120 opened from level 2. The trailing comma in the path marks the level
                    // boundary for GetPathFor.
                    PrepareTargetObject<Board>(reportBoard[item.id], sourceId, level + 1, targetObject, true,
                        targetItem.path + ",", (level + 1) + "/" + item.id, isLinked: false);
                }

                bool isDisplayStickyTabs = (targetItem.mappedConfig != null && targetItem.mappedConfig.ContainsKey("display") && targetItem.mappedConfig["display"].ToLower().EqualsAnyOf("stickyCardTabs".ToLower(), "showLinkedTabs".ToLower()));
                if (string.IsNullOrEmpty(item.linkTo) ||
                    (item.linkTo != null && isDisplayStickyTabs))
                {
                    bool isReportBoard = ReportBoardHelper.isReportboardBoardId(item.boardId);
                    PrepareNodeIdForItemsCache(item, targetObject.nodeId, sourceId);

                    targetItem.urlWithoutScope = ReportBoardHelper.SetUrlForItem(item, sourceId);
                    SidebarLinks.LhsConfig itemLhsConfig = SidebarLinks.PrepareLhsConfig(item, ReportBoardHelper.GetNodeIdForItemOf(ReportBoardHelper.GetItemNodeKey(item, sourceId)), targetItem.urlWithoutScope, targetItem.labelConfig, sourceId);
                    SidebarLinks.UpdateLhsConfig(itemLhsConfig, sourceId, "0");
                    PrepareExpandedBoardItem(item, sourceId, level);
                    returnConfig.isAllowed =
                        LicenseManagement.CheckIsProductItemAllowed(item.id, item.type, item.serviceId) ||
                        (item_product == null || string.IsNullOrEmpty(item_product.availableIn));
                    
                    if (item.type == (int)BoardItemType.Report)
                    {
                        string releaseVersion = !string.IsNullOrEmpty(ReportConfigCache.Get(item.id)?.releaseVersion)
                            ? ReportConfigCache.Get(item.id).releaseVersion
                            : "";
                        if (!string.IsNullOrEmpty(releaseVersion.Trim()))
                        {
                            // Version strings are compared as text after removing dots. Example:
                            // release "5.2.1" becomes "521" and base "5.2.0" becomes "520", so the
                            // item is labeled new.
                            returnConfig.isNewItem = releaseVersion.Replace(".", "")
                                .CompareTo(InstallationConfig.baseVersionForNewLabel.Replace(".", "")) >= 0;
                        }
                        returnConfig.isDeprecated = ReportConfigCache.Get(item.id).isDeprecated;
                        returnConfig.isRetiring = ReportConfigCache.Get(item.id).isRetiring;
                    }

                    if (!returnConfig.isAllowed && item_product != null)
                    {
                        returnConfig.editions.Add(targetItem.labelConfig.editionLabel);
                        returnConfig.availableInPacks.Add(
                            LicenseManagement.GetPackIdEnumByPackName(item_product.availableIn));
                    }

                    // Handling sticky card tabs
                    if (isDisplayStickyTabs)
                    {
                        // The tabs to show come from the board named in a Link item's linkTo, or
                        // from the board a ReportBoard item points at. With neither, no tab
                        // children are added.
                        int accessableBoardId = 0;
                        if (item.type == (int) BoardItemType.Link && item.linkTo != null)
                        {
                            Dictionary<string, int> linkToObj =
                                item.linkTo.DeserializeFromJson<Dictionary<string, int>>();
                            if (linkToObj.ContainsKey("boardId"))
                            {
                                accessableBoardId = linkToObj["boardId"];
                            }
                        }
                        else if (item.type == (int) BoardItemType.ReportBoard && reportBoard.ContainsKey(item.id))
                        {
                            accessableBoardId = item.id;
                        }

                        if (accessableBoardId != 0)
                        {
                            // Each tab of the target board, in seqId order, becomes a child menu
                            // keyed by tabId. A tabId already present in menus is skipped.
                            foreach (BoardTab tab in boardTab[accessableBoardId].Values.OrderBy(tab => tab.seqId))
                            {
                                if (targetItem.menus.NotContainsKey(tab.tabId))
                                {
                                    SideBarItemObject tempTargetItem = new SideBarItemObject
                                    {
                                        name = tab.name,
                                        description = tab.description,
                                        icon = (tab.data != null &&
                                                tab.data.ContainsKey("iconForLhs"))
                                            ? Convert.ToString(tab.data["iconForLhs"])
                                            : tab.icon,
                                        id = tab.tabId,
                                        seqId = tab.seqId,
                                        linkTo = tab.linkTo,
                                        dataJson = item.data,
                                        type = item.type
                                    };
                                    string path2 = GetPathFor(path, tempTargetItem, isReportBoard);
                                    BoardItem itemToProcess = targetItem.mappedConfig["display"].ToLower() == "showLinkedTabs".ToLower() ? new BoardItem() { id = tab.tabId, type = item.type, data = item.data, boardId = tab.boardId, data_json = item.data_json } : item; // if showLinkedTabs is selected a dummy board item is prepared with only boardId,data,dataJson, tabId and type  
                                    UpdateNodeId(path2, tempTargetItem);
                                    PrepareNodeIdForItemsCache(itemToProcess, GetNodeIdForPath(path2), sourceId);
                                    UpdateParentNode(tempTargetItem, targetObject.parentNodes, level, mappedKey);

                                    // For stickyCardTabs the URL carries the tabId; for
                                    // showLinkedTabs the tab id already sits in the item built
                                    // above. The nodeId is added once one was assigned.
                                    Dictionary<string,object> extraData = targetItem.mappedConfig["display"].ToLower() == "showLinkedTabs".ToLower() ? new Dictionary<string,object>() : new Dictionary<string,object>() {{"tabId",tab.tabId}};
                                    if(tempTargetItem.nodeId>0){
                                        extraData.Add("nodeId",tempTargetItem.nodeId);
                                    }
                                    tempTargetItem.urlWithoutScope =
                                        ReportBoardHelper.SetUrlForItem(itemToProcess, sourceId,extraData);

                                    targetItem.menus.Add(tab.tabId,tempTargetItem);
                                    targetItem.order.Add(tab.tabId);
                                    string tabUrl = (tempTargetItem.dataJson != null &&
                                                      tempTargetItem.dataJson.ContainsKey("isScopeDisabled")
                                        ? Convert.ToBoolean(tempTargetItem.dataJson["isScopeDisabled"])
                                        : false)
                                        ? "#" + tempTargetItem.urlWithoutScope
                                        : tempTargetItem.urlWithoutScope;
                                    returnConfig.firstItemUrl = returnConfig.firstItemUrl.IsNullOrEmpty() ? tabUrl : returnConfig.firstItemUrl;
                                }
                            }
                        }
                    }
                    // Only positive item types are counted and recorded as sources, in the form
                    // board/tab/category/item/type.
                    if(item.type > 0)
                    {
                        returnConfig.itemCount++;
                        returnConfig.AddItemCountByType((int)item.type, 1);
                        returnConfig.AddSourceByType((int)item.type, $"{item.boardId}/{item.tabId}/{item.categoryId}/{item.id}/{item.type}");
                        // A grouped report is expanded into one child entry per Report-type tab of
                        // its group, in priority order, each with its own node and URL. The group
                        // item's new flag is then recomputed from those children, replacing the
                        // release-version result above.
                        if(item.type == (int)BoardItemType.Report && ReportConfigCache.isGroupedReport(item.id)){
                            if(targetItem.dataJson == null) {
                                targetItem.dataJson = new Dictionary<string, object>();
                            }
                            targetItem.dataJson["isReportGroup"] = true;
                            // adding report tabs as child nodes for lhs
                            int reportTabSeqId = 0;
                            long groupNodeId = targetObject.nodeId;
                            bool IsNewItemFound = false;
                            foreach(var reportGroupTab in ReportConfigCache.GetReportGroupTabs(item.id).Values.OrderBy(tab => tab.priority)){
                                if(reportGroupTab.configType == (int)ProfiledAttributesConfigTypes.Report){ // only computing for report 
                                    reportTabSeqId++;
                                    ReturnConfig tempReturn = new ReturnConfig();
                                    if(targetItem.menus.NotContainsKey(reportGroupTab.id)){
                                        BoardItem tempItem = new BoardItem() {
                                            id = reportGroupTab.configTypeId,
                                            type = item.type,
                                            data = item.data,
                                            data_json = item.data_json,
                                            boardId = item.boardId,
                                            tabId = item.tabId,
                                            categoryId = item.categoryId,
                                            name = reportGroupTab.name,
                                            description = reportGroupTab.description,
                                            icon = reportGroupTab.icon,
                                            seqId = reportTabSeqId
                                        };
                                        if(tempItem.data != null){
                                            tempItem.data["isReportGroupReport"] = true;
                                        }else{
                                            tempItem.data = new Dictionary<string,object>() {{"isReportGroupReport", true}}; 
                                        }
                                        tempItem.data_json = JsonConvert.SerializeObject(tempItem.data);
                                        if(targetItem.mappedConfig == null){
                                            targetItem.mappedConfig = new Dictionary<string, string>();
                                        }
                                        targetItem.mappedConfig["display"] = "subLevel";
                                        int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id));
                                        // The node key adds the parent report id and group id to
                                        // the item key, so the same report in two groups gets
                                        // separate nodes.
                                        SideBarItemObject targetTab = AddReportGroupItemIntoMenu(tempItem, reportGroupTab, sourceId, level, tempReturn, targetItem, ReportBoardHelper.GetItemNodeKey(tempItem, sourceId) + "/" + item.id +"/" + groupId, path, mappedKey);
                                        if(targetTab!=null){
                                            Dictionary<string, object> reportGroupUrlObject = ReportBoardHelper.GetReportGroupUrlObject(item, reportGroupTab.id);
                                            targetTab.urlWithoutScope = ReportBoardHelper.GetUrlForReportGroup(item, reportGroupUrlObject, sourceId, targetTab.nodeId);
                                        }
                                        SetItemsCountByType(returnConfig, tempReturn);
                                        SidebarLinks.UpdateLhsConfigForReportGroup(targetTab, tempItem, sourceId);
                                        UpdateLabelConfigUsingReturnConfig(returnConfig, tempReturn, ref IsNewItemFound);
                                    }
                                }
                            }
                            returnConfig.isNewItem = !IsNewItemFound;
                            if(returnConfig.isNewItem)
                            {
                                returnConfig.isPartialNew = false;
                            }
                            Dictionary<string, object> reportGroupHintlinkParams =  new Dictionary<string, object>() {{"nodeId", groupNodeId}};
                            targetItem.urlWithoutScope = ReportBoardHelper.SetUrlForItem(item, sourceId, reportGroupHintlinkParams);
                            HashSet<int> reportIds =ReportConfigCache.GetAllReportIdsOfReportGroup(ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id))) ?? new HashSet<int>();
                            int reportCount =reportIds.Count();
                            // Tooltip listing the group's reports. Names are HTML-encoded before
                            // going into the markup, and the list element is added only when at
                            // least one name exists. Example: 2 reports produce "…<b>2
                            // reports</b>…".
                            var countTooltip = new StringBuilder($"You will have access to the following <b>{reportCount} report{ (reportCount > 1 ? "s":"")}</b>:<br/>");
                            var foundText=false;
                            foreach (var _reportId in reportIds){
                                string reportName = ReportConfigCache.Get(_reportId)?.reportName;
                                if(!reportName.IsNullOrEmpty()){
                                    reportName = HttpUtility.HtmlEncode(reportName);
                                    if (!foundText){
                                        countTooltip.Append("<ul>");
                                        foundText=true;
                                    }
                                    countTooltip.Append($"<li> {reportName} </li>");
                                }
                            }
                            if(foundText){
                                countTooltip.Append("</ul>");
                            }
                            targetItem.dataJson["count"] = reportIds.Count();
                            targetItem.dataJson["countDescription"] = countTooltip.ToString();
                        }
                    }
                    string tempUrl = (targetItem.dataJson != null && targetItem.dataJson.ContainsKey("isScopeDisabled")
                        ? Convert.ToBoolean(targetItem.dataJson["isScopeDisabled"])
                        : false)
                        ? "#" + targetItem.urlWithoutScope
                        : targetItem.urlWithoutScope;
                    returnConfig.firstItemUrl = returnConfig.firstItemUrl.IsNullOrEmpty() ? tempUrl : returnConfig.firstItemUrl;
                    bool isNodeNeedsToBeGenerated = true;
                    if (item.type == (int) BoardItemType.Report && ReportBoardHelper.isReportboardBoardId(item.boardId))
                    {
                        // For report items on report boards, a product link is made only when the
                        // id is not already listed under the Report key in itemIdsbyType.
                        isNodeNeedsToBeGenerated = !itemIdsbyType.ContainsKey((int)BoardItemType.Report) || !itemIdsbyType[(int)BoardItemType.Report].Contains(item.id);
                    }
                    if (item.id > 0 & isNodeNeedsToBeGenerated)
                    {
                        // labels holds the names collected along this level by UpdateParentNode;
                        // they are passed to SetProductLink as the item's menu path.
                        List<string> menuKeys = ((JArray) targetItem.parentNodes[level]["labels"]).ToObject<List<string>>();
                        SidebarLinks.SetProductLink(item, reportBoard[item.boardId],
                            boardCategory[item.boardId][item.tabId][item.categoryId],
                            boardTab[item.boardId][item.tabId], item.serviceId, menuKeys, sourceId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Adds one report of a report group as a child of the group's sidebar item, applying the
        /// same license, new and deprecated rules as PrepareItemCache. Unlike PrepareItemCache, the
        /// edition label is added even when the report is allowed. The node id is registered under
        /// the caller's nodeKey. Returns null if any step throws.
        /// </summary>
        public static SideBarItemObject AddReportGroupItemIntoMenu(BoardItem item, ReportConfigCache.ReportGroupTab groupTab, int sourceId, int level, ReturnConfig returnConfig, SidebarObject targetObject, string nodeKey,string path = "", string mappedKey = ""){
            try{
                SideBarItemObject targetItem = targetObject as SideBarItemObject;
                SideBarItemObject newItem = PrepareLhsItemData(item, level, sourceId, targetObject, path);
                long nodeId = 0;
                bool isReportBoard = ReportBoardHelper.isReportboardBoardId(item.boardId);
                
                ProductItem item_product = LicenseManagement.GetReportItem(item.type, item.id);
                if (item_product != null)
                {
                    newItem.labelConfig.editionLabel = item_product.edition;
                    if (!string.IsNullOrEmpty(item_product.availableIn))
                    {
                        newItem.labelConfig.availableIn.Add(
                            LicenseManagement.GetPackIdEnumByPackName(item_product.availableIn));
                    }
                }

                returnConfig.isAllowed =
                    LicenseManagement.CheckIsProductItemAllowed(item.id, item.type, item.serviceId) ||
                    (item_product == null || string.IsNullOrEmpty(item_product.availableIn));

                if (item.type == (int)BoardItemType.Report)
                {
                    string releaseVersion = !string.IsNullOrEmpty(ReportConfigCache.Get(item.id)?.releaseVersion)
                        ? ReportConfigCache.Get(item.id).releaseVersion
                        : "";
                    if (!string.IsNullOrEmpty(releaseVersion.Trim()))
                    {
                        returnConfig.isNewItem = releaseVersion.Replace(".", "")
                            .CompareTo(InstallationConfig.baseVersionForNewLabel.Replace(".", "")) >= 0;
                    }
                    returnConfig.isDeprecated = ReportConfigCache.Get(item.id).isDeprecated;
                    returnConfig.isRetiring = ReportConfigCache.Get(item.id).isRetiring;
                }

                returnConfig.editions.Add(newItem.labelConfig.editionLabel);
                if (!returnConfig.isAllowed && item_product != null)
                {
                    returnConfig.availableInPacks.Add(
                        LicenseManagement.GetPackIdEnumByPackName(item_product.availableIn));
                }
                returnConfig.itemCount++;
                returnConfig.AddItemCountByType((int)item.type, 1);
                returnConfig.AddSourceByType((int)item.type, $"{item.boardId}/{item.tabId}/{item.categoryId}/{item.id}/{item.type}");

                Dictionary<int, Dictionary<string, object>> parentNodes = GetParentNode(targetItem);
                UpdateMappedConfigInParentNode(parentNodes, level, targetItem);

                string mappedPath = GetPathFor(path, newItem, isReportBoard);
                UpdateNodeId(mappedPath, newItem);
                AddNodeIdForItem(nodeKey, newItem.nodeId);
                UpdateParentNode(newItem, parentNodes, level, mappedKey);
                if(nodeId == 0){
                    nodeId = newItem.nodeId;
                }
                targetItem.updateMenus(item, targetItem, newItem, item.data, sourceId, false);
                newItem.UpdateProps(item, returnConfig, sourceId, false);
                return newItem;
            }
            catch (Exception e){
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// In the shown flow this is reached only from PrepareLhsData, for the root board at level
        /// 1. The object is keyed by boardId in lhsData, and a board already present at that level
        /// returns the existing object unchanged.
        /// </summary>
        public static GeneralSideBarObject PrepareLhsBoardData(Board board, int level, SidebarObject targetObject, int sourceId, bool isLinked = false)
        {
            try
            {
                // remaining cards are not to be processed again
                GeneralSideBarObject data = new GeneralSideBarObject();
                if(lhsData[sourceId][level].NotContainsKey(board.boardId.ToString())){
                    lhsData[sourceId][level].Add(board.boardId.ToString(), data);
                    data.name = board.title;
                    data.description = board.description;
                    data.icon = board.icon;
                    data.id = board.boardId;
                    data.linkTo = board.linkTo;
                    data.seqId = board.seqId;
                    data.dataJson = board.data;
                }
                else{
                    data = lhsData[sourceId][level][board.boardId.ToString()];
                }
                return data;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Creates a tab entry and attaches it to the parent through updateMenus. On a linked pass
        /// where the tab was added, it inherits the parent's delegation source.
        /// </summary>
        public static GeneralSideBarObject PrepareLhsTabData(BoardTab tab, int level, SidebarObject targetObject, int sourceId, bool isLinked = false)
        {
            try
            {
                GeneralSideBarObject data = new GeneralSideBarObject
                {
                    name = tab.name,
                    description = tab.description,
                    icon = tab.icon,
                    id = tab.tabId,
                    linkTo = tab.linkTo,
                    seqId = tab.seqId,
                    dataJson = tab.data
                };
                bool isAdded = targetObject.updateMenus(tab, targetObject, data, tab.data, sourceId, false);
                if(isAdded && isLinked){
                    data.delegationConfig.source = targetObject.delegationConfig.source;
                }
                return data;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Creates a category entry and attaches it to the parent's menus; the result of
        /// updateMenus is not used.
        /// </summary>
        public static GeneralSideBarObject PrepareLhsCategoryData(BoardCategory category, int level, SidebarObject targetObject, int sourceId, bool isLinked = false)
        {
            try
            {
                GeneralSideBarObject data = new GeneralSideBarObject
                {
                    name = category.name,
                    description = category.description,
                    icon = category.icon,
                    id = category.categoryId,
                    linkTo = category.linkTo,
                    seqId = category.seqId,
                    dataJson = category.data
                };
                targetObject.updateMenus(category, targetObject, data, category.data, sourceId, false);
                return data;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Creates an item entry and attaches it to the parent. Report items with no name or
        /// description fall back to the report's own text from ReportConfigCache. On report boards
        /// the item's path includes its seqId.
        /// </summary>
        public static SideBarItemObject PrepareLhsItemData(BoardItem item, int level, int sourceId, SidebarObject targetObject = null, string path= "", bool isLinked = false)
        {
            try
            {
                bool isReportBoard = ReportBoardHelper.isReportboardBoardId(item.boardId);
                bool isGetAccessibleItemsRequired = true;
                SideBarItemObject data = new SideBarItemObject
                {
                    name = item.name,
                    description = item.description,
                    icon = item.icon,
                    id = item.id,
                    seqId = item.seqId,
                    type = item.type,
                    linkTo = item.linkTo
                };
                if(item.type == (int)BoardItemType.Report){
                    if(data.name.IsNullOrEmpty()){
                        data.name = ReportConfigCache.Get(item.id)?.reportName;
                    }
                    if(data.description.IsNullOrEmpty()){
                        data.description = ReportConfigCache.Get(item.id)?.reportDescription;
                    }
                }
                data.path = GetPathFor(path, data, isReportBoard);
                if (item.data != null)
                {
                    data.dataJson = item.data;
                }

                targetObject.updateMenus(item, targetObject, data, item.data, sourceId, false);
                return data;
            }
            catch (Exception e)
            {
                Log.Exception(e, item.ToJsonString() ?? "");
            }

            return null;
        }

        /// <summary>
        /// Follows a linkTo JSON object to the board, tab, category or item it names and walks it
        /// with isLinked set, so its content joins targetObject. A display of "newlevel" in
        /// linkConfig instead opens level+1 with a comma in the path. Example:
        /// {"boardId":50,"tabId":2} at level 1 with newlevel gives mapping key "2/50.2". A missing
        /// id throws, and an empty ReturnConfig is returned.
        /// </summary>
        public static ReturnConfig processLinkTo<T>(T obj, int sourceId, int level, SidebarObject targetObject = null, string path = "")
        {
            ReturnConfig returnConfig = new ReturnConfig();
            try
            {
                PropertyInfo existingProperty = typeof(T).GetProperty("linkTo");
                Dictionary<string, int> linkObject =
                    existingProperty.GetValue(obj).ToString().DeserializeFromJson<Dictionary<string, int>>();
                int tempLevel = level;
                string mappingKey;
                string mappedConfigStr = "";
                bool isNewLevel = false;
                bool isLinked = true;
                PropertyInfo mappedConfigProperty = typeof(T).GetProperty("linkConfig");
                string mappedConfig = mappedConfigProperty.GetValue(obj)?.ToString() ?? "";

                if (mappedConfigProperty.GetValue(obj) != null)
                {
                    Dictionary<string, string> mappedConfigObject =
                        mappedConfig.DeserializeFromJson<Dictionary<string, string>>();
                    if (mappedConfigObject.ContainsKey("display") &&
                        mappedConfigObject["display"].ToLower() == "newlevel")
                    {
                        isNewLevel = true;
                        mappedConfigStr = mappedConfigObject["display"].ToLower();
                        tempLevel = tempLevel + 1;
                        path = path + ",";
                    }
                }

                string linkedType = GetLinkedToName(obj);
                if (linkedType == "item")
                {
                    mappingKey = tempLevel + "/" + linkObject["boardId"] + "." + linkObject["tabId"] + "." + linkObject["categoryId"] + "." + linkObject["itemId"];
                    SetMappedKey(targetObject, mappingKey,mappedConfig, isNewLevel, linkedType);
                    returnConfig = PrepareTargetObject(reportBoardItems[linkObject["boardId"]][linkObject["tabId"]][linkObject["categoryId"]][linkObject["itemId"]], sourceId, tempLevel, targetObject, isNewLevel, path, mappingKey, isLinked);
                }
                else if (linkedType == "category")
                {
                    mappingKey = tempLevel + "/" + linkObject["boardId"] + "." + linkObject["tabId"] + "." + linkObject["categoryId"];
                    SetMappedKey(targetObject, mappingKey, mappedConfig, isNewLevel, linkedType);
                    returnConfig = PrepareTargetObject(boardCategory[linkObject["boardId"]][linkObject["tabId"]][linkObject["categoryId"]], sourceId, tempLevel, targetObject, isNewLevel,path, mappingKey, isLinked);
                }
                else if (linkedType == "tab")
                {
                    mappingKey = tempLevel + "/" + linkObject["boardId"] + "." + linkObject["tabId"];
                    SetMappedKey(targetObject, mappingKey, mappedConfig, isNewLevel, linkedType);
                    returnConfig = PrepareTargetObject(boardTab[linkObject["boardId"]][linkObject["tabId"]], sourceId, tempLevel, targetObject, isNewLevel,path, mappingKey, isLinked);
                }
                else if (linkedType == "board")
                {
                    mappingKey = tempLevel + "/" + linkObject["boardId"];
                    SetMappedKey(targetObject, mappingKey, mappedConfig, isNewLevel, linkedType);
                    returnConfig = PrepareTargetObject(reportBoard[linkObject["boardId"]], sourceId, tempLevel, targetObject, isNewLevel,path, mappingKey, isLinked);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return returnConfig;
        }

        /// <summary>
        /// Names the most specific key present in linkTo, checking itemId, then categoryId, then
        /// tabId, then boardId. Returns an empty string when there is no link or parsing fails.
        /// </summary>
        public static string GetLinkedToName<T>(T targetObject)
        {
            string value = "";
            try
            {
                if (targetObject != null)
                {
                    string linkTo = targetObject.GetType().GetProperty("linkTo")
                        .GetValue(targetObject)?.ToString();
                    Dictionary<string, string> tempLinkObject = new Dictionary<string, string>();

                    if (linkTo != null)
                    {
                        tempLinkObject = linkTo.DeserializeFromJson<Dictionary<string, string>>();
                    }

                    if (tempLinkObject.ContainsKey("itemId"))
                    {
                        value = "item";
                    }
                    else if (tempLinkObject.ContainsKey("categoryId"))
                    {
                        value = "category";
                    }
                    else if (tempLinkObject.ContainsKey("tabId"))
                    {
                        value = "tab";
                    }
                    else if (tempLinkObject.ContainsKey("boardId"))
                    {
                        value = "board";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return value;
        }

        /// <summary>
        /// Appends the object's id to a node path, using "." within a level and nothing after the
        /// level-boundary comma. Examples: "" plus id 50 gives "50", "50" plus 2 gives "50.2", and
        /// "50," plus 7 gives "50,7". With addSeqId and seqId 3, the last one becomes "50,7.3".
        /// </summary>
        private static string GetPathFor(string path,SidebarObject targetObject, bool addSeqId = false){
            try{
                int id = targetObject.id;
                int seqId = targetObject.seqId;
                if(path != "" && !path.EndsWith(",")){
                    path+= ".";
                }
                path += id.ToString();
                if(seqId > 0 & addSeqId){
                     path =path + "."+ seqId.ToString(); // path -> id.seqId.id.seqId
                }
            }
            catch (Exception e){
                Log.Exception(e);
            }
            return path;
        }

        /// <summary>
        /// mappingKey is set only for new levels. mappedConfig is always replaced, becoming null
        /// when there is no config.
        /// </summary>
        public static void SetMappedKey(SidebarObject currentObject, string key, string mappedConfig, bool isNewLevel = false, string linkedTo = "")
        {
            try
            {
                if (currentObject != null)
                {
                    Dictionary<string, string> tempLinkConfig = null;
                    if (mappedConfig != null)
                    {
                        tempLinkConfig = mappedConfig.DeserializeFromJson<Dictionary<string, string>>();
                    }
                    if (isNewLevel)
                    {
                        currentObject.mappingKey = key;
                    }

                    currentObject.mappedConfig = tempLinkConfig;
                    currentObject.linkedToName = linkedTo; // board,category,tab,item
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Creates the lhsData entry for a new level under the id part of the key. Example:
        /// "2/50.2" is stored at level 2 under "50.2". A second request for the same key logs an
        /// error and returns the first object. The source object takes over the new object's
        /// selection. A sourceId missing from lhsData throws, and null is returned.
        /// </summary>
        public static GeneralSideBarObject TryAddKeyOfLhsDataFor<T>(string key, int level, T obj, int sourceId, SidebarObject sourceObject, bool isLinked = false) where T : class
        {
            try
            {
                string Id = key.Split('/')[1];
                if (lhsData[sourceId].NotContainsKey(level))
                {
                    lhsData[sourceId].Add(level, new Dictionary<string, GeneralSideBarObject>());// target lhs current level
                }

                if (lhsData[sourceId][level].NotContainsKey(Id))
                {
                    Type typeInfo = obj.GetType();
                    GeneralSideBarObject newSidebarObject = new GeneralSideBarObject();
                    string name = "";
                    string icon = "";

                    if (obj is Board board)
                    {
                       newSidebarObject.name = board.title;
                       newSidebarObject.id = board.boardId;
                       newSidebarObject.description = board.description;
                       newSidebarObject.icon = board.icon;
                       newSidebarObject.linkTo = board.linkTo;
                    }
                    else if (obj is BoardTab tab)
                    {
                        newSidebarObject.name = tab.name;
                        newSidebarObject.id =tab.tabId;
                        newSidebarObject.description = tab.description;
                        newSidebarObject.icon = tab.icon;
                        newSidebarObject.linkTo = tab.linkTo;
                    }
                    else if (obj is BoardCategory category)
                    {
                        newSidebarObject.name = category.name;
                        newSidebarObject.id =category.categoryId;
                        newSidebarObject.description = category.description;
                        newSidebarObject.icon = category.icon;
                        newSidebarObject.linkTo = category.linkTo;
                    }
                    else if (obj is BoardItem item)
                    {
                        newSidebarObject.name = item.name;
                        newSidebarObject.id = item.id;
                        newSidebarObject.description = item.description;
                        newSidebarObject.icon = item.icon;
                        newSidebarObject.linkTo = item.linkTo;
                    }

                    lhsData[sourceId][level][Id] = newSidebarObject;
                    sourceObject.selection = newSidebarObject.selection;
                }
                else
                {
                    Log.Error($"Already a same key is added to the same level during LHS data preparation...  level:{level} , key:{Id}");
                }
                return lhsData[sourceId][level][Id];

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Fills each collected moreInsights item from the first item its link reaches, evaluated
        /// as super admin. It sets the URL, the count and isScopeDisabled. A null result from
        /// GetFirstItemUrlForMoreHintLink leaves that item unchanged.
        /// </summary>
        private static void PrepareMoreInsightsObject(int sourceId){
            try{
                foreach (var _targetObject in MoreInsightObject)
                {
                    Dictionary<string,object> firstItemLink =ExceptionUtil.JustTry(() => GetFirstItemUrlForMoreHintLink(_targetObject, sourceId, true),null);
                    if(firstItemLink!=null){
                        if(firstItemLink.ContainsKey("url")){
                            _targetObject.urlWithoutScope = (string)firstItemLink["url"];
                        }
                        if(_targetObject.dataJson == null){
                            _targetObject.dataJson = new Dictionary<string,object>();
                        }
                        if(firstItemLink.ContainsKey("count")){
                            _targetObject.dataJson["count"] = firstItemLink["count"];
                        }
                        _targetObject.dataJson["isScopeDisabled"] = firstItemLink["isScopeDisabled"];
                    }
                    
                }
            }
            catch (Exception e){
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Records the link target as its id values joined by '/'. Example:
        /// {"boardId":50,"tabId":2,"categoryId":3} gives "50/2/3".
        /// </summary>
        public static void AddLinkedSources(string linkTo, ReturnConfig returnConfig)
        {
            try
            {
                Dictionary<string, int> linkToObj = linkTo.DeserializeFromJson<Dictionary<string, int>>();
                string tempString = "";
                foreach (int item in linkToObj.Values)
                {
                    tempString =  tempString + item.ToString() + "/";
                }
                if(!tempString.IsNullOrEmpty() && tempString.EndsWith("/")){
                    tempString = tempString.Substring(0, tempString.Length-1);
                }
                returnConfig.linkedSources.Add(tempString); // boardId/tabId/categoryId/itemId
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Resets the per-rebuild caches; nodeCache is reloaded separately by ReinitNode.
        /// </summary>
        public static void ReinitCache()
        {
            SidebarLinks.ResetCacheForFreshLHSPreparaion();
            parentNodesCache.Clear();
            expandedBoardItemtoInsert.Clear();
            nodeIdForItems.Clear();
			lhsConfigCache.Clear();
        }
        /// <summary>
        /// Registers the item's node id under its key, and under each childRouteConfig route in the
        /// form sourceId/route. Child routes are only added when the item key is new, and the first
        /// registration of a key is kept.
        /// </summary>
        public static void PrepareNodeIdForItemsCache(BoardItem item, long nodeId, int sourceId){
            try{
                string key = ReportBoardHelper.GetItemNodeKey(item, sourceId);
                if(nodeIdForItems.NotContainsKey(key)){
				    Dictionary<string,object> data_json_obj = item.data_json!=null? JsonConvert.DeserializeObject<Dictionary<string,object>>(item.data_json) : new Dictionary<string, object>();
				    if(data_json_obj.ContainsKey("childRouteConfig")){
					    List<string> childRoutes = data_json_obj["childRouteConfig"].ToJsonString().DeserializeFromJson<List<string>>();
					    foreach(string route in childRoutes){
						    AddNodeIdForItem((sourceId.ToString()+"/"+route), nodeId);
					    }
				    }
                    AddNodeIdForItem(key, nodeId);
                }
            }catch(Exception e){
                Log.Exception(e);
            }
        }

        /// <summary>
        /// A key that already exists makes Add throw; the exception is logged and the earlier node
        /// id stays.
        /// </summary>
        public static void AddNodeIdForItem(string key, long nodeId){
            try{
                nodeIdForItems.Add(key, nodeId);
            }catch(Exception e){
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Loads every stored node into nodeCache by path, keeping the first row of a duplicate
        /// path, and records the highest stored nodeId as "maxNode". A missing maximum converts to
        /// 0. All node rows are then deleted; PrepareBoardData writes nodeCache back after the
        /// rebuild.
        /// </summary>
        public static void ReinitNode(){
            try{
                if(nodeCache.Any()){ // caching node id by path
                    nodeCache.Clear();
                }
                foreach (SidebarNodes _node in DBService.FetchDatabaseItems<SidebarNodes>(null, null, pageSize: 1000).ToList()){
                    if(nodeCache.NotContainsKey(_node.path)){
                        nodeCache.Add(_node.path,_node);
                    }
                    else{
                        Log.Error("Duplicate value is found in sidebar nodes " + _node.ToJsonString());
                    }
                }
                long maxNodeId = Convert.ToInt64(DBService.GetMaxMinValue(typeof(SidebarNodes),"nodeId")?[0]);
                nodeCache["maxNode"] = new SidebarNodes(){
                    nodeId = maxNodeId,
                    path = "maxNode"
                };
                DBService.DeleteDatabaseItems<SidebarNodes>(null);
            }catch(Exception e){
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Returns the stored id of a known path, or hands out the next id after "maxNode" and
        /// advances it. Example: max 120 and an unknown path give 121, and the max becomes 121. The
        /// path itself is not stored here; UpdateNodeId does that. Without a "maxNode" entry the
        /// result is 0.
        /// </summary>
        public static long GetNodeIdForPath(string path){
            try{
                if(nodeCache.ContainsKey(path)){
                    return nodeCache[path].nodeId;
                }
                if(nodeCache.ContainsKey("maxNode")){
                    long tempId = nodeCache["maxNode"].nodeId+1;
                    nodeCache["maxNode"] = new SidebarNodes(){
                        nodeId = tempId,
                        path = "maxNode"
                    };
                    return tempId;
                }
                Log.Enabled($"Need to check this case while preparing node id for sidebar");
            }catch(Exception e){
                Log.Exception(e);
            }
            return 0;
        }
        /// <summary>
        /// Assigns the node id and remembers new non-empty paths. An empty path is never stored, so
        /// each call with it draws a new id.
        /// </summary>
        public static void UpdateNodeId(string path, SidebarObject sourceObject){
            try{
                long tempId = GetNodeIdForPath(path);
                sourceObject.nodeId = tempId;
                if(!path.IsNullOrEmpty() && nodeCache.NotContainsKey(path)){
                    nodeCache.Add(path, new SidebarNodes(){
                        nodeId = tempId,
                        path = path
                    });
                }else{
                    if(path == null){
                        Log.Error($"Path cannot be null for sidebar node. {tempId}");
                    }
                }
            }catch(Exception e){
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Extends the parent chain for one object and caches it by node id. When a level is
        /// opened, its labels start as a copy of the previous level's, and the opening object's
        /// name is not added. Objects that join an existing level append their names. Example: root
        /// board has labels [], a tab "A" has ["A"], a category "B" has ["A","B"], and an item "C"
        /// has ["A","B","C"].
        /// </summary>
        public static void UpdateParentNode(SidebarObject sourceObject, Dictionary<int, Dictionary<string, object>> parentNodes, int level, string mappingKey = ""){
            try{
                bool isNew = false;
                Dictionary<int, Dictionary<string, object>> tempParentNodes = parentNodes.CloneByJson();
                if(tempParentNodes.NotContainsKey(level)){
                    isNew = true;
                    tempParentNodes.Add(level, new Dictionary<string, object>(){
                        {"nodes", new JArray()},
                        {"linkedToName", ""},
                        {"mappingConfig", new JObject()}
                    });
                    if(tempParentNodes.ContainsKey(level-1)){
                        tempParentNodes[level].Add("labels", new JArray((JArray)tempParentNodes[level-1]["labels"]));
                    }else{
                        tempParentNodes[level].Add("labels", new JArray());
                    }
                    // The mapping key of the link that opened this level is written onto level-1
                    // of the chain.
                    if(parentNodes.ContainsKey(level-1)){ // mappingkey is must be added in parentNodes before using it in cache
                        parentNodes[level-1]["mappingKey"] = mappingKey;
                        tempParentNodes[level-1]["mappingKey"] = mappingKey; // parent node will be used as refernece before assigning mapping key
                    }
                }
                ((JArray)tempParentNodes[level]["nodes"]).Add(sourceObject.nodeId);
                if(!isNew){
                    if(!sourceObject.name.IsNullOrEmpty() && sourceObject.name != "empty")
                        ((JArray)tempParentNodes[level]["labels"]).Add(sourceObject.name);
                }
                if(!sourceObject.linkedToName.IsNullOrEmpty()){
                    tempParentNodes[level]["linkedToName"] = sourceObject.linkedToName;
                }
                if(!sourceObject.mappedConfig.IsNullOrEmpty() && sourceObject.mappedConfig.Count>0){
                    tempParentNodes[level]["mappingConfig"] = JObject.FromObject(sourceObject.mappedConfig);
                }
                sourceObject.parentNodes = tempParentNodes;

                // Only the first chain seen for a node id is cached.
                if(parentNodesCache.NotContainsKey(sourceObject.nodeId)){
                    Dictionary<string, object> tempparentNodesWithStringLevel = tempParentNodes.ToDictionary(kvp => kvp.Key.ToString(), kvp => (object)kvp.Value);
                    parentNodesCache.Add(sourceObject.nodeId, tempparentNodesWithStringLevel); // caching data based on node id
                }
            }catch(Exception e){
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Returns the object's current chain, or an empty chain when there is no parent object.
        /// </summary>
        public static Dictionary<int, Dictionary<string, object>> GetParentNode(SidebarObject targetObject){
            try{
                if(targetObject!=null){
                    return targetObject.parentNodes;
                }
            }catch(Exception e){
                Log.Exception(e);
            }
            return new Dictionary<int,Dictionary<string,object>>();
        }

        /// <summary>
        /// Overwrites an existing mappingConfig at this level with the object's mappedConfig, or
        /// adds an empty one when the key is missing. A null mappedConfig throws inside
        /// JObject.FromObject and is only logged.
        /// </summary>
        public static void UpdateMappedConfigInParentNode(Dictionary<int, Dictionary<string, object>> parentNodes, int level, SidebarObject targetObject){
            try{
                if(parentNodes.ContainsKey(level)){
                    if(parentNodes[level].ContainsKey("mappingConfig")){
                        parentNodes[level]["mappingConfig"] = JObject.FromObject(targetObject.mappedConfig);
                    }
                    else{
                        parentNodes[level].Add("mappingConfig", new JObject());
                    }
                }
            }catch(Exception e){
                Log.Exception(e);
            }
        }

         /// <summary>
         /// Buffers an expanded row for every cached item with the fixed sourceId 1111; nothing is
         /// written to the database here.
         /// </summary>
         public static void PutDataIntoExpandedBoardItem()
        {
            foreach (var tempBoard in reportBoard)
            {
                foreach (var tempBoardTab in tempBoard.Value.tabs)
                {
                    foreach (var tempBoardCategory in tempBoardTab.categoryList)
                    {
                        foreach (var tempBoardItem in tempBoardCategory.subMenu)
                        {
                            PrepareExpandedBoardItem(tempBoardItem, 1111, 0);
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Failures in ExpandedBoardItem.Create are logged and the item is skipped.
        /// </summary>
        public static void PrepareExpandedBoardItem(BoardItem item, int sourceId, int level)
        {
            try
            {
                ExpandedBoardItem expandItem = ExpandedBoardItem.Create(sourceId, item);
                expandedBoardItemtoInsert.Add(expandItem);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Lazily lists the tab combinations of a report group, up to three levels deep. Each entry
        /// carries parent, sub-parent and child tab ids plus a report id. Sub-children come before
        /// their child tab, and child tabs before their top tab. Tabs with id 0 give no entry of
        /// their own. reportId restarts at parentReportId for each top tab and is replaced by every
        /// Report-type tab met after that. Being an iterator, nothing runs until the caller
        /// enumerates.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> GetReportGroupReports(int parentReportId, int groupId)
        {
            ReportConfigCache.GroupConfig reportGroupConfig= ReportConfigCache.GetReportGroupConfigForGroupId(groupId);
            int reportId = parentReportId; // iterative reportId finder
            string linkName = ""; // this represents the text to display in the LHS
            if(reportGroupConfig.tabs.NotNullAndHasAny()){
                foreach(var _tab in reportGroupConfig.tabs.Values)
                {
                    reportId = parentReportId; // min to max will be handled, if _tab.configType < childTab.configType < subChildTab.configType [it is already sorted while filling in cache]
                    if(_tab.id!=0 && _tab.configType == (int)ProfiledAttributesConfigTypes.Report){
                        reportId = _tab.configTypeId;
                    }
                    if(_tab.tabs.NotNullAndHasAny()){
                        foreach(var childTab in _tab.tabs.Values)
                        {
                            if(childTab.id!=0 && childTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                reportId = childTab.configTypeId;
                            }
                            if(childTab.tabs.NotNullAndHasAny()){
                                foreach(var subChildTab in childTab.tabs.Values)
                                {
                                    if(subChildTab.id!=0 && subChildTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                        reportId = subChildTab.configTypeId;
                                    }
                                    if(subChildTab.id!=_tab.id && subChildTab.id!=0){
                                        yield return new Dictionary<string, object>(){
                                            {"groupId",groupId},
                                            {"parentId",_tab.id},
                                            {"subParentId",childTab.id},
                                            {"childId",subChildTab.id},
                                            {"reportId",reportId}
                                        };
                                    }
                                }
                            }
                            if(childTab.id != _tab.id){
                                yield return new Dictionary<string, object>(){
                                    {"groupId",groupId},
                                    {"parentId",_tab.id},
                                    {"subParentId",childTab.id},
                                    {"childId", 0},
                                    {"reportId",reportId}
                                };
                            }
                        }
                    }
                    if(_tab.id!=0){
                        // The top entry's sub-parent is the tab's own id when its first child has
                        // the same id, and 0 otherwise.
                        int subParentId = (_tab.tabs!=null && _tab.tabs.Count>0 && _tab.tabs.FirstOrDefault().Key == _tab.id)? _tab.id : 0;
                        yield return new Dictionary<string, object>(){
                            {"groupId",groupId},
                            {"parentId",_tab.id},
                            {"subParentId",subParentId},
                            {"childId", 0},
                            {"reportId",reportId}
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Copies the five report-group keys from the route segments, defaulting each missing key
        /// to 0.
        /// </summary>
        public static Dictionary<string, object> GetReportGroupParams(Dictionary<string, object> dynamicSegments){
            Dictionary<string,object> reportGroupParamsObj= new Dictionary<string, object>();
            try{
                reportGroupParamsObj["groupId"]= dynamicSegments.ContainsKey("groupId")? dynamicSegments["groupId"]: 0;
                reportGroupParamsObj["parentReportId"]= dynamicSegments.ContainsKey("parentReportId")? dynamicSegments["parentReportId"]: 0;
                reportGroupParamsObj["parentId"]= dynamicSegments.ContainsKey("parentId")? dynamicSegments["parentId"]: 0;
                reportGroupParamsObj["subParentId"]= dynamicSegments.ContainsKey("subParentId")? dynamicSegments["subParentId"]: 0;
                reportGroupParamsObj["childId"]= dynamicSegments.ContainsKey("childId")? dynamicSegments["childId"]: 0;
                return reportGroupParamsObj;
            }
            catch(Exception e){
                Log.Exception(e);
            }
            return reportGroupParamsObj;
        }
        /// <summary>
        /// Same walk as GetReportGroupReports but for product search: each entry also gets a URL,
        /// an icon and a link name joined with "-". Example: top "A", child "B" and sub-child "C"
        /// give "A", "A-B" and "A-B-C". Report tabs use the report name and default-filter tabs use
        /// the filter name. The yielded reportId comes from GetReportGroupUrlObject. Nothing here
        /// catches lookup failures; they surface to whoever enumerates.
        /// </summary>
        public static IEnumerable<Dictionary<string,object>> AddReportGroupReportsToProductSearch(BoardItem item, List<string> labels = null, int sourceId = 0){
            Dictionary<string,object> tabConfigObject = new Dictionary<string, object>();
            int groupId = ReportConfigCache.GetGroupId(ReportConfigCache.Get(item.id));
            int parentReportId=item.id;
            ReportConfigCache.GroupConfig reportGroupConfig= ReportConfigCache.GetReportGroupConfigForGroupId(groupId);
            int reportId = parentReportId; // iterative reportId finder
            string linkName = ""; // this represents the text to display in the LHS
            if(reportGroupConfig.tabs.NotNullAndHasAny()){
                foreach(var _tab in reportGroupConfig.tabs.Values)
                {
                    linkName = (_tab.id!=0)?_tab.name:""; //if tabId is 0 we are taking report name only
                    reportId = parentReportId; // min to max will be handled, if _tab.configType < childTab.configType < subChildTab.configType [it is already sorted while filling in cache]
                    if(_tab.id!=0 && _tab.configType == (int)ProfiledAttributesConfigTypes.Report){
                        reportId = _tab.configTypeId;
                        if(ReportConfigCache.Get(_tab.configTypeId) !=null) linkName = ReportConfigCache.Get(_tab.configTypeId).reportName;
                    }
                    if(_tab.tabs.NotNullAndHasAny()){
                        foreach(var childTab in _tab.tabs.Values)
                        {
                            string childLinkName = linkName;
                            if(childTab.id!=0){
                                string childTabName = childTab.name;
                                if(childTab.configType == (int)ProfiledAttributesConfigTypes.DefaultFilters)
                                    childTabName = ReportConfigCache.defaultFilterCache[childTab.configTypeId].filterName;
                                else if(childTab.configType == (int)ProfiledAttributesConfigTypes.Report)
                                    childTabName = ReportConfigCache.Get(childTab.configTypeId).reportName;
                                childLinkName = !linkName.IsNullOrEmpty() ? linkName + "-" + childTabName : childTabName;
                            }
                            if(childTab.id!=0 && childTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                reportId = childTab.configTypeId;
                            }
                            if(childTab.tabs.NotNullAndHasAny()){
                                foreach(var subChildTab in childTab.tabs.Values)
                                {
                                    string subChildLinkName = childLinkName;
                                    if(subChildTab.id!=0)
                                        subChildLinkName = !childLinkName.IsNullOrEmpty() ? childLinkName + "-" + subChildTab.name : subChildTab.name;
                                    if(subChildTab.id!=0 && subChildTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                        reportId = subChildTab.configTypeId;
                                    }
                                    if(subChildTab.id!=_tab.id && subChildTab.id!=0){
                                        Dictionary<string, object> reportGroupUrlObject = ReportBoardHelper.GetReportGroupUrlObject(item, _tab.id, childTab.id, subChildTab.id);
                                        yield return new Dictionary<string,object>() {
                                            {"groupId",groupId},
                                            {"parentId",_tab.id},
                                            {"subParentId",childTab.id},
                                            {"childId",subChildTab.id},
                                            {"reportId",reportGroupUrlObject["reportId"]},
                                            {"url",ReportBoardHelper.GetUrlForReportGroup(item, reportGroupUrlObject, sourceId)},
                                            {"linkName",subChildLinkName},
											{"iconClass",subChildTab.icon}
                                        };
                                    }
                                }
                            }
                            if(childTab.id != _tab.id){
                                Dictionary<string, object> reportGroupUrlObject = ReportBoardHelper.GetReportGroupUrlObject(item, _tab.id, childTab.id);
                                yield return new Dictionary<string,object>() {
                                    {"groupId",groupId},
                                    {"parentId",_tab.id},
                                    {"subParentId",childTab.id},
                                    {"childId",0},
                                    {"reportId",reportGroupUrlObject["reportId"]},
                                    {"url",ReportBoardHelper.GetUrlForReportGroup(item, reportGroupUrlObject, sourceId)},
                                    {"linkName",childLinkName},
									{"iconClass",childTab.icon}
                                };
                            }
                        }
                    }
                    if(_tab.id!=0){
                        int subParentId = (_tab.tabs!=null && _tab.tabs.Count>0 && _tab.tabs.FirstOrDefault().Key == _tab.id)? _tab.id : 0;
                        Dictionary<string, object> reportGroupUrlObject = ReportBoardHelper.GetReportGroupUrlObject(item, _tab.id);
                        yield return new Dictionary<string,object>() {
                            {"groupId",groupId},
                            {"parentId",_tab.id},
                            {"subParentId",subParentId},
                            {"childId",0},
                            {"reportId",reportGroupUrlObject["reportId"]},
                            {"url",ReportBoardHelper.GetUrlForReportGroup(item, reportGroupUrlObject, sourceId)},
                            {"linkName",linkName},
							{"iconClass",_tab.icon}
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Yields route segments only for Report-type tabs, taking the first matching level in each
        /// branch. A Report top tab is yielded without looking at its children; otherwise its
        /// children are checked, and then their children.
        /// </summary>
        public static IEnumerable<Dictionary<string, int>> GetOnlyReportDynamicSegmentsOfGroupId(int groupId, int parentReportId){
            ReportConfigCache.GroupConfig reportGroupConfig= ReportConfigCache.GetReportGroupConfigForGroupId(groupId);
            if(reportGroupConfig.tabs.NotNullAndHasAny()){
                foreach(var tab in reportGroupConfig.tabs.Values){
                    if(tab.id!=0 && tab.configType == (int)ProfiledAttributesConfigTypes.Report){ 
                        yield return new Dictionary<string, int>(){
                            {"reportId",tab.configTypeId},
                            {"parentReportId",parentReportId},
                            {"parentId",tab.id},
                            {"groupId",groupId},
                            {"subParentId",0},
                            {"childId",0}
                        };
                    }else if(tab.tabs!=null && tab.tabs.Count>0){
                        foreach(var subparentTab in tab.tabs.Values){
                            if(subparentTab.id!=0 && subparentTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                yield return new Dictionary<string, int>(){
                                    {"reportId",subparentTab.configTypeId},
                                    {"parentReportId",parentReportId},
                                    {"parentId",tab.id},
                                    {"groupId",groupId},
                                    {"subParentId",subparentTab.id},
                                    {"childId",0}
                                };
                            }else if(subparentTab.tabs!=null && subparentTab.tabs.Values.Count>0){
                                foreach(var childTab in subparentTab.tabs.Values){
                                    if(childTab.id != 0 && childTab.configType == (int)ProfiledAttributesConfigTypes.Report){
                                        yield return new Dictionary<string, int>(){
                                            {"reportId",childTab.configTypeId},
                                            {"parentReportId",parentReportId},
                                            {"parentId",tab.id},
                                            {"groupId",groupId},
                                            {"subParentId",subparentTab.id},
                                            {"childId",childTab.id}
                                        };

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decides whether an object is included for delegation under a source board. It builds the
        /// object's ancestor keys; for example, item 7 in board 50, tab 2, category 3 gives "50",
        /// "50/2", "50/2/3" and "50/2/3/7". If the first tab of the role template category for this
        /// source board lists any of these keys as excluded, the result is false. No template,
        /// another type or any error gives true.
        /// </summary>
        public static bool toIncludeIndelegation<T>(T item, int sourceBoardId) where T : class{
            try {
                var subLevelIds = new HashSet<string>();
            
                if (item is Board tempItem)
                {
                    subLevelIds.Add($"{tempItem.boardId}");
                }
                else if (item is BoardTab tempItemTab)
                {
                    subLevelIds.Add($"{tempItemTab.boardId}");
                    subLevelIds.Add($"{tempItemTab.boardId}/{tempItemTab.tabId}");
                }
                else if (item is BoardCategory tempItemCategory)
                {
                    subLevelIds.Add($"{tempItemCategory.boardId}");
                    subLevelIds.Add($"{tempItemCategory.boardId}/{tempItemCategory.tabId}");
                    subLevelIds.Add($"{tempItemCategory.boardId}/{tempItemCategory.tabId}/{tempItemCategory.categoryId}");

                }
                else if (item is BoardItem tempItemItem)
                {
                    subLevelIds.Add($"{tempItemItem.boardId}");
                    subLevelIds.Add($"{tempItemItem.boardId}/{tempItemItem.tabId}");
                    subLevelIds.Add($"{tempItemItem.boardId}/{tempItemItem.tabId}/{tempItemItem.categoryId}");
                    subLevelIds.Add($"{tempItemItem.boardId}/{tempItemItem.tabId}/{tempItemItem.categoryId}/{tempItemItem.id}");
                }
                else
                {
                    return true;
                
                }

                TemplateLoader RoleTemlatesConfig = TemplateLoader.Get(TemplateType.Roles);
                KeyValuePair<int, RoleTemplateCategory> data = RoleTemlatesConfig.templateCache.FirstOrDefault(x => x.Value.sourceBoardId == sourceBoardId);
                
                if (data.Value == null){
                    return true;
                }
                
                int templateItemsCategoryId = data.Key;
                int firstTabId = RoleTemlatesConfig.templateCache[templateItemsCategoryId].tabs.First().Key;
                  
                RoleTemplateCategory.Tab tab = RoleTemlatesConfig.templateCache[templateItemsCategoryId].tabs[firstTabId];
                bool isExcluded = tab.sourceBoardConfig.excluded.Intersect(subLevelIds).Any();
                if (isExcluded)
                {
                    return false;
                }
                else return true;
            } catch (Exception e){
                Log.Exception(e);
            }
            
            return true;
        }
        /// <summary>
        /// Writes item counts into the object's data and merges delegation sources. With exactly
        /// one delegation id, the object's linked sources and its own source path (for example
        /// "50/2", unless it has linkTo or checkForMenuAccessOnly) are added to that id's set. With
        /// several ids, the config's whole map replaces the object's. Afterwards the config shares
        /// the object's map.
        /// </summary>
        public static void SetItemCountData(SidebarObject dataObject, ReturnConfig config){
            try{
                if(dataObject.dataJson == null){
                    dataObject.dataJson = new Dictionary<string, object>();
                }
                dataObject.dataJson["itemCount"] = config.itemCount;
                dataObject.dataJson["itemCountByType"] = config.itemCountByType;
                bool hasSingleSource = config.sourceByDelegationId.Keys.Count() == 1;
                if (hasSingleSource)
                {
                    int delegationId = config.sourceByDelegationId.Keys.First();
                    HashSet<string> sourcesWithConfigInConsitent = new HashSet<string>();
                    if (dataObject.delegationConfig.linkedSources.Count() > 0)
                    {
                       // reverse linked source handling.  cost source will be removed if it similar to in-consitent linked source it will be handled here
                        sourcesWithConfigInConsitent.UnionWith(dataObject.delegationConfig.linkedSources);
                    }

                    if (dataObject.linkTo.IsNullOrEmpty() &&
                        (dataObject.dataJson == null ||
                         (!dataObject.dataJson.ContainsKey("checkForMenuAccessOnly") ||
                          !Convert.ToBoolean(dataObject.dataJson["checkForMenuAccessOnly"]))))
                    {
                        sourcesWithConfigInConsitent.Add(string.Join("/", dataObject.delegationConfig.source.Values));
                    }

                    if (dataObject.delegationConfig.sourceByDelegationId.NotContainsKey(delegationId))
                    {
                        dataObject.delegationConfig.sourceByDelegationId.Add(delegationId,
                            sourcesWithConfigInConsitent);
                    }
                    else
                    {
                        dataObject.delegationConfig.sourceByDelegationId[delegationId]
                            .UnionWith(sourcesWithConfigInConsitent);
                    }

                }
                else
                {
                    dataObject.delegationConfig.sourceByDelegationId = config.sourceByDelegationId;
                }

                config.sourceByDelegationId = dataObject.delegationConfig.sourceByDelegationId;
            }
            catch(Exception e){
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Adds a child's counts to its parent's. Only positive types and delegation ids are
        /// merged, while itemCount is added in full. A new delegation set is copied, so later
        /// changes to the child do not alter the parent.
        /// </summary>
        public static void SetItemsCountByType(ReturnConfig parentConfig, ReturnConfig childConfig){
            try{

                if(childConfig.itemCountByType != null){
                    foreach(int boardItemType in childConfig.itemCountByType.Keys){
                        if(boardItemType > 0){
                            if(parentConfig.itemCountByType.ContainsKey(boardItemType)){
                                parentConfig.itemCountByType[boardItemType]+=childConfig.itemCountByType[boardItemType];
                            }
                            else{
                                parentConfig.itemCountByType.Add(boardItemType, childConfig.itemCountByType[boardItemType]);
                            }
                        }
                    }
                    parentConfig.itemCount+=childConfig.itemCount;
                }
                if(childConfig.sourceByDelegationId != null){
                    foreach(int delegationId in childConfig.sourceByDelegationId.Keys){
                        if(delegationId > 0){
                            if(parentConfig.sourceByDelegationId.ContainsKey(delegationId)){
                                parentConfig.sourceByDelegationId[delegationId].UnionWith(childConfig.sourceByDelegationId[delegationId]);
                            }else{
                                parentConfig.sourceByDelegationId.Add(delegationId,new HashSet<string>(childConfig.sourceByDelegationId[delegationId]));
                            }
                        }
                    }
                }
            }
            catch(Exception e){
                Log.Exception(e);
            }
        }


        // allowedType -  delegationId -> itemIds
        public static bool CheckForItemAccess(BoardItem item, bool isSuperAdmin =false, Dictionary<int, HashSet<object>> allowedItems = null)
        {
            bool canAccess = false;
            if (isSuperAdmin)
            {
                canAccess = true;
            }
            else if (item.id < 0)
            {
                // subGroup category id will be negative
                canAccess = false;
            }
            else
            {
                try
                {
                    int delegationId = DelegatedItemCache.GetDelegationId(item.type); //Getting delegation id from cache based on Type
                    if (allowedItems != null)
                    {
                        try
                        {
                            canAccess = allowedItems != null && allowedItems.ContainsKey(delegationId) && allowedItems[delegationId].Contains(item.id);
                        }
                        catch (KeyNotFoundException)
                        {
                            canAccess = false;
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    canAccess = false;
                }
            }
            return canAccess;
        }

        /// <summary>
        /// Reads the object's linkTo by reflection and resolves it through
        /// GetFirstItemForLinkedObject. Returns null for a null object or on failure.
        /// </summary>
        public static Dictionary<string,object> GetFirstItemUrlForMoreHintLink<T>(T targetObject, int sourceId, bool isForSuperAdmin = false, Dictionary<int, HashSet<object>> allowedItems = null)
        {
            try
            {
                if (targetObject != null)
                {
                    string linkedTo = targetObject.GetType().GetProperty("linkTo").GetValue(targetObject)?.ToString();
                    return GetFirstItemForLinkedObject(linkedTo, sourceId, isForSuperAdmin, allowedItems);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Resolves a linkTo to the first accessible item and its URL. For category, tab or board
        /// links it counts the accessible items, or all items with getAllCount. Example: a tab with
        /// categories [a denied, b allowed] and [c allowed] gives count 2, item b and hasAccess
        /// true. A direct item link keeps count 0, and hasAccess only changes when allowedItems has
        /// the item's delegation id. Returns null on failure, for example an unknown id.
        /// </summary>
        public static Dictionary<string, object>  GetFirstItemForLinkedObject(string linkedTo, int sourceId, bool isForSuperAdmin = false,
            Dictionary<int, HashSet<object>> allowedItems = null, bool getAllCount = false){
            try
            {
                string url = "";
                BoardItem ItemLink = null;
                bool hasAccess = isForSuperAdmin;
                long count = 0;
                Dictionary<string, int> tempLinkObject = new Dictionary<string, int>();

                if (linkedTo != null)
                {
                    tempLinkObject = linkedTo.DeserializeFromJson<Dictionary<string, int>>();
                }

                if (tempLinkObject.ContainsKey("itemId"))
                {
                    ItemLink =
                        reportBoardItems[tempLinkObject["boardId"]][tempLinkObject["tabId"]][tempLinkObject["categoryId"]]
                            [tempLinkObject["itemId"]];
                    int delegationId = DelegatedItemCache.GetDelegationId(ItemLink.type); //Getting delegation id from cache based on Type
                    if(!isForSuperAdmin && allowedItems!=null && allowedItems.ContainsKey(delegationId)){
                        hasAccess = allowedItems[delegationId].Contains(ItemLink.id);
                    }
                }
                else if (tempLinkObject.ContainsKey("categoryId"))
                {
                    BoardCategory tempItemCategory = boardCategory[tempLinkObject["boardId"]][tempLinkObject["tabId"]][tempLinkObject["categoryId"]];
                    count = tempItemCategory.subMenu.Count(item => getAllCount || CheckForItemAccess(item, isForSuperAdmin, allowedItems));
                    if (count > 0)
                    {
                        foreach (BoardItem tempItem in tempItemCategory.subMenu)
                        {
                            hasAccess = CheckForItemAccess(tempItem, isForSuperAdmin, allowedItems);
                            if (hasAccess)
                            {
                                ItemLink = tempItem;
                                break;
                            }
                        }
                    }
                }
                else if (tempLinkObject.ContainsKey("tabId"))
                {
                    bool isItemFound = false;
                    BoardTab tempItemTab = boardTab[tempLinkObject["boardId"]][tempLinkObject["tabId"]];
                    count = 0;
                    foreach (BoardCategory tempItemCategory in tempItemTab.categoryList)
                    {
                        count = count + tempItemCategory.subMenu.Count(item => getAllCount || CheckForItemAccess(item, isForSuperAdmin, allowedItems));
                        if (count > 0 && !isItemFound)
                        {
                            foreach (BoardItem tempItem in tempItemCategory.subMenu)
                            {
                                hasAccess = CheckForItemAccess(tempItem, isForSuperAdmin, allowedItems);
                                if (hasAccess)
                                {
                                    ItemLink = tempItem;
                                    isItemFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (tempLinkObject.ContainsKey("boardId"))
                {
                    bool isItemFound = false;
                    Board tempItemBoard = reportBoard[tempLinkObject["boardId"]];
                    count = 0;
                    foreach (BoardTab tempItemTab in tempItemBoard.tabs)
                    {
                        foreach (BoardCategory tempItemCategory in tempItemTab.categoryList)
                        {
                            count = count + tempItemCategory.subMenu.Count(item => getAllCount || CheckForItemAccess(item, isForSuperAdmin, allowedItems));
                            if (count > 0 && !isItemFound)
                            {
                                foreach (BoardItem tempItem in tempItemCategory.subMenu)
                                {
                                    hasAccess = CheckForItemAccess(tempItem, isForSuperAdmin, allowedItems);
                                    if (hasAccess)
                                    {
                                        ItemLink = tempItem;
                                        isItemFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                bool isScopeDisabled = false;
                if (ItemLink != null)
                {
                    url = ReportBoardHelper.SetUrlForItem(ItemLink, sourceId);
                    isScopeDisabled = ItemLink.data != null && ItemLink.data.ContainsKey("isScopeDisabled") && (bool)ItemLink.data["isScopeDisabled"];
                }

                Dictionary<string,object> linkAcccessObject = new Dictionary<string, object>()
                {
                    {"hasAccess",hasAccess},
                    {"url",url},
                    {"count", count},
                    {"isScopeDisabled",isScopeDisabled},
                    {"type", ItemLink != null ? ItemLink.type : 0}
                };
                return linkAcccessObject;
            }catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

            /// <summary>
            /// Returns the cached parent chain of one node, or with chunk those of nodeId-10
            /// through nodeId+10 that exist. Example: nodeId 100 with chunk looks at 90 to 110.
            /// </summary>
            public static Dictionary<long,Dictionary<string, object>> getDataforNodeId(long nodeId, bool chunk = false){
                Dictionary<long, Dictionary<string, object>> result = new Dictionary<long, Dictionary<string, object>>();
                try{
                    if(chunk){ // if more than 1 node is to be traversed
                        for(int i=0;i<= 10; i++){ // Generally badges won't be placed in more than 10 levels 
                            if(parentNodesCache.ContainsKey(nodeId+i)){
                                result[nodeId+i] = parentNodesCache[nodeId+i];
                            }
                        }
                        for(int i=-10;i<0; i++){ // Generally badges won't be placed in more than 10 levels 
                            if(parentNodesCache.ContainsKey(nodeId+i)){
                                result[nodeId+i] = parentNodesCache[nodeId+i];
                            }
                        }
                    }else{ // for singl node
                        if(parentNodesCache.ContainsKey(nodeId)){
                            result[nodeId]=parentNodesCache[nodeId];
                        }
                    }
                }
                catch(Exception e){
                    Log.Exception(e);
                }
                return result;
            }

        /// <summary>
        /// Merges a child's label state into its parent's. The parent is allowed if any child is.
        /// The ref flag is set once a child is not new, and isPartialNew is set once a child is new
        /// or partial. Editions and packs are unioned.
        /// </summary>
        public static void UpdateLabelConfigUsingReturnConfig(ReturnConfig returnConfig, ReturnConfig tempReturn, ref bool isNotNewItemFound){
            try{
                returnConfig.linkedSources.UnionWith(tempReturn.linkedSources);
                if(tempReturn.isAllowed){
                    returnConfig.isAllowed = true;
                }
                if(!tempReturn.isNewItem && !isNotNewItemFound){
                    isNotNewItemFound = true;
                }
                if(tempReturn.isNewItem || tempReturn.isPartialNew){
                    returnConfig.isPartialNew =  true; // one item is new and one item is not
                }
                returnConfig.editions.UnionWith(tempReturn.editions);
                returnConfig.availableInPacks.UnionWith(tempReturn.availableInPacks);
            }
            catch(Exception e){
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Recomputes license state for a service's sidebar board, but only if that board has
        /// already been prepared in lhsData.
        /// </summary>
        public static void RecomputeLicenseFor(int serviceId){
            try{
                int boardId = MicroserviceConfigCache.GetMicroserviceById(serviceId).boardId;
                if(lhsData.ContainsKey(boardId)){
                    ProcessLicenseRecomputationFor(lhsData[boardId], serviceId);
                    SidebarLinks.RecomputeLicenseForDelegatedAdmin(serviceId);
                } else{
                    Log.Warn($" Given boardId : {boardId} is not found in the passed lhs data.");
                }
            }
            catch(Exception e){
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Starts from the first entry of level 1, the root board, and derives its disabled flag
        /// from what its subtree allows.
        /// </summary>
        public static void ProcessLicenseRecomputationFor(Dictionary<int, Dictionary<string, GeneralSideBarObject>> dataToUpdate, int serviceId){
            Log.Info($"License Change : Recomputing LHS for service : {serviceId}");
            try{
                string levelOneKey = dataToUpdate[1].Keys.First();
                bool isAllowedInFirstLevel = UpdateLicenseProps(dataToUpdate[1][levelOneKey], dataToUpdate, serviceId);
                dataToUpdate[1][levelOneKey].isDisabled = IsDisabledDueToLicense(dataToUpdate[1][levelOneKey],isAllowedInFirstLevel);
            }
            catch(Exception e){
                Log.Error($"Error while Recomputing license data for service : {serviceId}");
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Walks the prepared sidebar to refresh license flags and reports whether anything below
        /// is allowed. A mapped object follows its mappingKey, so "2/50.2" continues at
        /// dataToUpdate[2]["50.2"]. Otherwise each menu is checked: items against the license and
        /// general objects recursively, and each menu's isDisabled is set. Entries with negative
        /// ids never make the parent allowed.
        /// </summary>
        public static bool UpdateLicenseProps(SidebarObject dataToProcess, Dictionary<int, Dictionary<string, GeneralSideBarObject>> dataToUpdate, int serviceId){
            bool isAllowed = false;
            bool isLinkedItemAllowed = true;  // linked fields -> if linkedTo is enabled record is available in LHS. isAllowed will be false.
            if(!dataToProcess.mappingKey.IsNullOrEmpty()){ // if mapped to some other data
                int level = Convert.ToInt32(dataToProcess.mappingKey.Split('/')[0]);
                string mappedId = dataToProcess.mappingKey.Split('/')[1]; // boarId / tabId / categoryId / itemId
                isLinkedItemAllowed = UpdateLicenseProps(dataToUpdate[level][mappedId], dataToUpdate, serviceId) ; // Linked Object key (mapping key) should be accessible 
                dataToProcess.isDisabled =  IsDisabledDueToLicense(dataToProcess, isLinkedItemAllowed);
                if(isLinkedItemAllowed && !isAllowed && !(dataToProcess.id < 0)){
                    isAllowed = true;
                }
            }
            else if(dataToProcess.menus.Count > 0){
                // processing each sidebar object ignoring subMenus
                foreach(SidebarObject eachMenu in dataToProcess.menus.Values){
                    if(eachMenu is SideBarItemObject){
                        ProductItem item_product = LicenseManagement.GetReportItem((eachMenu as SideBarItemObject).type, (eachMenu as SideBarItemObject).id);
                        isLinkedItemAllowed = LicenseManagement.CheckIsProductItemAllowed((eachMenu as SideBarItemObject).id, (eachMenu as SideBarItemObject).type, serviceId) || (item_product == null || string.IsNullOrEmpty(item_product.availableIn));
                    }else if(eachMenu is GeneralSideBarObject){
                        isLinkedItemAllowed = UpdateLicenseProps((GeneralSideBarObject)eachMenu, dataToUpdate, serviceId);
                    }else{
                        Log.Error($"Unknown class type is found while recomputing LHS on License update for serviceId : {serviceId}");
                    }
                    eachMenu.isDisabled = !isLinkedItemAllowed;
                    if(isLinkedItemAllowed && !(eachMenu.id < 0)){
                        isAllowed =  true;  
                    }
                }
            }
            return isAllowed;
        }

        /// <summary>
        /// Returns whether an object should be disabled. When its menus include a negative key
        /// (sub-groups), the object counts as allowed if any positive-id menu is still enabled;
        /// otherwise the given isAllowed decides. Example: menus {-1, 5 disabled, 6 enabled} give
        /// false.
        /// </summary>
        public static bool IsDisabledDueToLicense(SidebarObject objectToUpdate, bool isAllowed = true){
            try{
                var objectToProcess = objectToUpdate?.menus;
                if(objectToProcess!=null && objectToProcess.Count > 0){
                    if(objectToProcess.Keys.Any(i => i < 0)){
                        isAllowed = objectToProcess.Values.Any(menu => menu.id > 0 && !menu.isDisabled);
                    }
                }
            }
            catch(Exception e){
                Log.Exception(e);
            }
            
            return !isAllowed;
        }
    }
}

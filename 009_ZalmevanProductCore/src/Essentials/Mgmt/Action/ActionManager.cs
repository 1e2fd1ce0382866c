/*
 * Works out which management classes fit a report and builds the board of management actions a
 * user may see. GetManagementClasses uses classes configured on the report or its persistent model
 * and expands them through GetLinkedMgmtClassList. With none configured, it suggests classes whose
 * required parameters match the report's class type, caching the suggestions per report in one of
 * two static maps chosen by super-admin rights. GetRequiredAttributesForClass turns a class's
 * required parameters into attribute ids, recursing into classes named as parameters.
 * getManagementActions assembles a filtered copy of the action board, caches unfiltered results
 * per user and service, and flags the tab holding most actions of a recommended class.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    class ActionManager
    {
        /// <summary>
        /// Suggested class sets per report id for users who are not super admins; reads and writes
        /// lock on the dictionary itself. Entries are never removed here, and the cached set object
        /// itself is returned to callers.
        /// </summary>
        private static Dictionary<int, HashSet<String>> ReportsToManamentClasses = new Dictionary<int, HashSet<String>>();
        /// <summary>
        /// Same cache for super admins, kept apart because super-admin-only classes can appear in
        /// their suggestions.
        /// </summary>
        private static Dictionary<int, HashSet<String>> SuperAdminReportsToManamentClasses = new Dictionary<int, HashSet<String>>();
        public static HashSet<string> GetManagementClasses(int reportId)
        {
            var recommendedClassList = new HashSet<string>();
            var reportConfig = ReportConfigCache.Get(reportId, 0L);
            recommendedClassList = reportConfig.managementClassList.ToHashSet();

            // Falls back to the persistent model's classes only when the report names none. When
            // classes are configured, the result is their link closure in lower case, and it is
            // not cached.
            if (recommendedClassList.Count == 0 && PersistentModelInfo.Items.ContainsKey(reportConfig.persistentModel))
                recommendedClassList = PersistentModelInfo.Items[reportConfig.persistentModel].managementClassList.ToHashSet();
            if (recommendedClassList != null && recommendedClassList.Count > 0)
            {
                var closure = new HashSet<string>();
                GetLinkedMgmtClassList(recommendedClassList, closure);
                return closure;
            }

            var reportRecommendedClassList = new HashSet<string>();
            try
            {
                // The impersonated technician's rights, not the caller's, decide
                // super-admin-only classes, and so which cache holds the result.
                var currentContext = DelegationContext.GetCurrentContext();
                var user = currentContext.user;
                if (currentContext.impersonation.isSet)
                    user = AccountManager.GetTechnicianById(currentContext.impersonation.accountId);
                var classCache = user.isSuperAdmin ? SuperAdminReportsToManamentClasses : ReportsToManamentClasses;
                lock (classCache)
                {
                    if (classCache.ContainsKey(reportId))
                    {
                        return classCache[reportId];
                    }
                }

                var report = ReportConfigCache.Get(reportId, 0L);
                var availablePersistentObjectProperties = ReportAttributesConstraintCache.items.ContainsKey(reportId) ?
                        ReportAttributesConstraintCache.items[reportId].attrIds : new HashSet<int>();
                // Maps each attribute id allowed by the report's constraints to its global
                // identifiers. With no constraint entry the list is empty, so every property of
                // the class type counts as missing below.
                var availablePersistentObjectGlobalIdentifiers = availablePersistentObjectProperties
                    .Select(attributeId => AttributesCache.GetAttributeObj(attributeId)?.globalIdentifier!)
                    .Where(s => s != null).SelectMany(s => s).ToList();
                var pObjectProperties = GlobalAttributeReference.Get(report!.classType)!.Keys.ToList();
                // Properties of the report's class type that no allowed attribute covers. Example:
                // properties {a.x, a.y} with allowed identifiers {a.x} give {a.y}.
                var missingPObjectPropertyParams = new HashSet<string>(pObjectProperties.Except(availablePersistentObjectGlobalIdentifiers));

                // Order matters here: an undotted parameter names another class and matches only
                // if that class was added earlier in this loop.
                foreach (var mgmtClassInfo in ManagementClassInfo.GetClassList())
                {
                    if (mgmtClassInfo.excludeAutoSuggestion ||
                        (mgmtClassInfo.isSuperAdminOnly && !user.isSuperAdmin))
                        continue;

                    // Parameter sets are alternatives. Empty sets are skipped, and the first set
                    // that matches adds the class in lower case and ends the search for that
                    // class.
                    foreach (var parameterSet in mgmtClassInfo.requiredParams.Where(parameterSet => parameterSet.Count != 0))
                    {
                        var persistentObjectParams = new List<string>();
                        var match = true;
                        foreach (var param in parameterSet)
                        {
                            if (!param.Contains('.'))
                            {
                                if (!reportRecommendedClassList.Contains(param))
                                {
                                    match = false;
                                    break;
                                }
                            }
                            else
                            {
                                persistentObjectParams.Add(param);
                            }
                        }

                        // Matches only when every dotted parameter is in
                        // missingPObjectPropertyParams. With the example above, a set [a.y]
                        // matches and a set [a.x] does not.
                        if (match && !persistentObjectParams.Except(missingPObjectPropertyParams).Any())
                        {
                            reportRecommendedClassList.Add(mgmtClassInfo.className.ToLower());
                            break;
                        }
                    }
                }

                // The cache is checked and filled under separate locks, so two threads can compute
                // the same report. A second Add of the same key throws, the catch logs it, and the
                // computed set is still returned.
                lock (classCache)
                {
                    classCache.Add(reportId, reportRecommendedClassList);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return reportRecommendedClassList;
        }

        /// <summary>
        /// Depth-first closure: adds each name and every class reachable through
        /// ManagementClassInfo.ClassLinkedRef into the second set. That set serves as both the
        /// output and the visited set.
        /// </summary>
        public static void GetLinkedMgmtClassList(HashSet<String> managementClassNames, HashSet<String> updatedManagementClassNames)
        {
            foreach (var managementClass in managementClassNames)
            {
                GetLinkedMgmtClassList(managementClass, updatedManagementClassNames);
            }
        }

        public static void GetLinkedMgmtClassList(String managementClass, HashSet<String> updatedManagementClassNames)
        {
            // The visited check stops cycles among linked classes; names are stored and looked up
            // lower-cased.
            if (updatedManagementClassNames.Contains(managementClass.ToLower())) return;
            updatedManagementClassNames.Add(managementClass.ToLower());
            if (ManagementClassInfo.ClassLinkedRef.ContainsKey(managementClass.ToLower()))
            {
                foreach (var linkedClass in ManagementClassInfo.ClassLinkedRef[managementClass.ToLower()])
                {
                    GetLinkedMgmtClassList(linkedClass ,updatedManagementClassNames);
                }
            }
        }

        /// <summary>
        /// Resolves the attribute ids the action's management class needs from the report class
        /// type's properties, keyed by global identifier.
        /// </summary>
        public static List<int>? GetRequiredSourceAttributesForAction(int reportId, int actionId)
        {
            var mgmtFunctionInfo = ManagementFunctionInfo.Get(actionId);
            var report = ReportConfigCache.Get(reportId, 0L);
            var sourceProps = GlobalAttributeReference.Get(report.classType);

            return GetRequiredAttributesForClass(mgmtFunctionInfo.className, sourceProps);
        }

        /// <summary>
        /// Tries the class's parameter sets in order and returns the attribute ids of the first set
        /// that fully resolves. It returns null if none does, including when the class has no sets,
        /// and an empty set resolves to an empty list. Example: sets [[a.x, b.y], [a.x]] with
        /// sourceProps {a.x: 5} fail on b.y, then return [5].
        /// </summary>
        private static List<int>? GetRequiredAttributesForClass(string managementClass, Dictionary<string, int> sourceProps)
        {
            List<int>? attributeIds = null;
            var mgmtClassInfo = ManagementClassInfo.Get(managementClass);
            foreach (var parameterSet in mgmtClassInfo.requiredParams)
            {
                attributeIds = new List<int>();
                foreach (var param in parameterSet)
                {
                    // Undotted parameters name another class, whose own requirements are resolved
                    // recursively and appended, so ids may repeat.
                    if (!param.Contains('.'))
                    {
                        var attrs = GetRequiredAttributesForClass(param, sourceProps);
                        if (attrs != null)
                        {
                            attributeIds.AddRange(attrs);
                        }
                        else
                        {
                            attributeIds = null;
                            break;
                        }
                    }
                    else if (sourceProps.ContainsKey(param))
                        attributeIds.Add(sourceProps[param]);
                    else
                    {
                        attributeIds = null;
                        break;
                    }
                }

                if (attributeIds != null)
                {
                    break;
                }
            }

            return attributeIds;
        }


        public static int ManagementActionBoardId = 1000;
        /// <summary>
        /// Builds the action board of the service's configured action board, or returns null on an
        /// unexpected error. filter holds lower-cased class names to keep. recommendedClass is
        /// compared exactly, case included, against each function's class name.
        /// </summary>
        public static Board? getManagementActions(string? recommendedClass = null, HashSet<string>? filter = null, int serviceID = 0)
        {
            using DelegationContext? scopedContext = DelegatedItemCache.IsVirtualTenantImpersonation() ? DelegationContext.ReplaceFullAccessRoleId() : null;
            try
            {
                var boardId = MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(serviceID).actionBoardId;
                var resultBoard = new Board();
                var delegationContext = DelegationContext.GetCurrentContext();
                // Rights come from the impersonated technician when impersonation is set, and
                // otherwise from the caller.
                var user = delegationContext.impersonation.isSet ? AccountManager.GetTechnicianById(delegationContext.impersonation.accountId) : delegationContext.user;
                var isUnfiltered = recommendedClass == null && filter == null;
                // Super admins who are not impersonating and pass no filter get the shared board
                // object itself, not a copy. If that board is missing, an empty Board is returned.
                if (isUnfiltered && !delegationContext.impersonation.isSet && user.isSuperAdmin)
                {
                    if (ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId))
                        resultBoard = ReportBoard.ReportBoard.reportBoard[boardId];
                    else
                        Log.Info("Actions not available");
                }
                else
                {
                    if (isUnfiltered)
                    {
                        // Unfiltered requests reuse the board cached per user, service and the
                        // ManagementActions control, which is filled further down.
                        var managementActionBoardcache = DelegatedItemCache.GetData(user.id, serviceID, EssentialsDelegationControl.ManagementActions.id);
                        if (managementActionBoardcache != null)
                        {
                            return (Board)managementActionBoardcache;
                        }
                    }

                    resultBoard = ReportBoard.ReportBoard.reportBoard[boardId]?.GetCopyWithoutTabs();
                    var tabAccesor = new Dictionary<int, BoardTab>();
                    var categoryAccesor = new Dictionary<int, Dictionary<int, BoardCategory>>();

                    var conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Eq(nameof(BoardItem.boardId), boardId));
                    // Items come sorted by tab, category and sequence, so tabs, categories and
                    // actions are appended in that order.
                    var orders = new List<Order>
                     {
                        Order.Asc(nameof(BoardItem.tabId)),
                        Order.Asc(nameof(BoardItem.categoryId)),
                        Order.Asc(nameof(BoardItem.seqId))
                     };

                    var boardTab = new BoardTab();
                    var boardCategory = new BoardCategory();

                    var recommendedActionTabId = 0;
                    var maxFuctionEntries = 0;

                    foreach (BoardItem boardItem in Delegation.DelegationDependentItems.BoardItemsByRoles.FetchBoardItems(conjunction))
                    {
                        try
                        {
                            var mgmtFunctionInfo = ManagementFunctionInfo.Get(boardItem.id);
                            var lowLevelDelegationId = MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(serviceID).lowLevelDelegationId;
                            // This check uses the caller's super-admin flag but the effective
                            // user's role and delegation. Create actions are hidden from such
                            // users when they hold a full-access role and either have the
                            // low-level delegation or may skip group restriction.
                            if (!delegationContext.user.isSuperAdmin || delegationContext.impersonation.isSet)
                                if (mgmtFunctionInfo.functionType == FunctionTypes.Create)
                                {
                                    if (AccountManager.isUserAssignedWithFullAccessRole(user.id))
                                        if (DelegationRuleManager.UserHasDelegation(user.id, lowLevelDelegationId) || DelegationRuleManager.CanSkipGroupRestriction(user.id, lowLevelDelegationId, null))
                                            continue;
                                }

                            if (filter != null)
                            {
                                if (!filter.Contains(mgmtFunctionInfo.className.ToLower()))
                                    continue;
                            }

                            if (tabAccesor.ContainsKey(boardItem.tabId))
                                boardTab = tabAccesor[boardItem.tabId];
                            else
                            {
                                // Each tab is copied once without its categories, and later items
                                // reach it through tabAccesor.
                                boardTab = ReportBoard.ReportBoard.boardTab[boardItem.boardId][boardItem.tabId]?.GetCopyWithoutCategory();
                                resultBoard.tabs.Add(boardTab);
                                tabAccesor[boardItem.tabId] = boardTab;
                                // The copied tab's boardId is borrowed as a count of actions of
                                // the recommended class, then turned into a 0 or 1 flag after the
                                // loop.
                                boardTab.boardId = 0;
                                categoryAccesor[boardItem.tabId] = new Dictionary<int, BoardCategory>();
                            }

                            if (mgmtFunctionInfo.className == recommendedClass)
                            {
                                boardTab.boardId++;
                                // The strict comparison keeps the earlier tab on a tie. Example:
                                // tab 3 with two matching actions and tab 5 with three makes tab 5
                                // the recommended tab.
                                if (boardTab.boardId > maxFuctionEntries)
                                {
                                    maxFuctionEntries = boardTab.boardId;
                                    recommendedActionTabId = boardItem.tabId;
                                }
                            }

                            if (categoryAccesor[boardItem.tabId].ContainsKey(boardItem.categoryId))
                                boardCategory = categoryAccesor[boardItem.tabId][boardItem.categoryId];
                            else
                            {
                                // Each category is likewise copied once, without its submenu, per
                                // tab.
                                boardCategory = ReportBoard.ReportBoard.boardCategory[boardItem.boardId][boardItem.tabId][boardItem.categoryId]?.GetCopyWithoutSubMenu();
                                boardTab.categoryList.Add(boardCategory);
                                categoryAccesor[boardItem.tabId][boardItem.categoryId] = boardCategory;
                            }

                            // Records that the user may access this action.
                            DelegatedItemCache.AddAccessEntry(true, user.id, EssentialsDelegationControl.ManagementActions.id, boardItem.id);

                            boardCategory.subMenu.Add(boardItem);
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }

                    // Only unfiltered, unimpersonated results are cached. The cached board is the
                    // same object that is returned, and its tab flags stay 0 because
                    // recommendedClass is null here.
                    if (recommendedClass == null && filter == null && !delegationContext.impersonation.isSet)
                        DelegatedItemCache.AddData(user.id, serviceID, EssentialsDelegationControl.ManagementActions.id, resultBoard);

                    // A tab id of 0 also means no recommendation. Otherwise only the recommended
                    // tab gets boardId 1 and every other tab gets 0.
                    if (recommendedActionTabId != 0)
                    {
                        foreach (var tab in tabAccesor.Values)
                        {
                            tab.boardId = tab.tabId == recommendedActionTabId ? 1 : 0;
                        }
                    }
                }

                return resultBoard;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }



    }
}

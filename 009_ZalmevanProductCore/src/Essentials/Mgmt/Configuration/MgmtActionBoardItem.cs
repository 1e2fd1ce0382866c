/*
 * Registers management functions as items on the current product's action board, and builds
 * "backlink" virtual functions that open a linked management class on an object picked through a
 * persistent model. AddVirtualManagementActions only queues candidates in
 * ManagementObjectManager.VirtualManagementFunctionCache. LoadBacklinkingFunctions later drains
 * that queue through LoadVirtualManagementActions, which creates a negative-id mirror function, a
 * synthetic attribute and a recommended-action board item, and may place the function on the board
 * with a category from GetVirtualManagementCategoryId. Board items and categories are written both
 * to the in-memory ReportBoard caches and to the database. Each public method logs and swallows
 * its own exceptions, so a failure part way through leaves whatever was already written.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Configuration
{
    /// <summary>
    /// Holds no state of its own; every method reads and writes shared static caches such as
    /// ReportBoard.ReportBoard, ManagementFunctionInfo and ManagementObjectManager.
    /// </summary>
    public static class MgmtActionBoardItem
    {
        /// <summary>
        /// Builds a BoardItem whose id is the function id, with its tab taken from the function's
        /// class and its service from the board, then links the function's default reports as
        /// delegation dependents of that item.
        /// </summary>
        public static void InsertBoardItem(ManagementFunctionInfo managementFunctionInfo)
        {
            try
            {
                // The action board comes from the current microservice context, so a current
                // context must exist when this runs; otherwise the outer catch logs the failure.
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                var boardId = MicroserviceConfigCache.GetMicroserviceById(productId).actionBoardId;
                // When the board is not loaded in the cache, nothing is built or persisted.
                if (ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId))
                {
                    var classInfo = ManagementClassInfo.Get(managementFunctionInfo.className);
                    BoardItem boardItem = new BoardItem();
                    boardItem.boardId = boardId;
                    boardItem.name = managementFunctionInfo.displayName;
                    boardItem.id = managementFunctionInfo.functionId;
                    boardItem.type = (int)BoardItemType.MANAGEMENT_FUNCTION;
                    boardItem.icon = managementFunctionInfo.icon;
                    boardItem.tabId = classInfo.boardTabId;
                    boardItem.viewId = 0;
                    boardItem.categoryId = managementFunctionInfo.boardCategoryId;
                    boardItem.serviceId = ReportBoard.ReportBoard.reportBoard[boardItem.boardId].serviceId;
                    boardItem.seqId = managementFunctionInfo.seqId;

                    // The cache is updated before the database write; if the write throws, the
                    // item stays cached and only the outer catch logs it.
                    ReportBoard.ReportBoard.SetBoardItem(boardItem);
                    DBService.InsertIfUpdateFails(boardItem);
                    // A separate try means a failure while recording report dependents is logged
                    // without undoing the board item already saved.
                    try
                    {
                        // A set removes duplicates: if the model's main report and the function's
                        // default report are both 12, only one dependent is added.
                        HashSet<int> defaultReportIdList = new HashSet<int>();
                        // Virtual functions carry negated ids, so this branch applies only to
                        // ordinary functions with a positive id.
                        if (managementFunctionInfo.functionId > 0 && !classInfo.relatedPersistentModel.IsNullOrEmpty())
                        {
                            // A main report of 0 means the model has none.
                            if (PersistentModelInfo.Get(classInfo.relatedPersistentModel)?.mainReport != 0)
                                defaultReportIdList.Add(PersistentModelInfo.Get(classInfo.relatedPersistentModel).mainReport);
                        }
                        if (managementFunctionInfo.defaultReport != 0) defaultReportIdList.Add(managementFunctionInfo.defaultReport);
                        if (defaultReportIdList.Count > 0)
                        {
                            // Dependents are keyed by the board item id, which equals the function
                            // id.
                            var delegationDependentItems = Delegation.DelegationDependentItems.BoardItemDependentBuilder.CreateForDefault().ForSource(FeatureType.ACTION_BOARD_ITEM, boardItem.id).AddDependent(FeatureType.REPORT, defaultReportIdList);
                            delegationDependentItems.Persist();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Queues a function only when the data source of its first required parameter ends in a
        /// persistent model name with a known class link. For example "0,15,Order" yields "order"
        /// and is queued if a link exists, while "0,15,42" parses as an integer and is skipped. An
        /// empty requiredParams list throws and is logged.
        /// </summary>
        public static void AddVirtualManagementActions(ManagementFunctionInfo managementFunction)
        {
            try
            {
                var requiredParamName = managementFunction.requiredParams[0];
                var managementAttributes = ManagementObjectManager.GetInfo(requiredParamName);
                if (managementAttributes != null && !managementAttributes.managementDataSource.IsNullOrEmpty())
                {
                    var dataSourceIdOrPersistModel = managementAttributes.managementDataSource.Split(',').Last().Trim().ToLower();
                    var classInfo = ManagementClassInfo.Get(managementFunction.className);
                    if (!int.TryParse(dataSourceIdOrPersistModel, out _) && ManagementClassAndPersistentLinkCache.Get(dataSourceIdOrPersistModel) != null)
                        ManagementObjectManager.VirtualManagementFunctionCache.Add(managementFunction);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns the class's related persistent model, or else follows the class's single
        /// required parameter, taken as another class name, until a model is found. Names
        /// containing ':' end the search with null. So does any class whose requiredParams is not
        /// exactly one list holding exactly one non-empty name.
        /// </summary>
        public static string recursivePersistentModelFromClassName(string managementClassName)
        {
            try
            {
                if (managementClassName.Contains(':'))
                {
                    return null;
                }
                ManagementClassInfo ci = ManagementClassInfo.Get(managementClassName);
                if (ci.relatedPersistentModel.IsNullOrEmpty())
                {
                    if (ci.requiredParams != null && ci.requiredParams.Count == 1 && !ci.requiredParams[0].IsNullOrEmpty() &&
                        ci.requiredParams[0].Count == 1 && !ci.requiredParams[0][0].IsNullOrEmpty())
                    {
                        return recursivePersistentModelFromClassName(ci.requiredParams[0][0]);
                    }

                    return null;
                }
                return ci.relatedPersistentModel;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Creates or refreshes the virtual "backlink" counterpart of a queued function, together
        /// with a synthetic attribute whose picker selects an object of the function's persistent
        /// model. It registers both in the shared caches and adds a recommended action for the
        /// linked management class.
        /// </summary>
        public static void LoadVirtualManagementActions(ManagementFunctionInfo managementFunction)
        {
            try
            {
                var requiredParamName = managementFunction.requiredParams[0];
                var managementAttributes = ManagementObjectManager.GetInfo(requiredParamName);
                var classInfo = ManagementClassInfo.Get(managementFunction.className);
                // This is the same last-token parsing as in AddVirtualManagementActions; the token
                // finds the linked management class used as the virtual function's class.
                var dataSourceIdOrPersistModel = managementAttributes.managementDataSource.Split(',').Last().Trim().ToLower();
                var persistModel = classInfo.relatedPersistentModel;
                // Without a model, found directly or through the required-parameter chain, nothing
                // is registered.
                if (persistModel.IsNullOrEmpty())
                {
                    persistModel = recursivePersistentModelFromClassName(managementFunction.className);
                    if (persistModel.IsNullOrEmpty())
                    {
                        return;
                    }
                }
                PersistentModelInfo pm = PersistentModelInfo.Get(persistModel);
                var newAttribute = new Essentials.Configurations.Attributes.Attributes();
                // With itemNameSingular "Customer" and attribute name "owner", this yields
                // "VirtualCustomer.owner"; displayName stands in when the singular name is null.
                newAttribute.managementAttributeName = "Virtual" + (pm.itemNameSingular ?? pm.displayName) + "." + managementAttributes.managementAttributeName;
                newAttribute.attributeName = "Virtual." + managementAttributes.managementAttributeName;
                newAttribute.attributeDisplayName = "Select " + pm.itemNameSingular;
                newAttribute.managementInputType = "ps-ds-object-wrap";
                // This uses the same comma form whose last token AddVirtualManagementActions
                // parses: main report 7 and model "Customer" give "0,7,Customer".
                newAttribute.managementDataSource = 0 + "," + pm.mainReport + "," + persistModel;
                newAttribute.managementGlobalIdentifier = ("virtual." + managementAttributes.managementGlobalIdentifier);
                // Negating the source function id ties the attribute and the virtual function to
                // their source: function 25 gives attribute -25 and virtual function -25.
                newAttribute.attributeId = (-1 * managementFunction.functionId);
                newAttribute.managementDataType = typeof(System.Collections.Generic.List<object>);
                newAttribute.managementCanUpdate = true;
                newAttribute.managementAvoidAttributeInCSV = true;
                var virtualManagementFunction = new ManagementFunctionInfo();
                var virtualManagementCategoryId = 0;
                var hasBulkSupport = true;
                var wasPresent = false;
                // An already registered virtual function is reused and taken out of ItemsById,
                // keeping its board category and bulk flag. It is added back further down, or in
                // the early-return branch. A new one starts with category 0 and bulk support on.
                if (ManagementFunctionInfo.isFunctionPresent((-1) * managementFunction.functionId))
                {
                    virtualManagementFunction = ManagementFunctionInfo.Get((-1) * managementFunction.functionId);
                    ManagementFunctionInfo.ItemsById.Remove((-1) * managementFunction.functionId);
                    wasPresent = true;
                    virtualManagementCategoryId = virtualManagementFunction.boardCategoryId;
                    hasBulkSupport = virtualManagementFunction.hasBulkSupport;
                }

                managementFunction.CopyPropertiesIfDefault(virtualManagementFunction);
                // These identity fields are assigned after the property copy, so they override
                // whatever the copy set.
                virtualManagementFunction.functionId = (-1) * managementFunction.functionId;
                virtualManagementFunction.functionName = "backlink." + managementFunction.functionName;
                virtualManagementFunction.boardCategoryId = virtualManagementCategoryId;
                virtualManagementFunction.className = ManagementClassAndPersistentLinkCache.Get(dataSourceIdOrPersistModel).managementClassname;
                virtualManagementFunction.requiredParams = new List<string>() { newAttribute.managementGlobalIdentifier };
                virtualManagementFunction.supportedInputs = virtualManagementFunction.supportedInputs ?? new List<string>();
                virtualManagementFunction.supportedInputs.ConvertAll(s => s.Trim().ToLower());
                virtualManagementFunction.hasBulkSupport = hasBulkSupport;
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                var boardId = MicroserviceConfigCache.GetMicroserviceById(productId).actionBoardId;
                var classInfo2 = ManagementClassInfo.Get(virtualManagementFunction.className);
                var classInfo2PersistModel = PersistentModelInfo.Get(classInfo2.relatedPersistentModel);
                // Both dictionaries are replaced before SetManagementFunctionAttributeDetails
                // fills them, and the custom name found there for the new attribute replaces the
                // "Select ..." label.
                virtualManagementFunction.clientValueGetter = new Dictionary<string, List<string>>();
                virtualManagementFunction.customAttributeName = new Dictionary<string, string>();
                ManagementFunctionAttributes.SetManagementFunctionAttributeDetails(virtualManagementFunction);
                if (virtualManagementFunction.customAttributeName.ContainsKey(newAttribute.managementGlobalIdentifier))
                {
                    newAttribute.attributeDisplayName = virtualManagementFunction.customAttributeName[newAttribute.managementGlobalIdentifier];
                }
                // A category of -1 keeps the function off the board, but it is still registered in
                // the caches below.
                if (ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId) && virtualManagementFunction.boardCategoryId != -1)
                {
                    // Category 0 means no category of its own. The category is derived from the
                    // source function's category, and when that is also 0 the method returns
                    // early, so a new virtual function is not registered. An existing one is
                    // registered again before returning.
                    if (virtualManagementFunction.boardCategoryId == 0)
                    {
                        if (managementFunction.boardCategoryId == 0)
                        {
                            if (wasPresent) ManagementFunctionInfo.Add(virtualManagementFunction);
                            return;
                        }
                        virtualManagementFunction.boardCategoryId = GetVirtualManagementCategoryId(boardId, classInfo.boardTabId, managementFunction.boardCategoryId, classInfo2.boardTabId);
                    }
                    // The virtual function id is negative, so InsertBoardItem skips the
                    // main-report dependent and links only its defaultReport.
                    InsertBoardItem(virtualManagementFunction);
                }

                ManagementFunctionInfo.Add(virtualManagementFunction);
                newAttribute.managementFunction = virtualManagementFunction.functionName;
                // Existing entries are kept; an attribute already registered under the same id or
                // global identifier is not replaced.
                if (ManagementObjectManager.ItemsById.NotContainsKey(newAttribute.attributeId)) ManagementObjectManager.ItemsById[newAttribute.attributeId] = newAttribute;
                if (ManagementObjectManager.ItemsByGlobalId.NotContainsKey(newAttribute.managementGlobalIdentifier.ToString())) ManagementObjectManager.ItemsByGlobalId[newAttribute.managementGlobalIdentifier.ToString()] = newAttribute;
                BoardItem boardItem = new BoardItem();
                // This recommended action is keyed by the negated source attribute id, not by the
                // virtual function id.
                boardItem.id = managementAttributes.attributeId * -1;
                boardItem.fullName = classInfo.displayName + " " + managementFunction.functionName;
                boardItem.name = virtualManagementFunction.displayName;
                // The payload tells the client to render the synthetic attribute as a dynamic
                // object-picker property bound to the persistent model.
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["isDynamicProp"] = true;
                data["Persistence"] = persistModel;
                data["componentName"] = "droid-rvf/common/attribute-design/ps-ds-object-wrap";
                data["globalIdentifier"] = newAttribute.managementGlobalIdentifier;
                data["attributeSettings"] = new object();
                boardItem.data_json = data.ToJsonString();
                // Recommended actions are grouped by the linked management class; its list is
                // created the first time it is used.
                if (ManagementObjectManager.RecommendedActionsBymgmtClass.NotContainsKey(virtualManagementFunction.className))
                    ManagementObjectManager.RecommendedActionsBymgmtClass.Add(virtualManagementFunction.className, new List<BoardItem>());

                ManagementObjectManager.RecommendedActionsBymgmtClass[virtualManagementFunction.className].Add(boardItem);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Finds the category in the target tab that mirrors a category of the source tab. An
        /// explicit entry in the source category's "backlinkMap" wins. Otherwise the name "&lt;tab
        /// name&gt; &lt;category name&gt;" is searched from id 1000 upward: a category with that
        /// name is reused, and at the first free id a new one is created with the source's color,
        /// icon, size, service and board. For example, for tab "Sales" and category "Orders", with
        /// 1000 and 1001 taken by other names, "Sales Orders" is created as 1002.
        /// </summary>
        public static int GetVirtualManagementCategoryId(int boardId, int boardTabId, int boardCategoryId, int virtualBoardTabId)
        {
            // The lookups throw when the board, tab or category is missing, and the caller's catch
            // logs it.
            var originalBoardCategory = ReportBoard.ReportBoard.boardCategory[boardId][boardTabId][boardCategoryId];
            if (!originalBoardCategory.data_json.IsNullOrEmpty())
            {
                // The expected shape is {"backlinkMap":[{"tabId":3,"categoryId":1005}]}; an entry
                // without a "tabId" or "categoryId" key throws.
                var jsonObject = originalBoardCategory.data_json.DeserializeFromJson<Dictionary<string, List<Dictionary<string, int>>>>();
                if (jsonObject != null && jsonObject.ContainsKey("backlinkMap"))
                {
                    foreach (var itemBackLoink in jsonObject["backlinkMap"])
                    {
                        if (itemBackLoink["tabId"] == virtualBoardTabId)
                        {
                            return itemBackLoink["categoryId"];
                        }
                    }
                }
            }
            var boardTabName = ReportBoard.ReportBoard.boardTab[boardId][boardTabId].name;
            var categoryName = boardTabName + " " + originalBoardCategory.name;
            var categoryId = 1000;
            while (categoryId > 0)
            {
                if (ReportBoard.ReportBoard.boardCategory[boardId][virtualBoardTabId].ContainsKey(categoryId))
                {
                    if (categoryName == ReportBoard.ReportBoard.boardCategory[boardId][virtualBoardTabId][categoryId].name)
                        break;
                    categoryId++;
                }
                else
                {
                    // The new category goes into the cache and the database before its id is
                    // returned.
                    var boardCategory = new BoardCategory();
                    boardCategory.serviceId = originalBoardCategory.serviceId;
                    boardCategory.boardId = originalBoardCategory.boardId;
                    boardCategory.name = categoryName;
                    boardCategory.categoryId = categoryId;
                    boardCategory.color = originalBoardCategory.color;
                    boardCategory.icon = originalBoardCategory.icon;
                    boardCategory.tabId = virtualBoardTabId;
                    boardCategory.size = originalBoardCategory.size;
                    ReportBoard.ReportBoard.SetBoardCategory(boardCategory);
                    DBService.InsertIfUpdateFails(boardCategory);
                    break;
                }
            }

            return categoryId;
        }

        /// <summary>
        /// Runs after AddVirtualManagementActions has filled the queue. It processes each queued
        /// function, resets the queue and the function-attribute cache, and then deletes from the
        /// database and the caches every board category whose submenu is null or empty.
        /// </summary>
        public static void LoadBacklinkingFunctions()
        {
            try
            {
                foreach (var managementFunction in ManagementObjectManager.VirtualManagementFunctionCache)
                {
                    LoadVirtualManagementActions(managementFunction);
                }

                // Fresh instances replace both caches, so a later call starts from an empty queue.
                ManagementObjectManager.VirtualManagementFunctionCache = new List<ManagementFunctionInfo>();
                ManagementFunctionAttributes.MgmtFunctionAttributesCache = new Dictionary<int, Dictionary<string, ManagementFunctionAttributes>>();
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                var boardId = MicroserviceConfigCache.GetMicroserviceById(productId).actionBoardId;
                if (ReportBoard.ReportBoard.reportBoard.ContainsKey(boardId))
                {
                    // Categories are collected first and removed afterwards, because removing from
                    // categoryList while enumerating it would make the foreach throw.
                    List<BoardCategory> nonCategories = new List<BoardCategory>();
                    Board board = ReportBoard.ReportBoard.reportBoard[boardId];
                    foreach (BoardTab boardTab in board.tabs)
                    {
                        foreach (var boardCatg in boardTab.categoryList)
                        {
                            if (boardCatg.subMenu == null || boardCatg.subMenu.Count == 0)
                            {
                                nonCategories.Add(boardCatg);
                            }
                        }
                    }
                    foreach (var boardCategory in nonCategories)
                    {
                        // The match uses all four key fields, so only this one category row is
                        // deleted.
                        var criterion = NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq("boardId", boardCategory.boardId),
                         NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq("serviceId", boardCategory.serviceId),
                               NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.Eq("tabId", boardCategory.tabId),
                                                                    NHibernate.Criterion.Restrictions.Eq("categoryId", boardCategory.categoryId))));
                        DBService.DeleteDatabaseItems<BoardCategory>(criterion);
                        // The category is removed from each cached structure that holds it, so the
                        // caches agree with the database after the delete.
                        ReportBoard.ReportBoard.boardCategory[boardCategory.boardId][boardCategory.tabId].Remove(boardCategory.categoryId);
                        ReportBoard.ReportBoard.boardTab[boardCategory.boardId][boardCategory.tabId].categoryList.Remove(boardCategory);
                        ReportBoard.ReportBoard.reportBoard[boardId].tabs[boardCategory.tabId].categoryList.Remove(boardCategory);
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

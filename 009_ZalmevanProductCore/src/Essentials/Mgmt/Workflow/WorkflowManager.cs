/*
 * Manages the lifecycle of workflow profiles: creating, cloning, updating and deleting them, and
 * reading back their forms, input parameters and approval nodes. A static constructor scans for
 * action and node implementations into two shared type registries, which later code reads, for
 * example when turning a unit type into a node object. Creating or cloning a profile runs
 * PrePublishWorkflow, which allocates report ids, builds a report board from a template board and
 * attaches intra-source roles. Deletion reverses this by removing the layout, the roles, the
 * approval and dependency records, and the board. Most public entry points catch exceptions, log
 * them and return a sentinel such as -1, false, null or a partly filled result.
 */
namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DelegationControl = Zalmevan.ProductCore.Essentials.Delegation.DelegationControl;

public class WorkflowManager
{
    /// <summary>
    /// Registry of action implementations, keyed by full type name. It is filled by
    /// LoadActionClasses, whose indexer assignment lets a later type with the same full name
    /// replace an earlier one.
    /// </summary>
    public static Dictionary<string, Type> Actions = new Dictionary<string, Type>();

    /// <summary>
    /// Registry of workflow node implementations, keyed by each node's NodeType cast to int.
    /// GetNodeByType reads it to create fresh node instances.
    /// </summary>
    public static Dictionary<int, Type> WorkflowNode = new Dictionary<int, Type>();

    /// <summary>
    /// Id of the template board that PrepareReportBoard fetches in app context and then fills with
    /// per-workflow report ids.
    /// </summary>
    private const int appViewBoardId = 1001;

    /// <summary>
    /// Runs once, before the class is first used, so both registries are filled before any lookup.
    /// An exception from either loader leaves the type unusable for the rest of the process.
    /// </summary>
    static WorkflowManager()
    {
        LoadActionClasses();
        LoadNodeClasses();
    }

    /// <summary>
    /// Creates one instance of each IWorkflowNode implementation only to read its NodeType, so
    /// every implementation needs a parameterless constructor. Dictionary.Add throws if two
    /// implementations report the same NodeType.
    /// </summary>
    private static void LoadNodeClasses()
    {
        foreach (Type implementedClass in InterfaceUtil.GetImplementedClasses(
                     typeof(IWorkflowNode)))
        {
            IWorkflowNode mgmtWorkflowNode = (IWorkflowNode)Activator.CreateInstance(implementedClass);
            WorkflowNode.Add((int)mgmtWorkflowNode.NodeType, implementedClass);
        }
    }

    public static void Initialize()
    {
        // Pairs ApprovalUnit.CallbackHook with ApprovalUnit.OnApprovalCompletion in
        // ApprovalEngine. Unlike the registries, this is not done by the static constructor and
        // needs this explicit call.
        ApprovalEngine.Register(ApprovalUnit.CallbackHook, ApprovalUnit.OnApprovalCompletion);
    }

    public static void LoadActionClasses()
    {
        foreach (Type type in InterfaceUtil.GetImplementedClasses(
                     typeof(IManagementAction)))
        {
            Actions[type.FullName] = type;
        }
    }

    /// <summary>
    /// Prepares a profile before its first save. Clearing persistentModel and tableName means a
    /// clone does not keep the source's storage binding. It always returns true; failures surface
    /// only as exceptions.
    /// </summary>
    internal static bool InitialSetup(WorkflowProfile workflowProfile, bool isClone = false)
    {
        workflowProfile.persistentModel = workflowProfile.tableName = null;
        if (!isClone)
        {
            // A new workflow starts from a blank layout template with one level.
            workflowProfile.layoutId = ManagementObjectTemplateManager.CreateNewBlank("Level 1");
        }
        else
        {
            // A clone keeps the source's layout content but starts private, with no user-based
            // intra roles and zeroed execution statistics. Its layout is saved as a new template
            // because layoutInfo.profileId is reset to 0.
            workflowProfile.userBasedIntraRole = new Dictionary<long, List<int>>();
            workflowProfile.isPrivate = true;
            workflowProfile.isPublic = false;
            workflowProfile.isSelective = false;
            workflowProfile.totalTimeSaved = 0;
            workflowProfile.executedItemCount = 0;
            workflowProfile.layoutInfo.profileId = 0;
            workflowProfile.layoutId = ManagementObjectTemplateManager.Create(workflowProfile.layoutInfo,
                workflowProfile.layoutDetail);
        }

        workflowProfile.refreshLayoutInfo();
        // This runs for both branches, so a clone gets its own report ids and board rather than
        // sharing the source's.
        PrePublishWorkflow(workflowProfile);
        return true;
    }

    /// <summary>
    /// Return codes: the saved profileId on success, -2 when the access rule check fails, and -1
    /// when any exception is thrown, with the exception logged along with the profile JSON.
    /// </summary>
    public static int AddCustomWorkflow(WorkflowProfile workflowProfile)
    {
        try
        {
            // Only versions above 1 are access-checked. The check is skipped when the profile is
            // default and the current delegation context is system scope; otherwise
            // VerifyAccessRule must pass with level 2.
            if (workflowProfile.version > 1)
            {
                if ((!workflowProfile.isDefault || !DelegationContext.GetCurrentContext().isSystemScope) &&
                    !AccessRuleVerifier.VerifyAccessRule<WorkflowProfile>(workflowProfile, 2L))
                    return -2;
            }

            workflowProfile.Validate();
            // Passes !isDefault, so default profiles are updated with false and custom ones with
            // true.
            workflowProfile.UpdateComputedProperties(!workflowProfile.isDefault);
            if (!workflowProfile.isDraft)
            {
                // Schema discovery runs only for non-draft saves; drafts skip it.
                DataCollectionManager.SchemaFinding(workflowProfile);
            }

            // Only a brand-new first draft (version 0, draftId 1, no board yet) gets new report
            // ids and a new board. Any other profile with no board id inherits the board and
            // report ids of the stored profile. If no stored profile is found, the dereference
            // throws and the catch returns -1.
            if (workflowProfile is { version: 0, draftId: 1, reportBoardId: 0 })
                PrePublishWorkflow(workflowProfile);
            else if (workflowProfile.reportBoardId == 0)
            {
                WorkflowProfile existingProfile =
                    ConfigurationProfileInfo.Get<WorkflowProfile>(workflowProfile.profileId, true);
                workflowProfile.reportBoardId = existingProfile.reportBoardId;
                workflowProfile.inputReportId = existingProfile.inputReportId;
                workflowProfile.outputReportId = existingProfile.outputReportId;
            }

            DBService.Insert(workflowProfile,
                false);

            return workflowProfile.profileId;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, workflowProfile.ToJsonString() ?? "");
            return -1;
        }
    }

    /// <summary>
    /// Allocates the default input and output report ids and the batch report ids, builds the
    /// workflow's board and attaches intra-source roles. It returns the three ids as a dictionary.
    /// The order matters: PrepareReportBoard reads batchReportIds, inputReportId and
    /// outputReportId, so they must be assigned first. relatedViews is reset to null.
    /// </summary>
    public static object PrePublishWorkflow(WorkflowProfile workflowProfile)
    {

        // find report ids
        List<int> reportIds = DataCollectionManager.AllocateDefaultReportIdsForWorkflow();
        // Index 0 becomes the input report and index 1 the output report, so the allocator must
        // return at least two ids.
        workflowProfile.inputReportId = reportIds[0];
        workflowProfile.outputReportId = reportIds[1];
        workflowProfile.batchReportIds = DataCollectionManager.AllocateBatchReportIdsForWorkflow();
        workflowProfile.relatedViews = null;
        workflowProfile.reportBoardId = PrepareReportBoard(workflowProfile);
        var result = new Dictionary<string, object>
        {
            { "inputReportId", workflowProfile.inputReportId },
            { "outputReportId", workflowProfile.outputReportId },
            { "reportBoardId", workflowProfile.reportBoardId }
        };
        prepareIntraSourceRole(workflowProfile.profileId, workflowProfile.reportBoardId);
        return result;
    }

    /// <summary>
    /// Copies every internal intra-source role defined for workflow profiles onto this workflow.
    /// Each copy is filtered to the given board id and saved as non-internal and non-default.
    /// </summary>
    private static void prepareIntraSourceRole(int workflowProfileId, int reportBoardId)
    {
        // rule to include general workflow views of a particular workflow for all existing intra roles./
        ManagementProfileDetail filterSettings = new ManagementProfileDetail();
        // Delegation control 101 supplies the data-source type that the board-id rule is built
        // against.
        filterSettings.delegationId = 101;
        filterSettings.templateId = workflowProfileId;
        Type dataSource = DelegationManager.GetDelegationControl(filterSettings.delegationId).dataSource;

        // ReportRule.Create is generic over the data source, which is known only as a runtime
        // Type, so it is called through reflection.
        MethodInfo reportRuleCreateMethod = typeof(ReportRule).GetMethod(nameof(ReportRule.Create),
            BindingFlags.Public | BindingFlags.Static);
        ReportRule boardSearchRule =
            (ReportRule)GenericUtil.InvokeGenericMethod(reportRuleCreateMethod, dataSource, null, "boardId",
                Zalmevan.Common.Constants.ComparisonOperator.Equal, reportBoardId); // Cast to ReportRule
        // The rule is stored both as an object list and as its JSON form in filter.
        filterSettings._filterObj = new List<ReportRule> { boardSearchRule };
        filterSettings.filter = filterSettings._filterObj.ToJsonString();
        filterSettings.toInclude = true;
        List<IntraSourceRole> allIntraRoles = DBService.FetchDatabaseItems<IntraSourceRole>(
            Restrictions.And(Restrictions.Eq(nameof(IntraSourceRole.isInternal), true),
                Restrictions.Eq(nameof(IntraSourceRole.sourceProfileType), (int)Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.WorkflowProfile))).ToList();
        foreach (IntraSourceRole role in allIntraRoles)
        {
            // Each fetched role has its profileId reset to 0 and is pointed at the new workflow
            // before being passed to PreserveObject. Every role shares the same filterSettings
            // instance.
            role.profileId = 0;
            role.sourceProfileId = workflowProfileId;
            role.sourceRoleFilters = new List<ManagementProfileDetail> { filterSettings };
            role.isDefault = false;
            role.isInternal = false; // all roles created for future workflow will not be internal.
            ConfigurationProfileInfo.PreserveObject(role);
        }
    }

    /// <summary>
    /// Returns true only when the tampering check passes and the update is written. It returns
    /// false when the check fails, when a user tries to change an internal or default profile, or
    /// when an exception is logged.
    /// </summary>
    public static bool UpdateCustomWorkflow(WorkflowProfile workflowProfile, bool isSystemUpdate = false)
    {
        try
        {
            if (ConfigurationProfileInfo.VerifyDataTampering(workflowProfile, out WorkflowProfile existingProfile))
            {
                // System updates, such as execution statistics, may rewrite internal or default
                // profiles directly, skipping PrepareUpdate, Validate and schema discovery.
                if (isSystemUpdate && (existingProfile.isInternal || existingProfile.isDefault))
                {
                    DBService.Update(workflowProfile, true);
                    return true;
                }

                if (existingProfile.isInternal || existingProfile.isDefault)
                    return false;
                // PrepareUpdate merges from the stored profile only for user updates.
                if (!isSystemUpdate)
                    workflowProfile.PrepareUpdate(existingProfile);
                workflowProfile.Validate();
                workflowProfile.UpdateComputedProperties(true);
                // Schema discovery is skipped for drafts and for system updates.
                if (!workflowProfile.isDraft && !isSystemUpdate)
                {
                    DataCollectionManager.SchemaFinding(workflowProfile);
                }

                DBService.Update(workflowProfile, true);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, workflowProfile.ToJsonString() ?? "");
        }

        return false;
    }

    /// <summary>
    /// Always returns true; exceptions propagate. The layout template is deleted under the
    /// creator's delegation context. Everything else is removed only for non-draft profiles.
    /// </summary>
    public static bool DeleteDependencies(WorkflowProfile DeletedWorkflows)
    {
        Log.Info($"DeleteDependencies forms for {DeletedWorkflows.profileId}:{DeletedWorkflows.draftId}");
        using (DelegationContext.User(DeletedWorkflows.createdBy, true, true))
        {
            ConfigurationProfileInfo.Delete<ManagementObjectTemplate>(DeletedWorkflows.layoutId);
        }

        if (!DeletedWorkflows.isDraft)
        {
            Log.Info($"DeleteDependencies for {DeletedWorkflows.profileId}:{DeletedWorkflows.version}:{DeletedWorkflows.draftId}");
            WorkflowProfile finalProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(DeletedWorkflows.profileId);

            // DPM and ETL metadata are removed only when the deleted version is the current stored
            // version, so deleting an older version leaves them for the live one.
            if (DeletedWorkflows.version == finalProfile.version)
            {
                DataCollectionManager.DeleteDpmTiedtoWorkflow(DeletedWorkflows);
                DBService.DeleteDatabaseItems<EtlTableMetaDataInfo>(
                    Restrictions.Eq("workFlowId", DeletedWorkflows.profileId));
            }


            var intraRoles = DBService.FetchDatabaseItems<IntraSourceRole>(
                Restrictions.And(
                    Restrictions.Eq("sourceProfileId", DeletedWorkflows.profileId),
                    Restrictions.Eq("sourceProfileType", DeletedWorkflows.profileType)));

            // Skipped when there are no roles, so no In restriction is built from an empty id
            // list. The board items are deleted by the roles' ids while the roles still exist.
            if (intraRoles.Any())
                DBService.DeleteDatabaseItems<BoardItemsByRoles>(
                    Restrictions.And(
                        Restrictions.Eq("profileType", (int)BoardItemPartitionType.AllBoardItems),
                        Restrictions.In("profileId", intraRoles.Select(x => x.roleId).ToArray())));
            foreach (IntraSourceRole intraSourceRole in intraRoles)
            {
                intraSourceRole.DeleteDependencies(intraSourceRole);
            }
            // The roles are removed only after each has cleared its own dependencies in the loop
            // above.
            DBService.DeleteDatabaseItems<IntraSourceRole>(
                Restrictions.And(
                    Restrictions.Eq("sourceProfileId", DeletedWorkflows.profileId),
                    Restrictions.Eq("sourceProfileType", DeletedWorkflows.profileType)));
            DBService.DeleteDatabaseItems<ApprovalStatus>(Restrictions.Eq(nameof(ApprovalStatus.workflowId), DeletedWorkflows.profileId));
            DBService.DeleteDatabaseItems<ApprovalRequestsInfo>(Restrictions.Eq(nameof(ApprovalRequestsInfo.workflowId), DeletedWorkflows.profileId));
            DBService.DeleteDatabaseItems<DependencyInfo>(Restrictions.Eq(nameof(DependencyInfo.workflowId), DeletedWorkflows.profileId));
            
            // remove board
            int productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            // The board and its expanded and dependent item partitions are removed for the current
            // product.
            Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoard.Delete(
                DeletedWorkflows.reportBoardId, productId);
            ExpandedBoardItem.DeleteByBoardId(productId,
                DeletedWorkflows.reportBoardId);
            BoardItemsWithDependentItems.DeleteByBoardId(productId, DeletedWorkflows.reportBoardId, BoardItemPartitionType.AllBoardItems);
        }

        return true;
    }

    /// <summary>
    /// Adds one run's statistics through a system update, so internal or default profiles can also
    /// be updated. Integer division drops partial minutes: 150 seconds adds 2, and 59 seconds adds
    /// 0.
    /// </summary>
    public static void UpdateExecutionStat(int workflowId, int timeSaved, int executedItemCount)
    {
        var workFlow = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId);
        workFlow.totalTimeSaved += timeSaved / 60; // convert to minutes;
        workFlow.executedItemCount += executedItemCount;
        WorkflowManager.UpdateCustomWorkflow(workFlow, true);
    }

    /// <summary>
    /// Maps each required parameter name to the ids of the action nodes that need it. For example,
    /// nodes n1 and n2 that both require ticketId give {"ticketId": ["n1", "n2"]}. Only ActionUnit
    /// nodes are considered. An exception is logged and the entries gathered so far are returned.
    /// </summary>
    public static Dictionary<string, List<string>> GetInputParams(int workflowId)
    {
        Dictionary<string, List<string>> inputParams = new();
        try
        {
            WorkflowProfile workflowProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId);
            Dictionary<string, WorkflowNode> workflowNodes =
                workflowProfile.nodes_json.DeserializeFromJson<Dictionary<string, WorkflowNode>>();
            FunctionManager functionManager = new FunctionManager();
            foreach (var workflowNode in workflowNodes.Values)
            {
                if (workflowNode.workflowUnitType == (int)WorkflowUnitType.ActionUnit)
                {
                    var actionUnit = workflowNode.actionUnit;
                    ManagementFunctionInfo functionInfo =
                        ManagementFunctionInfo.Get(actionUnit.actionId);
                    // A node whose action definition is missing is logged and skipped, so one bad
                    // node does not stop the scan.
                    if (functionInfo == null)
                    {
                        Log.Error($"Action definition not found for ({workflowNode.id}) {actionUnit.actionId}");
                        continue;
                    }

                    ManagementClassInfo classInfo = ManagementClassInfo.Get(functionInfo.className);
                    // When the node has context parameters, they are checked against the action's
                    // class and the class name itself is listed as an input of the node.
                    if (actionUnit.contextParams.paramsList != null)
                    {
                        functionManager.VerifyClassObjectReference(classInfo,
                            actionUnit.contextParams.paramsList, new Dictionary<string, object>());
                        AddInputParam(inputParams, classInfo.className, workflowNode.id);
                    }

                    foreach (string requiredParam in functionInfo.requiredParams)
                    {
                        AddInputParam(inputParams, requiredParam, workflowNode.id);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "");
        }

        return inputParams;
    }

    /// <summary>
    /// Appends actionId to the list for paramToAdd, creating the list on first use. A node listed
    /// twice for one name appears twice.
    /// </summary>
    private static void AddInputParam(Dictionary<string, List<string>> inputParams, string paramToAdd, string actionId)
    {
        if (inputParams.NotContainsKey(paramToAdd))
            inputParams.Add(paramToAdd, new List<string>());
        inputParams[paramToAdd].Add(actionId);
    }

    /// <summary>
    /// Lazily yields each layout item's contextUniqueId in lower case, in layout order. An item
    /// without that key throws KeyNotFoundException while the caller enumerates.
    /// </summary>
    public static IEnumerable<string> GetRequiredGlobalIdentifiersForWorkflow(
        WorkflowProfile workflowProfile)
    {
        foreach (var boardItem in GetRequiredInputDetailsForWorkflow(workflowProfile))
        {
            var data = boardItem.data_json.DeserializeFromJson<Dictionary<string, object>>();
            yield return data["contextUniqueId"].ToString().ToLower();
        }
    }
    
    /// <summary>
    /// Flattens the layout in tab, then category, then item order. It runs lazily, so the layout is
    /// read when enumerated, not when called.
    /// </summary>
    public static IEnumerable<BoardItem> GetRequiredInputDetailsForWorkflow(WorkflowProfile workflowProfile)
    {
        foreach (var tooll in workflowProfile.layoutDetail.tabs)
        {
            foreach (var category in tooll.categoryList)
            {
                foreach (var boardItem in category.subMenu)
                {
                    yield return boardItem;
                }
            }
        }
    }

    /// <summary>
    /// Maps each global identifier registered for the persistent model to its attribute name,
    /// looked up by the referenced attribute id.
    /// </summary>
    public static Dictionary<string, string> GetAttributeIdtoNameMapping(string persistentModel)
    {
        Dictionary<string, string> attributeIdToName = new();
        foreach (var keyValuePair in GlobalAttributeReference.GetAll(persistentModel))
        {
            attributeIdToName.Add(keyValuePair.Key, AttributesCache
                .GetAttributeInfo(persistentModel!, keyValuePair.Value).attributeName);
        }

        return attributeIdToName;
    }

    /// <summary>
    /// Re-keys a value map from global identifiers to attribute names. Every key must be registered
    /// for the model, or the lookup throws. Two identifiers that resolve to the same attribute name
    /// make Add throw.
    /// </summary>
    public static Dictionary<string, object> ConvertGlobalIdValue_To_PropNameValue(
        Dictionary<string, object> globalIdToValue, string persistentModel)
    {
        Dictionary<string, object> propNameToValue = new();
        var globalIdAttRefs = GlobalAttributeReference.GetAll(persistentModel);
        foreach (var globalIdAndValue in globalIdToValue)
        {
            propNameToValue.Add(
                AttributesCache.GetAttributeInfo(persistentModel, globalIdAttRefs[globalIdAndValue.Key])
                    .attributeName, globalIdAndValue.Value);
        }

        return propNameToValue;
    }

    /// <summary>
    /// Entry point for a scheduled run, where parameters arrive as deserialized JSON: reportDetails
    /// and toUpdate must be JObjects and executedBy must be boxed as a long. Returns true after
    /// execution and false after logging any exception.
    /// </summary>
    public static object WorkflowScheduleCallBack(Dictionary<string, object> parameters)
    {
        try
        {
            ReportDetails reportDetails = ((JObject)parameters["reportDetails"]).ToObject<ReportDetails>();
            int workflowId = Convert.ToInt32(parameters["workflowId"]);
            bool executeWithDraft = (bool)parameters["executeWithDraft"];
            int versionId = Convert.ToInt32(parameters["versionId"]);
            // Schedule-related ETL entries for this batch are removed before execution starts.
            EtlTableMetaDataInfo.RemoveScheduleRelatedStuff(EtlTableMetaDataInfo.FindBatchId(reportDetails),
                workflowId);
            Dictionary<string, object> formToOverride =
                parameters["toUpdate"] != null
                    ? ((JObject)parameters["toUpdate"]).ToObject<Dictionary<string, object>>()
                    : null;
            WorkflowExecutor executor = new WorkflowExecutor(workflowId, versionId, executeWithDraft);
            long executedBy = (long)parameters["executedBy"];
            // Execution runs as the user who scheduled it.
            using (DelegationContext.User(executedBy, true, false))
            {
                // A draft run executes one override form, which may be null when toUpdate was
                // null, against the draft's persistent model type. A normal run executes from the
                // report details.
                if (executeWithDraft)
                {
                    Type persistentModelType =
                        ReportConfigCache.GetPersistentModelType(WorkflowProfile.Get(workflowId).persistentModel, true);
                    executor.Execute(persistentModelType, new List<Dictionary<string, object>> { formToOverride });
                }
                else
                {
                    executor.Execute(reportDetails);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "error while executing scheduled workflow");
            return false;
        }
    }

    /// <summary>
    /// Returns the workflow's board fetched in app context. It returns null when the profile is
    /// missing, has no board, or an exception is logged.
    /// </summary>
    internal static object GetWorkflowBoard(int profileId, bool includeDraft)
    {
        try
        {
            var workflowProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(profileId, includeDraft);
            if (workflowProfile != null && workflowProfile.reportBoardId > 0)
            {
                using (DelegationContext.App)
                {
                    return Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoard.Fetch(
                        workflowProfile.reportBoardId,
                        MicroserviceContext.GetCurrentContext().GetCurrentProductId());
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "error while executing scheduled workflow");
        }

        return null;
    }

    /// <summary>
    /// Builds the trigger form for a report from a JSON clone of the workflow layout, so the stored
    /// profile's layout is not changed. Returns null when the workflow is missing or on any
    /// exception, including an item with no globalIdentifier key.
    /// </summary>
    public static object GetFormsForReportTrigger(int reportId, int workflowId)
    {
        try
        {
            var persistentModel = ReportConfigCache.Get(reportId).persistentModel;
            WorkflowProfile workflowProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId);

            if (workflowProfile == null)
                return null;
            Board layoutDetail = workflowProfile.layoutDetail.CloneByJson();
            foreach (BoardTab tab in layoutDetail.tabs)
                foreach (BoardCategory category in tab.categoryList)
                    foreach (BoardItem boardItem in category.subMenu.ToList())
                    {
                        var data = boardItem.data_json.DeserializeFromJson<Dictionary<string, object>>();
                        var globalId = (data["globalIdentifier"]?.ToString() ?? "");
                        int attributeId = GlobalAttributeReference.GetAttributeId(persistentModel, globalId);
                        var defaultSetting = data.ContainsKey("defaultSettings") ? data["defaultSettings"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>() : new Dictionary<string, object>();
                        bool hasDynamicValueProp = defaultSetting.ContainsKey("dynamicValue") && MacroRegexHandler.HasMacroProp($"{defaultSetting["dynamicValue"]}");
                        // An explicit isExclude of false removes the item from the form.
                        if (defaultSetting.ContainsKey("isExclude") && false.Equals(defaultSetting["isExclude"]))
                        {
                            category.subMenu.Remove(boardItem);
                            continue;
                        }
                        // Items whose identifier has no attribute in the report's model and no
                        // macro dynamic value are kept unchanged.
                        if (attributeId <= 0 && !hasDynamicValueProp)
                        {
                            continue;
                        }

                        if (data.ContainsKey("defaultSettings"))
                        {
                            Dictionary<string, object> visibility = new Dictionary<string, object>();
                            if (defaultSetting.ContainsKey("visibility") && !$"{defaultSetting["visibility"]}".IsNullOrEmpty())
                            {
                                visibility = defaultSetting["visibility"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();

                                // An isExclude of true is cleared and, when a mandatory flag
                                // exists, it is forced on, so the field acts as included and
                                // required.
                                if (defaultSetting.ContainsKey("isExclude") && true.Equals(defaultSetting["isExclude"]))
                                {
                                    // It emulate behavior of included prop. eg. include org id in @accountfilter@ include organizationId
                                    defaultSetting["isExclude"] = null;
                                    if (visibility.ContainsKey("mandatory"))
                                    {
                                        visibility["mandatory"] = true;
                                    }
                                }
                            }

                            if (defaultSetting.ContainsKey("dynamicValue"))
                            {
                                // A literal dynamic value is replaced by the attribute id wrapped
                                // as a macro; attribute 42 becomes EncloseByMacroUnicode("42"). A
                                // value that is already a macro is kept and hides the field if a
                                // hidden flag exists.
                                if (!hasDynamicValueProp)
                                {
                                    string wrapWithDollar = MacroRegexHandler.EncloseByMacroUnicode($"{attributeId}");
                                    defaultSetting["dynamicValue"] = wrapWithDollar;
                                }
                                else if (visibility.ContainsKey("hidden"))
                                {
                                    visibility["hidden"] = true;
                                }
                            }

                            defaultSetting["visibility"] = visibility;
                            data["defaultSettings"] = defaultSetting;
                            boardItem.data_json = data.ToJsonString();
                            // data is cleared so data_json, which now carries the edited settings,
                            // is the only source.
                            boardItem.data = null;
                        }
                    }

            return new Dictionary<string, object>
            {
                { "templateInfo", workflowProfile.layoutInfo },
                { "templateDetails", layoutDetail }
            };
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "error in GetFormsForReportTrigger");
            return null;
        }
    }

    /// <summary>
    /// Checks only whether the license allows the Workflow feature. The workflow argument is not
    /// read.
    /// </summary>
    public static ApiResponse CanExecuteWorkflow(WorkflowProfile workflow)
    {
        ApiResponse apiResponse = new ApiResponse();
        try
        {
            var feature = FeatureNames.Workflow;
            if (!LicenseManagement.CheckIsFeatureAllowed(feature, ""))
            {
                return ApiResponse.Error("Workflow is Pro Edition, Please upgrade to excecute.");
            }

            Log.Info($"Either ProPlus-PACK/Trail is active, so no need to check workflow Restriction..");
            apiResponse = ApiResponse.Success();
        }
        catch (Exception e)
        {
            Log.Exception(e, null);
            apiResponse = ApiResponse.Error("Unexpected Error while checking access for workflow");
        }
        return apiResponse;
    }

    /// <summary>
    /// Maps each approval node's id to its display name. On error it returns the entries gathered
    /// so far.
    /// </summary>
    public static Dictionary<string, string> GetApprovalUnitTitle(int workflowId)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        try
        {
            WorkflowProfile workflowProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId);
            Dictionary<string, WorkflowNode> workflowNodes =
                workflowProfile.nodes_json.DeserializeFromJson<Dictionary<string, WorkflowNode>>();
            foreach (var workflowNode in workflowNodes.Values)
            {
                if (workflowNode.workflowUnitType == (int)WorkflowUnitType.ApprovalUnit)
                {
                    result[workflowNode.id] = workflowNode.name;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "");
        }

        return result;
    }
    
    /// <summary>
    /// Copies the template board in app context and stamps the current product and this workflow's
    /// report ids into fixed slots. Batch reports go to tab 1, categories 0 to 2, and input and
    /// output reports go to tab 3, categories 0 and 1. The template must have those slots and
    /// batchReportIds at least three entries, or indexing throws. Returns the new board id after
    /// inserting the dynamic board items.
    /// </summary>
    public static int PrepareReportBoard(WorkflowProfile workflowProfile)
    {
        Board view;
        view = new Board();
        view.createdBy = DelegationContext.GetCurrentContext().userId;
        using (DelegationContext.App)
        {
            view = Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoard.Fetch(appViewBoardId
                , ModulesEnum.Essentials);
        }

        view.serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
        view.tabs[1].categoryList[0].subMenu[0].id = workflowProfile.batchReportIds[0];
        view.tabs[1].categoryList[1].subMenu[0].id = workflowProfile.batchReportIds[1];
        view.tabs[1].categoryList[2].subMenu[0].id = workflowProfile.batchReportIds[2];
        view.tabs[3].categoryList[0].subMenu[0].id = workflowProfile.inputReportId;
        view.tabs[3].categoryList[1].subMenu[0].id = workflowProfile.outputReportId;
            
        var createdView = Zalmevan.ProductCore.Essentials.ReportBoard.ReportBoard.CreateOrUpdate(view, false);
        ExpandedBoardItem.InsertDynamicBoardItems(view.serviceId, view);
        BoardItemsWithDependentItems.InsertDynamicBoardItems(view.serviceId, view);
        Log.Info($"WorkflowBoard created {createdView.boardId}");
        return createdView.boardId;
    }

    /// <summary>
    /// Returns a new node instance for each call; a unit type with no registered implementation
    /// throws KeyNotFoundException.
    /// </summary>
    internal static IWorkflowNode GetNodeByType(WorkflowUnitType workflowUnitType)
    {
        Type implementedClass = WorkflowNode[(int)workflowUnitType];
        return (IWorkflowNode)Activator.CreateInstance(implementedClass)!;
    }
}

/*
 * Holds a workflow's node graph and input fields both as dictionaries and as JSON strings, and
 * keeps the two forms in step. Validate, UpdateComputedProperties and ReloadFromComputedProperties
 * copy between the dictionaries and the JSON. Get, GetUsingVersion and PrePublish rebuild the
 * dictionaries from JSON after loading. Insert, Update, DeleteDependencies and InitialSetup pass
 * the cast profile to WorkflowManager. ValidateLicenseMask maps each node to a licensing
 * sub-feature and combines bit masks. VerifyLowLevelAccess checks that the user may use the
 * workflow's product and that every action unit exists on that product's action board.
 */
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.MicroserviceManagement;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using Nodes = System.Collections.Generic.Dictionary<string, Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units.WorkflowNode>;
using Inputs = System.Collections.Generic.Dictionary<string, Zalmevan.ProductCore.Essentials.Mgmt.Input.InputFieldInfo>;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    public class WorkflowProfile : ConfigurationProfileInfo,IResourceManager
    {
        #region NHibernate Properties
        public virtual string entryPointId { get; set; }
        public virtual Dictionary<string, WorkflowNode> nodes { get; set; }
        public virtual Dictionary<string, InputFieldInfo> inputs { get; set; }

        /// <summary>
        /// JSON form of nodes. Validate always rewrites it from nodes, UpdateComputedProperties
        /// fills it only when it is null, and ReloadFromComputedProperties reads it back into
        /// nodes.
        /// </summary>
        public virtual string nodes_json { get; set; }
        public virtual string inputs_json { get; set; }
        public virtual string explainerText { get; set; }

        /// <summary>
        /// Set to nodes.Count by UpdateComputedProperties, so it counts dictionary entries, not
        /// nodes_json.
        /// </summary>
        public virtual int numberOfWorkflowUnits { get; set; }
        public virtual int numberOfWorkflowHierarchy { get; set; }
        public virtual int totalTimeSaved { get; set; }
        public virtual int executedItemCount { get; set; }

        public virtual int layoutId { get; set; }
        public virtual string persistentModel { get; set; }
        public virtual string tableName { get; set; }
        public virtual int inputReportId { get; set; }
        public virtual int outputReportId { get; set; }

        public virtual bool isStrictMode { get; set; }

        public virtual int reportBoardId { get; set; }

        public virtual Dictionary<string, int> relatedViews { get; set; }

        public virtual List<int> batchReportIds { get; set; }

        public virtual string mainContextNodeId { get; set; }

        public virtual string mainPurposeOfWorkflow { get; set; }

        public virtual int resourceType { get; set; }
        #endregion

        /// <summary>
        /// Cache behind layoutInfo, cleared by refreshLayoutInfo.
        /// </summary>
        private ManagementObjectTemplate _layoutInfo { get; set; }

        public virtual List<String> itemTypes { get; set; }

        /// <summary>
        /// Loaded lazily by layoutId under the app delegation context. A null result is not cached,
        /// so the next read fetches again.
        /// </summary>
        public virtual ManagementObjectTemplate layoutInfo
        {
            get
            {
                if (_layoutInfo == null)
                {
                    using (DelegationContext.App)
                    {
                        _layoutInfo = ConfigurationProfileInfo.Get<ManagementObjectTemplate>(layoutId);
                    }
                }
                return _layoutInfo;
            }
        }

        /// <summary>
        /// Both caches must be cleared together, because _layoutDetail is built from
        /// layoutInfo.detailsId and would otherwise outlive a changed layout.
        /// </summary>
        public virtual void refreshLayoutInfo()
        {
            _layoutDetail = null;
            _layoutInfo = null;
        }

        private Board _layoutDetail { get; set; }

        /// <summary>
        /// Reading this first triggers layoutInfo's lazy load, then fetches the board named by its
        /// detailsId and caches it until refreshLayoutInfo.
        /// </summary>
        public virtual Board layoutDetail
        {
            get
            {
                if (_layoutDetail == null)
                {
                    using (DelegationContext.App)
                    {
                        _layoutDetail = ReportBoard.ReportBoard.Fetch(layoutInfo.detailsId);
                    }
                }
                return _layoutDetail;
            }
        }
        /// <summary>
        /// Starting with empty dictionaries means a later Validate treats nodes as empty and
        /// deserializes nodes_json.
        /// </summary>
        public WorkflowProfile()
        {
            nodes = new Dictionary<string, WorkflowNode>();
            inputs = new Dictionary<string, InputFieldInfo>();
        }
        /// <summary>
        /// Each of these overrides casts obj, so passing anything other than a WorkflowProfile
        /// throws InvalidCastException before WorkflowManager is reached.
        /// </summary>
        public override object Update(object obj)
        {
            var workflow = (WorkflowProfile)obj;
            return WorkflowManager.UpdateCustomWorkflow(workflow);
        }

        public override object Insert(object obj)
        {
            var workflow = (WorkflowProfile)obj;
            return WorkflowManager.AddCustomWorkflow(workflow);
        }

        public override bool DeleteDependencies(object deletedObjects)
        {
            var workflow = (WorkflowProfile)deletedObjects;
            return WorkflowManager.DeleteDependencies(workflow);
        }

        public override bool InitialSetup(object obj, bool isClone)
        {
            var workflow = (WorkflowProfile)obj;
            return WorkflowManager.InitialSetup(workflow, isClone);
        }

        /// <summary>
        /// Returns the object unchanged; a workflow has no source dependency to update here.
        /// </summary>
        public override object UpdateSourceDependency(object obj)
        {
            return obj;
        }

        /// <summary>
        /// Always reports false, and no property is changed.
        /// </summary>
        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            return false;
        }

        public override void OnHoldSource(object obj, bool isOnHold = true)
        {
            var workflow = (WorkflowProfile)obj;
            
        }

        /// <summary>
        /// Builds two masks over all nodes. featureMask ORs the sub-feature bit of every unit type
        /// used, licensed or not. The license mask ORs availableInMask only for feature packs the
        /// current license provides, and each such pack adds one FeatureDetail. The results are
        /// stored on the workflow as well as returned. Any exception is logged and gives (0, null),
        /// leaving the workflow's mask fields untouched.
        /// </summary>
        public override (long, List<FeatureDetail>) ValidateLicenseMask(object obj)
        {
            try
            {
                long finalLicenseMask = 0;
                long featureMask = 0;
                var licenseDetails = new List<FeatureDetail>();
                var workflow = (WorkflowProfile)obj;
                // After this, nodes comes from nodes_json if it was empty, and each approval unit
                // has been verified.
                workflow.Validate(); // parse JSON meta property to the actual object
                if(workflow.nodes == null)
                {
                    return (0, null);
                }
                foreach (var node in workflow.nodes)
                {
                    // A unit type not matched below leaves this null. unitType.ToString() then
                    // throws, and the whole call ends in the catch with (0, null).
                    string unitType = null;
                    var unit_nodeType = (WorkflowUnitType)node.Value.workflowUnitType;

                    if (unit_nodeType == WorkflowUnitType.ActionUnit)
                    {
                        unitType = "action";
                    }
                    else if (unit_nodeType == WorkflowUnitType.ApprovalUnit)
                    {
                        // Only the first stage's approvers are counted. One stage with one
                        // assigned approver and no runtime approvers gives singleStageApproval.
                        // One stage with one assigned and one runtime approver (2), or any two
                        // stages, gives multiStageApproval. An empty stage list makes firstStage
                        // null and lands in the catch.
                        int stageConfigCount = node.Value.approvalUnit.approvalConfig.stageConfig.Count;
                        var firstStage = node.Value.approvalUnit.approvalConfig.stageConfig.FirstOrDefault();

                        int runtimeAndAssignedApproverCounts = firstStage.approvers.Count + firstStage.runtimeApproverList.Count;
                        //  One stage - one approver node; or one stage - multiApprover node with only
                        //  one user as approver

                        if (stageConfigCount == 1 && runtimeAndAssignedApproverCounts <= 1)
                            unitType = "singleStageApproval";
                        else
                            unitType = "multiStageApproval";
                    }
                    else if (unit_nodeType == WorkflowUnitType.ConditionUnit)
                    {
                        unitType = "conditionUnit";
                    }
                    else if (unit_nodeType == WorkflowUnitType.SwitchUnit)
                    {
                        unitType = "switchUnit";
                    }
                    else if (unit_nodeType == WorkflowUnitType.AiNode)
                    {
                      unitType = "aiNode";
                    }
                    else if (unit_nodeType == WorkflowUnitType.EmailUnit)
                    {
                        // Email nodes are parsed into their notify info so that advanced-content
                        // mails count as the separate advancedMailTemplate sub-feature.
                        var emailUnit = Notification.Config.Notify.GetNotifyInfo<EmailNotifyInfo>(node.Value.emailUnit);
                        unitType = "emailUnit";

                        if (emailUnit.MailContentType == MailContentType.Advanced)
                            unitType = "advancedMailTemplate";
                    }

                    var licenseDetail = new FeatureDetail();
                    // Looks up a key such as "workflow.switchUnit".
                    var pack =  LicenseManagement.GetFeaturePackFromGlobalFeatures("workflow" + "." + unitType);
                    var featureConfig = FeatureConfig.GetFeatureConfig("workflow")
                        .subFeaturesByName[unitType.ToString()];
                    featureMask |= featureConfig.bitMaskId;
                    // if pack is null, the product is not available
                    // in the current license.
                    if(pack != null)
                    {
                        finalLicenseMask = (finalLicenseMask | pack.availableInMask);
                        licenseDetail.PrepareFromFeaturePack(pack);
                        licenseDetails.Add(licenseDetail);
                    }
                }
                // Side effect: callers reading the workflow afterwards see the same values that
                // are returned.
                workflow.LicenseUsageData = licenseDetails;
                workflow.licenseMask = finalLicenseMask;
                workflow.featureMask = featureMask;
                return (finalLicenseMask, licenseDetails);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return (0, null);
            }
        }

        /// <summary>
        /// Clone maps to flag 8, Delete to 16, and any other action name, including null, to 1.
        /// </summary>
        public override bool verifyActionAccess(object sourceObj, string actionName)
        {
            long actionFlag = 1L;
            if (actionName == "Clone")
                actionFlag = 8L;
            else if (actionName == "Delete")
                actionFlag = 16L;

            if (!AccessRuleVerifier.VerifyAccessRule<WorkflowProfile>(sourceObj, actionFlag))
                return false;
            else
                return true;
        }

        /// <summary>
        /// nodes is rebuilt from JSON only when it is null or empty, so in-memory nodes take
        /// precedence. nodes_json is then rewritten from nodes so it reflects any changes made by
        /// approvalUnit.Verify().
        /// </summary>
        public virtual void Validate()
        {

            if (nodes == null || nodes.Count == 0)
                nodes = nodes_json
                    .DeserializeFromJson<Dictionary<string, WorkflowNode>>();
            foreach (var node in nodes.Values) 
            {
                if (node.approvalUnit != null)
                {
                    node.approvalUnit.Verify();
                }
            
            }

            nodes_json = nodes.ToNonNullJson();
        }

        /// <summary>
        /// The ?? operators keep existing JSON. If nodes_json is already set, edits to the nodes
        /// dictionary do not reach it here, while the unit count still follows the dictionary. With
        /// isCustomWorkflow true, the default, the profile is marked neither default nor internal.
        /// </summary>
        public virtual void UpdateComputedProperties(bool isCustomWorkflow = true)
        {
            nodes_json = nodes_json ?? nodes.ToNonNullJson();
            inputs_json = inputs_json ?? inputs.ToNonNullJson();
            numberOfWorkflowUnits = nodes.Count;

            if (isCustomWorkflow)
            {
                isDefault = false;
                isInternal = false;
            }
        }

        /// <summary>
        /// Overwrites both dictionaries unconditionally from JSON, discarding any unsaved in-memory
        /// edits.
        /// </summary>
        public virtual void ReloadFromComputedProperties()
        {
            nodes = nodes_json.DeserializeFromJson<Dictionary<string, WorkflowNode>>();
            inputs = inputs_json.DeserializeFromJson<Inputs>();
        }

        /// <summary>
        /// Loading fills the stored fields, and the dictionaries are then rebuilt from JSON before
        /// the profile is returned.
        /// </summary>
        public static WorkflowProfile Get(int workflowId)
        {
            var workflow = WorkflowProfile.Get<WorkflowProfile>(workflowId);
            workflow.ReloadFromComputedProperties();
            return workflow;
        }

        public static WorkflowProfile GetUsingVersion(int workflowId, int version)
        {
            var workflow = ConfigurationProfileInfo.GetByVersion<WorkflowProfile>(workflowId, version);
            workflow.ReloadFromComputedProperties();
            return workflow;
        }

        public static object PrePublish(int workflowId)
        {
            var workflow = ConfigurationProfileInfo.Get<WorkflowProfile>(workflowId, true);
            workflow.ReloadFromComputedProperties();
            return WorkflowManager.PrePublishWorkflow(workflow);
        }

        /// <summary>
        /// Same string as GetOutputDPM, converted from camel case to underscore case. For example,
        /// workflow 42 starts from the namespace plus ".DynamicWorkflowOut42".
        /// </summary>
        public static string GetOutputTableName(int workflowId)
        {
            return StringUtil.CamelCaseToUnderscroreCase(AutomatedDataCollection.Constants.DynamicClassesNamespace + ".DynamicWorkflowOut" + workflowId);
        }

        public static string GetOutputDPM(int workflowId)
        {
            return AutomatedDataCollection.Constants.DynamicClassesNamespace + ".DynamicWorkflowOut" + workflowId;
        }

        /// <summary>
        /// Input counterpart of GetOutputDPM, using "DynamicWorkflowIn" plus the id.
        /// </summary>
        public static string GetInputDPM(int workflowId)
        {
            return AutomatedDataCollection.Constants.DynamicClassesNamespace + ".DynamicWorkflowIn" + workflowId;
        }

        public override bool VerifyLowLevelAccess(object sourceObject, long userId)
        {
            try
            {
                var workflow = (WorkflowProfile)sourceObject;
                // Nodes are parsed here only when JSON exists, so that the empty-draft check below
                // sees the true node count.
                if ((workflow.nodes == null || workflow.nodes.Count == 0) && !string.IsNullOrEmpty(workflow.nodes_json))
                    workflow.nodes = workflow.nodes_json.DeserializeFromJson<Dictionary<string, WorkflowNode>>();
                // The latest draft version with no nodes grants access without any user or product
                // checks.
                if(workflow.isDraft && workflow.isLatestVersion && (workflow.nodes == null || workflow.nodes.Count == 0))
                {
                    return true;
                }
                // Checking for workflow node access
                using (DelegationContext.User(userId))
                {
                    // Checks run as the given user, and a super admin passes at once.
                    if (DelegationContext.GetCurrentContext().user.isSuperAdmin)
                        return true;
                    workflow.ReloadFromComputedProperties();
                    var actionIds = new HashSet<int>();
                    // A HashSet makes an action used by several nodes count once, which keeps this
                    // count comparable with the database row count below.
                    foreach (var node in workflow.nodes)
                    {
                        if (node.Value.workflowUnitType == (int)WorkflowUnitType.ActionUnit)
                        {
                            actionIds.Add(node.Value.actionUnit.actionId);
                        }
                    }

                    // properly filter actions at the time of creating workflow, with product context..
                    // can't simply get boardId and products id from workflow since its incorrect context values..
                    int serviceId = ConfigurationProfileServiceIdMap.GetProductIdForCPI(workflow.profileType, workflow.profileId).ServiceId;
                    // The service id comes from the profile's product map. If no microservice
                    // config exists for it, the current product context is used instead, and the
                    // user must be allowed that product.
                    var microservice = MicroserviceConfigCache.GetMicroserviceById(serviceId);
                    if (microservice == null)
                    {
                        serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                        microservice = MicroserviceConfigCache.GetMicroserviceById(serviceId);
                    }
                    if (!DelegationContext.GetCurrentContext().user.allowedProducts.Contains(serviceId))
                        return false;
                    int filteredActionCount = 0;


                    // Counts items on the product's action board that match the collected ids and
                    // the service.
                    using (MicroserviceContext.ForProduct(new int[] { serviceId }))
                    {
                        int reportBoardId = microservice.actionBoardId;
                        var c = new Conjunction();
                        c.Add(Restrictions.Eq("boardId", reportBoardId));
                        c.Add(Restrictions.In("id", actionIds.ToList()));
                        c.Add(Restrictions.Eq("serviceId", serviceId));

                        filteredActionCount = DBService.FetchDatabaseItems<BoardItem>(c).ToList().Count();
                    }
                    // Any action that is missing from that board or service makes the counts
                    // differ. For example, ids {5, 9} with only 5 found gives 1 against 2, so
                    // access is denied.
                    if (filteredActionCount != actionIds.Count())
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure during the check is logged and denies access.
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true whatever resourceInfo holds.
        /// </summary>
        public virtual object OnLimitExceededAsync(ResourceInfo resourceInfo)
        {
            return true;
        }
    }
}

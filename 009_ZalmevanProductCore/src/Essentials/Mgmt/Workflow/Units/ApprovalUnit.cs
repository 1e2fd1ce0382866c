/*
 * Models an approval step of a workflow and resumes the workflow when the approval finishes. Parse
 * reads the notification message and an approval configuration given as JSON, and stores that
 * configuration in the database while parsing. Verify checks every approver of every stage, and
 * the time-saved estimate grows with the number of stages. OnApprovalCompletion is the static
 * callback: it rebuilds the saved workflow execution state from the callback data, merges any
 * extra approval data into the item data, and resumes the executor under the workflow's product
 * and initiator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.ProductCore.Essentials.Approval.Config.ApprovalConfig;
using Zalmevan.ProductCore.Essentials.Approval.Config;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class ApprovalUnit : IWorkflowUnit
    {
        public static readonly int timeSaved = 300;
        public Zalmevan.ProductCore.Essentials.Approval.Config.ApprovalConfig approvalConfig;
        public bool sendUnifiedMail;
        public InputFieldInfo askEmailOptionRuntime;
        public string notificationMessage;
        public static string CallbackHook = typeof(ApprovalUnit).Namespace;
        public virtual Dictionary<string, string> outputParams { get; set; }
        public void Verify()
        {
            foreach (var stage in approvalConfig.stageConfig)
            {
                foreach (var approver in stage.approvers)
                {
                    approver.Verify();
                }
            }
        }
        public virtual int GetTimeToBeSaved()
        {
            // Scales with the stage count: three stages give 3 × 300 = 900.
            return approvalConfig.noOfStages * timeSaved;
        }
        public static void OnApprovalCompletion(ApprovalStatus approvalStatus, string callBackData, int response)
        {
            // Metadata has info on current workflow.
            WorkflowExecutionState metdata = callBackData.DeserializeFromJson<WorkflowExecutionState>();
            // Merges additional data into item data; for a key present in both, the additional
            // data value is kept.
            if (approvalStatus.additionalData != null) metdata.itemData = metdata.itemData.AddRange(approvalStatus.additionalData);

            // Both scopes stay open for the whole resume, so the executor runs for the stored
            // product as the initiating user; they close in reverse order afterwards.
            using (MicroserviceContext.ForProduct(metdata.mgmtTaskContext.productId))
            using (DelegationContext.User(metdata.mgmtTaskContext.initiatorId, true, true))
            {
                var engine = new WorkflowExecutor(metdata);

                // Only a response of 1 is passed as true; every other value is passed as false.
                engine.Resume(approvalStatus.approvalReqId, response == 1);
            }
        }
        public static ApprovalUnit Parse(Dictionary<string, object> props)
        {
            ApprovalUnit parsedObject = new ApprovalUnit();
            parsedObject.notificationMessage = props["notificationMessage"].ToString();
            // Both notificationMessage and approvalConfig are required; a missing key throws
            // KeyNotFoundException before anything is stored.
            string approvalConfigInfo = props["approvalConfig"].ToString();
            var deserializeApprovalConfig = approvalConfigInfo.DeserializeFromJson<ApprovalConfig>();
            parsedObject.approvalConfig = deserializeApprovalConfig;
            DBService.TryInsertOrUpdate(parsedObject.approvalConfig);
            return parsedObject;
        }
    }

}

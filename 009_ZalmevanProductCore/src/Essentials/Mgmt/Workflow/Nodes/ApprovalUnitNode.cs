/*
 * Starts an approval step of a workflow on a JSON clone of the node's approval unit.
 * Runtime-resolved approvers are added to each stage, and macros are filled in the stage and
 * overall notification messages. It then creates an approval request that carries the serialized
 * node state, the workflow and node ids, and a callback hook. The request id and a display line
 * naming the first stage's approvers are recorded on the current ManagementTaskContext. The node
 * returns Wait, which pauses the workflow at this node.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes
{
    public class ApprovalUnitNode : IWorkflowNode
    {
        public WorkflowUnitType NodeType => WorkflowUnitType.ApprovalUnit;

        public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
        {
            var parameterValue = flowContext.itemData;
            // The unit is cloned so the runtime approvers and filled messages added below are kept
            // off the node definition.
            var approvalUnit = node.approvalUnit.CloneByJson();
            var context = ManagementTaskContext.GetCurrentContext();
            var flowState = flowContext.GetNodeState();
            // The requester of the approval is the user of the current delegation context.
            var approver = new ApproverInfo(DelegationContext.GetCurrentContext().user.id);
            approvalUnit.Verify();

            var allParamValues = new Dictionary<string, object>();
            allParamValues = parameterValue.AddRange(ManagementTaskContext.GetCurrentContext().outputParamValues);

            // This default message is replaced by the list of missed sources when a stage cannot
            // resolve some runtime approvers; when several stages have misses, the last such stage
            // wins.
            var notificationMessage = "Request has been sent to the approver’s mailbox!";
            
            foreach(var stage in approvalUnit.approvalConfig.stageConfig)
            {
                List<string> missedSources = new List<string>();
                // Runtime approvers are resolved from the item data and appended to the stage's
                // fixed approvers, while sources that cannot be resolved are collected in
                // missedSources.
                var runtimeApprovers = flowContext.GetApprovers(stage.runtimeApproverList, parameterValue, missedSources);
                stage.approvers.AddRange(runtimeApprovers);

                if (missedSources != null && missedSources.Count > 0)
                {
                    notificationMessage = String.Join(", ", missedSources);
                }

                stage.notificationMessage = flowContext.GetDynamicValue(allParamValues.DeepCopy(), "approval",stage.notificationMessage)?.ToString();
            }

            // Every output parameter of the node's approval unit is mapped to this node's id
            // before it is passed with the request.
            node.approvalUnit.outputParams.Keys.ToList().ForEach(key => node.approvalUnit.outputParams[key] = node.id);
            approvalUnit.approvalConfig.notificationMessage = flowContext.GetDynamicValue(allParamValues.DeepCopy(), "approval", approvalUnit.approvalConfig.notificationMessage)?.ToString();

            // The node name is passed as the request name, or the workflow name when the node name
            // is null, together with the flow state the callback hook receives.
            var approvalReq = approvalUnit.approvalConfig.GenerateApprovalRequest(
                approver,
                node.name ?? flowContext.workflow.name,
                ApprovalUnit.CallbackHook,
                flowState.ToJsonString(),
                null,
                null,
                flowState.workflowId,
                node.id,
                node.approvalUnit.outputParams,
                flowContext.workflow.name);

            // A null request is recorded with Guid.Empty as its id.
            var approvalRequestId = approvalReq != null ? approvalReq.approvalReqId : Guid.Empty; 

            context.AddApprovalReq(approvalRequestId);
            
            var actionInfo = new Dictionary<string, object> 
            {
                { "approvalReqId", approvalRequestId }
            };

            context.UpdateSequenceDetails(actionInfo);
            
            // The display is built from the approvers of the first stage of the node definition,
            // so runtime approvers added only to the clone are not counted. For A and B it reads
            // "Approval sent to 2 approvers (A and B)". For A, B and C it reads "Approval sent to
            // 3 approvers (A, B...)". For A alone it reads "Approval sent to A.".
            if (node.approvalUnit != null && node.approvalUnit.approvalConfig != null && node.approvalUnit.approvalConfig.stageConfig?.Count > 0 && node.approvalUnit.approvalConfig.stageConfig[0].approvers?.Count > 0)
            {
                // we need to display Approval has been sent to two approvers, one approver, and third approver with other display none
                List<String>? approverList = node.approvalUnit?.approvalConfig?.stageConfig?[0]?.approvers?.Select(a => a.approverName).ToList();
                String approvalDisplay;
                if(approverList == null || approverList.Count()>=2){
                 approvalDisplay=  $"Approval sent to {approverList?.Count()} approvers ({(approverList !=null && approverList.Count() == 2?$"{approverList[0]} and {approverList[1]}":$"{approverList[0]}, {approverList[1]}...")})";
                }else{
                 approvalDisplay=  $"Approval sent to {approverList[0]}.";
                }
                context.updateDisplayInfo(approvalDisplay,node.id);

            }
            
            context.UpdateSuccess(new List<string> { $"{context.sequenceId}|{context.subSequenceId}" });
            context.UpdateExecutionMessage(notificationMessage);
            
            // Wait leaves the workflow paused here instead of moving on to a next node.
            return NodeResponse.Wait();
        }
    }
}

/*
 * Runs an action node of a workflow: it looks up the management function for the node's action id,
 * gathers input and output parameters from the executor's item data, runs that function through
 * the executor's function manager, and then either holds the workflow or continues to the node's
 * onSuccess target.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes
{
    public class ActionUnitNode : IWorkflowNode
    {
        public WorkflowUnitType NodeType => WorkflowUnitType.ActionUnit;

        public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
        {
            var action = node.actionUnit;
            var functionInfo = ManagementFunctionInfo.Get(action.actionId);
            var localItemData = flowContext.itemData.CloneByJson();
            var outputParameters = new Dictionary<string, object>();
            var inputParameters = new Dictionary<string, object>();
            var missingKeys = new List<string>();
            flowContext.GetCurrentSourceData(node, localItemData, inputParameters, outputParameters, missingKeys);
            if (missingKeys.Count > 0)
            {
                // Missing keys only put a warning on the node, e.g. "a, b not found."; the
                // function still runs.
                var msg = string.Join(", ", missingKeys) + " not found.";
                node.warningMessage = msg;
            }
            flowContext.GetDynamicValue(localItemData, " ", functionInfo.executionMessage, false);

            var ret = flowContext.GetFunctionManager().Execute(functionInfo.functionName, inputParameters, outputParameters, node.id , node);

            // Only strict nodes hold on a false result; otherwise a failed action still continues
            // to onSuccess.
            if (node.isStrictMode && !ret)
            {
                flowContext.PrepareHold();
                return NodeResponse.DoHold();
            }

            return NodeResponse.OnSuccessNode(node.onSuccess);
        }
    }
}

/*
 * Evaluates a condition step of a workflow and picks its branch. Each selected object is resolved
 * through GetDynamicUsersList against the item data, and its first source value is stored under
 * the object's id. The item data itself is added under "Custom Attributes" before the condition is
 * evaluated. True leads to onSuccess and false leads to onFailure. If any source could not be
 * resolved, the condition counts as false and its missed-source errors are recorded instead.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using ValueType = Zalmevan.ProductCore.Essentials.Mgmt.Input.ValueType;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes
{
    public class ConditionUnitNode : IWorkflowNode
    {
        public WorkflowUnitType NodeType => WorkflowUnitType.ConditionUnit;

        public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
        {
            var values = new Dictionary<string, object>();
            var context = ManagementTaskContext.GetCurrentContext();
            var missedSources = new List<string>();
            context.updateDisplayInfo(node.name,node.id);
            var parameterValue = flowContext.itemData;
            foreach (var key in node.conditionUnit.selectedObjectInfo)
            {
                foreach (var runTimeUserDetail in flowContext.GetDynamicUsersList(new List<RunTimeUserInfo> { key }, flowContext.itemData))
                {
                    if (runTimeUserDetail.SourceList != null && runTimeUserDetail.SourceList.Count > 0)
                    {
                        // Only the first source value of each resolved entry is used for
                        // evaluation.
                        values.Add(key.id, runTimeUserDetail.SourceList.First());
                    }
                    else
                    {
                        // An entry with neither a source value nor error text is skipped without
                        // being noted.
                        if (!runTimeUserDetail.errorDetail.IsNullOrEmpty())
                        {
                            missedSources.Add(runTimeUserDetail.errorDetail);
                        }
                    }
                }
            }

            values.Add("Custom Attributes", parameterValue);
            
            var payload = new Dictionary<string, object>();
            // With any missed source the && short-circuits, so Evaluate is never called and the
            // result is false.
            var conditionStatus = (missedSources == null || missedSources.Count <= 0) && node.conditionUnit.Evaluate(values);
            // The payload holds either the joined missed-source errors with an empty value, or the
            // boolean result of the evaluation.
            if (missedSources != null && missedSources.Count > 0)
            {
                string value = String.Join(", ", missedSources);
                payload["info"] = value;
                payload["value"] = "";
            }
            else
            {
                payload["value"] = conditionStatus;
            }

            context.AddTimeSaved(node.conditionUnit.GetTimeToBeSaved());
            
            // Both outcomes are recorded as a successful step with a matching message, and only
            // the next node differs between them.
            if (conditionStatus)
            {
                payload["message"] = "The conditional unit '"+node.name+"' evaluated the condition and found it to be 'True', so the corresponding action was executed.";
                context.UpdateSequenceDetails(payload);
                context.UpdateSuccess(new List<string> { $"{context.sequenceId}|{context.subSequenceId}" });
                return NodeResponse.OnSuccessNode(node.onSuccess);
            }
            else
            {
                payload["message"] = "The conditional unit '" + node.name + "' evaluated the condition and found it to be 'False', so the corresponding action was executed.";
                context.UpdateSequenceDetails(payload);
                context.UpdateSuccess(new List<string> { $"{context.sequenceId}|{context.subSequenceId}" });
                return NodeResponse.OnSuccessNode(node.onFailure);
            }
        }
    }
}

/*
 * Runs a switch node in a workflow. It reads the value named by the node's property, taking the
 * last '*'-separated segment, from the item data. If the item data lacks it and a selected object
 * is configured, the value comes from the first resolved object instead. The value is put into a
 * payload and passed to the switch unit's Evaluate. If neither source applies, the default case is
 * chosen without evaluation. In every branch the current sequence is marked successful and a
 * success response carries the chosen next node.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;

using System;
using System.Collections.Generic;
using System.Linq;

using ModulesEnum = Zalmevan.Configurations.Enums.ModulesEnum;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes
{
    public class SwitchUnitNode : IWorkflowNode
    {
        public WorkflowUnitType NodeType => WorkflowUnitType.SwitchUnit;
        public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
        {
           var itemData= flowContext.itemData;
            var switchUnit = node.switchUnit;
            var currentContext = ManagementTaskContext.GetCurrentContext();           
            // Example: "User*Department" gives lastKey "Department"; only this segment is looked
            // up.
            var keys = switchUnit.property.Split('*');
            var lastKey = keys.Last();
            var payload = new Dictionary<string,object>()
            {
                {"name", node.name},
                {"property", switchUnit.displayName},
            };

            string errorDetail = null;
            if (itemData.ContainsKey(keys.Last()))
            {
                payload = switchUnit.getValueWithType(itemData,payload,lastKey);
                currentContext.UpdateSuccess(new List<String>() { $"{currentContext.sequenceId}|{currentContext.subSequenceId}" });
                // errorDetail is still null on this path.
                return NodeResponse.OnSuccessNode(switchUnit.Evaluate(payload,errorDetail));
            }
            else if (node.switchUnit.selectedObjectInfo != null)
            {
                // Only the first resolved entry and its first source object are used.
                var users = flowContext.GetDynamicUsersList(new List<RunTimeUserInfo>() { node.switchUnit.selectedObjectInfo }, itemData);
                if (users.Any())
                {
                    var userInfo = users.First().SourceList;
                    if (userInfo.Any())
                    {
                        var currentObjectValues = userInfo.First();
                        lastKey = node.switchUnit.property.Split('*').Last();
                        
                        payload = switchUnit.GetValueWithTypeFromObject(currentObjectValues, lastKey,payload, node.switchUnit.selectedObjectInfo.className);
                    }
                    else
                    {
                        // With no source object, any error detail goes into the payload "info"
                        // entry and the execution message. If no users are resolved at all, the
                        // payload keeps only name and property.
                        if(!users.First().errorDetail.IsNullOrEmpty())
                        {
                            errorDetail = users.First().errorDetail;
                            payload["info"] = errorDetail;
                            var context = ManagementTaskContext.GetCurrentContext();
                            context.UpdateExecutionMessage(errorDetail);
                        }

                    }
                }
                currentContext.UpdateSuccess(new List<String>() { $"{currentContext.sequenceId}|{currentContext.subSequenceId}" });
                return NodeResponse.OnSuccessNode(switchUnit.Evaluate(payload,errorDetail));
            }
            else
            {
                // Reached only when the item data lacks the key and no selected object is
                // configured; the message is written to the sequence details.
                payload["message"] = $"The Switch Unit '{payload["name"]}' evaluated the Property '{payload["property"]}', but no matching case was found so the default case was executed.";
                ManagementTaskContext.GetCurrentContext().UpdateSequenceDetails(payload);
                currentContext.UpdateSuccess(new List<String>() { $"{currentContext.sequenceId}|{currentContext.subSequenceId}" });
                return NodeResponse.OnSuccessNode(switchUnit.defaultCase);
            }
        }
    }
}

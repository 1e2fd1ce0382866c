/*
 * Sends an email step of a workflow. It fills a SimpleEmailInfo from the email unit's inputs,
 * resolving runtime recipient lists, and hands it to a NotifyExecutor. It then fills macros in the
 * body and subject from the item data and earlier outputs, sends, and records the result. If a
 * recipient comes from a node whose action has a pending dependency, the step registers with the
 * dependency tracker and waits without sending. On a failed send, strict mode holds the workflow;
 * otherwise the flow continues to onSuccess with the error recorded.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes;

public class EmailUnitNode : IWorkflowNode
{
    public WorkflowUnitType NodeType => WorkflowUnitType.EmailUnit;

    public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
    {
        var parameterValue = flowContext.itemData;
        // The step works on a JSON clone so resolved recipient lists written into the inputs stay
        // off the node definition.
        var emailUnit = node.emailUnit.CloneByJson();
        
        var context = ManagementTaskContext.GetCurrentContext();
        context.UpdateProgress();

        // When notify is not enabled for this unit, nothing is sent, the error is recorded, and
        // the flow still moves on to onSuccess.
        if (!Notify.IsNotifyEnabled(emailUnit))
        {
            context.UpdateErrorMessage("Notify not enabled");
            return NodeResponse.OnSuccessNode(node.onSuccess);
        }
        
        string info = "";
        var simpleEmailNotifyInfo = new SimpleEmailInfo();
        
        foreach (var key in emailUnit.emailInput.Keys)
        {
            var attributesInfo = ManagementObjectManager.GetInfo(key.ToLower());
            InputFieldInfo value = emailUnit.emailInput[key];
            List<string> missedSources = new List<string>();
            // Only inputs whose attribute type is List<string> and whose paramData is set go
            // through runtime-user resolution.
            if (attributesInfo.managementDataType != null && Type.GetType(attributesInfo.managementDataType.ToString()) == typeof(List<string>) && !value.paramData.IsNullOrEmpty())
            {
                var runTimeInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(value.paramData);
                if (runTimeInfo.ContainsKey("runTimeUsers") && runTimeInfo["runTimeUsers"] != null)
                {
                    List<RunTimeUserInfo> userInfo = JsonConvert.DeserializeObject<List<RunTimeUserInfo>>(runTimeInfo["runTimeUsers"].ToString());
                    
                    List<String> mailList = new List<string>();
                    
                    var hasDependency = false;
                    List<String> dependency = new List<string>();

                    foreach (RunTimeUserInfo userInfoKey in userInfo)
                    {
                        // A user tied to a node is checked with CheckDependency on that node's
                        // action context params, and any returned node id is collected as a
                        // dependency.
                        if (userInfoKey.nodeId != null)
                        {
                            var nodeInfo = flowContext.GetNode(userInfoKey.nodeId);
                            var nodeId = flowContext.CheckDependency(nodeInfo.actionUnit.contextParams);
                            if (nodeId != null)
                            {
                                dependency.Add(nodeId);
                                hasDependency = true;
                            }
                        }

                        // Once a dependency is found, hasDependency stays true, so this user and
                        // every later user are not resolved into addresses.
                        if (!hasDependency)
                        {
                            List<String> tempList = flowContext.GetMailList(userInfoKey, parameterValue, missedSources);

                            if (tempList.Count > 0)
                                mailList.AddRange(tempList);
                        }
                    }

                    // The tracker receives the pending node ids, this node's id and the item data
                    // merged with earlier outputs, and the node returns Wait with onSuccess as its
                    // next node.
                    if (hasDependency)
                    {
                        flowContext.GetDependencyTracker().Verify(dependency, node.id, "EmailUnitNode", parameterValue.AddRange(ManagementTaskContext.GetCurrentContext().outputParamValues), new Dictionary<string, object>());
                        return NodeResponse.Wait(node.onSuccess);
                    }

                    // Addresses stored on the input are appended after the runtime ones, and the
                    // combined list replaces the input value.
                    if (value.value != null)
                        mailList.AddRange(JsonConvert.DeserializeObject<List<String>>(value.value.ToJsonString()));

                    value.value = mailList;
                }
            }

            // Missed sources are noted per input as "name : sources" lines that are later added to
            // the sequence details.
            if (missedSources != null && missedSources.Count > 0)
            {
                info = info + emailUnit.emailInput[key].name+" : \n "+String.Join(", ",missedSources) + " \n";
            }
            
            object attributeValue = value.value;
           
            // An empty input falls back to a value stored in the item data under nodeId|key,
            // converted to the attribute's type; if there is none, the property stays unset.
            if (attributeValue == null || attributeValue.ToString().IsNullOrEmpty())
            {
                var manualId = node.id + "|"+ key;

                if (parameterValue.ContainsKey(manualId))
                {
                    dynamic manualAttributeValue = parameterValue[manualId];
                    manualAttributeValue = ManagementObjectManager.ConvertPropertyToType(key, manualAttributeValue);
                    // The input's name must match a property of SimpleEmailInfo, which is set by
                    // reflection.
                    var manualEmailProperty = simpleEmailNotifyInfo.GetType().GetProperty(emailUnit.emailInput[key].name);
                    manualEmailProperty.SetValue(simpleEmailNotifyInfo, manualAttributeValue);
                }
            }
            else
            {
                var property = simpleEmailNotifyInfo.GetType().GetProperty(emailUnit.emailInput[key].name);
                property.SetValue(simpleEmailNotifyInfo, attributeValue);
            }
        }

        var notifyManager = new NotifyExecutor(emailUnit, new InternalTaskExecutionLogInfo());
        var emailNotification = notifyManager.GetNotifyObject<EmailNotifyInfo>();
        emailNotification.UpdateBasedOnSimpleEmailInfo(simpleEmailNotifyInfo);
        
        // Macros are taken from the body plus the subject, or from the advanced template content
        // when it is not null, and only those macro ids are looked up.
        string combinedTemplateMessage = emailNotification.GetContent().Body?.ToString() + emailNotification.GetContent().Subject?.ToString();
        string advanceTemplateContentString = emailNotification.GetAdvancedTemplateContentsString();
        
        if (advanceTemplateContentString!=null)
        {
            combinedTemplateMessage = advanceTemplateContentString;
        }
        
        List<string> macroList = MacroRegexHandler.getAllMacroListFromString(combinedTemplateMessage);
        
        var allParamValues = new Dictionary<string, Object>();
        allParamValues = parameterValue.AddRange(ManagementTaskContext.GetCurrentContext().outputParamValues);
        
        // The same source values fill the body, the subject, and the template content, the last
        // with HTML escaping turned on.
        Dictionary<string, object> sourceValues = flowContext.GetSourceListFromIds(macroList, true, allParamValues);
        emailNotification.SetBodyContent(EmailTemplateHandler.DynamicContentChange(emailNotification.GetContent().Body, sourceValues));
        emailNotification.SetSubject(flowContext.GetDynamicValue(sourceValues, "email", emailNotification.GetContent().Subject, false)?.ToString() ?? "");

        emailNotification.SetTemplateContent(new EmailTemplateRequest()
        {
            ObjectValues = sourceValues,
            needEscapeHtml = true
        });
        
        notifyManager.Execute();
        EmailMessageResponse notifyResponse = notifyManager.GetOutputResponse<EmailMessageResponse>();
        EmailMetaData metaData = notifyManager.GetNotifyObject<EmailNotifyInfo>().GetMetaData();
        
        // With fewer than two recipients the display shows the first address. With more, it shows
        // the count and the comma-joined list, e.g. "Mailed to 3 recipients (a,b,c)".
        context.updateDisplayInfo(metaData.To.Count < 2 ? "Mailed to " + metaData.To.FirstOrDefault() : $"Mailed to {metaData.To.Count} recipients ({string.Join(",", metaData.To)}) ",
            node.id);
        
        var sequenceDetails = new Dictionary<string, object>{{ "emailMetaData", metaData }};
        
        if (!info.IsNullOrEmpty())
            sequenceDetails["info"] = info;
        
        context.UpdateSequenceDetails(sequenceDetails);
        
        // A successful send records response 1, the status message and success, while a failed
        // send records the status message as an error.
        if (notifyResponse.IsSuccessfullExecution)
        {
            context.UpdateSequenceResponse(1);
            context.UpdateExecutionMessage(notifyResponse.StatusMessage);
            context.UpdateSuccess(new List<string>{$"{context.sequenceId}|{context.subSequenceId}"});
        }
        else
        {
            context.UpdateErrorMessage(notifyResponse.StatusMessage);
            // In strict mode a failed send prepares a hold and holds the workflow instead of
            // continuing to onSuccess.
            if (node.isStrictMode)
            {
                flowContext.PrepareHold();
                return NodeResponse.DoHold();
            }
        }
        
        return NodeResponse.OnSuccessNode(node.onSuccess);
    }
}

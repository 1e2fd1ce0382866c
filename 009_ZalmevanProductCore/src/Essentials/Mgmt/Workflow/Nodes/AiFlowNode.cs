/*
 * Runs an AI step of a workflow. It first checks the AI usage limit, then turns each configured AI
 * input into a property of an AiNodeInfo and builds a prompt config from it. It calls the response
 * API and stores the reply in the item data under the node's output key. Dynamic and runtime
 * inputs are resolved against the item data merged with the output parameters of the current
 * ManagementTaskContext. The result is reported on that context before control passes to the
 * node's onSuccess branch.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.AI.MgmtActions;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Newtonsoft.Json;
using ValueType = Zalmevan.ProductCore.Essentials.Mgmt.Input.ValueType;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Nodes;

public class AiFlowNode : IWorkflowNode
{
    public WorkflowUnitType NodeType => WorkflowUnitType.AiNode;

    public NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node)
    {
        AiNode aiNode = node.aiNode;
        
        // When the AI usage limit is reached, the node stops here with an error that names the
        // limit from the resource record, and nothing is recorded on the task context.
        if (!IntelligentSqlComposer.CheckLimitAvailable())
        {
            ResourceInfo resource = ResourceManager.Get(typeof(IntelligentSqlComposer).FullName, 0, 0);
            String errorMessage = $"You have reached the AI service execution limit of {resource.limitUsage}, " +
                                  $"Please contact {Zalmevan.Configurations.WebSiteLink.supportEmail}";
            return NodeResponse.UpdateError(errorMessage);
        }
        
        Dictionary<string, object> parameterValue = flowContext.itemData;
        
        ManagementTaskContext context = ManagementTaskContext.GetCurrentContext();
        context.AddTimeSaved(aiNode.GetTimeToBeSaved());
        Dictionary<string, object> allParamValues = new Dictionary<string, object>();
        allParamValues = parameterValue.AddRange(ManagementTaskContext.GetCurrentContext().outputParamValues);
        
        // There are two holders: aiNodeInfo collects each attribute's default value and
        // aiNodeInfoAdvance collects the value configured on the node, and the choice between them
        // is made after the loop.
        AiNodeInfo aiNodeInfo = new AiNodeInfo();
        AiNodeInfo aiNodeInfoAdvance = new AiNodeInfo();
        
        foreach (var key in aiNode.aiInput.Keys)
        {
            var attributesInfo = ManagementObjectManager.GetInfo(key);
            // The input key maps to an attribute whose name must match an AiNodeInfo property, and
            // that property is set by reflection on both holders.
            var info = aiNodeInfo.GetType().GetProperty(attributesInfo.attributeName);
            
            Object defaultValue = attributesInfo.GetDefaultValueFromAttributeSettings();
            dynamic typeConversion = ManagementObjectManager.ConvertPropertyToType(key, defaultValue);
            
            info.SetValue(aiNodeInfo, typeConversion);
            
            // An id of the form nodeId|key, e.g. "n7|prompt", identifies this input when its
            // source or macros are resolved.
            var id = node.id + "|"+ key;
            dynamic value = aiNode.aiInput[key].value;
            // Static keeps the stored value. Dynamic fills the template found in paramData's
            // defaultSettings.dynamicValue. Runtime fetches the value from its source and then
            // fills any macros in it. Any other value type keeps the stored value.
            if (aiNode.aiInput[key].valueType == ValueType.Static)
            {
                value = aiNode.aiInput[key].value;
            }
            else if (aiNode.aiInput[key].valueType == ValueType.Dynamic)
            {
                string contentParam = aiNode.aiInput[key].paramData;
                var parentParam = JsonConvert.DeserializeObject<Dictionary<string, object>>(contentParam);

                // If paramData has no non-empty defaultSettings, or those settings have no
                // dynamicValue, the stored value is kept unchanged.
                if (parentParam.ContainsKey("defaultSettings") && parentParam["defaultSettings"] != null
                        && !parentParam["defaultSettings"].ToString().IsNullOrEmpty())
                {
                    var defaultSetting = JsonConvert.DeserializeObject<Dictionary<string, object>>(parentParam["defaultSettings"].ToString());
                    if (defaultSetting.ContainsKey("dynamicValue"))
                    {
                        value = defaultSetting["dynamicValue"];
                        value = flowContext.GetDynamicValue(allParamValues.DeepCopy(), id, value, true)?.ToString();  
                    }
                }
            }
            else if (aiNode.aiInput[key].valueType == ValueType.Runtime)
            {
                value = flowContext.GetValueFromSource(allParamValues, id, 0);
                value = flowContext.GetDynamicValue(allParamValues.DeepCopy(), id, value, true)?.ToString();  
            }
            
            // Every resolved value is converted to the attribute's type before it is set on the
            // configured holder.
            value = ManagementObjectManager.ConvertPropertyToType(key, value);
            var promptKey = aiNodeInfo.GetType().GetProperty(attributesInfo.attributeName);
            promptKey.SetValue(aiNodeInfoAdvance, value);
        }
        // In advance mode all configured inputs replace the defaults. Otherwise only the prompt
        // comes from the node, and response format, system prompt and temperature keep their
        // defaults.
        if (node.aiNode.isAdvanceMode)
        {
            aiNodeInfo = aiNodeInfoAdvance;
        }
        else
        {
            aiNodeInfo.PromptKey = aiNodeInfoAdvance.PromptKey;
        }
        
        GetResponse.PromptConfig config = new GetResponse.PromptConfig();
        // The prompt is capped at 1000 characters, so a 1200-character prompt sends only its first
        // 1000 characters, and a null prompt stays null.
        config.Prompt = aiNodeInfo.PromptKey?.Length > 1000 ? aiNodeInfo.PromptKey.Substring(0, 1000) : aiNodeInfo.PromptKey;
        config.ResponseFormat = aiNodeInfo.ResponseFormat;
        config.SystemPrompt = aiNodeInfo.SystemPrompt;
        config.Temperature = aiNodeInfo.Temperature;
        
        // Newlines in the reply become spaces so the stored text is a single line, and a null
        // reply stays null.
        string response = GetResponse.GetResponseFromApi(config)?.Replace('\n', ' ');
        
        // The reply is stored under nodeId|outputParams in the item data so later nodes can
        // reference it.
        var outputParams = node.id + "|" + aiNode.outputParams;
        parameterValue[outputParams] = response;
        
        context.UpdateSequenceResponse(1);
        context.UpdateExecutionMessage(response);
        context.UpdateSuccess(new List<string>{ $"{context.sequenceId}|{context.subSequenceId}" });
        return NodeResponse.OnSuccessNode(node.onSuccess);
    }
}

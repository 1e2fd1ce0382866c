/*
 * Holds the settings of an AI step in a workflow: its input fields, an output parameter string and
 * an advanced-mode flag, with a fixed time-saved estimate of 200. AiNodeInfo separately groups a
 * prompt key, temperature, response format, system prompt and result, with its strings starting as
 * empty rather than null.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class AiNode : IWorkflowUnit
    {
        public static readonly int timeSaved = 200;
        public virtual string outputParams { get; set; }
        public virtual bool isAdvanceMode { get; set; } = false;
        public virtual Dictionary<string, InputFieldInfo> aiInput { get; set; }
        public int GetTimeToBeSaved()
        {
            return timeSaved;
        }
    }
    public class AiNodeInfo
    {
        public virtual string PromptKey { get; set; } = string.Empty;
        public virtual double Temperature { get; set; }
        public virtual string ResponseFormat { get; set; } = string.Empty;
        public virtual string SystemPrompt { get; set; } = string.Empty;
        public virtual string PromptResult { get; set; } = string.Empty;
    }
}

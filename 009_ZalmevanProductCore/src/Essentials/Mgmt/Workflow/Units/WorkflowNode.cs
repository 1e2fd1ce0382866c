/*
 * Holds one node of a workflow: its identity, the ids of the nodes it can lead to, and a slot for
 * each kind of unit. ActionUnitNode reads actionUnit, continues to onSuccess, holds on a failed
 * action when isStrictMode is set, and stores warningMessage when input keys are missing.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Newtonsoft.Json;
using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    public class WorkflowNode
    {
        public virtual string id { get; set; }

        public virtual string name { get; set; }

        public virtual string description { get; set; }

        public virtual int workflowUnitType { get; set; }

        public virtual string onSuccess { get; set; }

        public virtual string onFailure { get; set; }

        public virtual bool isStrictMode { get; set; }

        public virtual string hintText { get; set; }

        public virtual string nextNode { get; set; }

        public virtual string warningMessage { get; set; }

        public virtual ActionUnit actionUnit { get; set; }

        public virtual ConditionUnit conditionUnit { get; set; }
        public virtual SwitchUnit switchUnit { get; set; }

        public virtual ApprovalUnit approvalUnit { get; set; }
        public virtual EmailUnit emailUnit { get; set; }
        public virtual AiNode aiNode { get; set; }

      
    }
}

using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    /// <summary>
    /// Returns the node handler for a unit type.
    /// </summary>
    interface IWorkflowNodeFactory
    {
        public IWorkflowNode GetNode(WorkflowUnitType nodeType);
    }
}

using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;


namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    /// <summary>
    /// Workflow node handler for one unit type.
    /// </summary>
    public interface IWorkflowNode
    {
        public WorkflowUnitType NodeType { get; }

        NodeResponse Execute(WorkflowExecutor flowContext, WorkflowNode node);
    }
}

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units
{
    /// <summary>
    /// Unit that reports a time value to be saved.
    /// </summary>
    public interface IWorkflowUnit
    {
        public int GetTimeToBeSaved();
    }
}

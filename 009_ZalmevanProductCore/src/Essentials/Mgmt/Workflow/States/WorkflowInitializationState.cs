/*
 * Bundles what a held workflow needs to restart: the executor's report details, a
 * WorkflowExecutionState taken from the executor (current node, item data, ids, version and task
 * context), and the input data source's state.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using MessagePack;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States
{
    /// <summary>
    /// Holds essential information for workflow initialization.
    /// </summary>
    internal class WorkflowInitializationState
    {
        public ReportDetails reportDetails;
        public WorkflowExecutionState executionState;
        public InputDataSourceState inputDataSourceState;
        
        public WorkflowInitializationState()
        {  
        }

        /// <summary>
        /// Captures all three parts from the executor and data source at construction; the
        /// parameterless constructor leaves them null.
        /// </summary>
        public WorkflowInitializationState(WorkflowExecutor workflowExecutor, InputDataSource inputDataSource)
        {
            reportDetails = workflowExecutor.reportDetails;
            executionState = new WorkflowExecutionState(workflowExecutor);
            inputDataSourceState = inputDataSource.GetState();
            
        }

        
    }
}

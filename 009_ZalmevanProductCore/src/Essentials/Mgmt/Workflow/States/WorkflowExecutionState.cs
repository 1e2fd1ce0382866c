using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using MessagePack;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States
{
    /// <summary>
    /// Holds workflow node execution details encompassing all essential aspects necessary to halt
    /// and resume the execution process from where it was left off.
    /// </summary>
    public class WorkflowExecutionState
    {
        /// <summary>
        /// Snapshot of the task context so a resumed run sees the same context values.
        /// </summary>
        public ManagementTaskContextState mgmtTaskContext;
        public Dictionary<string, object> itemData;
        public string nodeId;
        public int workflowId;
        public int taskId;
        public int version;
        public WorkflowExecutionState()
        {
        }
        /// <summary>
        /// Must be built on the thread running the workflow, since the context and taskId come from
        /// the current task context.
        /// </summary>
        public WorkflowExecutionState(WorkflowExecutor workflowExecutor)
        {
            mgmtTaskContext = ManagementTaskContextState.GetState();
            itemData = workflowExecutor.itemData;
            nodeId = workflowExecutor.executingNodeId;
            workflowId = workflowExecutor.workflowId;
            // Version is kept so a resumed run can be checked against the workflow definition it
            // began with.
            version = workflowExecutor.version;
            taskId = TaskContext.GetCurrent().taskId;
        }
    }
}

/*
 * Holds a report id, an action id, any received update data, and state taken from an input data
 * source and from the management task context. The task-context part can be re-read later through
 * GetUpdatedState.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    class ManagementActionInitializationState
    {
        public int reportId;
        public int actionId;            
        public Dictionary<string, object>? updateDataReceived;
        public InputDataSourceState? inputDataSourceState;
        public ManagementTaskContextState mgmtTaskContext;

        public ManagementActionInitializationState()
        {
        }

        /// <summary>
        /// inputDataSource must be non-null, because GetState is called on it directly.
        /// </summary>
        public ManagementActionInitializationState(int reportId, int actionId, 
                                        Dictionary<string, object>? updateDataReceived, InputDataSource inputDataSource)
        {
            this.reportId = reportId;
            this.actionId = actionId;
            this.updateDataReceived = updateDataReceived;
            this.inputDataSourceState = inputDataSource.GetState();            
            this.mgmtTaskContext = ManagementTaskContextState.GetState();
        }

        /// <summary>
        /// Re-reads the task context through the static GetState and returns this same instance,
        /// leaving the other fields untouched.
        /// </summary>
        public ManagementActionInitializationState GetUpdatedState()
        {
            this.mgmtTaskContext = ManagementTaskContextState.GetState();
            return this;
        }

      
    }
}

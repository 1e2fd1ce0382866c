/*
 * Holds one workflow's table settings as public fields: its id, its report ids, its table name and
 * its persistent model name.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    public class WorkflowTableConfigs
    {
        public int workFlowId;
        public List<int> workFlowReportIds;
        public string workFlowTableName;
        public string workFlowPersistentModel;
    }
}

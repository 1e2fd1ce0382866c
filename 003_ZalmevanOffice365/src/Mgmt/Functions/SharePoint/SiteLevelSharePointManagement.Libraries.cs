using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    public partial class SiteLevelSharePointManagement
    {
        const int DocumentLibraryTemplate = 101;

        /// <summary>
        /// Queues the list management function on functionManager once for every visible document
        /// library of the site, each as its own sub-sequence, and puts the summary message on the
        /// calling action. FinalExecute of functionManager runs them when this function executes.
        /// </summary>
        void TriggerFunctionManger(string functionName, Dictionary<string, object> propertiesToBeUpdated, string message)
        {
            int sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId ?? default, subSequenceId = ManagementTaskContext.GetCurrentContext()?.subSequenceId ?? default;

            ListCollection lists = getterClientContext.Web.Lists;
            getterClientContext.Load(lists);
            getterClientContext.ExecuteQuery();

            foreach (List library in lists.Where(list => list.BaseTemplate == DocumentLibraryTemplate && !list.Hidden))
            {
                Dictionary<string, object> sourceData = new Dictionary<string, object>
                {
                    { "tenantmgmt_0", new Dictionary<string, object> { { "o365.tenant:id", tenantId } } },
                    { "o365.spoweb:url", siteUrl },
                    { "o365.spolist:title", library.Title }
                };
                functionManager.Execute(functionName, sourceData, new Dictionary<string, object>(propertiesToBeUpdated), "0", null, false, true, 0);
            }

            ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, message, ActionExecutionStatus.EXECUTED);
        }
    }
}

/*
 * Fetches a tenant's conditional access policies from the Graph beta endpoint and reports the
 * outcome through the task context captured when the instance is built. The static entry point
 * creates an instance and runs the collection, catching anything thrown along the way. Collection
 * starts the task and opens new partitions for two tables before it fetches. It drops the old
 * partitions, refreshes a group count and finishes with the policy count only when the fetch
 * returns a list. A null list or an exception finishes the task as an error and leaves the old
 * partitions in place.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.Azure
{
    public class ConditionalAccessPolicyDataRetriever
    {
        readonly int tenantId;
        private TaskInfo taskInfo;

        private ConditionalAccessPolicyDataRetriever(int TenantId)
        {
            tenantId = TenantId;
            // Read once here; Start and Finish in the collection act on this captured task.
            taskInfo = TaskContext.GetCurrent() ;
        }

        public static void GetConditionalAccessPolicies(int tenantId)
        {
            try
            {
                ConditionalAccessPolicyDataRetriever aadDataRetriever = new ConditionalAccessPolicyDataRetriever(tenantId);
                aadDataRetriever.CollectConditionalAccessPolicy(tenantId);
            }
            catch (Exception e)
            {
                // Collection catches its own failures, so this mainly covers errors raised while
                // constructing the instance.
                Log.Error($"Exception occurred in collecting Conditional Access Policies data :{e.GetBaseException()}");
            }
        }

        private void CollectConditionalAccessPolicy(int tenantId)
        {
            try
            {
                taskInfo.Start();

                // New partitions are opened before fetching, and old ones are dropped only after a
                // non-null result.
                MultiTenantTableManager.CreateNewPartition<ConditionalAccessPolicies>(tenantId);
                MultiTenantTableManager.CreateNewPartition<ConditionalAccessPoliciesByCategory>(tenantId);

                List<ConditionalAccessPolicies> policyList = GraphDataCollector.CollectData<ConditionalAccessPolicies>
                    (tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "identity/conditionalAccess/policies");
                if (policyList != null)
                {
                    MultiTenantTableManager.DeleteOldPartition<ConditionalAccessPoliciesByCategory>(tenantId);
                    MultiTenantTableManager.DeleteOldPartition<ConditionalAccessPolicies>(tenantId);
                    Group.UpdateCAPolicyCount(tenantId);
                    // A successful run reports the number of policies returned, which may be zero.
                    taskInfo.Finish(new TaskResult(true, policyList.Count));
                }
                else taskInfo.Finish(TaskResult.Error);
            }
            catch (System.Net.WebException)
            {
                // Network failures are logged at info level, not as errors, but still finish the
                // task as failed.
                Log.Info("Network Issue occurred");
                taskInfo.Finish(TaskResult.Error);
            }
            catch (Exception e)
            {
                taskInfo.Finish(TaskResult.Error);
                Log.Error($"Exception occurred in collecting Conditional Access Policy data :{e.GetBaseException()}");
            }
        }

    }
}

/*
 * Copies one tenant's BitLocker recovery keys from Microsoft Graph into a fresh table partition,
 * reporting progress through the task current at construction. It lists key ids first, then
 * fetches each key with its own request selecting the key field. The old partition is deleted only
 * after every fetch returns. An exception marks the task as failed and skips that deletion, so the
 * previous partition stays.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Devices
{
    using Zalmevan.Common.Utils;
    using Zalmevan.Office365.Operations.Reporting;
    using Zalmevan.Office365.Util;
    using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
    using System;
    using System.Collections.Generic;
    using Zalmevan.Office365.Operations.Graph;

    public class BitlockerDataCollector
    {
        private string endpoint;
        private Dictionary<string, string> headers = new Dictionary<string, string> { { "User-Agent", "Zalmevan" } };

        public int tenantId;

        private TaskInfo taskInfo;

        public BitlockerDataCollector(int tenantId)
        {
            this.tenantId = tenantId;
            endpoint = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "informationProtection/bitlocker/recoveryKeys";
            // The task is captured when the collector is built, so construction must happen inside
            // the running task's context.
            taskInfo = TaskContext.GetCurrent();         
        }

        public static void collect(int tenantId)
        {
            var collector  = new BitlockerDataCollector(tenantId);
            collector.collectBitlockerInfo();
        }

        public void collectBitlockerInfo()
        {
            try
            {

                taskInfo.Start();
                Log.Info($"T:{tenantId} Collecting Bilocker Info...");
                taskInfo.UpdateClients("Started Sync...");
                MultiTenantTableManager.CreateNewPartition<Bitlocker>(tenantId);
                // Each listed id costs one more Graph request, so sync time grows with the number
                // of keys.
                foreach(var key in ExceptionUtil.Try(()=>GraphDataCollector.CollectDataEnumerable<BitlockerId>(tenantId, endpoint, headers)))
                {
                    string requestUrl = $"{endpoint}/{key.id}?$select=key";
                    GraphDataCollector.CollectData<Bitlocker>(tenantId, requestUrl, null, null, true, headers);
                }
                MultiTenantTableManager.DeleteOldPartition<Bitlocker>(tenantId);
                taskInfo.Finish(new TaskResult(true, -99));
            }
            catch (Exception ex)
            {
                taskInfo.Finish(TaskResult.Error);
                Log.Error($"T:{tenantId} Bitlocker Data Sync Exception Occured .. {ex.GetBaseException()}");
                Log.Exception(ex);
            }

        }
    }   
}

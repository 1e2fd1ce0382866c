/*
 * Starts per-service data collection for a tenant on a thread-pool task and returns at once. Each
 * entry point first runs the service's own collector and then, in the same task, the Microsoft
 * Graph usage-report collection for the matching SyncType. The Graph step therefore starts only
 * after the first collector returns.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Reporter
{
    public class SyncManager
    {
        public static void SharePoint(int tenantId)
        {
            // The task is not awaited, so an exception thrown inside it is never seen by the
            // caller.
            Task.Run(() =>
            {
                Office365.SharePoint.Operations.Reporting.DataCollector.Start(1, true);
                UsageReportingDataCollector(tenantId, SyncType.spo);
            });
        }

        public static void Exchanage(int tenantId)
        {
            Task.Run(() =>
            {
                ReportingWebService.DataCollector.Start(1, RwsCategory.Exchange, 0);
                UsageReportingDataCollector(tenantId, SyncType.exch);
            });
        }

        private static void UsageReportingDataCollector(int tenantId, SyncType syncType)
        {
            MicrosoftGraph.UsageReportingDataCollector.CollectByCategory(tenantId, syncType);
        }
    }
}

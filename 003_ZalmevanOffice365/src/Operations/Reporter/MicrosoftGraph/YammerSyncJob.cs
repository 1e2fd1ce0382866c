/*
 * Runs Yammer usage-report collection (SyncType.yammer) as a periodic task. Scheduling and access
 * checks reuse the shared AzureSyncJob and AutoReportUpdater delegates, CanStart defers to
 * UsageReportingDataCollector.CanStart for this type, and Start collects the same category.
 */
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    /*
     * Real-time backup job for Yammer related Usage reporting data.
     */
    public class YammerSyncJob : IPeriodicTask
    {
        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return AutoReportUpdater.GetNextSyncTime;
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            return UsageReportingDataCollector.CanStart<YammerSyncJob>(tenantId, SyncType.yammer, taskData);
        }

        /// <summary>
        /// Start forwards only tenantId and the category; taskData is left unused.
        /// </summary>
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            UsageReportingDataCollector.CollectByCategory(tenantId, SyncType.yammer);
        }
    }
}

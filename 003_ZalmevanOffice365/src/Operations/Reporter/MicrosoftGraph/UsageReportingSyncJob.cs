/*
 * Schedules usage-report collection for a tenant. CanStart hands tenantId 0 to TenantInfo.Start,
 * stops when the tenant's AdvancedReporting flag is false, and otherwise queues all modules
 * through UsageReportingDataCollector. Start looks for stored UsageReport profile settings; when
 * any exist and the concealed-name check reports that names became visible, it runs a full sync,
 * and in every other case a regular Collect.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph
{
    public class UsageReportingSyncJob : IPeriodicTask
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
            // A tenantId of 0 is not looked up as a tenant here; it goes to TenantInfo.Start with
            // the current executor and the task data.
            if (tenantId == 0)
            {
                return TenantInfo.Start<UsageReportingSyncJob>(TaskContext.GetCurrent().executedBy, taskData);
            }

            TaskResult result = new TaskResult();

            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

            // collect the data only if advanced reporting is enabled
            if (tenantInfo.AdvancedReporting == false)
            {
                Log.Info($"Skipping UsageReporting data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }

            UsageReportingDataCollector.QueueAllModules(tenantId, TaskContext.GetCurrent().executedBy);
            result.isSuccess = true;
            return result;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            string groupName = "UsageReport";
            int moduleId = 1;
            Int64 profileId = (Int64)tenantId;
            int profileType = (int)ProfileTypeTenantManager.profileType;

            // Matches rows for group UsageReport, module 1, this tenant as a 64-bit profile id and
            // the tenant-manager profile type; at most 1000 rows are fetched, and only whether any
            // exist is used.
            var criteria = Restrictions.Eq("groupName", groupName ?? "") && Restrictions.Eq("profileId", profileId) && Restrictions.Eq("moduleId", moduleId) && Restrictions.Eq("profileType", profileType);
            var reportSettings = DBService.FetchDatabaseItems<ProfileSettingsCache>(criteria, null, 1000).ToList();

            if (reportSettings != null && reportSettings.Count != 0)
            {
                UsageReportingSettings usageReportingSettings = new UsageReportingSettings(tenantId);
                if (usageReportingSettings.VerifyDisplayConcealedNameChanges())
                {
                    // Returning here keeps the regular Collect from also running after a full
                    // sync.
                    UsageReportingDataCollector.FullSync(tenantId);
                    return;
                }
  
            }

             UsageReportingDataCollector.Collect(tenantId);

        }
    }
}

/*
 * Runs the Exchange report collection every half hour through Quartz and the periodic task
 * framework. The static constructor schedules the job the first time the type is used. Each
 * firing's Execute hands the run to TaskManager with tenant 0. CanStart gates a run on Outlook
 * access and the tenant's advanced reporting flag, and Start only calls DataCollector for the
 * Exchange category, with no stats step afterwards.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Npgsql;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class EmailSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "Zalmevan.Office365.Operations.Reporter.ReportingWebService.EmailSyncJob";
        private static string groupName = "firstGroup";
        /// <summary>
        /// Guards against scheduling twice; a failed attempt leaves it false so Initialize can be
        /// retried.
        /// </summary>
        private static bool IsInitialized = false;

        static EmailSyncJob()
        {
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    // Fires at second 0 of minutes 5 and 35 of each hour, once every thirty
                    // minutes.
                    trigger = SchedulerUtil.PrepareTrigger(type: PeriodType.Custom, cronExpression: "0 5/30 * * * ?");
                    scheduler = SchedulerUtil.ScheduleJob<EmailSyncJob>(jobName, groupName, trigger: trigger);

                    // At most three runs of this task type are allowed at the same time.
                    TaskSettings.For<EmailSyncJob>().maxConcurrentTasks = 3;

                    Log.Info($"EmailSyncJob is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static DateTime GetNextSyncTime(int tenantId)
        {
            // Every tenant gets the same answer, because the shared trigger's next fire time is
            // read and tenantId is ignored.
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"EmailSyncJob Invoked");
                // Tenant 0 here makes CanStart take its TenantInfo.Start branch.
                TaskManager.Run<EmailSyncJob>(0, 0, SyncSourceConfig.GetTaskName<EmailSyncJob>(), 0, null);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                // The exception is logged and then handed back as a faulted Task, so Quartz gets a
                // completed call either way.
                return Task.FromException(ex);
            }
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult taskResult = new TaskResult();

            // If access is missing, taskResult comes back with whatever the helper set on it by
            // ref, before any tenant lookup.
            if (!Office365SyncControl.HasAccessToRun<EmailSyncJob>(tenantId, ref taskResult, MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId: tenantId) + "/.default"))
                return taskResult;

            // Tenant 0 skips the per-tenant advanced reporting check and delegates with the
            // current delegation context's user id.
            if (tenantId == 0)
                return TenantInfo.Start<EmailSyncJob>(DelegationContext.GetCurrentContext().userId, taskData);

            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

            // Tenants without advanced reporting get a message, and isSuccess is not set to true.
            if (!tenantInfo.AdvancedReporting)
            {
                Log.Info($"Skipping Email data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                taskResult.message = "Advanced Reporting is not enabled!";

                return taskResult;
            }
            taskResult.isSuccess = true;
            return taskResult;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            Log.Info($"Starting Email Sync for tenant {tenantId}");

            // Exchange data is collected with no stats computation afterwards.
            DataCollector.Start(tenantId, RwsCategory.Exchange, 0);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            // Uses the same access check as AzureSyncJob.
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }
    }
}

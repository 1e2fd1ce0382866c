/*
 * Runs the Email ATP report collection on a fixed Quartz schedule and through the periodic task
 * framework. The static constructor registers the job with its trigger the first time the type is
 * touched, and each firing calls Execute, which passes the work to TaskManager under tenant 0.
 * CanStart checks Outlook access and the tenant's advanced reporting flag, and Start collects
 * EmailATP data and then computes its stats. Initialize sets the shared scheduler field, and
 * GetNextSyncTime reads it, so a next-run time is only available once scheduling has succeeded.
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
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Npgsql;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class EmailATPSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "Zalmevan.Office365.Operations.Reporter.ReportingWebService.ATPSyncJob";
        private static string groupName = "firstGroup";
        /// <summary>
        /// Set only after the trigger, the job and the concurrency limit are all in place; if any
        /// step throws, it stays false and a later Initialize call tries again.
        /// </summary>
        private static bool IsInitialized = false;

        static EmailATPSyncJob()
        {
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    // Quartz cron fields begin with seconds, then minutes, so this fires at second
                    // 0 of minutes 5, 20, 35 and 50 of every hour.
                    trigger = SchedulerUtil.PrepareTrigger(type: PeriodType.Custom, cronExpression: "0 5/15 * * * ?");
                    scheduler = SchedulerUtil.ScheduleJob<EmailATPSyncJob>(jobName, groupName, trigger: trigger);

                    // Caps this task type at three concurrent tasks in the task manager's
                    // settings.
                    TaskSettings.For<EmailATPSyncJob>().maxConcurrentTasks = 3;

                    Log.Info($"EmailATPSyncJob is Initialized");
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
            // tenantId is not used, so every tenant gets the same next firing of the shared
            // trigger.
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"ATPSyncJob Invoked");
                // Runs the task with tenant 0, which CanStart hands to TenantInfo.Start instead of
                // checking a single tenant.
                TaskManager.Run<EmailATPSyncJob>(0, 0, SyncSourceConfig.GetTaskName<EmailATPSyncJob>(), 0, null);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                // Errors are logged and returned as a faulted Task rather than thrown to Quartz.
                return Task.FromException(ex);
            }
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult taskResult = new TaskResult();

            // The access check comes first, even for tenant 0, and asks for the tenant's Outlook
            // endpoint plus /.default; taskResult goes by ref so the helper can fill it before it
            // is returned.
            if (!Office365SyncControl.HasAccessToRun<EmailATPSyncJob>(tenantId, ref taskResult, MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId: tenantId) + "/.default"))
                return taskResult;

            if (tenantId == 0)
                return TenantInfo.Start<EmailATPSyncJob>(DelegationContext.GetCurrentContext().userId, taskData);

            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);

            // On this path isSuccess is left as constructed and only the message is set.
            if (!tenantInfo.AdvancedReporting)
            {
                Log.Info($"Skipping Email ATP data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                taskResult.message = "Advanced Reporting is not enabled!";

                return taskResult;
            }
            taskResult.isSuccess = true;
            return taskResult;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            Log.Info($"Starting Email ATP Sync for tenant {tenantId}");

            DataCollector.Start(tenantId, RwsCategory.EmailATP, 0);
            // Stats are computed for the same tenant under this job's name after
            // DataCollector.Start returns.
            StatsComputationFinal.ComputeForSyncJob(tenantId, nameof(EmailATPSyncJob), true);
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

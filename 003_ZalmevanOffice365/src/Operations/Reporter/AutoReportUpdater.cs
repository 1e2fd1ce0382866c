/*
 * Schedules a Quartz job that fires daily at 06:00 and, when it fires, queues the Exchange and
 * usage-reporting sync jobs for tenant 0. The static constructor calls Initialize, which builds
 * the trigger, schedules the job, sets up the reporting web service configuration and logs the
 * next fire time. The scheduler it keeps is the one GetNextSyncTime reads, so that method depends
 * on Initialize having succeeded. UpdateAzure is a separate entry point that starts Azure data
 * collection only when a Graph client can be obtained for the tenant.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Reporter
{
    public class AutoReportUpdater : IJob
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so both stores exist
        /// before Initialize schedules anything.
        /// </summary>
        public static DataStore azureStore = DataStore.Initialize(3, "azurestats"), exchangeStore = DataStore.Initialize(4, "exchangestats");
        static IScheduler scheduler;
        /// <summary>
        /// This flag is set only after every step succeeds. If a step throws, the exception is
        /// logged and the flag stays false, so a later Initialize call repeats the whole sequence.
        /// </summary>
        static bool IsInitialized;

        static string scheduleJobName = "office365_report_updater_job";
        static string groupName = "firstGroup";
        static AutoReportUpdater()
        {
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    Log.Info("Auto Report Updater Initializing...");

                    // Fires daily at 06:00.
                    ITrigger reportSchedulerDailyTrigger = SchedulerUtil.PrepareTrigger("office365_report_updater_dailyTrigger", type: Zalmevan.Common.Constants.PeriodType.Daily, hour: 6, minute: 0);
                    // The returned scheduler is kept in a static field so that GetNextSyncTime can
                    // look up this job by name and group.
                    scheduler = SchedulerUtil.ScheduleJob<AutoReportUpdater>(scheduleJobName, groupName, trigger: reportSchedulerDailyTrigger);
                    Office365.Operations.Reporter.ReportingWebService.ReportingWebServiceConfig.Initialize();
                    // The tenant argument of GetNextSyncTime is ignored, so 0 is passed here only
                    // to fill the parameter.
                    Log.Enabled("Schedule Time: " + GetNextSyncTime(0).ToLocalTime());

                    IsInitialized = true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public Task Execute(IJobExecutionContext context)
        {
            Log.Info("Auto Report Updater Schedule Starting...");

            try
            {
                // A scheduled run always uses tenant 0. Failures are logged and returned as a
                // faulted task rather than thrown to Quartz.
                Update(0);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Task.FromException(e);
            }
        }

        public static void Update(int tenantId)
        {
            // Both jobs are handed to TaskManager with the same tenant, Exchange first and usage
            // reporting second.
            TaskManager.Run<ExchangeSyncJob>(tenantId, 0);
            TaskManager.Run<UsageReportingSyncJob>(tenantId, 0);
        }

        public static void UpdateAzure(int tenantId, bool isAfterSync)
        {
            // A null client is treated as missing directory-read permission, and collection is
            // skipped with only a log entry.
            if (AzureGraphUtil.GetADClientForGraph(tenantId) != null)
            {
                DataCollector.Start(tenantId, isAfterSync);
            }
            else
            {
                Log.Enabled($"Skipped fetching azure data as dirRead permission not given for tenantId:{tenantId}");
            }
        }

        /// <summary>
        /// Get Schedule Start Time
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            // The tenant id is not used here; every tenant shares the single job named by
            // scheduleJobName and groupName.
            return QuartzUtil.GetNextFireTime(scheduler, scheduleJobName, groupName);
        }
    }
}

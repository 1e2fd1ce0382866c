/*
 * Schedules BitLocker key collection as a Quartz job and exposes it to the periodic task manager.
 * The static constructor schedules a daily trigger at 23:00 once per process. Execute hands the
 * run to TaskManager. CanStart checks Graph access before deferring to the usage-reporting start
 * check. Start runs BitlockerDataCollector for a tenant.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Devices
{
    using System;
    using System.Collections.Generic;
    using Quartz;
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
    using Zalmevan.Common.Constants;
    using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
    using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
    using Zalmevan.Office365.Operations.Sync;
    using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
    using Zalmevan.Office365.Util;
    using System.Threading.Tasks;
    using Zalmevan.Office365.Operations.Sync.Scheduling;

    public class BitlockerSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName ="BitlockerSyncJob", groupName = "firstGroup"; 
        /// <summary>
        /// Set only after scheduling succeeds, so a failed attempt leaves it false and a later
        /// Initialize call tries again.
        /// </summary>
        private static bool IsInitialized;

        /// <summary>
        /// Runs once, before the type is first used, so touching the job type is enough to schedule
        /// it.
        /// </summary>
        static BitlockerSyncJob()
        {
            Log.Info($"BitlockerSyncJob initialized");
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(type: PeriodType.Daily, hour: 23, minute: 0);
                    scheduler = SchedulerUtil.ScheduleJob<BitlockerSyncJob>(jobName, groupName, null, trigger);
                    // Sets the concurrency limit for this task type to 3.
                    TaskSettings.For<BitlockerSyncJob>().maxConcurrentTasks = 3;
                    Log.Info($"Bitlocker SyncSchedule is Initialized");
                    IsInitialized = true;
                }   

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns as soon as the run is queued with TaskManager. A failure is reported as a
        /// faulted task rather than thrown to Quartz.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"BitlockerSyncJob Invoked");
                TaskManager.Run<BitlockerSyncJob>(0, 0, SyncSourceConfig.GetTaskName<BitlockerSyncJob>(), 0);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// tenantId is not used; every tenant gets the shared trigger's next fire time.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult validateResult = new TaskResult();
            // HasAccessToRun fills validateResult through ref, and that result is returned as is
            // when access is refused.
            if (!Office365SyncControl.HasAccessToRun<BitlockerSyncJob>(tenantId, ref validateResult, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return validateResult;

            // Passes SyncType.teams to the shared usage-reporting start check.
            return UsageReportingDataCollector.CanStart<BitlockerSyncJob>(tenantId, SyncType.teams, taskData);
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            BitlockerDataCollector.collect(tenantId);
        }
    }
}

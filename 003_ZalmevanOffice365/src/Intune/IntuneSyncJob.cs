/*
 * Schedules the Intune sync as a daily Quartz job and exposes it as a periodic task. When Quartz
 * fires, Execute passes the run to TaskManager. The IPeriodicTask members supply the access check,
 * the next-run time, task normalisation, the start check, and Start, which runs
 * IntuneDataCollector for one tenant.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Office365.Util;
using Microsoft.AspNetCore.Http;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Quartz;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.Office365.Intune
{
    public class IntuneSyncJob : IJob, IPeriodicTask
    {
        /// <summary>
        /// Kept static so GetNextSyncTime can ask the same scheduler about the same job and group
        /// that Initialize registered.
        /// </summary>
        static ITrigger? trigger;
        static IScheduler? scheduler;
        static string jobName = "TeamsDailySyncJob";
        static string groupName = "firstGroup";
        private static bool IsInitialized;

        /// <summary>
        /// Runs once, before the type is first used, so the first touch of IntuneSyncJob schedules
        /// the job.
        /// </summary>
        static IntuneSyncJob()
        {
            Log.Info("IntuneSyncjob initialized");
            IntuneSyncJob.Initialize();
        }
        /// <summary>
        /// The IsInitialized flag turns repeat calls into no-ops. It is set only after every step
        /// succeeds, so a failure is logged, not thrown, and a later call tries again.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if(!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(type: Common.Constants.PeriodType.daily, hour: 23);
                    scheduler = SchedulerUtil.ScheduleJob<IntuneSyncJob>(jobName: jobName, groupName: groupName, trigger: trigger);
                    // Caps concurrent runs of this task type at three.
                    TaskSettings.For<IntuneSyncJob>().maxConcurrentTasks = 3;
                    Log.Info("Intune SyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public Task? Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("IntuneSyncJob Invoked");
                // Does not sync here. It hands the run to TaskManager and tells Quartz the job is
                // done at once, and failures come back as a faulted Task.
                TaskManager.Run<IntuneSyncJob>(0, 0L, SyncSourceConfig.GetTaskName<IntuneSyncJob>(false));
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }

        }
        public static DateTime GetNextSyncTime(int tenantId)
        {
            // The schedule is global, so every tenant gets the same next fire time.
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Func<int, long, bool>? RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        /// <summary>
        /// Delegates to the shared Azure normalizer under the Teams delegation control. It also
        /// clears progressInfo on the resulting task info.
        /// </summary>
        public static TaskInfo? Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            Func<TaskInfo, TaskInfo> additionalActionCustomizer = (TaskInfo newTaskInfo) => {
                newTaskInfo.progressInfo = null;
                return newTaskInfo;
            };

            return AzureSyncJob.Normalizer(Office365DelegationControl.Teams.id, taskInfo, userId, out isNormalized, additionalActionCustomizer);
        }

        public Func<int, DateTime>? RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        public TaskResult? CanStart(int tenantId, Dictionary<string, object>? taskData = null)
        {
            TaskResult taskResult = new TaskResult();
            // The access check uses the full Graph scope. If it fails, the TaskResult it filled in
            // is returned; otherwise the decision passes to the usage-reporting check with
            // SyncType.teams.
            if (!Office365SyncControl.HasAccessToRun<IntuneSyncJob>(tenantId, ref taskResult, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId))) return taskResult;
            else return UsageReportingDataCollector.CanStart<IntuneSyncJob>(tenantId, SyncType.teams, taskData);
        }

        public void Start(int tenantId, Dictionary<string, object>? taskData = null)
        {
            // Blocks until the collection ends. Collection errors are caught and recorded inside
            // the collector.
            IntuneDataCollector.Collect(tenantId);
        }
    }
}

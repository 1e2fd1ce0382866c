/*
 * Runs a Quartz job that collects Teams call and meeting data per tenant. The static constructor
 * schedules the job once, and each Quartz firing only hands the work to TaskManager under a name
 * from SyncSourceConfig. Through IPeriodicTask the class also supplies an access checker, a
 * next-run lookup, a start gate (CanStart), a progress normalizer and the work itself (Start). The
 * static trigger, scheduler and job/group names are shared by all instances, so GetNextSyncTime
 * reports the same schedule for every tenant.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Quartz;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.MicrosoftTeam.Call;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;


namespace Zalmevan.Office365.MicrosoftTeam.SyncJob
{
    public class TeamsCallsAndMeetingsSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;

        private static string jobName, groupName;
        /// <summary>
        /// Set only after scheduling succeeds, so a failed attempt is logged and a later Initialize
        /// call tries again.
        /// </summary>
        private static bool IsInitialized = false;
        static TeamsCallsAndMeetingsSyncJob()
        {
            jobName = "TeamsCallsAndMeetingsSyncJob";
            groupName = "firstGroup";

            Initialize();
        }
        public TeamsCallsAndMeetingsSyncJob()
        {

        }
        public static void Initialize()
        {
            try
            {

                if (!IsInitialized)
                {
                    Log.Info("Initializing TeamsCallsAndMeetingsSyncJob");
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.MINUTE, -1, -1, -1, -1, 30, -1, null, null, false);
                    
                    scheduler = SchedulerUtil.ScheduleJob<TeamsCallsAndMeetingsSyncJob>(jobName, groupName, null, trigger);
                    // Limits this task type to one concurrent run.
                    TaskSettings.For<TeamsCallsAndMeetingsSyncJob>().maxConcurrentTasks = 1;
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Tenant and user are passed as 0 and taskData as null.
                TaskManager.Run<TeamsCallsAndMeetingsSyncJob>(0, 0, taskData: null, taskName: SyncSourceConfig.GetTaskName<TeamsCallsAndMeetingsSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The exception is logged here and also returned as a faulted task for Quartz.
                return Task.FromException(e);
            }
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }
        /// <summary>
        /// tenantId is ignored; the answer comes from the shared scheduler and job key.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: Graph access, then tenant 0 (handed
        /// to TenantInfo.Start), then the TeamsAnalytics module flag, then AdvancedReporting.
        /// isSuccess is set true only at the end.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult canStart = new TaskResult();
            if (!Office365SyncControl.HasAccessToRun<TeamsCallsAndMeetingsSyncJob>(tenantId, ref canStart, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
            {
                return canStart;
            }
            if (tenantId == 0)
            {
                return TenantInfo.Start<TeamsCallsAndMeetingsSyncJob>(TaskContext.GetCurrent().executedBy, taskData);
            }
            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            var enabledModules = (Office365ModuleType)tenantInfo.enabledModules;
            if (!enabledModules.HasFlag(Office365ModuleType.TeamsAnalytics))
            {
                canStart.message = "Unlock deep insights for teams users and teams channels.";
                return canStart;
            }
            // For example, a tenant with TeamsAnalytics enabled but AdvancedReporting off gets the
            // message "Advanced Reporting not enabled" and isSuccess stays at its default.
            if (!tenantInfo.AdvancedReporting)
                canStart.message = "Advanced Reporting not enabled";
            else
                canStart.isSuccess = true;
            return canStart;
        }

        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            Func<TaskInfo, TaskInfo> nomalizerAction = _taskInfo =>
            {
                // Works on a deep copy so the caller's TaskInfo keeps its progress text and
                // detail.
                var copy = _taskInfo.DeepCopy();
                var progressInfo = copy.progressInfo;
                dynamic info = progressInfo.info;

                info["progressText"] = info["progressDetail"] = null;

                return copy;
            };
            // The Teams delegation id and this per-task clean-up are passed to the shared Azure
            // normalizer.
            return AzureSyncJob.Normalizer(Office365DelegationControl.Teams.id, taskInfo, userId, out isNormalized, nomalizerAction);
        }



        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo != null)
                taskInfo.Start();

            bool isSucceeded = true;
            // Sends this thread's log lines to the Teams analytics logger.
            Log.RegisterLogContextForCurrentThread(TeamsAnalyticsCPanel.logger.CustomLog);

            Log.Info($"T:{tenantId} TeamsCallsAndMeetingsSyncJob Sync Job");


            if (AppConfig.HasConfig("teamsBeta") || true)
            {
                // A full sync is asked for only when taskData holds "isFullSync" set to true; null
                // taskData or a missing key gives an incremental run. A stored value that is not a
                // bool makes the cast throw.
                isSucceeded &= CallDataCollector.Collect(tenantId, taskData?.ContainsKey("isFullSync") == true && (bool)taskData["isFullSync"]);
            }
            // Finishes the task only while it is still RUNNING, so a task whose status has already
            // changed is left as it is.
            if (taskInfo != null && taskInfo.runStatus == TaskRunStatus.RUNNING)
                if (isSucceeded)
                    taskInfo.Finish(new TaskResult(isSuccess: true, 1, null));
                else
                    taskInfo.Finish(TaskResult.Error);
        }
    }
}

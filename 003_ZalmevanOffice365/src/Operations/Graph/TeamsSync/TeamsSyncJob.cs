/*
 * Schedules the daily Teams data sync through Quartz and runs it through the periodic task
 * manager. The static constructor calls Initialize, which registers the daily trigger once and
 * caps concurrent tasks at 3, and Execute hands each run to TaskManager instead of doing the work
 * itself. Access checks, next-run time and normalization are delegated to AzureSyncJob and
 * QuartzUtil, while Start collects Teams data for a tenant and then runs entity rules for Teams
 * channels.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Delegation;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;

namespace Zalmevan.Office365.Operations.Graph.TeamsSync
{
    public class TeamsSyncJob : IJob, IPeriodicTask
    { 
        /// <summary>
        /// Runs on first use of the type, so the schedule exists as soon as any member is touched.
        /// </summary>
        static TeamsSyncJob()
        {
            Log.Info("TeamsSyncjob initialized");
            Initialize();
        }

        static ITrigger trigger;
        static IScheduler scheduler;

        static string jobName = "TeamsDailySyncJob";
        static string groupName = "firstGroup";

        /// <summary>
        /// Keeps a repeated Initialize call, including the one from the static constructor, from
        /// scheduling the job twice.
        /// </summary>
        static bool IsInitialized = false;

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized) 
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Daily, 23, 0); //Run at 11:00 PM
                    scheduler = SchedulerUtil.ScheduleJob<TeamsSyncJob>(jobName, groupName, null, trigger);
                    TaskSettings.For<TeamsSyncJob>().maxConcurrentTasks = 3;
                    Log.Info("Teams SyncSchedule is Initialized");
                    IsInitialized = true;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Passes 0 for both numeric arguments; an exception is logged and returned as a faulted
        /// task instead of being thrown.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("TeamsSyncJob Invoked");
                TaskManager.Run<TeamsSyncJob>(0, 0, SyncSourceConfig.GetTaskName<TeamsSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return Task.FromException(e);
            }
        }
        /// <summary>
        /// Get next sync get from QuartzUtil
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            // tenantId is not used: every tenant gets the same next fire time of the single
            // scheduled job.
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            // Clears progressInfo on the task info that the shared normalizer passes in, then
            // hands it back.
            Func<TaskInfo, TaskInfo> normalizeFunc = (newTaskInfo) => {
                newTaskInfo.progressInfo = null;
                return newTaskInfo;
            };

            return AzureSyncJob.Normalizer(Office365DelegationControl.Teams.id, taskInfo, userId, out isNormalized, normalizeFunc);
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult result = new TaskResult();

            // When access is refused, result was filled through ref and is returned as is; the
            // usage-reporting check runs only after access passes.
            if (!Office365SyncControl.HasAccessToRun<TeamsSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return result;

            return UsageReportingDataCollector.CanStart<TeamsSyncJob>(tenantId, SyncType.teams, taskData);
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            // Marks start and completion around the initial collection; an exception stops the
            // later steps, so neither completion nor the channel rules run.
            TeamsDataCollector collector = TeamsDataCollector.Collect(tenantId);
            collector.MarkInitialization();
            collector.CollectIntialData();
            collector.MarkCompletion();
            
            EntityTracker.ExecuteRule<TeamsChannelEntity>(Office365DelegationControl.Tenant.id, tenantId, null, false);
        }
    }
}

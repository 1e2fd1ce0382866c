/*
 * Schedules and runs the Teams chat message sync for users. A Quartz trigger fires Execute, which
 * only queues this job through TaskManager; each queued run is gated by CanStart. Sync then takes
 * TeamsUserEntity records matching Criterion one at a time, collects their chat data into a shared
 * per-instance cache and aggregates the task's ChatWindow data under the user sync type.
 * SyncJobStarting may prepare a full resync or re-aggregate after an interrupted run, and
 * SyncJobEnding always records success. Scheduling state is static and shared, while the cache and
 * stopwatch live per instance.
 */
namespace Zalmevan.Office365.MicrosoftTeam.SyncJob
{
    using Zalmevan.Common.Constants;
    using Zalmevan.Common.Utils;
    using Zalmevan.Configurations.Entities;
    using Zalmevan.Office365.MicrosoftTeam.Chat;
    using Zalmevan.Office365.MicrosoftTeam.Chat.Aggregation;
    using Zalmevan.Office365.MicrosoftTeam.Chat.Data;
    using static Zalmevan.Office365.MicrosoftTeam.Chat.ChatDatCollector;
    using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
    using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
    using Zalmevan.Office365.Operations.LocalCache;
    using Zalmevan.Office365.Operations.Sync.Scheduling;
    using Zalmevan.Office365.PersistentObjects;
    using Zalmevan.ProductCore.Entity.Tracking;
    using Zalmevan.ProductCore.Essentials.Caching;
    using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
    using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
    using Newtonsoft.Json;
    using NHibernate.Criterion;
    using Quartz;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Zalmevan.Office365.MicrosoftTeam.Settings;

    public class TeamsChatMessageSyncJob : AbstractEntitySyncJob<TeamsUserEntity>
    {
        /// <summary>
        /// Assigned once by Initialize and later used by GetNextSyncTime.
        /// </summary>
        private static ITrigger trigger;
        private static IScheduler scheduler;
        /// <summary>
        /// Also used in the skip log of CanStart and in tenantLevelSyncLevelHashKey.
        /// </summary>
        private static string jobName = "TeamsChatMessageSyncJob";
        private static string groupName = "nogroup";
        /// <summary>
        /// taskData key read by Criterion for an optional extra filter.
        /// </summary>
        public static string CriterionKey = "Criterion";
        /// <summary>
        /// One cache object per job instance, reused by every Collect call for the users this
        /// instance syncs.
        /// </summary>
        public ChatDatCollectorCache syncLevelCache = new ChatDatCollectorCache();
        /// <summary>
        /// Set only after scheduling succeeds, so a failed attempt leaves it false and a later call
        /// retries.
        /// </summary>
        private static bool IsInitialized = false;
        /// <summary>
        /// Already running when created; the time of every Start/Stop pair adds to one total that
        /// SyncJobEnding logs.
        /// </summary>
        private Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        protected override int pageSize { get; set; }

        /// <summary>
        /// Runs once before first use of the type, so touching the class schedules the job.
        /// </summary>
        static TeamsChatMessageSyncJob()
        {
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    // Day-period trigger with repeat interval 30, registered under jobName and
                    // groupName.
                    trigger = SchedulerUtil
                    .PrepareTrigger(type: PeriodType.Day, repeatInterval: 30);
                    scheduler = SchedulerUtil.ScheduleJob<TeamsChatMessageSyncJob>(jobName, groupName, trigger: trigger);
                    // Sets this job's concurrent task limit to 1.
                    TaskSettings.For<TeamsChatMessageSyncJob>().maxConcurrentTasks = 1;
                    Log.Info("TeamsChatMessageSyncJob SyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Here, we are going to inject task to periodic task engin to execute the job
        /// </summary>
        /// <param name="context"></param>
        public override Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"TeamsChatMessageSyncJob Invoked");
                // Queues a run with both arguments 0 and returns; a queuing error is logged and
                // returned as a faulted Task.
                TaskManager.Run<TeamsChatMessageSyncJob>(0, 0);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The argument is not used: every tenant gets the single job's next fire time, and the int
        /// parameter only makes the method match Func&lt;int, DateTime&gt;.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public override Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        /// <summary>
        /// Same as the channel job's Normalize, except that the second delegation id is User rather
        /// than Teams; this method is passed to Normalizer as its own callback.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized) =>
            Normalizer(Operations.Delegation.Office365DelegationControl.Tenant.id, Operations.Delegation.Office365DelegationControl.User.id, taskInfo, userId, out isNormalized, Normalize);

        public override Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        public override TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult taskResult = new TaskResult();
            // The first failing check returns its filled TaskResult: Graph full-scope access, then
            // tenant-level handling or user-entity sync access, then the service application.
            if (!Zalmevan.Office365.Operations.Sync.Office365SyncControl
                    .HasAccessToRun<TeamsChatMessageSyncJob>(tenantId, ref taskResult
                        , Office365.Util.MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return taskResult;
            // For tenantId 0, TenantInfo.Start decides, using the executing user and the unchanged
            // taskData, and nothing below runs.
            if (tenantId == 0)    //for tenant level
                return Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo.Start<TeamsChatMessageSyncJob>(TaskContext.GetCurrent().executedBy, taskData);
            else if (!ETService.SyncControlHasAccessToRun<TeamsUserEntity>(Operations.Delegation.Office365DelegationControl.Tenant.id, tenantId, ref taskResult))   //check tenant is enabled or not
                return taskResult;
            else
            {
                // TenantInfo from the cache supplies the TenantId used for the service application
                // lookup.
                Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo tenantInfo = ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.Get(tenantId);
                ServiceAppInfo serviceAppInfo = ServiceApplicationInfoCache.Get(tenantInfo.TenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                // A missing service application ends the check with a message and no success flag
                // set here.
                if (serviceAppInfo == null)
                {
                    Log.Info($"Skipping {jobName} data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                    taskResult.message = "Advanced Reporting not enabled";
                    return taskResult;
                }
                // Only a tenant with all checks passed reaches this success result.
                taskResult.isSuccess = true;
                return taskResult;
            }
        }

        protected override void Sync(TeamsUserEntity entity)
        {
            using (Log.LogContext.PrintLogsUsing(TeamsAnalyticsCPanel.logger.CustomLog))
            {
                // Collects the user's chat data into the shared cache, then times an aggregation
                // of ChatWindow data for this task and the user sync type, labelled with the
                // entity's "-"-joined format. Exceptions are not caught in this method.
                ChatDatCollector.Collect(entity, syncLevelCache);
                timer.Start();
                TeamsMessageDataAggregator.AggregateData<ChatWindow>(taskId, (int)TeamsAnalyticsSyncType.user, entity.GetEntitySyncingMessageFormat("-"));
                timer.Stop();
            }
        }

        protected override ICriterion Criterion()
        {
            // Always filters on ScopeId equal to taskId.
            var junction = Restrictions.Conjunction();
            junction.Add(Restrictions.Eq(nameof(IEntity.ScopeId), taskId));

            // An ICriterion stored under "Criterion" is ANDed with the scope filter, and a value
            // of another type is ignored. A non-null taskData that is not a Dictionary<string,
            // object> throws InvalidCastException.
            if (taskData != null && ((Dictionary<string, object>)taskData).ContainsKey(CriterionKey) && ((Dictionary<string, object>)taskData)[CriterionKey] is ICriterion)
                junction.Add((ICriterion)taskData[CriterionKey]);

            return junction;
        }

        /// <summary>
        /// D3 pads the id to at least three digits: taskId 7 gives "TeamsChatMessageSyncJob - 007",
        /// and 1234 gives "TeamsChatMessageSyncJob - 1234".
        /// </summary>
        public static string tenantLevelSyncLevelHashKey(int taskId) => $"{jobName} - {taskId:D3}";

        public override void SyncJobStarting()
        {
            try
            {
                using (Log.LogContext.PrintLogsUsing(TeamsAnalyticsCPanel.logger.CustomLog))
                {
                    // A full sync is prepared only if taskData is a dictionary whose isFullSync
                    // entry is true. If the entry holds a non-bool value, the cast throws and the
                    // error is caught below.
                    Log.Info($"T:{taskId} Syncjob starting..");
                    //Preparing for the fill historical data.
                    if (((((taskData as Dictionary<string, object>)?.ContainsKey("isFullSync")) ?? false) && ((bool)(taskData as Dictionary<string, object>)["isFullSync"])))
                        ChatDatCollector.PrepareFullSync(taskId, (int)TeamsAnalyticsSyncType.user);
                    // After an interrupted previous task, a timed ChatWindow aggregation runs
                    // under the label InterruptedSync.
                    if (TaskContext.GetCurrent().isPreviousTaskInterrupted)
                    {
                        timer.Start();
                        TeamsMessageDataAggregator.AggregateData<ChatWindow>(taskId, (int)TeamsAnalyticsSyncType.user, "InterruptedSync");
                        timer.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and nothing is rethrown to the caller.
                Log.Exception(ex);
            }
        }

        public override void SyncJobEnding()
        {
            using (Log.LogContext.PrintLogsUsing(TeamsAnalyticsCPanel.logger.CustomLog))
            {
                // Marks the run successful without checking earlier outcomes.
                taskResult = new TaskResult(true, (int)SyncResult.SUCCESS);
                Log.Info($"T:{taskId} Syncjob ending..");
                // Logs the seconds gathered by timer over all its Start/Stop pairs.
                Log.Info($"{taskId} Time taken for aggregation : {timer.Elapsed.TotalSeconds}");
            }
        }
    }
}

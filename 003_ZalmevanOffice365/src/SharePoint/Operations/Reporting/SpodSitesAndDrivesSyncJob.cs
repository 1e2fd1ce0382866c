/*
 * Schedules and runs a Quartz job that drives a MainSync pass and then applies entity tracking
 * rules. Unlike the permissions job, it implements IJob and IPeriodicTask directly, so Start
 * manages the task itself. It marks the task started, runs MainSync once, finishes the task, then
 * executes tracking rules for SharePoint and OneDrive entities. Scheduling, the one-task limit and
 * CanStart follow the permissions job's pattern, except that the access check passes no scope.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using PersistentObjects = Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using LocalCache = Zalmevan.Office365.Operations.LocalCache;
using Caching = Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
    public class SpodSitesAndDrivesSyncJob : IJob, IPeriodicTask
    {
        /// <summary>
        /// trigger and scheduler are set once in Initialize and read by GetNextSyncTime. They stay
        /// null if setup fails.
        /// </summary>
        static ITrigger trigger;
        static IScheduler scheduler;
        static readonly string jobName;
        static readonly string groupName;

        static SpodSitesAndDrivesSyncJob()
        {
            jobName = nameof(SpodSitesAndDrivesSyncJob);
            groupName = "nogroup";

            Initialize();
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this is false when
        /// Initialize is first called.
        /// </summary>
        private static bool IsInitialized = false;

        /// <summary>
        /// Repeat calls are no-ops after success. A logged failure leaves IsInitialized false, so a
        /// later call retries.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(type: Common.Constants.PeriodType.Week, hour: 10, repeatInterval: 10);
                    scheduler = SchedulerUtil.ScheduleJob<SpodSitesAndDrivesSyncJob>(jobName, groupName, trigger: trigger);

                    TaskSettings.For<SpodSitesAndDrivesSyncJob>().maxConcurrentTasks = 1;
                    Log.Info($"{jobName} SyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex) { Log.Exception(ex); }
        }

        /// <summary>
        /// A firing only queues a task through TaskManager.Run. An exception from Run is returned
        /// as a faulted task rather than thrown.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"{jobName} Invoked");

                TaskManager.Run<SpodSitesAndDrivesSyncJob>(0, 0, SyncSourceConfig.GetTaskName<SpodSitesAndDrivesSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The result does not depend on tenantId, because all tenants share one schedule.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return Office365.Operations.Sync.Scheduling.AzureSyncJob.VerifyAccess;
        }

        /// <summary>
        /// additionalOperation is handed to AzureSyncJob.Normalizer together with the site
        /// delegation id. It edits the object returned by DeepCopy, not the TaskInfo it receives.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            Func<TaskInfo, TaskInfo> additionalOperation = (_taskInfo) =>
            {
                var copiedTaskInfo = _taskInfo.DeepCopy();
                var progressInfo = copiedTaskInfo.progressInfo;
                // The cast requires progressInfo.info to be a Dictionary<string, object>.
                var info = (Dictionary<string, object>)progressInfo.info;

                // The chained assignment nulls both keys. The indexer setter adds either key if it
                // is absent.
                info["progressText"] = info["progressDetail"] = null;

                return copiedTaskInfo;
            };
            return AzureSyncJob.Normalizer(Office365DelegationControl.Site.id, taskInfo, userId, out isNormalized,
                                                     additionalOperation);
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// Same order as the permissions job: access, then tenant 0 fan-out, then the service
        /// application check. Here HasAccessToRun receives null instead of a Graph scope.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, dynamic> taskData = null)
        {
            TaskResult result = new TaskResult();

            if (!Office365SyncControl.HasAccessToRun<SpodSitesAndDrivesSyncJob>(tenantId, ref result, null))
                return result;
            if (tenantId == 0)
                return TenantInfo.Start<SpodSitesAndDrivesSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            var tenant = Caching.ScopeInfoCache<TenantInfo>.Get(tenantId);

            ServiceAppInfo zalmeVanServiceApp = LocalCache.ServiceApplicationInfoCache.Get(tenant.TenantId, ServiceApplicationName.ZalmeVanServiceApplication);
            if (zalmeVanServiceApp == null)
            {
                Log.Info($"Skipping SpodSitesAndDrivesSyncJob data collection as advancedReporting not enabled for tenant {tenant.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }
            result.isSuccess = true;
            return result;
        }

        /// <summary>
        /// Start has no try, so if MainSync throws, Finish and both tracking rules are skipped.
        /// </summary>
        public void Start(int taskId, Dictionary<string, dynamic> taskData)
        {
            var task = TaskInfo.Get(GetType().Name, taskId);
            task.Start();
            // Passes a new, empty SharepointEntity and true as MainSync's second argument. The
            // permissions job passes a stored entity and false.
            new MainSync(taskId, true).Start<MonitoringEntities.PersistentObjects.SharepointEntity>(new MonitoringEntities.PersistentObjects.SharepointEntity());

            task.Finish(new TaskResult(true, 1, task.progressInfo.ToString()));
            // Tracking rules run only after Finish, once per entity type, with the tenant
            // delegation id and this taskId.
            EntityTracker.ExecuteRule<MonitoringEntities.PersistentObjects.SharepointEntity>(Office365DelegationControl.Tenant.id, taskId);
            EntityTracker.ExecuteRule<MonitoringEntities.PersistentObjects.OneDriveEntity>(Office365DelegationControl.Tenant.id, taskId);
        }

    }
}

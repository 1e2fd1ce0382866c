/*
 * Schedules and runs a Quartz job for SharePoint permission data. The static constructor registers
 * a weekly trigger and limits the job to one concurrent task. Each firing hands off to
 * TaskManager.Run with ids 0, and CanStart then decides per tenant whether work may begin, with
 * tenant 0 fanning out through TenantInfo.Start. Criterion builds the entity filter for the base
 * sync job, and Sync runs MainSync on one entity's scope. The static scheduler and names are
 * shared with GetNextSyncTime.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using NHibernate.Criterion;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.SharePoint.SharePointPermissionReporting.Main;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using PersistentObjects = Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using LocalCache = Zalmevan.Office365.Operations.LocalCache;
using Caching = Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
    public class SharePointPermissionsSyncJob : AbstractEntitySyncJob<MonitoringEntities.PersistentObjects.SharepointEntity>
    {
        /// <summary>
        /// trigger and scheduler are set once in Initialize and read by GetNextSyncTime. They stay
        /// null if Initialize fails.
        /// </summary>
        static ITrigger trigger;
        static IScheduler scheduler;
        static readonly string jobName;
        static readonly string groupName;

        /// <summary>
        /// Key under which callers may put an extra ICriterion in taskData. Criterion ANDs it with
        /// the scope filter.
        /// </summary>
        public static string CriterionKey = "Criterion";

        static SharePointPermissionsSyncJob()
        {
            jobName = nameof(SharePointPermissionsSyncJob);
            groupName = "nogroup";

            Initialize();
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this is already
        /// false when the constructor calls Initialize.
        /// </summary>
        private static bool IsInitialized = false;

        protected override int pageSize { get; set; }

        /// <summary>
        /// Repeat calls are no-ops once setup succeeds. A failure is logged and leaves
        /// IsInitialized false, so a later call retries the whole setup.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(type: Common.Constants.PeriodType.Week, hour: 10, repeatInterval: 10);
                    scheduler = SchedulerUtil.ScheduleJob<SharePointPermissionsSyncJob>(jobName, groupName, trigger: trigger);

                    TaskSettings.For<SharePointPermissionsSyncJob>().maxConcurrentTasks = 1;

                    Log.Info($"{jobName} SyncSchedule is Initialized");

                    IsInitialized = true;
                }
            }
            catch (Exception ex) { Log.Exception(ex); }
        }

        /// <summary>
        /// A firing only queues a task through TaskManager.Run and returns. An exception from Run
        /// comes back as a faulted task instead of being thrown.
        /// </summary>
        public override Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"{jobName} Invoked");

                TaskManager.Run<SharePointPermissionsSyncJob>(0, 0, SyncSourceConfig.GetTaskName<SharePointPermissionsSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The result does not depend on tenantId, because every tenant shares this job's single
        /// schedule.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public override Func<int, long, bool> RegisterAccessChecker()
        {
            return Office365.Operations.Sync.Scheduling.AzureSyncJob.VerifyAccess;
        }

        /// <summary>
        /// Delegates to the base Normalizer with the tenant and site delegation ids, and passes the
        /// base Normalize as the extra step.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            return AbstractEntitySyncJob<MonitoringEntities.PersistentObjects.SharepointEntity>.Normalizer(Office365DelegationControl.Tenant.id, Office365DelegationControl.Site.id, taskInfo, userId, out isNormalized, AbstractEntitySyncJob<MonitoringEntities.PersistentObjects.SharepointEntity>.Normalize);
        }

        public override Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// Checks run in order. First, access with the Graph full scope. Second, tenant 0 fans out
        /// through TenantInfo.Start and returns its result. Third, the tenant must have the service
        /// application. isSuccess is set only after all three pass.
        /// </summary>
        public override TaskResult CanStart(int tenantId, Dictionary<string, dynamic> taskData = null)
        {
            TaskResult result = new TaskResult();

            if (!Office365SyncControl.HasAccessToRun<SharePointPermissionsSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return result;
            if (tenantId == 0)
                return TenantInfo.Start<SharePointPermissionsSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            var tenant = Caching.ScopeInfoCache<TenantInfo>.Get(tenantId);

            ServiceAppInfo zalmeVanServiceApp = LocalCache.ServiceApplicationInfoCache.Get(tenant.TenantId, ServiceApplicationName.ZalmeVanServiceApplication);
            // No service application record means the check fails: the result gets a message and
            // returns without isSuccess being set.
            if (zalmeVanServiceApp == null)
            {
                Log.Info($"Skipping SharePointPermissionsSync data collection as advancedReporting not enabled for tenant {tenant.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }
            result.isSuccess = true;
            return result;
        }
        /// <summary>
        /// Passes false as MainSync's second argument, where SpodSitesAndDrivesSyncJob passes true.
        /// </summary>
        protected override void Sync(MonitoringEntities.PersistentObjects.SharepointEntity entity)
        {
            new MainSync(entity.ScopeId, false).Start(entity);
        }
        /// <summary>
        /// Always filters on ScopeId equal to taskId. For example, taskId 42 gives ScopeId = 42,
        /// and any ICriterion stored under "Criterion" is ANDed on.
        /// </summary>
        protected override ICriterion Criterion()
        {
            Conjunction conjunction = Restrictions.Conjunction();
            conjunction.Add(Restrictions.Eq("ScopeId", taskId));

            // The is check ignores a value under the key that is not an ICriterion, instead of
            // failing the cast.
            if (taskData != null && taskData.ContainsKey(CriterionKey) && taskData[CriterionKey] is ICriterion)
                conjunction.Add((ICriterion)taskData[CriterionKey]);

            return conjunction;
        }
    }
}

/*
 * Runs a scheduled, per-tenant OneDrive permission sync on an hourly Quartz schedule. The static
 * constructor calls Initialize once, which builds the trigger, registers the job and limits this
 * task type to one concurrent run. When Quartz fires Execute, the work is handed to TaskManager,
 * and each tenant is then gated by CanStart. For each OneDriveEntity matched by Criterion, the
 * base job calls Sync, which runs MainSync on that entity. Criterion always filters on ScopeId
 * equal to taskId, and a caller can add one more ICriterion through taskData under CriterionKey.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.SharePoint.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.Office365.SharePoint.Operations.OneDrivePermissionReporting
{
    public class OneDrivePermissionAnalyticsSyncJob : AbstractEntitySyncJob<OneDriveEntity>
    {
        protected override int pageSize { get; set; }
        /// <summary>
        /// Set only by Initialize; GetNextSyncTime reads scheduler, so the next-fire lookup depends
        /// on Initialize having succeeded.
        /// </summary>
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "OneDrivePermissionAnalyticsSyncJob";
        private static string groupName = "nogroup";
        /// <summary>
        /// Callers place an ICriterion under this key in taskData to narrow the entities that
        /// Criterion selects.
        /// </summary>
        public static string CriterionKey = "Criterion";
        /// <summary>
        /// Becomes true only after every step in Initialize succeeds, so a thrown exception leaves
        /// it false and a later Initialize call retries the whole setup.
        /// </summary>
        private static bool IsInitialized = false;

        static OneDrivePermissionAnalyticsSyncJob()
        {
            // Runs on first use of the type, so the schedule is registered without an explicit
            // Initialize call.
            Initialize();
        }

        /// <summary>
        /// Used to Initialize job - schedule trigger if not defined in the database.
        /// job-scheduler-calls -> trigger-scheduler-calls -> Execute()
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.HOURLY_BASED, 05, 10, -1, -1, 10, 0);
                    scheduler = SchedulerUtil.ScheduleJob<OneDrivePermissionAnalyticsSyncJob>(jobName, groupName, null, trigger);
                    // Configures TaskSettings to allow one concurrent task of this type.
                    TaskSettings.For<OneDrivePermissionAnalyticsSyncJob>().maxConcurrentTasks = 1;
                    Log.Info("OneDrivePermissionAnalyticsSyncJob SyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public override Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("OneDrivePermissionAnalyticsSyncJob Invoked");
                // Execute does no syncing itself and only queues a task; 0 is passed as the first
                // argument, and CanStart treats tenant 0 by delegating to TenantInfo.Start.
                TaskManager.Run<OneDrivePermissionAnalyticsSyncJob>(0, 0, SyncSourceConfig.GetTaskName<OneDrivePermissionAnalyticsSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Failures are logged and returned as a faulted task instead of thrown to Quartz.
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// tenantId is ignored, because one schedule serves every tenant.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }
        public override Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;

        /// <summary>
        /// Delegates to the inherited Normalizer, passing the tenant and site delegation ids.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized) => Normalizer(
            Office365DelegationControl.Tenant.id, Office365DelegationControl.Site.id, taskInfo, userId,
            out isNormalized, Normalize);

        public override Func<int, DateTime> RegisterNextScheduleTimeGetter() => GetNextSyncTime;

        public override TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult result = new TaskResult();

            // Access is checked against the tenant's Microsoft Graph full scope; on failure,
            // result is returned as HasAccessToRun filled it.
            if (!Office365SyncControl.HasAccessToRun<OneDrivePermissionAnalyticsSyncJob>(tenantId, ref result, Office365.Util.MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return result;

            // Tenant 0 means no specific tenant, so the start is handed to TenantInfo.Start with
            // the current task's executedBy.
            if (tenantId == 0)
                return TenantInfo.Start<OneDrivePermissionAnalyticsSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            var serviceApp = Office365.Operations.LocalCache.ServiceApplicationInfoCache.Get(tenantInfo.TenantId,
                ServiceApplicationName.ZalmeVanServiceApplication);

            // Without the cached service application, the result carries a message and isSuccess
            // is never set to true.
            if (serviceApp == null)
            {
                Log.Info($"Skipping OneDrivePermissionAnalytics data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }

            result.isSuccess = true;
            return result;
        }

        protected override void Sync(OneDriveEntity entity)
        {
            // Each entity is synced with its own ScopeId plus two fixed flags.
            new MainSync(entity.ScopeId, false, true).Start(entity);
        }

        protected override ICriterion Criterion()
        {
            var criterion = Restrictions.Conjunction();
            // taskId is compared with ScopeId, so only entities of the current task's scope are
            // selected.
            criterion.Add(Restrictions.Eq("ScopeId", taskId));
            // The extra filter applies only when the value is an ICriterion; other values under
            // the key are ignored.
            if (taskData != null && taskData.ContainsKey(CriterionKey) && taskData[CriterionKey] is ICriterion)
                criterion.Add((ICriterion)taskData[CriterionKey]);
            return criterion;
        }
    }
}

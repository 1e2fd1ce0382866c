/*
 * Runs the daily SharePoint data collection as a Quartz job. The static constructor calls
 * Initialize once, which schedules the trigger, allows up to three concurrent tasks and marks
 * interrupt handling as handled. Execute only queues a task through TaskManager, and CanStart
 * gates each tenant on access and on the cached service application. Start runs a DataCollector
 * through initialization, collection and completion, then runs entity-tracking rules for
 * SharePoint and OneDrive entities. When taskData carries a specific key, it also queues a Teams
 * sync.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Graph.TeamsSync;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
    public class SharePointSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "SpoDailySyncJob";
        private static string groupName = "firstGroup";
        /// <summary>
        /// Set only after every Initialize step succeeds, so an exception leaves it false and a
        /// later call retries.
        /// </summary>
        private static bool IsInitialized = false;

        static SharePointSyncJob()
        {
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
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.DAILY, 23, 00, -1, -1, 00, 2);
                    scheduler = SchedulerUtil.ScheduleJob<SharePointSyncJob>(jobName, groupName, null, trigger);
                    // Allows up to three SharePoint sync tasks to run at once.
                    TaskSettings.For<SharePointSyncJob>().maxConcurrentTasks = 3;
                    //Disable default Interrupt handling
                    TaskSettings.For<SharePointSyncJob>().isInterruptHandled = true;
                    Log.Info("SPO SyncSchedule is Initialized");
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
                Log.Info("SharePoint Sync Job Invoked");
                // The task name is built with false here, unlike the Teams run in Start, which
                // uses true.
                TaskManager.Run<SharePointSyncJob>(0, 0, SyncSourceConfig.GetTaskName<SharePointSyncJob>(false));
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// tenantId is ignored, because a single schedule serves every tenant.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;

        /// <summary>
        /// Normalizes a deep copy, so the given TaskInfo is left unchanged. The copy's progressText
        /// and progressDetail, the keys DataUpdater puts in its progress payload, are cleared to
        /// null. The cast throws InvalidCastException if progressInfo.info is not a
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            return AzureSyncJob.Normalizer(
                Office365DelegationControl.Site.id, taskInfo, userId, out isNormalized,
                t =>
                {
                    var d = t.DeepCopy();
                    var pInfo = d.progressInfo;
                    var info = (Dictionary<string, object>)pInfo.info;
                    info["progressText"] = null;
                    info["progressDetail"] = null;
                    return d;
                });
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => GetNextSyncTime;

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult result = new TaskResult();

            // Unlike the OneDrive job, no Graph scope is passed to the access check.
            if (!Office365SyncControl.HasAccessToRun<SharePointSyncJob>(tenantId, ref result, null))
                return result;

            // Tenant 0 means no specific tenant, so the start is handed to TenantInfo.Start.
            if (tenantId == 0)
                return TenantInfo.Start<SharePointSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            var serviceApp = Office365.Operations.LocalCache.ServiceApplicationInfoCache.Get(tenantInfo.TenantId,
                ServiceApplicationName.ZalmeVanServiceApplication);
            
            // Without the cached service application, the result carries a message and isSuccess
            // is never set to true.
            if (serviceApp == null)
            {
                Log.Info($"Skipping SharePoint data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;                
            }
            
            result.isSuccess = true;
            return result;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            // For the whole block, logs go through the custom SPOD CSOM logger.
            using (Log.LogContext.PrintLogsUsing(SharePointPermissionReporting.Main.SpodLogger.SpodCsomLog.CustomLog))
            {
                DataCollector dataCollector = new DataCollector(tenantId);

                // The three DataCollector calls must run in this order: mark initialization,
                // collect, then mark completion.
                dataCollector.MarkInitialization();

                dataCollector.Collect(false);

                dataCollector.MarkCompletion();

                // Runs tracking rules for SharePoint entities of this tenant, and then for
                // OneDrive entities.
                ProductCore.Entity.Tracking.EntityTracker.ExecuteRule<Office365.MonitoringEntities.PersistentObjects.SharepointEntity>(Office365DelegationControl.Tenant.id, (tenantId), null, false);

                ProductCore.Entity.Tracking.EntityTracker.ExecuteRule<MonitoringEntities.PersistentObjects.OneDriveEntity>(Office365DelegationControl.Tenant.id, tenantId, null, false);

                // Only the presence of the key matters; its value is never read.
                if (taskData != null && taskData.ContainsKey("Version_5002_to_5100"))
                {
                    Log.Info("Invoking Teams data sync as per the requirement defined in Version_5002_to_5100.UpdateTeamsSettingsStat");
                    // Queues a Teams sync for this tenant, using the task name from
                    // SharePointSyncJob with true.
                    TaskManager.Run<TeamsSyncJob>(tenantId, 0, SyncSourceConfig.GetTaskName<SharePointSyncJob>(true));
                }
            }
        }

    }
}

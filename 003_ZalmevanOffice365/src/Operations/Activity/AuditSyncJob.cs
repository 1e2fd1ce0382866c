/*
 * Schedules and runs audit data collection per tenant. Initialize registers AuditSyncJob once with
 * the Quartz scheduler and sets how many of its tasks may run at once. On each trigger, Execute
 * hands the job to TaskManager if auth info is cached for the first Azure app. Through its
 * IPeriodicTask members, CanStart gates a tenant on access, advanced reporting and audit status,
 * and Start collects either directly through DataCollector or by queuing one subtask per workload.
 * The workload job classes reuse AuditSyncJob's access checker, schedule getter and generic
 * CanStart.
 */
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.Office365.Operations.Activity
{
    public class AuditSyncJob : Office365SyncControl, IPeriodicTask, IJob
    {
        private static string jobName = "AuditSyncJob";
        private static string groupName = "firstGroup";
        private static ITrigger trigger = null;
        private static IScheduler scheduler = null;
        /// <summary>
        /// Guards Initialize against scheduling the job twice. It is set only after scheduling and
        /// configuration succeed, so a call that throws can be retried.
        /// </summary>
        private static bool IsInitialized = false;

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    // Builds an hour-period trigger through SchedulerUtil and registers this class
                    // under jobName and groupName.
                    trigger = SchedulerUtil.PrepareTrigger(null, null, Common.Constants.PeriodType.Hour, -1, -1, -1, -1, 10, 15);
                    scheduler = SchedulerUtil.ScheduleJob<AuditSyncJob>(jobName, groupName, null, trigger);

                    // The maxAuditSyncJob setting overrides the default of 2 concurrent tasks.
                    // Start reuses this value to size the subtask pool, so the default of 2 allows
                    // 6 subtasks in total.
                    var maxAuditSyncJob = AppConfig.HasConfig("maxAuditSyncJob") ? AppConfig.ReadConfig<int>("maxAuditSyncJob") : 2;
                    TaskSettings.For<AuditSyncJob>().maxConcurrentTasks = maxAuditSyncJob;

                    Log.Info("AuditSyncJob is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Quartz entry point. It collects nothing itself: it checks that auth info is cached for
        /// AzureAppInfo.FirstApp, then asks TaskManager to run AuditSyncJob with 0, 0 and the
        /// configured task name. Exceptions are logged and returned as a faulted task rather than
        /// thrown.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("AuditSyncJob Invoked");

                var authInfo = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name);
                if (authInfo != null)
                {
                    TaskManager.Run<AuditSyncJob>(0, 0, SyncSourceConfig.GetTaskName<AuditSyncJob>());
                }
                else
                {
                    Log.Warn("Skipping the AuditSync job as the authInfo is null");
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }
        
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        /// <summary>
        /// Access checks and next-run times are delegated to AzureSyncJob, so audit collection
        /// follows that job's access rules and schedule.
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Delegates to the generic CanStart with AuditSyncJob as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => CanStart<AuditSyncJob>(tenantId, taskData);
        
        /// <summary>
        /// Shared by AuditSyncJob and the workload jobs, where T selects the task type for the
        /// access check. Checks run in this order: access to the Outlook endpoint's default scope,
        /// the tenant 0 case, advanced reporting, then audit status. Each failing check returns the
        /// result without setting isSuccess, mostly with a message.
        /// </summary>
        public static TaskResult CanStart<T>(int tenantId, Dictionary<string, object> taskData = null) where T : class
        {
            var result = new TaskResult();

            if (!HasAccessToRun<T>(tenantId, ref result, MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId) + "/.default")) return result;

            // For tenantId 0, the result of TenantInfo.Start for AuditSyncJob (not T) is returned
            // as is, using the current task's executedBy and the given taskData.
            if (tenantId == 0) return TenantInfo.Start<AuditSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            if (!tenantInfo.AdvancedReporting)
            {
                Log.Info($"Skipping Audit data collection as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }

            // A missing or disabled stored status is checked again with CheckAuditStatus, so this
            // run judges the tenant by the fresher result.
            var auditStatus = AuditStatusInfo.GetAuditStatus(tenantId);
            if (auditStatus == null || !auditStatus.isEnabled)
            {
                auditStatus = AuditStatusInfo.CheckAuditStatus(tenantId);
            }

            if (auditStatus != null && auditStatus.isEnabled)
            {
                Log.Info($"Starting Auditing Data Collection for {tenantInfo.TenantFriendlyName} - {tenantId}");
                result.isSuccess = true;
            }
            else
            {
                Log.Info($"Audit is not enabled for tenant {tenantId} - {tenantInfo.TenantFriendlyName}");
                result.message = "Auditing is not enabled!";

                // If this tenant's AuditSyncJob task is still marked Running, it is set to
                // Cancelled. The lookup uses AuditSyncJob even when T is a workload job.
                ExceptionUtil.Try(() =>
                    // if current run didn't update the state to success, update it with cancelled
                    {
                        var currentTask = TaskInfo.Get<AuditSyncJob>(tenantId);

                        if (currentTask.runStatus == (int) TaskStatus.Running)
                            currentTask.UpdateStatus(TaskStatus.Cancelled);
                    });

                return result;
            }

            return result;
        }
        
        /// <summary>
        /// Sets the analytics context (tenant id as the trend key, activity log API as the audit
        /// source, sync-level trend) for the whole using block, so both collection paths and the
        /// post-collection rules run under it.
        /// </summary>
        public virtual void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            var context = new DataAnalyticsContext();
            context.trendEntityKeyProperties.Add("o365.tenant:id", $"{tenantId}");
            context.auditDataSource = AuditDataSource.ActivityLogApi;
            context.syncLevelTrend = true;

            using (DataAnalyticsContext.SetTaskContext(context))
            {
                // Only the presence of the useAuditSubTaskSync key matters: without it the single
                // DataCollector path runs. With it, the seven workload jobs are queued for this
                // tenant with 3 subtasks per instance and a total cap of three times
                // maxConcurrentTasks (6 by default), and ExecuteQueuedTask then runs them.
                if (!AppConfig.HasConfig("useAuditSubTaskSync"))
                {
                    // till we complete the rollout of subtask design, we will be running the data collection as is. 
                    DataCollector.Collect(tenantId);
                }
                else SubTaskManager.InspectInstance<AuditSyncJob>(x => x
                    .SetSubTaskConcurrency(3).SetTotalAllowedConcurrency(TaskSettings.For<AuditSyncJob>().maxConcurrentTasks * 3)
                    .Queue<AzureActiveDirectoryWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<ExchangeWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<SharePointWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<MicrosoftTeamsWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<MicrosoftStreamWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<PowerBIWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .Queue<SecurityComplianceCenterWorkloadSyncJob>(tenantId, TaskContext.GetCurrent().executedBy, taskData)
                    .ExecuteQueuedTask());
                
                // Runs after either collection path, still inside the context: change tracking is
                // updated post-collection with false, then trends are triggered for the activity
                // log source and the M365 module.
                ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false);
                TrendPuRule.TriggerTrendForSync(AuditDataSource.ActivityLogApi.ToString(), AuditDataModule.M365);                
            }
        }
    }

    /// <summary>
    /// Azure Active Directory workload subtask queued by AuditSyncJob.Start; it takes access and
    /// schedule rules from AzureSyncJob.
    /// </summary>
    public class AzureActiveDirectoryWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Uses AuditSyncJob's gating, with this class as T for the access check.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<AzureActiveDirectoryWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }
    
    /// <summary>
    /// Exchange workload subtask queued by AuditSyncJob.Start, using the same delegated access and
    /// schedule rules.
    /// </summary>
    public class ExchangeWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Passes itself as T, so the access check is made for this task type.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<ExchangeWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }

    /// <summary>
    /// SharePoint workload subtask queued by AuditSyncJob.Start.
    /// </summary>
    public class SharePointWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Gated by AuditSyncJob.CanStart with this class as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<SharePointWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }
    
    /// <summary>
    /// Teams workload subtask queued by AuditSyncJob.Start.
    /// </summary>
    public class MicrosoftTeamsWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Gated by AuditSyncJob.CanStart with this class as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<MicrosoftTeamsWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }
    
    /// <summary>
    /// Stream workload subtask queued by AuditSyncJob.Start.
    /// </summary>
    public class MicrosoftStreamWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Gated by AuditSyncJob.CanStart with this class as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<MicrosoftStreamWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }
    
    /// <summary>
    /// Power BI workload subtask queued by AuditSyncJob.Start.
    /// </summary>
    public class PowerBIWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Gated by AuditSyncJob.CanStart with this class as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<PowerBIWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }
    
    /// <summary>
    /// Security and compliance center workload subtask, queued last by AuditSyncJob.Start.
    /// </summary>
    public class SecurityComplianceCenterWorkloadSyncJob : IPeriodicTask
    {
        // interface methods
        
        public Func<int, long, bool> RegisterAccessChecker() => AzureSyncJob.VerifyAccess;
        public Func<int, DateTime> RegisterNextScheduleTimeGetter() => AzureSyncJob.GetNextSyncTime;

        /// <summary>
        /// Gated by AuditSyncJob.CanStart with this class as T.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null) => AuditSyncJob.CanStart<SecurityComplianceCenterWorkloadSyncJob>(tenantId, taskData);
        
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            
        }
    }    

    /// <summary>
    /// Runs one direct collection pass for a tenant and records it on the tenant's stored audit
    /// status, which is persisted at the end.
    /// </summary>
    public class DataCollector
    {
        public static void Collect(int tenantId)
        {
            // Collect dereferences the status directly, so it expects one to exist for the tenant.
            // CanStart reports success only when a status exists and is enabled.
            var auditStatus = AuditStatusInfo.GetAuditStatus(tenantId);
            var task = TaskContext.GetCurrent();
            
            // True when no events have been counted yet; the flag is passed on to
            // PsActivityClient.FetchAuditEvents.
            var hasEvent = auditStatus.totalEvents == 0;
            
            {
                // Adds the count returned by FetchAuditEvents and then one more to totalEvents.
                // For example, 40 fetched events on a status at 0 leave totalEvents at 41, so the
                // next pass passes false.
                auditStatus.totalEvents += PsActivityClient.FetchAuditEvents(tenantId, hasEvent);
                auditStatus.totalEvents += 1;
            }

            auditStatus.totalSync += 1;
            // totalSync counts every pass. AdvancedReportingInfo.Initialize runs only when the
            // stored hasError flag is false but HasAuditDataCollectionError reports an error.
            if (!auditStatus.hasError && auditStatus.HasAuditDataCollectionError())
                AdvancedReportingInfo.Initialize(tenantId);

            // Persisting last means an exception earlier in Collect leaves the stored counters as
            // they were.
            auditStatus.Persist();
        }
    }
}

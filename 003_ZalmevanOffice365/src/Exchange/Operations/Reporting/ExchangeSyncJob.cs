/*
 * Schedules a recurring Quartz job and acts as a periodic task that decides, tenant by tenant,
 * whether to collect Exchange mailbox data and how. The static constructor schedules the job once,
 * and each firing of Execute hands the work to TaskManager.Run with tenant 0. CanStart and Start
 * share ExchangeDataCollector.postDataCollectionProgress. In that map a null value marks a fresh
 * collection and a non-null value holds the progress of an interrupted one, which Start resumes.
 * Access checks and task normalization are handed to AzureSyncJob.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class ExchangeSyncJob : IJob, IPeriodicTask
    {

        /// <summary>
        /// The trigger and scheduler are static and shared by every instance. GetNextSyncTime reads
        /// the scheduler.
        /// </summary>
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName;
        private static string groupName;

        /// <summary>
        /// Set only after scheduling succeeds. If scheduling throws, the flag stays false and a
        /// later call to Initialize tries again.
        /// </summary>
        private static bool IsInitialized;

        /// <summary>
        /// Runs on first use of the type, so the job is scheduled before any member is reached.
        /// </summary>
        static ExchangeSyncJob()
        {
            jobName = "ExoDailySyncJob";
            groupName = "firstGroup";
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(repeatInterval: 23, type: PeriodType.Hour,
                        hour: 0);  //IntervalHours=23 => 1day-1hour => Runs at same previous time
                    scheduler = SchedulerUtil.ScheduleJob<ExchangeSyncJob>(jobName, groupName, trigger: trigger);
                    // These settings are applied inside the IsInitialized guard, so they are set
                    // only once, together with the schedule.
                    TaskSettings.For<ExchangeSyncJob>().maxConcurrentTasks = 4;
                    TaskSettings.For<ExchangeSyncJob>().isInterruptHandled = true;
                    Log.Info("EXO SyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("ExchangeSyncJob is Invoked");
                // Tenant id 0 is passed. CanStart treats 0 as a call to TenantInfo.Start rather
                // than as one tenant.
                TaskManager.Run<ExchangeSyncJob>(0, 0, taskName:SyncSourceConfig.GetTaskName<ExchangeSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // A failure comes back as a faulted task instead of being thrown to Quartz.
                return Task.FromException(e);
            }
        }

        /// <summary>
        /// tenantId is ignored. Every tenant gets the fire time of the one shared schedule.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }

        /// <summary>
        /// Clears the ScanInfo progress before AzureSyncJob.Normalizer runs. The cast throws if
        /// progressInfo.info holds another type.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
        {
            Func<TaskInfo, TaskInfo> stateUpdater = (TaskInfo newTaskInfo) =>
            {
                TaskProgress progressInfo = newTaskInfo.progressInfo;
                ScanInfo info = (ScanInfo)progressInfo.info;
                info.progress = null;
                return newTaskInfo;
            };
            return AzureSyncJob.Normalizer(Office365DelegationControl.Mailbox.id, taskInfo, userId, out isNormalized, stateUpdater);
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// The checks run in this order: access, tenant 0, the advanced reporting flag, then
        /// whether a run is due. isSuccess is set only when every check passes.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult result = new TaskResult();
            // HasAccessToRun fills in result when access is denied. The scope it is given is the
            // tenant's Outlook endpoint followed by "/.default".
            if (!Office365SyncControl.HasAccessToRun<ExchangeSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetOutlookEndpoint(tenantId) + "/.default"))
                return result;

            else if (tenantId == 0)
                return TenantInfo.Start<ExchangeSyncJob>(DelegationContext.GetCurrentContext().userId, taskData);
            TenantInfo t = ScopeInfoCache<TenantInfo>.Get(tenantId);
            // A tenant without AdvancedReporting is skipped with a message and without success.
            if (!t.AdvancedReporting)
            {
                Log.Info("Skipping Mailbox data collection as advancedReporting not enabled for tenant " + t.TenantId);
                result.message = "Advanced Reporting not enabled";
                return result;
            }
            else if (DelegationContext.GetCurrentContext().isUserScope || ExchangeDataCollector.IsFirstSyncOfDay(tenantId)
                || ExchangeDataCollector.postDataCollectionProgress.ContainsKey(tenantId))
                if (ExchangeDataCollector.postDataCollectionProgress.ContainsKey(tenantId)) Log.Info($"Mailbox DataCollection was interrupted for tenant-{tenantId} : {ExchangeDataCollector.postDataCollectionProgress[tenantId].ToJsonString()}");
                else
                {
                    // A run is due for user-scope runs, for the first sync of the day, or when the
                    // tenant already has a progress key. Any existing key, even one set to null,
                    // is only logged as interrupted and left as it is. Otherwise this branch adds
                    // a null entry.
                    Log.Info("Preparing Exchange Sync for the tenant " + t.TenantFriendlyName + "...");
                    ExchangeDataCollector.postDataCollectionProgress[tenantId] = null;
                }
            else
            {
                // Reached when the run is not user-scoped, the day's first sync is done, and no
                // progress key exists.
                result.message = "Already full sync is performed for today!";
                Log.Info(result.message + " : " + t.TenantFriendlyName);
                return result;
            }
            result.isSuccess = true;
            return result;
        }

        /// <summary>
        /// A non-null progress entry resumes the interrupted collection. Otherwise the marker is
        /// reset to null and a fresh collection runs.
        /// </summary>
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            taskInfo.Start();
            if (ExchangeDataCollector.postDataCollectionProgress.ContainsKey(tenantId) && ExchangeDataCollector.postDataCollectionProgress[tenantId] != null)
            {
                Log.Info($"Starting interrupted Exchange data collection for the tenant : {tenantId}");
                var progress = ExchangeDataCollector.postDataCollectionProgress[tenantId];
                var exchDataProcessor = new ExchangeDataProcessor(tenantId, taskInfo.executedBy);
                exchDataProcessor.Collect(progress);
                Log.Info($"Finished interrupted Exchange data collection for the tenant : {tenantId}");
            }
            else
            {
                Log.Info($"Starting Exchange Sync for the tenant {tenantId}...");
                ExchangeDataCollector.postDataCollectionProgress[tenantId] = null;
                var exchDataProcessor = new ExchangeDataProcessor(tenantId, taskInfo.executedBy);
                exchDataProcessor.Collect();
            }
            
            // Runs after either path, applying the ExchangeMailboxEntity tracking rule for this
            // tenant under the Tenant delegation id.
            EntityTracker.ExecuteRule<ExchangeMailboxEntity>(Office365DelegationControl.Tenant.id, tenantId);
            return;
        }
    }
}

/*
 * Schedules and runs the Teams presence sync as a Quartz job that also acts as a periodic task. On
 * first use of the type, the static constructor schedules the job every five minutes under a fixed
 * job and group name. When Quartz fires, Execute hands the work to TaskManager. CanStart gates
 * each run: for tenant 0 (all tenants) it logs the total time of previous syncs, alerts if that is
 * too long and delegates to TenantInfo.Start; for a single tenant it checks access and Advanced
 * Reporting. Start then collects presence data for the tenant and times the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ServiceHealth;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.TeamsPresenceSync_test;

public class TeamsPresenceSyncJob : IJob,IPeriodicTask
{
    /// <summary>
    /// These fields are static and shared by every instance. GetNextSyncTime reads the scheduler,
    /// so it depends on Initialize having scheduled the job.
    /// </summary>
    private static ITrigger trigger;
    private static IScheduler scheduler;

    private static string jobName = $"Zalmevan.Office365.MicrosoftTeam.Presence.TeamsPresenceSync_test.TeamsPresenceMinutelySyncJob";
    private static string groupName = "secondGroup";
    /// <summary>
    /// Guards against scheduling twice. The flag is set only after scheduling succeeds, so an
    /// exception leaves it false and a later Initialize call tries again.
    /// </summary>
    private static bool IsInitialized;
   
    /// <summary>
    /// The static constructor runs once, before the type is first used, so any first touch of this
    /// class schedules the job.
    /// </summary>
    static TeamsPresenceSyncJob()
    {
        Log.Info("TeamsPresenceSync initialize");
        Initialize();
    }

    public static void Initialize()
    {
        try
        {
            if (!IsInitialized)
            {
                Log.Info("TeamsPresenceSync initialize");
               
                // The trigger fires every 5 minutes; the name and group below identify the job for
                // GetNextSyncTime.
                trigger = SchedulerUtil.PrepareTrigger(type: PeriodType.MINUTE, repeatInterval: 5);

                scheduler = SchedulerUtil.ScheduleJob<TeamsPresenceSyncJob>(jobName, groupName, null, trigger);

                Log.Info("Teams Presence SyncSchedule is Initialized");
                IsInitialized = true;
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    /// <summary>
    /// Quartz calls this; it does no syncing itself and passes the run to TaskManager under the
    /// task name from SyncSourceConfig. Exceptions are logged and returned as a faulted task so
    /// Quartz sees the failure.
    /// </summary>
    public Task Execute(IJobExecutionContext context)
    {
        try
        {
            Log.Info("TeamsPresenceSyncJob Invoked");
            TaskManager.Run<TeamsPresenceSyncJob>(0, 0, SyncSourceConfig.GetTaskName<TeamsPresenceSyncJob>(false));
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return Task.FromException(e);
        }
    }

   
    public static DateTime GetNextSyncTime(int tenantId)
    {
        return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
    }

  

    public Func<int, long, bool> RegisterAccessChecker()
    {
        return AzureSyncJob.VerifyAccess;
    }

    /// <summary>
    /// Normalizes a task under the Teams delegation control. The delegate clears progressInfo on
    /// the normalized TaskInfo before it is returned.
    /// </summary>
    public static TaskInfo Normalize(TaskInfo  taskInfo, long userId, out bool isNormalized)
    {
        Func<TaskInfo, TaskInfo> delegateMethod = (TaskInfo newTaskInfo) =>
        {
            newTaskInfo.progressInfo = null;
            return newTaskInfo;
        };
        return AzureSyncJob.Normalizer(Office365DelegationControl.Teams.id, taskInfo, userId, out isNormalized,delegateMethod);
    }

    public Func<int, DateTime> RegisterNextScheduleTimeGetter()
    {
        return GetNextSyncTime;
    }

    /// <summary>
    /// Tenant 0 means a run over all tenants. The bookkeeping block for that case runs inside
    /// ExceptionUtil.Try, and the access check below applies to every tenant id.
    /// </summary>
    public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
    {

        ExceptionUtil.Try(() =>
        {
            if (tenantId == 0)
            {
                double totalSecondInQueue = 0;
                foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    // Adds up timeTaken from each cached tenant's last task record. Tenants with
                    // no record are skipped.
                    TaskInfo taskinfo = TaskInfo.Get<TeamsPresenceSyncJob>(tenantInfo.TenantId, 0);
                    if(taskinfo!=null) totalSecondInQueue += taskinfo!.timeTaken;
                }
                Log.Info($"{nameof(TeamsPresenceSyncJob)} : Total time taken for previous sync. For all tenants is {totalSecondInQueue}");
                // The threshold is 18000 seconds, which is 300 minutes or 5 hours. For example,
                // three tenants at 7000 seconds each total 21000 and raise the delay notification.
                if (totalSecondInQueue >= 18000)
                {
                    Log.Error($"Presence sync for all tenants is taking longer than expected.");
                    string deviceName = $"TeamsPresenceSyncDelay";
                    Tracker.Notify(deviceName, $"Presence sync for all tenants is taking longer than expected. totalSeconds = {totalSecondInQueue}. totalMins = {TimeSpan.FromSeconds(totalSecondInQueue).TotalMinutes}");
                }
                // Records the start of an all-tenant sync as a service inquiry row, along with the
                // result of an internet connection check.
                var sir = new ServiceInquiry() {inquiryDateTime = DateTime.Now, title = nameof(TeamsPresenceSyncJob), description = "Sync Starting", serviceId = 1, serviceName = "365", internetConnectionEnabled = NetworkUtil.CheckForInternetConnection()};
                DBService.Insert(sir);
            }
        });
        TaskResult taskResult = new TaskResult();
        if (!Office365SyncControl.HasAccessToRun<TeamsPresenceSyncJob>(tenantId, ref taskResult, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId))) return taskResult;
        if (tenantId == 0)
        {
            // For all tenants, the result of TenantInfo.Start is returned directly, so the
            // per-tenant checks below do not run.
            return TenantInfo.Start<TeamsPresenceSyncJob>(DelegationContext.GetCurrentContext().userId, taskData);
        }
        else if (!ETService.SyncControlHasAccessToRun<TeamsUserEntity>(Office365DelegationControl.Tenant.id, tenantId, ref taskResult)) return taskResult;
        
        TenantInfo tenantdetail = ScopeInfoCache<TenantInfo>.Get(tenantId);

        // A single-tenant run succeeds only when Advanced Reporting is enabled; otherwise only the
        // message is set.
        if (!tenantdetail.AdvancedReporting)
            taskResult.message = "Advanced Reporting not enabled";

        else taskResult.isSuccess = true;

        return taskResult;
    }
    
    /// <summary>
    /// Does the actual collection for one tenant and logs the elapsed minutes measured by the
    /// stopwatch.
    /// </summary>
    public void Start(int tenantId, Dictionary<string, object> taskData = null)
    {
        Log.RegisterLogContextForCurrentThread(TeamsAnalyticsCPanel.logger.CustomLog);
        Log.Info($"Teams Presence sync started T:{tenantId}");
        Stopwatch st = new Stopwatch();
        st.Start();
        PresenceDataCollector.Collect(tenantId);
        taskData = taskData ?? new Dictionary<string, object>();
        // Writes the SQL aggregation flag into taskData. A dictionary passed by the caller
        // receives the flag, while one created here when taskData is null exists only inside this
        // call.
        taskData[PresenceConstants.CommonConstant.usedSqlAggregation] = PresenceTestController.useSqlAggregation;
        st.Stop();
        Log.Info($"Teams Presence sync Ended T:{tenantId} elapsed :{st.Elapsed.TotalMinutes.ToString()}");
    }
}

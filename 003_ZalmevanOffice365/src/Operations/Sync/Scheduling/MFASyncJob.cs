/*
 * Schedules a once-a-day Quartz job that hands MFA data collection to the periodic task manager,
 * which checks access and tenant settings before running the per-tenant sync. The static
 * constructor registers the job once and keeps the trigger and scheduler in static state that
 * GetNextSyncTime reads. When Quartz fires, Execute queues a run with tenant 0, which CanStart
 * passes to TenantInfo.Start; for a real tenant, CanStart requires Advanced Reporting. Start pulls
 * MFA data, then authentication data unless cancelled, rebuilds the detailed view, updates MFA
 * status on full syncs, and finishes the task.
 */
using ChangeManagementService = Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using static Zalmevan.ProductCore.Essentials.Reporting.Scheduler.SchedulerUtil;
using Zalmevan.Office365.Util;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Utils;
using System.Threading.Tasks;
using static Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskManager;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement;
using Quartz;

namespace Zalmevan.Office365.Operations.Sync.Scheduling
{
    public class MFASyncJob : Office365SyncControl, IJob, IPeriodicTask
    {
        static ITrigger trigger;
        static IScheduler scheduler;
        static string jobName;
        static string groupName;
        /// <summary>
        /// Guards Initialize against scheduling the job twice; it is set only after scheduling
        /// succeeds, so a failure leaves it false and a later call tries again.
        /// </summary>
        static bool IsInitialized;

        static MFASyncJob()
        {
            jobName = "Zalmevan.Office365.Operations.Sync.Scheduling.MFASyncJob";
            groupName = "firstGroup";
            // Runs on first use of the type, so the job is scheduled before any member is used.
            Initialize();
            Log.Info("MFA Sync Job is Initialized..");
        }

     

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Hour, 1, 0, 0, 0, 24, 0, // Once a day
                                                  null, null, false);
                    scheduler = ScheduleJob<MFASyncJob>(jobName, groupName, null, trigger);
                    TaskSettings.For<MFASyncJob>().maxConcurrentTasks = 3;
                    Log.Info($"MFASyncJob is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// The tenantId is not used; the next fire time comes from the one shared job and is the
        /// same for every tenant.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public System.Threading.Tasks.Task Execute(Quartz.IJobExecutionContext context)
        {
            try
            {
                Log.Info($"MFA Sync Job Invoked at {DateTime.Now}");
                // Tenant 0 reaches CanStart, which sends it to TenantInfo.Start instead of a
                // single-tenant sync.
                TaskManager.Run<MFASyncJob>(0, 0, SyncSourceConfig.GetTaskName<MFASyncJob>(), taskData: null);
                return System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Exceptions are logged and returned as a faulted task rather than thrown to
                // Quartz.
                return System.Threading.Tasks.Task.FromException(ex);
            }
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, dynamic> taskData = null)
        {
            TaskResult result = new TaskResult();
            // The access check runs first, even for tenant 0, and fills result with its failure
            // details when it returns false.
            if (!HasAccessToRun<MFASyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return result;

            if (tenantId == 0)
                return TenantInfo.Start<MFASyncJob>(DelegationContext.GetCurrentContext().userId, taskData);

            // For a real tenant the cached TenantInfo decides; without Advanced Reporting, result
            // stays unsuccessful and carries a message.
            TenantInfo info = ScopeInfoCache<TenantInfo>.Get(tenantId);
            
            if (!info.AdvancedReporting)
            {
                Log.Info($"Skipping MFA data collection as advancedReporting not enabled for tenant {info.TenantId}");
                result.message = "Advanced Reporting not enabled";
                return result;
            }

            result.isSuccess = true;
            return result;
        }

        public void Start(int tenantId, Dictionary<string, dynamic> taskData = null)
        {
            TaskInfo task = TaskContext.GetCurrent();
            task.Start();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            Log.Info($"Starting MFA Sync for tenant {tenantId} at {DateTime.Now}");
            // The returned flag tells the authentication step whether MFA data was gathered for
            // all users.
            bool computedAllMfaUsers = MFADataRetriever.GetMFAData(tenantId);//Get MFA User data

            // A cancellation during MFA retrieval skips the authentication data, but the view
            // rebuild and change tracking below still run.
            if (task.runStatus != (int)Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Cancelled)
            {
                 AuthenticationDataRetriever.GetAuthenticationData(tenantId, computedAllMfaUsers);
            }

            UserMFADetailedViewMap.CreateView();

            //For full sync, update the active admin, mfa capable status in AD and EIDU tables.
            if (task.isFirstExecution || (taskData != null && taskData.ContainsKey("isFullSync")))
                User.UpdateMFAStatusAsync(tenantId);

            ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection();

            // A cancelled task is not marked finished here.
            if (task.runStatus != (int)Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus.Cancelled)
                task.Finish(new TaskResult(true));

            sw.Stop();
            Log.Info($"MFA sync completed:: ");
            Log.Info($"T:{tenantId}, MFA sync has  completed, Interval:  TotalTimeTaken:{sw.Elapsed.TotalMinutes}");

        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            // Access verification reuses AzureSyncJob's check, so both jobs follow one rule.
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            // The task manager reads the next run time through GetNextSyncTime.
            return GetNextSyncTime;
        }
       
    }
   
}

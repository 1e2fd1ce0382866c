/*
 * Runs a daily Quartz job that collects Partner Center customers for the MSP tenant. The static
 * constructor registers the job and trigger once and keeps the scheduler in static state shared by
 * every instance. When Quartz fires, Execute queues the task for tenant 0. CanStart turns a
 * tenant-0 request into a run for the MSP tenant and refuses the tenant-0 run itself. It approves
 * the MSP tenant only when that tenant is set up and its delegated authorization is valid, after
 * which Start asks the Partner Center service provider to collect customers.
 */
using Zalmevan.Common.Constants;
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Constants;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Office365.PartnerCenter;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.PartnerCenter
{
    public class PartnerCenterCustomerSyncJob : IJob,IPeriodicTask
    {
        /// <summary>
        /// The scheduler is kept after registration so GetNextSyncTime can look up this job's next
        /// fire time by jobName and groupName.
        /// </summary>
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "Zalmevan.Office365.PartnerCenter.PartnerCenterCustomerSyncJob";
        private static string groupName = "secondGroup";
        private static bool IsInitialized;
        static PartnerCenterCustomerSyncJob()
        {
            Log.Info($"PartnerCenterCustomerSyncJob initialize");
           Initialize();
        }
        /// <summary>
        /// Repeated calls register the job only once. IsInitialized is set only after scheduling
        /// returns, so an exception is logged and a later call tries again.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                        Log.Info($"PartnerCenterCustomerSyncJob initialize");
                        trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Daily, 23, 0, -1, -1, 0, 9);
                        scheduler = SchedulerUtil.ScheduleJob<PartnerCenterCustomerSyncJob>(jobName, groupName, null, trigger);
                        Log.Info($"PartnerCenterCustomerSyncJob is Initialized");
                        IsInitialized = true;
               }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
            }
        }
        /// <summary>
        /// This is the Quartz entry point and does no syncing itself: it queues the task for tenant
        /// 0 and user 0 under the task name from SyncSourceConfig. An exception is logged and
        /// returned as a faulted task rather than thrown.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"PartnerCenterCustomerSyncJob Invoked");
                TaskManager.Run<PartnerCenterCustomerSyncJob>(0, 0, SyncSourceConfig.GetTaskName<PartnerCenterCustomerSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return Task.FromException(e);
            }
        }

        /// <summary>
        /// tenantId is ignored, so every tenant gets the same next fire time of the single shared
        /// job.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName,groupName);
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return AzureSyncJob.VerifyAccess;
        }


        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// Checks run in order and the first failure sets the message; for example, tenant 5 with
        /// MSP tenant 3 gets "Sync is allowed only for MSP tenant". A null authInfo does not block
        /// the run.
        /// </summary>
        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult taskResult = new TaskResult();
            if (!Office365SyncControl.HasAccessToRun<PartnerCenterCustomerSyncJob>(tenantId, ref taskResult, null))
                return taskResult;

            if (tenantId == 0)
            {
                // The tenant-0 request is re-run for the MSP tenant with the current user and the
                // same task name, subtask type and taskData. Setting isSuccess to false then stops
                // the tenant-0 run itself, and when no MSP tenant is set up nothing is re-run.
                TaskInfo taskInfo = TaskContext.GetCurrent();
    
                if (TenantInfo.mspTenantInfo != null)
                    TaskManager.Run<PartnerCenterCustomerSyncJob>(TenantInfo.mspTenantId, DelegationContext.GetCurrentContext().userId, taskInfo.taskName, taskInfo.subTaskType, taskData);

                taskResult.isSuccess = false;
                return taskResult;
            }
            IDelegatedApplicationAuthInfoBasic authInfo = ServiceApplicationInfoCache.GetAuthInfo(tenantId, Module.PartnerCenter, AuthScope.Tenant);
          
            if (TenantInfo.mspTenantInfo == null)
                taskResult.message = "Setup MSP tenant first";
            else if (tenantId != TenantInfo.mspTenantId)
                taskResult.message = "Sync is allowed only for MSP tenant";
            else if (authInfo != null && authInfo.authenticationRequired)
                taskResult.message = "Reauthorization required for ZalmeVan Delegated Service (Module : PartnerCenter)";
            else
                taskResult.isSuccess = true;



            return taskResult;
        }

        /// <summary>
        /// tenantId appears only in the log lines; the collection call takes no tenant argument.
        /// </summary>
        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            Log.Info($"PartnerCenterCustomerSyncJob started T:{tenantId}");
            PartnerCenterServiceProvider serviceProvider = PartnerCenterServiceProvider.GetServiceProvider();
            serviceProvider.CollectCustomers(true, true);
          
             Log.Info($"PartnerCenterCustomerSyncJob Ended T:{tenantId}");
            
        }
        

        
    }
}

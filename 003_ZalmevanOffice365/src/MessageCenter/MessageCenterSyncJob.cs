/*
 * Runs the MessageCenter sync as a Quartz job plugged into the periodic task framework. The static
 * constructor schedules the job once. Each Quartz firing hands the work to TaskManager. CanStart
 * checks Graph access and routes tenant 0 to TenantInfo.Start. Start runs
 * MessageCenterService.CollectMessageCenterData for one tenant and reports the record count or an
 * error through the current TaskInfo.
 */
using Quartz;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Zalmevan.Common;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Sync.Scheduling;

namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterSyncJob : IJob, IPeriodicTask
    {
        /// <summary>
        /// These statics are shared by every instance. Quartz creates a job object per firing, but
        /// the trigger and scheduler exist once.
        /// </summary>
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "MessageCenterSyncJob";
        private static string groupName = "firstGroup";
        private static bool IsInitialized = false;
        /// <summary>
        /// This runs on first use of the type, so scheduling happens without an explicit Initialize
        /// call.
        /// </summary>
        static MessageCenterSyncJob()
        {
            Log.Info("MessageCenterSyncJob initialize");
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                // The flag is set only after scheduling succeeds. If scheduling throws, it stays
                // false and a later Initialize call tries again.
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.DAY, 12, 0, -1, -1, 0, 2);
                    scheduler = SchedulerUtil.ScheduleJob<MessageCenterSyncJob>(jobName, groupName, null, trigger);
                    // This allows at most three of these sync tasks to run concurrently.
                    TaskSettings.For<MessageCenterSyncJob>().maxConcurrentTasks = 3;
                    Log.Info("MessageCenterSyncJob is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The tenantId is ignored. Every tenant gets the job's single next fire time from the
        /// shared scheduler.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info($"{jobName} Invoked at {DateTime.Now}");
                // The firing itself does no sync work. It passes the job to TaskManager under its
                // configured task name, and any failure here is logged and returned as a faulted
                // task.
                TaskManager.Run<MessageCenterSyncJob>(0, 0, SyncSourceConfig.GetTaskName<MessageCenterSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult result = new TaskResult();

            // The access check fills result by reference. When access is missing, that result is
            // returned as it stands.
            if (!Office365SyncControl.HasAccessToRun<MessageCenterSyncJob>(tenantId, ref result, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return result;

            // Tenant 0 is not synced directly; it is handed to TenantInfo.Start along with the
            // current executor and task data.
            if (tenantId == 0)
                return TenantInfo.Start<MessageCenterSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            result.isSuccess = true;
            return result;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            Log.Info($"Starting MessageCenter Sync for tenant {tenantId} at {DateTime.Now}");

            TaskInfo taskInfo = TaskContext.GetCurrent();
            taskInfo.Start();

            // Retry exhaustion and failed batch saves both end here as TaskResult.Error. Batches
            // saved before the failure are kept.
            try
            {
                int processed = MessageCenterService.CollectMessageCenterData(tenantId);
                // The success result carries the record count returned by the service.
                taskInfo.Finish(new TaskResult(true, processed));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                taskInfo.Finish(TaskResult.Error);
            }
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            // Access checking is delegated to the shared AzureSyncJob.VerifyAccess check.
            return AzureSyncJob.VerifyAccess;
        }

        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }
    }
}

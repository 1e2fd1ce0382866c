/*
 * Quartz job that runs a daily email analytics sync over ExchangeMailboxEntity records through the
 * AbstractEntitySyncJob base. The static constructor schedules the job once with a daily trigger
 * and limits it to one concurrent task. Each Quartz firing hands the work to TaskManager.Run.
 * CanStart checks Microsoft Graph access, then mailbox-entity access, then the tenant's
 * AdvancedReporting flag, before a run may proceed. Sync then processes each mailbox selected by
 * Criterion, limited to the task's tenant, when ExchangeBeta is enabled.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using NHibernate.Criterion;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class EmailAnalyticsSyncJob : AbstractEntitySyncJob<ExchangeMailboxEntity>
    {
        /// <summary>
        /// Static and shared across instances; set once by Initialize and read by GetNextSyncTime
        /// to look up the next fire time.
        /// </summary>
        static ITrigger trigger;
        static IScheduler scheduler;
        static string jobName = "EmailAnalyticsSyncJob", groupName = "firstGroup";

        public static string CriterionKey = "Criterion";

        private static bool IsInitialized;

        protected override int pageSize {
            get;
            set;
        }

        /// <summary>
        /// Runs Initialize the first time the type is used, so the schedule exists before any
        /// instance executes.
        /// </summary>
        static EmailAnalyticsSyncJob()
        {
            Initialize();
        }
        public static void Initialize()
        {
            try
            {
                // The flag is set only after every step succeeds, so an exception leaves it false
                // and a later call to Initialize retries the scheduling.
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(type: PeriodType.DAILY);
                    scheduler = SchedulerUtil.ScheduleJob<EmailAnalyticsSyncJob>(jobName, groupName, null, trigger);
                    TaskSettings.For<EmailAnalyticsSyncJob>().maxConcurrentTasks = 1;
                    ExchAnalyticsLogger.ExchLog.Info("EmailAnalyticsSyncJob is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex);
            }
        }

        public override Task Execute(IJobExecutionContext context)
        {
            try
            {
                ExchAnalyticsLogger.ExchLog.Info("EmailAnalyticsSyncJob Invoked");
                // Quartz only triggers the run here; the actual work is queued through
                // TaskManager, and any exception is logged and returned as a faulted task.
                TaskManager.Run<EmailAnalyticsSyncJob>(0, 0);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex);
                return Task.FromException(ex);
            }
        }
        public override Func<int, long, bool> RegisterAccessChecker()
        {
            // Reuses the access check of AzureSyncJob instead of defining one for this job.
            return Operations.Sync.Scheduling.AzureSyncJob.VerifyAccess;
        }
        public override Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }
        /// <summary>
        /// Passes itself as the callback to Normalizer, using the tenant and mailbox ids from the
        /// current delegation control.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo, long userId, out bool isNormalized)
          => Normalizer(Office365DelegationControl.Tenant.id, Office365DelegationControl.Mailbox.id, taskInfo, userId, out isNormalized, Normalize);

        public override TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult taskResult = new TaskResult();
            // The checks run in order and stop at the first failure. tenantId 0 goes to
            // TenantInfo.Start instead of being checked for a single tenant.
            if (!Office365SyncControl.HasAccessToRun<EmailAnalyticsSyncJob>(tenantId, ref taskResult, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return taskResult;
            else if (tenantId == 0)
                return Operations.Setup.Tenant.TenantInfo.Start<EmailAnalyticsSyncJob>(TaskContext.GetCurrent().executedBy, taskData);
            else if (!ETService.SyncControlHasAccessToRun<ExchangeMailboxEntity>(Office365DelegationControl.Tenant.id, tenantId, ref taskResult))
                return taskResult;
            else
            {
                TenantInfo tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
                // A tenant without AdvancedReporting gets a message and isSuccess left at its
                // default, so the run is skipped.
                if (!tenantInfo.AdvancedReporting)
                {
                    Log.Info($"Email Analytics Data collection Skipped as advancedReporting not enabled for tenant {tenantInfo.TenantId}");
                    taskResult.message = "Advanced Reporting not enabled";
                }
                else
                    taskResult.isSuccess = true;
                return taskResult;
            }
        }
        public override void SyncJobStarting()
        {  }
        protected override void Sync(ExchangeMailboxEntity entity)
        {
            // When ExchangeBeta is off, each entity is skipped without any work or logging.
            if (AppConfig.ExchangeBeta)
            {
                using (Log.LogContext.PrintLogsUsing(ExchAnalyticsLogger.ExchLog.CustomLog))
                {
                    MailboxAsync mailbox = new MailboxAsync();
                    mailbox.SyncMailboxData(entity, true);
                    // The entity is logged only when syncInfo shares a bit with the mask 6.
                    if ((entity.syncInfo & 6) != 0)
                        ExchAnalyticsLogger.ExchLog.Info(entity.ToString());
                }
            }
        }
        /// <summary>
        /// Selects entities whose TenantId equals taskId, adding any ICriterion found in taskData
        /// under CriterionKey; a value of another type under that key is ignored.
        /// </summary>
        protected override ICriterion Criterion()
        {
            var conjunction = Restrictions.Conjunction();
            conjunction.Add(Restrictions.Eq("TenantId", taskId));
            if (taskData != null && taskData.ContainsKey(CriterionKey) && taskData[CriterionKey] is ICriterion)
                conjunction.Add((ICriterion)taskData[CriterionKey]);
            return conjunction;
        }
    }
}

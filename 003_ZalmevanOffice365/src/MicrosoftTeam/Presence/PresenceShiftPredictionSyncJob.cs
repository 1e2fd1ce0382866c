/*
 * Quartz job that runs shift prediction for Teams presence once a day and exposes it to the
 * periodic task manager. The static constructor schedules the job the first time the type is used.
 * When Quartz fires it, Execute hands the work to TaskManager for tenant 0. CanStart gates a
 * tenant on Graph access and Advanced Reporting, and Start can first clear earlier shift results
 * before running PresencePredictionControl in shift mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using System.Dynamic;
using Zalmevan.Office365.Operations;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects;
using System.Timers;
using NHibernate.Linq;
using Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Operations;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;

namespace Zalmevan.Office365.MicrosoftTeam.Presence
{
    public class PresenceShiftPredictionSyncJob : IJob, IPeriodicTask
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        private static string jobName = "PresenceShiftPredictionSyncJob";
        private static string groupName = "firstGroup";
        /// <summary>
        /// Guards against scheduling twice. It is set only after scheduling succeeds, so a failed
        /// attempt is retried on the next Initialize call.
        /// </summary>
        private static bool IsInitialized = false;

        static PresenceShiftPredictionSyncJob()
        {
            // Runs once per process, so scheduling happens as a side effect of the first access to
            // PresenceShiftPredictionSyncJob.
            Initialize();
        }
        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    Log.Info("Initializing PresenceShiftPredictionSyncJob");
                    //Fires once a day.   
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.day, hour: 23, minute: 0);
                    // The returned scheduler is kept so GetNextSyncTime can ask it for this job's
                    // next fire time.
                    scheduler = SchedulerUtil.ScheduleJob<PresenceShiftPredictionSyncJob>(jobName, groupName, null, trigger);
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
                Log.Preview("PresenceShiftPredictionSyncJob Invoked");
                // Tenant 0 is passed, which CanStart routes to TenantInfo.Start. The Quartz task
                // completes as soon as TaskManager.Run returns, and an exception comes back as a
                // faulted task.
                TaskManager.Run<PresenceShiftPredictionSyncJob>(0, 0, SyncSourceConfig.GetTaskName<PresenceShiftPredictionSyncJob>(), 0);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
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
        /// tenantId is ignored; every tenant gets the same daily fire time from the shared
        /// scheduler.
        /// </summary>
        public static DateTime GetNextSyncTime(int tenantId)
        {
            return Common.Utils.QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public TaskResult CanStart(int tenantId, Dictionary<string, object> taskData = null)
        {
            TaskResult canStart = new TaskResult();
            // The access check comes first. When it fails, its message is already in canStart and
            // is returned unchanged.
            if (!Office365SyncControl.HasAccessToRun<PresenceShiftPredictionSyncJob>(tenantId, ref canStart, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                return canStart;

            if (tenantId == 0)
                return TenantInfo.Start<PresenceShiftPredictionSyncJob>(TaskContext.GetCurrent().executedBy, taskData);

            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId);
            // When Advanced Reporting is off, isSuccess keeps its default value and only the
            // message explains why.
            if (tenantInfo.AdvancedReporting == false)
                canStart.message = "Advanced Reporting not enabled";
            else
                canStart.isSuccess = true;
            return canStart;
        }

        public void Start(int tenantId, Dictionary<string, object> taskData = null)
        {
            Log.RegisterLogContextForCurrentThread(TeamsAnalyticsCPanel.logger.CustomLog);
            // A full sync deletes the tenant's UsersShiftInfo rows and resets each user's shift
            // progress. taskData["isFullSync"] must hold a bool, or the cast throws.
            if (taskData != null && taskData.ContainsKey("isFullSync") && (bool)taskData["isFullSync"] == true)
            {
                DBService.DeleteDatabaseItems<UsersShiftInfo>(Restrictions.Eq(nameof(UsersShiftInfo.TenantId), tenantId));
                foreach (var userEntity in DBService.FetchDatabaseItems<TeamsUserEntity>(Restrictions.Eq(nameof(TeamsUserEntity.ScopeId), tenantId), null, 1000))
                {
                    userEntity.shiftAnalysisProccessedDateTime = DateTime.MinValue;
                    userEntity.isPreviousShiftEnded = false;
					userEntity.isPreviousShiftPredictionCompleted = false;
					userEntity.PreviousShiftDate= DateTime.MinValue;
					userEntity.PreviousShiftEndTime = DateTime.MinValue;
					userEntity.PreviousShiftStartTime = DateTime.MinValue;
					userEntity.PreviousShiftId = 0;
					// Clearing AddedDate also changes the added date that PresenceDataCollector
					// caches and passes to ApplyFirstAvailable on later syncs.
					userEntity.AddedDate = DateTime.MinValue;
					DBService.Update(userEntity , true);
				}
            }
            TaskContext.GetCurrent()?.Start();
            PresencePredictionControl presenceActivityAnalyzer = new PresencePredictionControl(tenantId);
            presenceActivityAnalyzer.StartProcessing(PredictionType.shift);
        }
    }
}

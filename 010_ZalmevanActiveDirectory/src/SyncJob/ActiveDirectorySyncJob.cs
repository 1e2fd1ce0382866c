/*
 * Quartz job and periodic task that runs the main AD sync for each tenant. The static constructor
 * calls Initialize, so first use of the class schedules the job and caps concurrent tasks at 3.
 * Each firing makes Execute queue a dispatcher task with id 0. CanStart handles that id by queuing
 * one task per tenant with sync enabled and no delete scheduled, and it approves a tenant id only
 * when IsSyncEnabled passes. Start hands the task id to ActiveDirectorySync.ADSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.ActiveDirectory.AD.Operations.Sync;
using Zalmevan.ActiveDirectory.Operations.Sync;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using NHibernate.Criterion;
using Quartz;
using ActiveDirectory.Operations.Delegation;

namespace Zalmevan.ActiveDirectory.SyncJob
{

    public class ActiveDirectorySyncJob :  OnPremiseADSyncControl, IJob, IPeriodicTask
    {
        private static string jobName = "ActiveDirectorySyncJob";

        private static string groupName = "firstGroup";

        private static ITrigger trigger;

        private static IScheduler scheduler;

        private static bool IsInitialized;

        /// <summary>
        /// Runs once, before the class is first used. Initialize catches its own exceptions, so a
        /// scheduling failure is only logged and does not make the type fail to initialize.
        /// </summary>
        static ActiveDirectorySyncJob()
        {
            Initialize();
        }

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Five_Mins, -1, -1, -1, -1, 10, 15);
                    // Registers the job under the same jobName and groupName pair that
                    // GetNextSyncTime later uses to find its next fire time.
                    scheduler = SchedulerUtil.ScheduleJob<ActiveDirectorySyncJob>(jobName, groupName, null, trigger);
                    TaskSettings.For<ActiveDirectorySyncJob>().maxConcurrentTasks = 3;
                    
                    Log.Info("ActivrDirectorySyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, null);
            }
        }
        
        public TaskResult CanStart(int domainId, Dictionary<string, dynamic> taskData = null)
        {
            Log.Info($"Canstart id :{domainId}");
            var taskResult = new TaskResult();
            // Id 0 is the dispatcher pass from Execute. It queues per-tenant tasks and does not
            // sync anything itself.
            if (domainId == 0)
            {
                var adTennants = DBService.FetchDatabaseItems<AdTenantInfo>().ToList();
                foreach (var adTenant in adTennants)
                {
                    // Filters on the database rows. The per-tenant CanStart then checks again
                    // through ScopeInfoCache, so a tenant disabled in the meantime is refused at
                    // that point.
                    if (adTenant.SyncStatus == (int)ScopeSyncStatus.Enabled && adTenant.IsDeleteScheduled == false)
                    {
                        TaskManager.Run<ActiveDirectorySyncJob>(adTenant.TenantId, TaskContext.GetCurrent().executedBy, SyncSourceConfig.GetTaskName<ActiveDirectorySyncJob>());
                    }
                }
                return taskResult;
            }
            else
            {
                // On refusal IsSyncEnabled fills taskResult with the message. isSuccess is set
                // only after that check passes.
                if(!OnPremiseADSyncControl.IsSyncEnabled(domainId, ref taskResult))
                    return taskResult;

                taskResult.isSuccess = true;
                return taskResult;
            }
        }


        public Task Execute(IJobExecutionContext context)
        {
            Log.Info("activeDirectorySyncJob Invoked");
            try
            {
                // Scheduled firings pass 0 for both the id and the executing user. Exceptions are
                // logged and returned to Quartz as a faulted Task.
                TaskManager.Run<ActiveDirectorySyncJob>(0, 0, SyncSourceConfig.GetTaskName<ActiveDirectorySyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return Task.FromException(exception);
            }
        }

        public static bool VerifyAccess(int tenantId, long userId)
        {
            try
            {
                // Only system scope or a super admin may run the all-tenants pass. A tenant id is
                // checked against the user's cached delegation scope, and any exception denies
                // access.
                if (tenantId == 0)
                {
                    DelegationContext context = DelegationContext.GetCurrentContext();
                    if (context.isSystemScope)
                        return true;

                    if (context.user.isSuperAdmin)
                        return true;

                    return false;
                }
                return UserScopeCache.CheckAllowed(userId, ActiveDirectoryDelegationControl.Tenant.id, tenantId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"TenantId:{tenantId} UserId:{userId}");
                return false;
            }
        }

        public Func<int, long, bool> RegisterAccessChecker()
        {
            return VerifyAccess;
        }

        /// <summary>
        /// returns the next sync time
        /// </summary>
        public Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// The id is ignored, so every tenant reports the same next fire time of the single shared
        /// schedule.
        /// </summary>
        public static DateTime GetNextSyncTime(int id)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public void Start(int taskId, Dictionary<string, object> taskData)
        {
            Log.Info($"coming task it are: {taskId}");
            try
            {
                // The task id is the tenant id queued by the dispatcher pass in CanStart.
                // Exceptions are logged and not rethrown, so the caller sees a normal return.
                ActiveDirectorySync.ADSync(taskId);
                return;
            }
            catch (Exception exception)
            {
                Log.Exception(exception); 
                return;
            }
        }
    }
}

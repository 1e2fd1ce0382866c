/*
 * Quartz job and periodic task that fans the non-replicated attribute sync out across AD tenants.
 * Initialize schedules the job once and caps concurrent tasks at 3. Each firing makes Execute
 * queue a task with id 0. CanStart handles that id by queuing one task per tenant whose cached
 * domain has finished its initial sync, and it approves any nonzero id directly. VerifyAccess and
 * GetNextSyncTime reach the task framework through the Register methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.ActiveDirectory.Operations.Sync;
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
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.AD.Operations.Sync;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;

namespace Zalmevan.ActiveDirectory.SyncJob
{

    public class ActiveDirectoryNonReplicatedAttriSyncjob :  OnPremiseADSyncControl, IJob, IPeriodicTask
    {
        /// <summary>
        /// jobName and groupName identify the Quartz job both when scheduling it and when
        /// GetNextSyncTime looks it up, so the two must stay in step. The group is shared with
        /// ActiveDirectorySyncJob, whose job name differs.
        /// </summary>
        private static string jobName = "ActiveDirectoryNonReplicatedAttriSyncjob";

        private static string groupName = "firstGroup";

        private static ITrigger trigger;

        private static IScheduler scheduler;

        /// <summary>
        /// Prevents scheduling twice. It is set only after scheduling succeeds, so a failed attempt
        /// is tried again on the next Initialize call.
        /// </summary>
        private static bool IsInitialized;

        public static void Initialize()
        {
            try
            {
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, PeriodType.Five_Mins, -1, -1, -1, 23, 27, 0);

                    scheduler = SchedulerUtil.ScheduleJob<ActiveDirectoryNonReplicatedAttriSyncjob>(jobName, groupName, null, trigger);
                    // Allows at most three tasks of this type at once across all tenants.
                    TaskSettings.For<ActiveDirectoryNonReplicatedAttriSyncjob>().maxConcurrentTasks = 3;
                    
                    Log.Info("ActivrDirectoryNonReplicaSyncSchedule is Initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, null);
            }
        }
        
        public TaskResult CanStart(int id, Dictionary<string, dynamic> taskData = null)
        {
            Log.Info($"Canstart id :{id}");
            var taskResult = new TaskResult();
            // Id 0 is the dispatcher pass created by Execute. It does no sync itself and queues
            // one task per qualifying tenant instead.
            if (id == 0)
            {
                var adTennants = DBService.FetchDatabaseItems<AdTenantInfo>().ToList();
                foreach (var adTenant in adTennants)
                {
                    // Reads the tenant's cached ADDomains entry, keyed by the tenant id as a
                    // string. It works on a deep copy rather than the shared cache object.
                    var domain = Zalmevan.Common.Extensions.GenericExtension.DeepCopy(TableCache.Get<ADDomains>(adTenant.TenantId.ToString()));
                    if (domain.initialSyncIsDone)
                    {
                        // Each per-tenant task runs under the dispatcher's executedBy user and
                        // comes back through CanStart with its nonzero tenant id, where it is
                        // approved.
                        TaskManager.Run<ActiveDirectoryNonReplicatedAttriSyncjob>(adTenant.TenantId, TaskContext.GetCurrent().executedBy, SyncSourceConfig.GetTaskName<ActiveDirectoryNonReplicatedAttriSyncjob>());
                    }
                }
                return taskResult;
            }
            else
            {
                taskResult.isSuccess = true;
                return taskResult;
            }
        }


        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Scheduled firings pass 0 for both the id and the executing user. A failure is
                // logged and handed back to Quartz as a faulted Task.
                TaskManager.Run<ActiveDirectoryNonReplicatedAttriSyncjob>(0, 0, SyncSourceConfig.GetTaskName<ActiveDirectoryNonReplicatedAttriSyncjob>());
                return Task.CompletedTask;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return Task.FromException(exception);
            }
        }

        public static bool VerifyAccess(int id, long userId)
        {
            try
            {
                // For the all-tenants id 0, only system scope or a super admin passes. For a
                // tenant id, the user's cached delegation scope on the Tenant control decides. Any
                // exception denies access.
                if (id == 0)
                {
                    DelegationContext context = DelegationContext.GetCurrentContext();
                    if (context.isSystemScope)
                        return true;

                    if (context.user.isSuperAdmin)
                        return true;

                    return false;
                }
                return UserScopeCache.CheckAllowed(userId, ActiveDirectoryDelegationControl.Tenant.id, id);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"TenantId:{id} UserId:{userId}");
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
        /// The id is ignored because every tenant shares one schedule, so all ids get the same next
        /// fire time. scheduler is assigned only inside Initialize.
        /// </summary>
        public static DateTime GetNextSyncTime(int id)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        public void Start(int taskId, Dictionary<string, object> taskData)
        {
        }
    }
}

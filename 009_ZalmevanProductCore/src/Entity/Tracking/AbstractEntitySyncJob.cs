/*
 * Runs one periodic sync pass over entities of type M. Start stores the task id and data, marks
 * the task started, stops early if disk storage has reached its warning level, then combines the
 * subclass Criterion with costing and initial-sync restrictions into one conjunction and passes it
 * to SyncQueue for enumeration. Each enumerated entity goes to the subclass Sync, with the disk
 * warning and pause setting checked before every entity. Subclasses supply the criterion, the
 * per-entity Sync, scheduling callbacks and optional start, end and disk-warning hooks, which do
 * nothing by default. The static Normalizer and Normalize produce a trimmed copy of a TaskInfo for
 * users whose scope does not cover the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    using SyncQueue = Zalmevan.ProductCore.Entity.Sync.SyncQueue;
    /// <summary>
    /// Abstract Job to schedule synchronization job for specific Monitored Entity type.
    /// Synchronizes collected data of monitored entity.
    /// </summary>
    /// <typeparam name="M">Monitored Entity type</typeparam>
    public abstract class AbstractEntitySyncJob<M>: Quartz.IJob, IPeriodicTask where M: class, ISyncQueueEntity
    {
        /// <summary>
        /// Key in taskData whose presence, not its value, marks the run as an initial sync.
        /// </summary>
        public static readonly string IsInitialSync = "InitialSyncCallbackFromEntityTracker";
        private static readonly ICriterion _costableEntityCriteria = Restrictions.Eq("CostingStatus", (int)CostingStatus.Enabled);
        /// <summary>
        /// A LastSyncTime equal to default(DateTime) marks entities that have never been synced.
        /// </summary>
        private static readonly ICriterion _initialSyncCriteria = Restrictions.Eq("LastSyncTime", default(DateTime));

        protected virtual int taskId { get; set; }
        protected virtual Dictionary<string, object> taskData { get; set; }
        /// <summary>
        /// Set by subclasses during the run; when it is left null, Finish receives a default
        /// TaskResult.
        /// </summary>
        protected virtual TaskResult taskResult { get; set; }
        protected abstract int pageSize { get; set; }

        public abstract Task Execute(Quartz.IJobExecutionContext context);
        public abstract Func<int, long, bool> RegisterAccessChecker();
        public abstract Func<int, DateTime> RegisterNextScheduleTimeGetter();
        public abstract TaskResult CanStart(int taskId, Dictionary<string, object> taskData);

        public void Start(int taskId, Dictionary<string, object> taskData)
        {
            // Stored before any hook runs so subclass Sync and hook code can read the task id and
            // data.
            this.taskId = taskId;
            this.taskData = taskData;
            var taskInfo = TaskInfo.Get(GetType().Name, taskId);
            taskInfo.Start();

            // SyncJobStarting runs before the disk check, while SyncJobEnding is skipped when a
            // disk warning ends the run.
            SyncJobStarting();
            if (ETService.ProductWarningStorageReached())
            {
                DiskStorageWarningPercentReached($"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.");
                taskInfo.Finish(new TaskResult(false,
                    $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped."));

                return;
            }

            Junction junction = new Conjunction().Add(Criterion());
            // Costable entity types are synced only when their CostingStatus is Enabled.
            if (typeof(ICostableEntity).IsAssignableFrom(typeof(M)))
                junction.Add(_costableEntityCriteria);

            // On an initial sync, only entities that were never synced are selected, and SyncQueue
            // is told the run is initial.
            var isInitialSync = taskData.ContainsKey(IsInitialSync);
            if (isInitialSync)
                junction.Add(_initialSyncCriteria);

            foreach (M entity in SyncQueue.CreateAndEnumerate<M>(junction, isInitialSync))
            {
                // Rechecked for every entity so a long run stops between entities once storage
                // reaches the warning level.
                if (ETService.ProductWarningStorageReached())
                {
                    DiskStorageWarningPercentReached($"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.");
                    taskInfo.Finish(new TaskResult(false,
                        $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped."));

                    return;
                }
                try
                {
                    // A paused task type breaks out of the loop, so unlike a disk stop it still
                    // runs SyncJobEnding and finishes with the normal result.
                    if (TaskSettings.IsPaused(TaskContext.GetCurrent().taskType))
                        break;
                    Sync(entity);
                }
                catch (Exception e)
                {
                    // A failing entity is logged and the loop continues with the next one.
                    Log.Exception(e);
                }
                finally
                {
                    // The entity sync cancellation token is cleared after every entity, whether
                    // Sync succeeded, threw or the loop broke.
                    taskInfo.RemoveCancellationToken(typeof(EntitySyncCancellationToken));
                }
            }
            SyncJobEnding();

            taskInfo.Finish(taskResult ?? new TaskResult());
        }

        protected abstract void Sync(M entity);
        protected abstract ICriterion Criterion();

        /// <summary>
        /// The task's taskId is treated as the tenant id. A trimmed copy is returned when the
        /// tenant is outside the user's allowed items, when the user has a delegation for the
        /// control, or when the group restriction can be skipped. For example, an allowed tenant,
        /// no delegation and no skip gives the full task info with isNormalized false. A tenant id
        /// of 0, a super admin, or any other case returns the original unchanged.
        /// </summary>
        public static TaskInfo Normalizer(int scopeType, int delegationControlId, TaskInfo taskInfo, long userId, out bool isNormalized,
                                          Func<TaskInfo, TaskInfo> normalize)
        {
            var tenantId = taskInfo.taskId;
            isNormalized = false;

            try
            {
                if (tenantId == 0)
                    return taskInfo;
                var user = AccountManager.GetTechnicianById(userId);
                if (user.isSuperAdmin)
                    return taskInfo;
                var allowedItems = UserScopeCache.GetAllowedItems(scopeType, userId);
                if (!(allowedItems.Contains(tenantId) && !DelegationRuleManager.UserHasDelegation(userId, delegationControlId)) || 
                    DelegationRuleManager.CanSkipGroupRestriction(userId, delegationControlId))
                {
                    isNormalized = true;
                    return normalize(taskInfo.DeepCopy());
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"TenantId:{tenantId} UserId:{userId}");
                // When an error occurs, a trimmed task info is returned, not the full one.
                isNormalized = true;
                // On failure the trimmed view is returned, so an error never exposes the full task
                // info.
                return normalize(taskInfo.DeepCopy());
            }
            return taskInfo;
        }

        /// <summary>
        /// The clone drops progress, detail and message; for ScanInfo progress only the text before
        /// ", Syncing " is kept, so "Scanning 3 of 9, Syncing x" becomes "Scanning 3 of 9" as both
        /// the progress text and the message.
        /// </summary>
        public static TaskInfo Normalize(TaskInfo taskInfo)
        {
            var clone = taskInfo.DeepCopy();
            clone.progressInfo = null;
            clone.taskDetail = null;
            clone.message = "";

            if (taskInfo.progressInfo?.info is ScanInfo info && info.mainMessage.Contains(", Syncing "))
            {
                var message = info.mainMessage.Substring(0, info.mainMessage.IndexOf(", Syncing "));
                clone.progressInfo = new TaskProgress {info = new ScanInfo(message, null, null)};
                clone.message = message;
            }

            return clone;
        }

        /// <summary>
        /// Hook run after the task is marked started and before the disk check.
        /// </summary>
        public virtual void SyncJobStarting()
        {

        }

        /// <summary>
        /// Hook run after the loop completes or is paused, before the task is finished.
        /// </summary>
        public virtual void SyncJobEnding()
        {

        }

        /// <summary>
        /// Hook receiving the stop message when a disk storage warning stops the run.
        /// </summary>
        public virtual void DiskStorageWarningPercentReached(string message)
        {
        }
    }
}

/*
 * Schedules a daily Quartz job that fans Active Directory audit collection out into per-scope and
 * then per-computer tasks run through the task manager. Execute starts the root task with id 0,
 * and CanStart routes on the id. Zero relaunches each stored scope task. A positive scope id
 * launches one task for each enabled computer in that scope, under the computer's negated
 * MachineId. A negative id prepares that single computer. Criterion undoes the negation to select
 * the computer, Sync hands it to the data collector, and the computer row's status message and
 * success flag are updated along the way.
 */
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Sync;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppEnvironment = Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ActiveDirectory.Operations.Activity
{
    public class ActiveDirectoryAuditSyncJob : AbstractEntitySyncJob<ADComputersEntity>
    {
        private static ITrigger trigger;
        private static IScheduler scheduler;
        /// <summary>
        /// The job and group names are used again to find this job's trigger when the next fire
        /// time is computed.
        /// </summary>
        private static string jobName = "ActiveDirectoryAuditSyncJob", groupName = "firstGroup";
        public static string CriterionKey = "Criterion";
        protected override int pageSize { get; set; }

        static ActiveDirectoryAuditSyncJob()
        {
            // Scheduling happens once, when the type is first used.
            Initialize();
        }

        private static bool IsInitialized;
        public static void Initialize()
        {
            try
            {
                // IsInitialized is set only after scheduling succeeds, so an exception leaves it
                // false and a later Initialize call tries again.
                if (!IsInitialized)
                {
                    trigger = SchedulerUtil.PrepareTrigger(null, null, Zalmevan.Common.Constants.PeriodType.Day, -1, -1, -1, -1, 30, 0, null, null);
                    scheduler = SchedulerUtil.ScheduleJob<ActiveDirectoryAuditSyncJob>(jobName, groupName, null, trigger);
                    // Concurrency defaults to one task when the computerADSyncJob setting is
                    // absent.
                    int concurrentTaskCount = AppEnvironment.AppConfig.HasConfig("computerADSyncJob") ? AppEnvironment.AppConfig.ReadConfig<int>("computerADSyncJob") : 1;
                    TaskSettings.For<ActiveDirectoryAuditSyncJob>().maxConcurrentTasks = concurrentTaskCount;
                    Log.Info("ActiveDirectoryAuditSyncSchedule is initialized");
                    IsInitialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public override Task Execute(IJobExecutionContext context)
        {
            try
            {
                Log.Info("ActiveDirectoryAuditSyncJob Invoked");
                // Only the root task (id 0, parent 0) is started here; CanStart for id 0 creates
                // the rest.
                TaskManager.Run<ActiveDirectoryAuditSyncJob>(0, 0, SyncSourceConfig.GetTaskName<ActiveDirectoryAuditSyncJob>());
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return Task.FromException(ex);
            }
        }

        public override TaskResult CanStart(int id, Dictionary<string, object> taskData)
        {
            var result = new TaskResult();
            try
            {
                if (id == 0)
                {
                    // Every stored task of this type except the root is relaunched with the root
                    // as its parent.
                    var computers = DBService.GetSession().CreateCriteria<TaskInfo>().Add(
                        Restrictions.And(Restrictions.Eq("taskType", "ActiveDirectoryAuditSyncJob"), Restrictions.Not(Restrictions.Eq("taskId", 0))))
                        .List<TaskInfo>();
                    foreach (var task in computers)
                    {
                        // A task whose sync is disabled is skipped, and the loop goes on with the
                        // rest.
                        if (!OnPremiseADSyncControl.IsSyncEnabled(task.taskId, ref result))
                            continue;

                        TaskManager.Run<ActiveDirectoryAuditSyncJob>(task.taskId, id, SyncSourceConfig.GetTaskName<ActiveDirectoryAuditSyncJob>());
                    }

                    return result;
                }

                if (id > 0)
                {
                    // Computers are launched in descending IsPreviousSyncSuccess order.
                    var daasComputersScope = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("ScopeId", id))
                            .AddOrder(Order.Desc("IsPreviousSyncSuccess"))
                            .List<ADComputersEntity>();
                    foreach (var computer in daasComputersScope)
                    {
                        if (!OnPremiseADSyncControl.IsSyncEnabled(computer.TenantId, ref result))
                            continue;

                        if (computer.IsEnabled())
                        {
                            Log.Info($"Starting Active Directory Auditing Data Collection for {computer.MachineId} - {computer.MachineName}");
                            // Computer tasks use the negated MachineId, so their ids cannot clash
                            // with positive scope ids; for example, machine 42 runs as task -42
                            // with parent 0.
                            TaskManager.Run<ActiveDirectoryAuditSyncJob>(computer.MachineId * -1, 0, SyncSourceConfig.GetTaskName<ActiveDirectoryAuditSyncJob>());
                        }
                    }

                    return result;
                }
                else
                {
                    // Negating again recovers the machine: -42 * -1 looks up MachineId 42. If no
                    // row matches, computer[0] throws and the catch below turns that into an
                    // unsuccessful result carrying the exception message.
                    var computer = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", id * -1))
                                        .List<ADComputersEntity>();
                    if (!OnPremiseADSyncControl.IsSyncEnabled(computer[0].TenantId, ref result))
                        return result;

                    if (!computer[0].IsEnabled())
                        return result;

                    // perform configuration to allow auto fetch
                    if (computer[0].IsAutomaticConfigEnabled && !computer[0].IsPreconfigured)
                    {
                        // The in-progress status is saved before preconfiguration runs, so it is
                        // visible during that call.
                        DBService.DynamicUpdate(computer[0], (entity) =>
                        {
                            entity.StatusMessage = "Configuring advanced audit policy and remote event log management inbound firewall rules.";
                            entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.SUCCESS;
                        });

                        (computer[0].IsPreconfigured, string message) = ADAuditPreConfiguration.ConfigureAdvAuditPolicies1(computer[0].ScopeId, computer[0]);

                        // On failure the computer is marked FAILED and the preconfiguration
                        // message is returned without setting isSuccess.
                        if (!computer[0].IsPreconfigured)
                        {
                            DBService.DynamicUpdate(computer[0], (entity) =>
                            {
                                entity.StatusMessage = "Configuring advanced audit policy and firewall rules failed.";
                                entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.FAILED;
                            });

                            result.message = message;
                            return result;
                        }
                    }

                    DBService.DynamicUpdate(computer[0], (entity) =>
                    {
                        entity.StatusMessage = "Preparing for audit collection.";
                        entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.SUCCESS;
                    });
                    // Only this single-computer path sets isSuccess to true.
                    result.isSuccess = true;

                    return result;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and returned as an unsuccessful result instead of being
                // thrown.
                Log.Exception(e);
                result.message = e.Message;
                result.isSuccess = false;
                return result;
            }
        }

        public static bool VerifyAccess(int id, long userId)
        {
            return true;
        }

        public override Func<int, long, bool> RegisterAccessChecker()
        {
            return VerifyAccess;
        }

        public override Func<int, DateTime> RegisterNextScheduleTimeGetter()
        {
            return GetNextSyncTime;
        }

        /// <summary>
        /// The id is not used: every task reports the next fire time of the one shared trigger.
        /// </summary>
        public static DateTime GetNextSyncTime(int id)
        {
            return QuartzUtil.GetNextFireTime(scheduler, jobName, groupName);
        }

        protected override void Sync(ADComputersEntity entity)
        {
            ActiveDirectoryDataCollector.Collect(entity);
        }

        protected override ICriterion Criterion()
        {
            Conjunction conjunction = Restrictions.Conjunction();
            // For a computer task, taskId holds the negated MachineId, so multiplying by -1
            // selects that computer.
            conjunction.Add(Restrictions.Eq("MachineId", taskId * -1));
            // An extra ICriterion passed in taskData under CriterionKey narrows the selection
            // further; a value of any other type is ignored.
            if (taskData != null && taskData.ContainsKey(CriterionKey) && taskData[CriterionKey] is ICriterion)
                conjunction.Add((ICriterion)taskData[CriterionKey]);
            return conjunction;
        }

        public override void DiskStorageWarningPercentReached(string message)
        {
            // Only this exact wording, built with the currently configured NotifyPercent, triggers
            // the status update; other messages are ignored.
            if (message == $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.")
            {
                // When taskId has not been set on this instance, the current task context supplies
                // it.
                taskId = taskId == 0 ? TaskContext.GetCurrent().taskId : taskId;
                var computer = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", taskId * -1))
                                    .List<ADComputersEntity>();
                // The computer row then shows the same message together with the FAILED flag.
                DBService.DynamicUpdate(computer[0], (entity) =>
                {
                    entity.StatusMessage = $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.";
                    entity.IsPreviousSyncSuccess = (int)ADComputersEntity.SyncStatus.FAILED;
                });
            }
        }
    }
}

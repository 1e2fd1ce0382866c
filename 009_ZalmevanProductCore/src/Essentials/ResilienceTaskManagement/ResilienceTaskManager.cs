/*
 * Restarts persisted resilience tasks at startup and resumes individual ones by reflection.
 * Initialize reads stored ResumableTasksInfo records oldest first, skips those on hold or without
 * saved state, and hands each one either to TaskManager or to Resume on the thread pool. Resume
 * rebuilds the task object from the stored type and assembly names and records the retry. It then
 * restores the saved delegation and task context and drives the task through
 * InitializeInterrupted, Resume and MarkCompletion in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Array = System.Array;
using Assembly = System.Reflection.Assembly;
using Type = System.Type;
using Zalmevan.ProductCore;

namespace Zalmevan.ProductCore.Essentials.ResilienceTaskManagement
{
    public class ResilienceTaskManager
    {
        private static MethodInfo resumeMethod;
        private static MethodInfo completionMethod;
        private static MethodInfo initializeInterruptedMethod;

        /// <summary>
        /// The three MethodInfo lookups are done once here and reused for every resumed task.
        /// </summary>
        static ResilienceTaskManager()
        {
            resumeMethod = typeof(ResilienceTask).GetMethod("Resume");
            completionMethod = typeof(ResilienceTask).GetMethod("MarkCompletion");
            initializeInterruptedMethod = typeof(ResilienceTask).GetMethod("InitializeInterrupted");
        }
        public static void Initialize()
        {
            Log.Info("Initializing...");
            List<Order> orders = new List<Order>
            {
                Order.Asc("addedTime")
            };

            try
            {
                // At most 1000 records are read per call, ordered by addedTime ascending, so older
                // tasks are dispatched first.
                foreach (var resumableTaskInfo in DBService.FetchDatabaseItems<ResumableTasksInfo>(null,orders,top:1000))
                {
                    // Each record has its own try block, so a failing record is logged and the
                    // loop continues with the next one.
                    try
                    {
                        //This logic is added for using this Task Manager framework for Task Recovery mechanism in Task Manager
                        if (resumableTaskInfo.taskType == "ManagementActionTask" && resumableTaskInfo.taskInfo.runStatus == TaskRunStatus.STARTED)
                            TableCache.AddItems(typeof(TaskInfo), resumableTaskInfo.taskInfo);
                        
                        // A record that is on hold or has no checkpointed state is left in place
                        // untouched.
                        if (resumableTaskInfo.onHold||resumableTaskInfo.state==null)
                        {
                            continue;
                        }
                        // Task types registered with TaskManager that implement Quartz IJob are
                        // restarted through TaskManager; every other type runs Resume on a pool
                        // thread without being awaited.
                        if ((TaskManager.TypeInfo!=null) && TaskManager.TypeInfo.TryGetValue(resumableTaskInfo.taskType, out var taskType) && taskType.GetInterfaces().Contains(typeof(IJob)))
                            TaskManager.CheckAndStartResumableTaskFromTaskManager(resumableTaskInfo);
                        else 
                            Task.Run(() => Resume(resumableTaskInfo));
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occurs while initializing the resilience Tasks");
            }
        }

        public static ResumableTasksInfo GetResumableJob(string type, int id)
        {
            var criterion = Restrictions.And(Restrictions.Eq(nameof(ResumableTasksInfo.taskId), 
                                  id), Restrictions.Eq(nameof(ResumableTasksInfo.taskType), type));
           return DBService.FetchDatabaseFirstItem<ResumableTasksInfo>(criterion);
        }

        public static void Resume(ResumableTasksInfo resumableTaskInfo)
        {
            try
            {
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().FullName == resumableTaskInfo.assembly);
                Type type = assembly.GetType(resumableTaskInfo.type);

                ResilienceTask instance = (ResilienceTask)Activator.CreateInstance(type);

                // Retry bookkeeping is saved before the task runs, e.g. retryCount 2 becomes 3,
                // and onHold is cleared.
                resumableTaskInfo.lastRetryTime = DateTime.UtcNow;
                resumableTaskInfo.onHold = false;
                resumableTaskInfo.retryCount += 1;
                DBService.Update(resumableTaskInfo);

                using (DelegationContext.Existing(resumableTaskInfo.delegationContext))
                {
                    var taskInfo = TableCache.Get<TaskInfo>(resumableTaskInfo.taskInfo.id);
                    // The task is resumed only when it has saved state and its cached TaskInfo is
                    // either absent or not COMPLETED.
                    if (resumableTaskInfo.state!=null && (taskInfo ==null || taskInfo.runStatus != TaskRunStatus.COMPLETED))
                    {
                        resumableTaskInfo.taskInfo.isPreviousTaskInterrupted = true;
                        using var _ = TaskContext.SetTaskContext(resumableTaskInfo.taskInfo);
                        resumableTaskInfo.taskInfo.Start();
                        // InitializeInterrupted must come first so that the task's Checkpoint and
                        // MarkCompletion calls act on this existing record instead of a null one.
                        initializeInterruptedMethod.Invoke(instance, new object[] { resumableTaskInfo });
                        resumeMethod.Invoke(instance, new object[] { resumableTaskInfo.state });
                        completionMethod.Invoke(instance, null);
                    }
                    else
                    {
                        Log.Info("Task "+resumableTaskInfo.taskInfo.id+" was skipped as it is already in running state");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is logged together with the record serialized as JSON, and it
                // is not rethrown.
                Log.Exception(ex,resumableTaskInfo.ToJsonString()??"");
            }
        }
    }
}

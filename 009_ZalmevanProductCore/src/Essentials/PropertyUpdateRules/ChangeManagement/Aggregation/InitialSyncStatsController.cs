/*
 * Queues stats objects per task id and drains each queue on a thread-pool task, handing every item
 * to InitialSyncStats.Prepare. A per-task flag in executorStatus, read and written under
 * statusLock, lets at most one drain per task be scheduled at a time. CheckForExecutorStatus
 * starts a drain only when the flag says idle. Execute sets the flag back after emptying the
 * queue, then checks again so that items enqueued during that gap are still processed. ClearQueue
 * drops a task's queue and flag, and RemoveStatsObjects deletes the configured stats of the
 * current full-sync task once per task id.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{
    public class InitialSyncStatsController
    {
        /// <summary>
        /// One queue per task id, created on first use by InitializeCache and removed by
        /// ClearQueue.
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentQueue<object>> statsQueue = new ConcurrentDictionary<string, ConcurrentQueue<object>>();
        /// <summary>
        /// True means no drain is scheduled for the task and false means one is scheduled or
        /// running; a missing key is treated as idle by CheckForExecutorStatus.
        /// </summary>
        static Dictionary<string, bool> executorStatus = new Dictionary<string, bool>(); 
        /// <summary>
        /// Task ids whose stats RemoveStatsObjects has already deleted; ClearQueue removes the id
        /// so a later run can delete again.
        /// </summary>
        static List<string> fullSyncJob = new List<string>();
        /// <summary>
        /// Guards every read and write of executorStatus.
        /// </summary>
        static readonly object statusLock = new object();

        /// <summary>
        /// TryAdd succeeds only for the call that creates the queue, so
        /// InitialSyncStats.InitializeCache runs once per queue; it runs again only if ClearQueue
        /// removed the queue first.
        /// </summary>
        public static void InitializeCache(string taskId)
        {
            if(statsQueue.TryAdd(taskId, new ConcurrentQueue<object>()))
            {
                InitialSyncStats.InitializeCache(taskId);
            }
        }

        public static void AddToQueue(object obj, string taskId)
        { 
            // A null object is dropped before any queue is created or any drain is started.
            if(obj != null)
            {
                InitializeCache(taskId);
                statsQueue[taskId].Enqueue(obj);
                CheckForExecutorStatus(taskId);
            }
        }

        /// <summary>
        /// Null items are skipped, but the drain check still runs even if every item was null; a
        /// null list throws on the foreach.
        /// </summary>
        public static void AddToQueue(List<object> obj, string taskId)
        { 
            InitializeCache(taskId);
            foreach(var item in obj)
            {
                if(item != null) statsQueue[taskId].Enqueue(item);
            }
            CheckForExecutorStatus(taskId);
        }

        public static void CheckForExecutorStatus(string taskId)
        {
            // Doing the check and the set under one lock means two concurrent callers cannot both
            // see the idle flag and start two drains for the same task.
            lock(statusLock)
            {
                if(executorStatus.NotContainsKey(taskId)) executorStatus[taskId] = true;
                if(executorStatus[taskId])
                {
                    executorStatus[taskId] = false; 
                    // Task.Run only schedules Execute, so the lock is released long before Execute
                    // later takes it again.
                    Task.Run(() => Execute(taskId));
                }
            }
        }
        
        private static void Execute(string taskId)
        {
            try{
                // The ContainsKey test makes the loop stop once ClearQueue has removed the task's
                // queue.
                while(statsQueue.ContainsKey(taskId) && statsQueue[taskId].Count > 0) 
                {  
                    object item = null;
                    if(statsQueue[taskId].TryDequeue(out item))
                    {
                        InitialSyncStats.Prepare(item, taskId);
                    }
                }
            }catch(Exception ex){ Log.Exception(ex); }
            lock(statusLock)
            {
                // The flag is reset only while the key exists, so an entry already removed by
                // ClearQueue is not brought back.
                if(executorStatus.ContainsKey(taskId)) executorStatus[taskId] = true;
            }
            // An item enqueued after the loop saw an empty queue but before the flag was reset
            // found the flag false and started nothing; this re-check picks it up.
            if(statsQueue.TryGetValue(taskId, out var pending) && !pending.IsEmpty) CheckForExecutorStatus(taskId);
        }

        public static void ClearQueue(string taskId)
        {
            if(fullSyncJob.Contains(taskId)) fullSyncJob.Remove(taskId);
            lock(statusLock)
            {
                if(statsQueue.ContainsKey(taskId))
                {
                    // When a drain is scheduled or running, the queue is emptied first so that
                    // loop finds nothing left to process.
                    if(executorStatus.ContainsKey(taskId) && !executorStatus[taskId])
                    {
                        statsQueue[taskId].Clear();
                        executorStatus[taskId] = true;
                    }
                    statsQueue.TryRemove(taskId, out _);
                    executorStatus.Remove(taskId);
                }
            }
        }

        public static void RemoveStatsObjects()
        {
            var taskInfo = TaskContext.GetCurrent();
            // Returns without doing anything when no task context exists, when the task is not a
            // full sync, or when this task id was already handled.
            if(taskInfo == null || !taskInfo.isFullSync || fullSyncJob.Contains(taskInfo.id)) return;

            fullSyncJob.Add(taskInfo.id);

            var methodArgs = new Type[] { typeof(ICriterion) };
            var DeleteDatabaseItems = typeof(DBService).GetMethod(nameof(DBService.DeleteDatabaseItems), BindingFlags.Static | BindingFlags.Public, null, methodArgs, null);

            // For each stats config registered under the task's taskType, the model type is
            // resolved (unknown ones are skipped) and DeleteForType is called with the config's
            // scope type, the task's taskId and profile 0.
            var statsByJob = PostCollectionConfig.GetStatsFromSyncJob(taskInfo.taskType);
            
            foreach (var item in statsByJob)
            {
                var statsClass = ReportConfigCache.GetPersistentModelType(item.className);

                if(statsClass == null) continue;
                int scopeType = PostCollectionConfig.GetScopeType(statsClass.FullName);

                DashboardStatsCache.DeleteForType(statsClass, scopeType, taskInfo.taskId, 0L);
            }
        }
    }
}

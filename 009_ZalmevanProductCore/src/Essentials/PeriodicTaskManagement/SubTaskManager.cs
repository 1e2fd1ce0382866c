/*
 * Keeps, per parent task type, a static queue of sub tasks and a count of running sub tasks per
 * task id, and releases queued sub tasks within two concurrency limits. The constructor is
 * private, so an instance exists only inside InspectInstance, which runs the callback under one
 * static lock. In the expected order, a caller sets both limits, queues sub tasks, and calls
 * ExecuteQueuedTask. The tasks that get run carry a signature in their taskData, so the static
 * Start and End hooks accept only them. End lowers the count, removes the item from the queue and
 * tries the queue again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    [Obsolete("Not in use")]
      public class SubTaskManager
    {
        private string _parentTaskType;
        /// <summary>
        /// Keyed by parent task type name; IsQueued creates the list on first use.
        /// </summary>
        private static Dictionary<string, List<TaskInfo>> subTaskQueue = new Dictionary<string, List<TaskInfo>>();
        private static object lockObj = new Object();
        /// <summary>
        /// Parent task type, then sub task id, then the number of running sub tasks with that id.
        /// </summary>
        private static Dictionary<string, Dictionary<int, int>> runningInfoByTaskId = new Dictionary<string, Dictionary<int, int>>();
        private static readonly string taskSignature = "SubTaskManager:N";
        private static readonly string taskDataparentTaskKey = "parentTask";
        /// <summary>
        /// Both limit maps are indexed without a presence check, so the limits must be set for a
        /// parent type before ExecuteQueuedTask or CanExecuteSubTask run for it.
        /// </summary>
        private static Dictionary<string, int> _subTaskConcurrency = new Dictionary<string, int>();
        private static Dictionary<string, int> _totalAllowedConcurrency = new Dictionary<string, int>();

        private SubTaskManager(string parentTaskType)
        {
            _parentTaskType = parentTaskType;
            if (runningInfoByTaskId.NotContainsKey(_parentTaskType)) runningInfoByTaskId[_parentTaskType] = new Dictionary<int, int>();
        }

        public static void InspectInstance<PARENTTASK>(Action<SubTaskManager> instance) where PARENTTASK : class
        {
            InspectInstance(typeof(PARENTTASK).Name, instance);
        }

        /// <summary>
        /// The callback runs inside the lock, so every operation on the shared static dictionaries
        /// made through the instance is serialized.
        /// </summary>
        static void InspectInstance(string parentTaskType, Action<SubTaskManager> instance)
        {
            lock (lockObj)
            {
                instance(new SubTaskManager(parentTaskType));
            }
        }

        public SubTaskManager SetSubTaskConcurrency(int concurrency)
        {
            _subTaskConcurrency[_parentTaskType] = concurrency;
            return this;
        }

        public SubTaskManager SetTotalAllowedConcurrency(int concurrency)
        {
            _totalAllowedConcurrency[_parentTaskType] = concurrency;
            return this;
        }

        public SubTaskManager Queue<SUBTASK>(int taskId, long executedBy, Dictionary<string, object> taskData) where SUBTASK : IPeriodicTask
        {
            return Queue(TaskInfo.Get<SUBTASK>(taskId, 0), executedBy, taskData);
        }

        SubTaskManager Queue(TaskInfo subTask, long executedBy, Dictionary<string, object> taskData)
        {
            // A null taskData is replaced with a new dictionary, and the executor is written into
            // it before it is attached to the DeepCopy result.
            taskData ??= new Dictionary<string, object>();
            taskData["TaskManager:ExecutedBy"] = executedBy;
            var subTaskCopy = subTask.DeepCopy();
            subTaskCopy.taskData = taskData;

            // IsQueued runs first, which also makes sure the list indexed below exists.
            if (!IsQueued(subTask.taskType, subTask.taskId) && !IsAlreadyRunning(subTask.taskType, subTask.taskId))
            {
                subTaskQueue[_parentTaskType].Add(subTaskCopy);

                // Fetches the stored TaskInfo for the sub task's type and id and puts a new run of
                // it in the queue under the same executor.
                TaskInfo parentTask = TaskInfo.Get(subTask.taskType, subTask.taskId, 0);
                parentTask.PrepareNew(executedBy, subTask.taskName).Queue(executedBy, true);
            }
            return this;
        }

        public bool IsQueued(string subTaskType, int taskId)
        {
            if (subTaskQueue.NotContainsKey(_parentTaskType)) subTaskQueue[_parentTaskType] = new List<TaskInfo>();

            return subTaskQueue[_parentTaskType].Any(item => item.taskType == subTaskType && item.taskId == taskId);
        }

        public bool IsAlreadyRunning(string subTaskType, int taskId)
        {
            TaskInfo task = TaskInfo.Get(subTaskType, taskId, 0);
            if (task.runStatus == TaskRunStatus.Running || task.runStatus == TaskRunStatus.Queued)
            {
                Log.Info($"{task.taskType}/{task.taskId} Already Running");
                return true;
            }
            return false;
        }


        public void ExecuteQueuedTask()
        {
            Log.Info($"Try ExecuteQueuedTask");
            // Throws if nothing has been queued for this parent type yet, because the list is
            // created only by IsQueued.
            List<TaskInfo> currentTaskQueue = subTaskQueue[_parentTaskType];
            foreach (TaskInfo subTask in currentTaskQueue)
            {
                TaskInfo task = TaskInfo.Get(subTask.taskType, subTask.taskId, 0);

                if (task.runStatus == TaskRunStatus.Running || task.runStatus == TaskRunStatus.Queued)
                {
                    Log.Info($"{task.taskType}/{task.taskId} Already Running");
                    continue;
                }

                // Stops the whole pass once the total limit is reached; later items wait for the
                // next End.
                if (AllowedParallelExecutionReached())
                {
                    Log.Info($"AllowedParallelExecutionReached :{AllowedParallelExecutionReached()}");
                    return;
                }

                // The signature and parent type are written into taskData before Run, so the sub
                // task's Start and End hooks can find this manager again.
                if (CanExecuteSubTask(subTask))
                {
                    long executedBy = subTask.executedBy;
                    string taskName = subTask.taskName;
                    RegistureSubtaskContext(subTask.taskData);
                    TaskManager.Run(subTask.taskType, subTask.taskId, executedBy, taskName, taskData: subTask.taskData);
                }
            }
        }

        /// <summary>
        /// Throws if the signature key is present but holds a value that is not a string.
        /// </summary>
        public static bool VerifyTaskSignature(Dictionary<string, object> taskData)
        {
            if (taskData.ContainsKey(TaskManager.taskManagerSignatureKey) && (string)taskData[TaskManager.taskManagerSignatureKey] == taskSignature)
            {
                return true;
            }
            return false;
        }


        public void RegistureSubtaskContext(Dictionary<string, object> taskData)
        {
            taskData[TaskManager.taskManagerSignatureKey] = taskSignature;
            taskData[taskDataparentTaskKey] = _parentTaskType;
        }

        /// <summary>
        /// Matches on the SUBTASK type name and the id; an exception, for example when no list
        /// exists for the parent type, is logged and swallowed.
        /// </summary>
        public SubTaskManager Dequeue<SUBTASK>(int taskId)
        {
            try
            {
                TaskInfo queueSubTask = subTaskQueue[_parentTaskType].FirstOrDefault(x => x.taskType == typeof(SUBTASK).Name && x.taskId == taskId);
                if (queueSubTask == null)
                {
                    Log.Info($"Queue item not found. {typeof(SUBTASK).Name}/{taskId}");
                    return this;
                }
                subTaskQueue[_parentTaskType].Remove(queueSubTask);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return this;
        }

        public static void Start<SUBTASK>(int taskId, Dictionary<string, object> taskData) where SUBTASK : IPeriodicTask
        {
            try
            {
                if (!VerifyTaskSignature(taskData)) return;

                // The parent type comes from the taskData written by RegistureSubtaskContext; a
                // task without the signature is ignored.
                InspectInstance((string)taskData[taskDataparentTaskKey], (SubTaskManager x) => { x.IncrementRunningInfo<SUBTASK>(taskId); });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void End<SUBTASK>(int taskId, Dictionary<string, object> taskData) where SUBTASK : IPeriodicTask
        {
            try
            {
                if (!VerifyTaskSignature(taskData)) return;
                // Order matters: the count is lowered and the item dequeued before the queue is
                // tried again, so the freed slot is available to the next item.
                InspectInstance((string)taskData[taskDataparentTaskKey], (SubTaskManager x) => { x.DecrementRunningInfo<SUBTASK>(taskId).Dequeue<SUBTASK>(taskId).ExecuteQueuedTask(); });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        SubTaskManager IncrementRunningInfo<SUBTASK>(int taskId) where SUBTASK : IPeriodicTask
        {
            // A task id is added with a count of 0 the first time it is seen.
            if (runningInfoByTaskId[_parentTaskType].NotContainsKey(taskId)) runningInfoByTaskId[_parentTaskType].Add(taskId, 0);

            runningInfoByTaskId[_parentTaskType][taskId]++;
            return this;
        }

        SubTaskManager DecrementRunningInfo<SUBTASK>(int taskId) where SUBTASK : IPeriodicTask
        {
            // The count never goes below zero; an unknown id or a count of zero is logged and left
            // unchanged.
            if (runningInfoByTaskId[_parentTaskType].NotContainsKey(taskId))
            {
                Log.Info($"runningInfoByTaskId do not have taskId : {taskId}");
                return this;
            }
            if (runningInfoByTaskId[_parentTaskType][taskId] == 0)
            {
                Log.Info($"runningInfoByTaskId having taskId/{taskId} with 0 running task");
                return this;
            }
            runningInfoByTaskId[_parentTaskType][taskId]--;
            return this;
        }

        bool CanExecuteSubTask(TaskInfo subTask)
        {
            if (runningInfoByTaskId[_parentTaskType].NotContainsKey(subTask.taskId)) runningInfoByTaskId[_parentTaskType].Add(subTask.taskId, 0);

            // Example: with a sub task concurrency of 1, id 5 is blocked while its count is 1.
            return runningInfoByTaskId[_parentTaskType][subTask.taskId] < _subTaskConcurrency[_parentTaskType];
        }

        bool AllowedParallelExecutionReached()
        {
            // An empty map gives false. Example: counts {5:1, 7:2} with a total limit of 3 sum to
            // 3, so the limit is reached.
            return runningInfoByTaskId[_parentTaskType].Any() && runningInfoByTaskId[_parentTaskType].Sum(x => x.Value) >= _totalAllowedConcurrency[_parentTaskType];
        }

    }
}

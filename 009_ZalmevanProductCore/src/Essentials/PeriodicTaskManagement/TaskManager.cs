/*
 * Runs periodic tasks of many types on background threads and limits how many run at once, per
 * type and optionally in total. Run<T> checks access, pause flags and run status, then asks the
 * task whether it can start. Under TaskExecutionLock it then either invokes the task or queues it.
 * Invoke<T> and ExecuteResumeableTask raise the running counts through Start before spawning a
 * Task. That Task's finally calls End, which lowers the counts and, still under the lock,
 * dispatches the next queued job. runningInfo, queue, _globalDispatchOrder and the counters are
 * static and shared by every caller.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

public class TaskManager
{
    /// <summary>
    /// Running count per task type name. Each count sits in a StrongBox so Interlocked can update
    /// the int field by reference inside the dictionary. A type with no entry counts as zero.
    /// </summary>
    private static ConcurrentDictionary<string, StrongBox<int>> runningInfo = new();
    /// <summary>
    /// Pending jobs per task type name, each stored as the task id plus its taskData dictionary.
    /// Run&lt;T&gt;, End and the resume path change it while holding TaskExecutionLock.
    /// </summary>
    private static Dictionary<string, Queue<KeyValuePair<int, object>>> queue = new();

    // FIFO queue tracking the order in which queued jobs arrived, across all
    // task types. Only populated when the cross-type throttle is
    // enabled (maxTotalConcurrentTasks > 0).
    private static LinkedList<string> _globalDispatchOrder = new();

    /// <summary>
    /// The private generic Invoke&lt;T&gt; and the generic Run&lt;T&gt;, closed at runtime with a
    /// Type taken from TypeInfo. This lets string task type names reach the generic code.
    /// </summary>
    private static MethodInfo InvokeMethod = typeof(TaskManager).GetMethod("Invoke", BindingFlags.Static | BindingFlags.NonPublic);
    private static MethodInfo RunMethod = typeof(TaskManager).GetMethod("Run", true);

    /// <summary>
    /// Serializes the start-or-queue decision in Run&lt;T&gt;, the resume check, and End's
    /// decrement-and-dispatch. Each decision therefore sees counts already updated by earlier
    /// starts and ends.
    /// </summary>
    private static object TaskExecutionLock = new object();

    /// <summary>
    /// Key under which Run&lt;T&gt; stores the task name in taskData. Invoke&lt;T&gt; reads and
    /// removes it before handing taskData to the task.
    /// </summary>
    private static readonly string taskNameKey = typeof(TaskManager).FullName + ".TaskName";

    /// <summary>
    /// If taskData has an entry under taskManagerSignatureKey whose string differs from this value,
    /// Run&lt;T&gt; invokes at once and skips both caps and the queue. An equal value, or no entry,
    /// takes the normal capped path.
    /// </summary>
    private static readonly string taskManagerSignature = "TaskManager-legacy:";
    public static readonly string taskManagerSignatureKey = "taskManagerSignature";

    /// <summary>
    /// Maps task type names to their Types. Run(string), TaskSettings.For(string) and DispatchTask
    /// resolve names through it; an unknown name makes Run(string) return "Unknown Request".
    /// </summary>
    internal static Dictionary<string, System.Type> TypeInfo = new();

    // Global concurrency cap on the total number of tasks running across all
    // task types. 0 (default) disables the cap and keeps each task type bounded
    // only by its own TaskSettings.maxConcurrentTasks. When > 0, queued work
    // is dispatched across types in arrival order.
    private static int _maxTotalConcurrentTasks = 0;
    /// <summary>
    /// Set once by the static constructor. It decides whether Start, End and AddToQueuebyType touch
    /// the global counter and the dispatch order at all.
    /// </summary>
    private static readonly bool _hasGlobalTaskLimit;
    /// <summary>
    /// Tasks running across all types. It is changed through Interlocked, and only while
    /// _hasGlobalTaskLimit is set.
    /// </summary>
    private static int _globalRunningCount = 0;

    private static int IncrementGlobalCount() => System.Threading.Interlocked.Increment(ref _globalRunningCount);
    private static int DecrementGlobalCount() => System.Threading.Interlocked.Decrement(ref _globalRunningCount);

    /// <summary>
    /// Reads maxTotalConcurrentTasks once. A missing key, a read failure or a value of zero or less
    /// leaves the global cap off for the life of the process.
    /// </summary>
    static TaskManager()
    {
        try
        {
            if (AppConfig.HasConfig("maxTotalConcurrentTasks"))
                _maxTotalConcurrentTasks = AppConfig.ReadConfig<int>("maxTotalConcurrentTasks", 0);
        }
        catch
        {
            _maxTotalConcurrentTasks = 0;
        }
        _hasGlobalTaskLimit = _maxTotalConcurrentTasks > 0;
        try { Log.Info($"MaxTotalConcurrentTasks: {(_maxTotalConcurrentTasks == 0 ? "not set (unlimited)" : _maxTotalConcurrentTasks)}"); } catch { }
    }

    public static bool IsQueued<T>(int taskId)
    {
        var type = typeof(T).Name;
        return CheckIsQueued(type, taskId);
    }

    /// <summary>
    /// For a type seen for the first time, it also creates an empty queue, so code after this call
    /// can index queue[type] directly.
    /// </summary>
    private static bool CheckIsQueued(string type, int taskId)
    {
        if (queue.NotContainsKey(type))
        {
            queue[type] = new Queue<KeyValuePair<int, object>>();
            return false;
        }
        return queue[type].Any(item => item.Key == taskId);
    }

    // Returns true only if a new entry was actually appended to the queue.
    private static bool AddToQueue<T>(int taskId, long executedBy, int executionId, Dictionary<string, object> taskData = null)
    {
        var type = typeof(T).Name;
        return AddToQueuebyType(type, taskId, executedBy, executionId, taskData);
    }

    /// <summary>
    /// Records the queuing user and the execution id inside taskData so DispatchTask and
    /// Invoke&lt;T&gt; can recover them later. A task id already queued for the type is not added
    /// again. When the global cap is on, each new entry also appends its type to
    /// _globalDispatchOrder, one node per queued job.
    /// </summary>
    private static bool AddToQueuebyType(string type, int taskId, long executedBy, int executionId,
        Dictionary<string, object> taskData = null)
    {
        if (!CheckIsQueued(type, taskId))
        {
            taskData = taskData ?? new Dictionary<string, object>();
            taskData["TaskManager:ExecutedBy"] = executedBy;
            taskData["TaskManager:ExecutionId"] = executionId;
            queue[type].Enqueue(new KeyValuePair<int, object>(taskId, taskData));
            if (_hasGlobalTaskLimit)
                _globalDispatchOrder.AddLast(type);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resumable entries go back through ResilienceTaskManager. Other entries drop ExecutedBy,
    /// which is passed as its own argument, and call Invoke&lt;T&gt; for the type; Invoke&lt;T&gt;
    /// still finds the execution id and task name in taskData. Every call comes from End while it
    /// holds the lock.
    /// </summary>
    private static void DispatchTask(string type, KeyValuePair<int, object> data)
    {
        var taskData = (Dictionary<string, object>)data.Value;

        var executedBy = (long)taskData["TaskManager:ExecutedBy"];

        if (taskData != null && taskData.ContainsKey("TaskManager:ResumbableTaskType"))
        {
            ExecuteResumeableTask(ResilienceTaskManager.GetResumableJob(type, data.Key));
        }
        else
        {
            if (taskData.Count == 1)
                taskData = null;
            else
                taskData.Remove("TaskManager:ExecutedBy");

            GenericUtil.InvokeGenericMethod(InvokeMethod, TypeInfo[type], null,
                new object[] { data.Key, executedBy, taskData });
        }
    }

    /// <summary>
    /// Per-type dispatch, used when no global cap is set. It takes at most one job of the type that
    /// just ended and leaves the queue alone while that type, or everything, is paused. The type's
    /// running count is not rechecked here; the call from End follows a decrement for that type.
    /// </summary>
    private static bool DispatchQueuedJob(string type)
    {
        if (queue.ContainsKey(type) && queue[type].Count > 0)
        {
            if (TaskSettings.pauseAll || TaskSettings.For(type)
                    .isPaused)
            {
                Log.Info($"Skipping queue dispatch due to pause flag> pauseAll:{TaskSettings.pauseAll} pause-{type}:{TaskSettings.For(type).isPaused}");
                return false;
            }
            var queuedJob = queue[type].Dequeue();
            Log.Info($"{type}/{queuedJob.Key} Dispatching...");
            DispatchTask(type, queuedJob);
            return true;
        }
        return false;
    }

    // Cross-type dispatch for the maxTotalConcurrentTasks throttle. Walks
    // _globalDispatchOrder from head and dispatches every queued entry whose
    // task type has room, until the global cap is reached. Caller must hold
    // TaskExecutionLock.
    private static void DispatchAnyQueuedJob()
    {
        if (_hasGlobalTaskLimit && _globalRunningCount >= _maxTotalConcurrentTasks)
            return;

        if (TaskSettings.pauseAll)
            return;

        // Example: the cap is 3, two tasks are running and the order is [A, B, A]. If type A
        // already runs its maxConcurrentTasks, both A nodes are skipped and keep their place. B is
        // dispatched, Start raises the global count to 3, and the walk stops.
        var node = _globalDispatchOrder.First;
        while (node != null)
        {
            // The next node is saved first because dispatching removes the current node from the
            // list.
            var nextNode = node.Next;
            var type = node.Value;
            if (queue.ContainsKey(type) && queue[type].Count > 0
                && !TaskSettings.For(type).isPaused
                && GetRunningCountByType(type) < TaskSettings.For(type).maxConcurrentTasks)
            {
                _globalDispatchOrder.Remove(node);
                var queuedJob = queue[type].Dequeue();
                Log.Info($"{type}/{queuedJob.Key} Dispatching (cross-type)...");
                DispatchTask(type, queuedJob);
                if (_globalRunningCount >= _maxTotalConcurrentTasks) return;
            }
            node = nextNode;
        }
    }

    private static int GetRunningCount<T>()
    {
        var type = typeof(T).Name;
        return GetRunningCountByType(type);
    }

    /// <summary>
    /// As a side effect, this registers a zero count for an unseen type, so runningInfo ends up
    /// holding every type that has been checked.
    /// </summary>
    private static int GetRunningCountByType(string type)
    {
        if (runningInfo.ContainsKey(type))
            return runningInfo[type].Value;
        runningInfo[type] = new StrongBox<int>();
        return 0;
    }

    /// <summary>
    /// Returns true while a task is still running, counting only types whose settings do not mark
    /// interrupts as handled. With logRunningTasks set, it keeps scanning to log every running type
    /// instead of stopping at the first.
    /// </summary>
    public static bool CanRestart(bool logRunningTasks = false)
    {
        var hasRunning = false;
        foreach (var pair in runningInfo)
        {
            if (TaskSettings.For(pair.Key).isInterruptHandled)
            {
                Log.Info($"As Interrupt is handled for '{pair.Key}' we will not consider it as running. CurrentRunningCount:{pair.Value.Value}");
                continue;
            }

            if (pair.Value.Value > 0)
            {
                hasRunning = true;
                if (!logRunningTasks)
                {
                    break;
                }

                Log.Info($"{pair.Key} has {pair.Value.Value} running tasks.");
            }
        }

        return hasRunning;
    }

    /// <summary>
    /// Same scan as CanRestart, but every type counts.
    /// </summary>
    public static bool HasRunningTask(bool logRunningTasks = false)
    {
        var hasRunning = false;
        foreach (var pair in runningInfo)
        {
            if (pair.Value.Value > 0)
            {
                hasRunning = true;
                if (!logRunningTasks)
                {
                    break;
                }

                Log.Info($"{pair.Key} has {pair.Value.Value} running tasks.");
            }
        }

        return hasRunning;
    }

    /// <summary>
    /// Resolves a type name through TypeInfo and calls Run&lt;T&gt; for it by reflection, returning
    /// its TaskResult unchanged.
    /// </summary>
    public static TaskResult Run(string taskType, int taskId, long executedBy, string taskName = null,
        int subTaskType = 0, Dictionary<string, object> taskData = null)
    {
        if (TypeInfo.ContainsKey(taskType))
        {
            return (TaskResult)GenericUtil.InvokeGenericMethod(RunMethod, TypeInfo[taskType], null,
                new object[] { taskId, executedBy, taskName, subTaskType, taskData });
        }

        var ret = new TaskResult();
        ret.message = "Unknown Request";
        Log.Error("Unknown TaskType: " + taskType);

        return ret;
    }

    public static TaskResult Run<T>(int taskId, long executedBy, string taskName = null, int subTaskType = 0,
        Dictionary<string, object> taskData = null) where T : IPeriodicTask
    {
        var taskInfo = TaskInfo.Get<T>(taskId, subTaskType);
        if (SyncSourceConfig.SyncTaskInfoCache.ContainsKey(taskInfo.taskType) && taskName == SyncSourceConfig.SyncTaskInfoCache[taskInfo.taskType].DisplayName + " " + SyncSourceConfig.fullSync)
            taskInfo.isFullSync = true;

        var ret = new TaskResult();
        var taskInstance = Activator.CreateInstance<T>();

        // A schedule that is already due is advanced and pushed to TaskInfo.TaskStore, whether or
        // not this run goes ahead.
        if (taskInfo.nextSchedule <= DateTime.UtcNow)
        {
            taskInfo.UpdateNextSchedule();
            TaskInfo.TaskStore.Push(taskInfo);
        }

        // Rejects in this order: access denied, paused, already running or resuming, already
        // queued in the background. Only after that does CanStart run and the lock get taken.
        if (!TaskInfo.AccessCheckers[taskInfo.taskType].Invoke(taskId, executedBy))
        {
            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Access Denied for {executedBy}");
            ret.isSuccess = false;
            ret.message = "Access Denied";
        }
        else if (TaskSettings.pauseAll || TaskSettings.For<T>()
                     .isPaused)
        {
            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} is Paused");
            ret.isSuccess = false;
            // Message precedence: the global pause reason when pauseAll is set and a reason
            // exists, then the type's own pause reason, then a fixed maintenance message.
            ret.message = (!TaskSettings.pauseAllReason.IsNullOrEmpty() && TaskSettings.pauseAll)
                                ? TaskSettings.pauseAllReason
                                : ((!TaskSettings.For<T>().pausedReason.IsNullOrEmpty() && TaskSettings.For<T>().isPaused)
                                    ? TaskSettings.For<T>().pausedReason
                                    : "The sync has been paused for running maintenance job");
        }
        else if (taskInfo.runStatus == TaskRunStatus.Running || taskInfo.runStatus == TaskRunStatus.Resume)
        {
            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Already Running - status:{taskInfo.runStatus}");
            ret.isSuccess = false;
            ret.message = "Already Running";
        }
        else if (taskInfo.runStatus == TaskRunStatus.BackgroundQueued)
        {
            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Already Running in Background");
            ret.isSuccess = false;
            ret.message = "Already Background Job is Running";
        }
        else
        {

            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Check for Running the task");
            using (TaskContext.SetTaskContext(taskInfo))
            {
                // CanStart runs inside the task's context but outside TaskExecutionLock. A failed
                // result is returned to the caller as it is.
                ret = taskInstance.CanStart(taskId, taskData);
            }

            if (!ret.isSuccess)
                return ret;

            Log.Info($"Waiting: {typeof(T).Name} {taskId} {executedBy}");

            lock (TaskExecutionLock)
            {
                Log.Info($"Performing: {typeof(T).Name} {taskId} {executedBy}");
                // Status is read again inside the lock because CanStart ran unlocked, and another
                // caller may have started or queued the same task in the meantime.
                var currentStatus = TaskInfo.Get<T>(taskId, subTaskType).runStatus;
                if (currentStatus == TaskRunStatus.Running || currentStatus == TaskRunStatus.Resume || currentStatus == TaskRunStatus.BackgroundQueued)
                {
                    Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Already Running - status:{currentStatus}");
                    ret.isSuccess = false;
                    ret.message = "Already Running";
                    return ret;
                }
                if (taskData == null)
                    taskData = new Dictionary<string, object>();

                // The task name travels in taskData, so both an immediate Invoke<T> and a later
                // DispatchTask hand it on to the task run.
                taskData[taskNameKey] = taskName;
                if (taskData.ContainsKey(taskManagerSignatureKey) && taskData[taskManagerSignatureKey].ToString() != taskManagerSignature)
                {
                    Invoke<T>(taskId, executedBy, taskData);
                }
                else if (GetRunningCount<T>() < TaskSettings.For<T>().maxConcurrentTasks
                    && (!_hasGlobalTaskLimit || _globalRunningCount < _maxTotalConcurrentTasks))
                {
                    // Both the type's cap and, when set, the global cap have room. Invoke<T>
                    // raises the counts before this lock is released. Example: with
                    // maxConcurrentTasks 1 and one task of the type already running, the call
                    // falls through to the queue branches instead.
                    Invoke<T>(taskId, executedBy, taskData);
                }
                else if (IsQueued<T>(taskId))
                {
                    Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Already Queued");
                    ret.isSuccess = false;
                    ret.message = "Already Queued";
                }
                else
                {
                    // Marks the task as queued and stores the execution id with the queued entry,
                    // so the later run reuses that id.
                    Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Queuing...");
                    taskInfo.PrepareNew(executedBy, taskName)
                    .Queue(executedBy);
                    AddToQueue<T>(taskId, executedBy, taskInfo.taskDetail.executionId, taskData);
                    ret.isSuccess = true;
                    ret.message = "";
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Every caller in this class holds TaskExecutionLock. Start raises the counts at once, then
    /// the task body runs on a new Task whose finally always closes the sub-tasks and calls End,
    /// which frees the slot.
    /// </summary>
    private static void Invoke<T>(int taskId, long executedBy, Dictionary<string, object> taskData = null)
        where T : IPeriodicTask
    {
        var taskInfo = TaskInfo.Get<T>(taskId, 0);
        var taskName = (string)taskData?[taskNameKey];
        taskData?.Remove(taskNameKey);
        // Take the execution id recorded at queue time so the run keeps the same id.
        int overrideExecutionId = 0;
        // overrideExecutionId stays 0 for a direct run; a queued run carries the id recorded by
        // AddToQueuebyType.
        if (taskData != null && taskData.ContainsKey("TaskManager:ExecutionId"))
        {
            overrideExecutionId = (int)taskData["TaskManager:ExecutionId"];
            taskData.Remove("TaskManager:ExecutionId");
        }
        taskInfo.PrepareNew(executedBy, taskName, overrideExecutionId, true);
        using (DelegationContext.App)
        {
            using (TaskContext.SetTaskContext(taskInfo))
            {
                SubTaskManager.Start<T>(taskInfo.taskId, taskData);
                Start(taskInfo);

                new Task(() =>
                {
                    try
                    {
                        try
                        {
                            Log.Info($"{taskInfo.taskType}/{taskInfo.taskId} Invoking the task");
                            Activator.CreateInstance<T>().Start(taskId, taskData);
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                    finally
                    {
                        // A task that returned or threw without reaching Idle is logged and
                        // finished with TaskResult.Error here, before its slot is released.
                        if (taskInfo.runStatus != TaskRunStatus.Idle)
                        {
                            Log.Error("Existing Task was not exited properly: " + taskInfo.ToJsonString(false));
                            taskInfo.Finish(TaskResult.Error);
                        }

                        SubTaskManager.End<T>(taskInfo.taskId, taskData);
                        End(taskInfo);
                    }
                })
                    .Start();
            }
        }
    }

    /// <summary>
    /// The first task of a type creates its counter at 1; later tasks increment it. Errors are
    /// logged and swallowed, and the caller still launches the task.
    /// </summary>
    private static void Start(TaskInfo taskInfo)
    {
        try
        {
            if (!runningInfo.ContainsKey(taskInfo.taskType))
            {
                runningInfo[taskInfo.taskType] = new StrongBox<int>();
                Interlocked.Exchange(ref runningInfo[taskInfo.taskType].Value, 1);
            }
            else
                Interlocked.Increment(ref runningInfo[taskInfo.taskType].Value);

            if (_hasGlobalTaskLimit)
                IncrementGlobalCount();
        }
        catch (Exception e)
        {
            Log.Exception(e, "");
        }
    }

    private static void End(TaskInfo taskInfo)
    {
        // Count decrement and queue dispatch are done under TaskExecutionLock.
        try
        {
            lock (TaskExecutionLock)
            {
                // A count already at zero is logged and not decremented, so it never goes below
                // zero. Dispatch still runs afterwards.
                if (runningInfo[taskInfo.taskType].Value == 0)
                {
                    Log.Error("The task is already not tracked: " + taskInfo.ToJsonString(false));
                }
                else
                {
                    Interlocked.Decrement(ref runningInfo[taskInfo.taskType].Value);

                    if (_hasGlobalTaskLimit)
                    {
                        if (_globalRunningCount > 0)
                            DecrementGlobalCount();
                        else
                            Log.Error("Global running count is already 0");
                    }
                }

                // Dispatch follows the decrement inside the same lock, so the freed slot is
                // offered to queued work before any waiting Run<T> can make its decision.
                if (_hasGlobalTaskLimit)
                    DispatchAnyQueuedJob();
                else
                    DispatchQueuedJob(taskInfo.taskType);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    /// <summary>
    /// Logs and returns a snapshot of the global throttle, the running counts per type and the
    /// queues. Any serialization failure yields the fixed error string instead.
    /// </summary>
    public static string Print()
    {
        try
        {
            var throttleStatus = $"GlobalThrottle: running={_globalRunningCount}, max={(_maxTotalConcurrentTasks == 0 ? "unlimited" : _maxTotalConcurrentTasks.ToString())}";
            Log.Info(throttleStatus);
            var runningInfoPrint = "RunningInfo: \n" + runningInfo.ToJsonString(true);
            Log.Info(runningInfoPrint);
            var queueInfoPrint = "QueueInfo: \n" + queue.ToJsonString(true);
            Log.Info(queueInfoPrint);

            return $"{throttleStatus} \n {runningInfoPrint} \n {queueInfoPrint}";
        }
        catch (Exception e)
        {
            Log.Exception(e, "");
        }

        return "Error while printing!";
    }

    // The resume path honours the same concurrency caps that Run + Invoke enforce.
    public static bool CheckAndStartResumableTaskFromTaskManager(ResumableTasksInfo resumableTaskInfo)
    {
        // Returns true only when the resume started now. False covers the rejected, queued and
        // failed cases alike.
        try
        {
            lock (TaskExecutionLock)
            {
                if (CanStartResumeTask(resumableTaskInfo.taskInfo))
                {
                    ExecuteResumeableTask(resumableTaskInfo);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return false;
    }

    // Rejects the resume when the task is missing or already running, and
    // queues it when the type cap or the global cap is reached.
    private static bool CanStartResumeTask(TaskInfo taskInfo)
    {
        var taskType = taskInfo.taskType;
        // Running and BackgroundQueued are checked on the copy read from TableCache; Resume is
        // checked on the taskInfo passed in.
        var freshTask = TableCache.Get<TaskInfo>(taskInfo.id);
        if (freshTask == null || freshTask.runStatus == TaskRunStatus.Running || taskInfo.runStatus == TaskRunStatus.Resume || freshTask.runStatus == TaskRunStatus.BackgroundQueued)
        {
            Log.Warn($"Not resumed due to sync running status : {freshTask?.runStatus} for {taskInfo.id}");
            return false;
        }

        if (GetRunningCountByType(taskType) < TaskSettings.For(taskType).maxConcurrentTasks
            && (!_hasGlobalTaskLimit || _globalRunningCount < _maxTotalConcurrentTasks))
        {
            return true;
        }

        // When no slot is free, the resume is queued with a marker key. DispatchTask later sees
        // the marker and routes the job back through ResilienceTaskManager instead of Invoke<T>.
        var resumeTaskData = new Dictionary<string, object>();
        resumeTaskData["TaskManager:ResumbableTaskType"] = "ResumbableTaskType";
        taskInfo.Queue(taskInfo.executedBy);
        AddToQueuebyType(taskType, taskInfo.taskId, taskInfo.executedBy, taskInfo.taskDetail.executionId,
                         resumeTaskData);
        return false;
    }

    private static void ExecuteResumeableTask(ResumableTasksInfo resumableTaskInfo)
    {
        // Counts the resume as running before spawning its Task, as Invoke<T> does, so the caps
        // and queued dispatch see it at once.
        Start(resumableTaskInfo.taskInfo);

        new Task(() =>
        {
            try
            {
                ResilienceTaskManager.Resume(resumableTaskInfo);
            }
            finally
            {
                // Always reached, so the running count is released even if Resume throws.
                End(resumableTaskInfo.taskInfo);
            }
        })
            .Start();
    }
}

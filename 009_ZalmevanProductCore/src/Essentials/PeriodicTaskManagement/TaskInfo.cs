/*
 * Holds the live state of one periodic task, identified by its type name and numeric task id.
 * Instances are kept in TableCache under the key "type/id" and pushed to the TaskStore data store
 * on each status change. The static constructor discovers every IPeriodicTask class, registers its
 * access checker and next-schedule getter by class name, and then resets cached tasks left Running
 * or Queued. The expected call order for a run is Get or CreateTempTask, then PrepareNew (or Queue
 * first), Start and finally Finish. Status changes such as Background or SetIdleStatus write back
 * to TableCache, and tasks with negative ids or a custom sequence are cached without being
 * persisted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

[Serializable]
public class TaskInfo : IDataSyncObject, ITableCache
{
    /// <summary>
    /// Access checkers keyed by task class name. Each takes (taskId, profileId) and returns whether
    /// that profile may receive the task; CanPush uses them.
    /// </summary>
    internal static Dictionary<string, Func<int, long, bool>> AccessCheckers = new Dictionary<string, Func<int, long, bool>>();
    /// <summary>
    /// Next-schedule getters keyed by task class name. Each maps a taskId to its next run time for
    /// UpdateNextSchedule.
    /// </summary>
    private static Dictionary<string, Func<int, DateTime>> NextScheduleTimeChecker = new Dictionary<string, Func<int, DateTime>>();
    /// <summary>
    /// Per-type counter of temporary negative task ids; plain Dictionary, so CreateTempTask
    /// locks on it while reading and updating the counter.
    /// </summary>
    private static Dictionary<string, int> TempTaskId = new Dictionary<string, int>();
    /// <summary>
    /// Cancellation sources for this instance. IsCancellationRequested reports true as soon as any
    /// one of them is cancelled.
    /// </summary>
    private List<ICancellationToken> CancellationTokens = new List<ICancellationToken>();
    /// <summary>
    /// Task class names whose temporary ids come from SequenceIdGenerator. Tasks of these types are
    /// never persisted by ToPersistTask.
    /// </summary>
    private static HashSet<string> CustomSequence = new HashSet<string>();
    public static DataStore TaskStore = DataStore.Initialize(MicroserviceType.Core, "task", 0);
    /// <summary>
    /// Caches the reflected public "Normalize" method per task type. A null result is cached as
    /// well, so types without the method are looked up only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MethodInfo> NormalizeMethodCache = new ConcurrentDictionary<string, MethodInfo>();
    public virtual string id { get; set; }
    public virtual string taskType { get; set; }
    public virtual int subTaskType { get; set; }
    public virtual int taskId { get; set; }
    public virtual string taskName { get; set; }

    public virtual long executedBy { get; set; }

    public virtual double timeTaken { get; set; }
    public virtual DateTime lastRunTime { get; set; }
    public virtual DateTime lastSucccessTime { get; set; }
    public virtual DateTime lastFailureTime { get; set; }
    public virtual DateTime nextSchedule { get; set; }

    public virtual int triggerCount { get; set; }

    public virtual int runStatus { get; set; }
    public virtual int lastTaskExecutionId { get; set; }
    public virtual int currentTaskExecutionId { get; set; }
    public virtual string message { get; set; }
    public virtual TaskProgress progressInfo { get; set; }
    public virtual int result { get; set; }
    public virtual Dictionary<string, object> taskData { get; set; }
    public virtual string taskDataJson { get; set; }
    public virtual bool isFirstExecution { get; set; }

    public virtual bool isFullSync { get; set; }
    public virtual bool isLastRunSuccess { get; set; }
    public virtual bool isPreviousTaskInterrupted { get; set; }

    /// <summary>
    /// A task counts as a user task whenever it has a nonzero executor.
    /// </summary>
    public virtual bool isUserTask
    {
        get => executedBy != 0;
    }

    public virtual double completedPercentage { set; get; }

    public virtual List<DataDiscovery> DiscoveredDatas { get; set; }

    public virtual TaskDetail taskDetail { set; get; }

    static TaskInfo()
    {
        try
        {
            TableCache.KeepReference<TaskInfo>();
            var classes = InterfaceUtil.GetImplementedClasses(typeof(IPeriodicTask));
            foreach (var classInfo in classes)
                try
                {
                    // Each IPeriodicTask class is built through Activator.CreateInstance, so it
                    // needs a public parameterless constructor. Its simple class name becomes the
                    // key in all three registries.
                    var instance = (IPeriodicTask)Activator.CreateInstance(classInfo);

                    var taskName = instance.GetType().Name;

                    TaskManager.TypeInfo[taskName] = instance.GetType();
                    // If a second class has the same simple name, Add throws here. The exception
                    // is logged and the loop moves on, but TypeInfo already points at that second
                    // type.
                    AccessCheckers.Add(taskName, instance.RegisterAccessChecker());
                    NextScheduleTimeChecker.Add(taskName, instance.RegisterNextScheduleTimeGetter());
                   
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }

            var allTaskList = TableCache.Get<TaskInfo>();

            foreach (var currentTask in allTaskList)
                try
                {
                    currentTask.UpdateNextSchedule();

                    currentTask.taskData = currentTask.taskDataJson != null
                        ? currentTask.taskDataJson.DeserializeFromJson<Dictionary<string, object>>()
                        : new Dictionary<string, object>();

                    Log.Enabled("Processing " + currentTask.id);

                    // Tasks that were Running or Queued when the cache was loaded are moved to
                    // Preparation, with their last run recorded as a failure. Every other task is
                    // reset to Idle.
                    if (currentTask.runStatus.EqualsAnyOf((int)TaskStatus.Running, (int)TaskStatus.Queued))
                    {
                        Log.Enabled($"Updating Status for {currentTask.id} from {currentTask.runStatus}");
                        currentTask.runStatus = (int)TaskStatus.Preparation;
                        currentTask.lastFailureTime = currentTask.lastRunTime;
                    }
                    else
                    {
                        currentTask.runStatus = (int)TaskStatus.Idle;
                    }

                    TaskStore.Push(currentTask, true);
                }
                catch (Exception e)
                {
                    Log.Exception(e, currentTask.id ?? "");
                    Log.Enabled(currentTask.ToJsonString());
                }
        }
        catch (Exception e)
        {
            Log.Exception(e, "");
        }
    }

    /// <summary>
    /// Has no body. Calling it forces the static constructor, and with it task discovery and the
    /// status reset, to run if it has not already.
    /// </summary>
    public static void Initialize()
    {
    }

    public virtual void SetCancellationToken(ICancellationToken task)
    {
        CancellationTokens.Add(task);
    }

    public virtual bool IsCancellationRequested()
    {
        return CancellationTokens.Any(t => t.IsCancellationRequested);
    }

    public virtual void RemoveCancellationToken(Type tokenType)
    {
        CancellationTokens.RemoveAll(t => t.GetType() == tokenType);
    }

    public virtual void RemoveCancellationToken(ICancellationToken token)
    {
        CancellationTokens.Remove(token);
    }

    public static void UseCustomSequence<T>() where T : IPeriodicTask
    {
        var taskName = typeof(T).Name;
        CustomSequence.Add(taskName);
    }

    public static TaskInfo Get<T>(int taskId, int subTaskType = 0) where T : IPeriodicTask
    {
        var taskName = typeof(T).Name;
        return Get(taskName, taskId, subTaskType);
    }

    /// <summary>
    /// For a type without a custom sequence, temporary ids count down per type: the first call for
    /// "X" yields -1 ("X/-1"), the next yields -2. Negative ids keep these tasks out of persistence
    /// through ToPersistTask.
    /// </summary>
    public static TaskInfo CreateTempTask<T>(int subTaskType = 0) where T : IPeriodicTask
    {
        var taskName = typeof(T).Name;
        int taskId = 0;

        if (CustomSequence.Contains(taskName))
        {
            taskId = SequenceIdGenerator.GetNextInt<T>();
        }
        else
        {
            lock (TempTaskId)
            {
                if (TempTaskId.NotContainsKey(taskName))
                    TempTaskId[taskName] = -1;
                else
                    TempTaskId[taskName]--;

                taskId = TempTaskId[taskName];
            }
        }

        return Get(taskName, taskId, subTaskType);
    }

    public static TaskInfo Get(string taskType, int taskId, int subTaskType = 0)
    {
        // Returns the cached instance when one exists. Otherwise the constructor builds a new one
        // and registers it in both TableCache and TaskStore.
        var instance = TableCache.Get<TaskInfo>($"{taskType}/{taskId}") ?? new TaskInfo(taskType, taskId);

        // A subTaskType of 0 leaves the cached value untouched rather than clearing it.
        if (subTaskType != 0)
            instance.subTaskType = subTaskType;

        return instance;
    }

    public TaskInfo()
    {
    }

    public TaskInfo(string taskType, int taskId)
    {
        this.taskType = taskType;
        this.taskId = taskId;
        taskData = new Dictionary<string, object>();
        // The id uses the same "type/id" format as the TableCache lookup key in Get.
        id = $"{taskType}/{taskId}";
        UpdateNextSchedule();

        TableCache.Put(this, ToPersistTask());

        TaskStore.Push(this);
    }

    public virtual void UpdateTaskName(string taskName)
    {
    }

    public virtual void UpdateNextSchedule()
    {
        try
        {
            // A task type with no registered getter throws here. The exception is logged and
            // nextSchedule keeps its previous value.
            nextSchedule = NextScheduleTimeChecker[taskType](taskId);
        }
        catch (Exception e)
        {
            Log.Exception(e, id ?? "");
        }
    }

    public virtual bool ToPersistTask()
    {
        if (CustomSequence.Contains(taskType))
            return false;
        // For example, taskId 5 is persisted, 0 is persisted, and -1 (a temporary id) is not.
        return taskId >= 0;
    }

    public virtual TaskInfo PrepareNew(long executedBy, string taskName = null, int executionId = 0, bool updateTaskDetail = true,
        bool hideInActivityHistory = false, List<string> itemTypes = null)
    {
        int serviceId = 0;
        // System runs (executor 0) always use service id 0. A user run without a product context
        // logs errors but still continues with 0.
        if (executedBy != 0)
        {
            serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            if (serviceId == 0)
            {
                Log.Error($"executor : {executedBy} found but service context is not available");
                Log.Error($"taskName : {taskName}, executionId : {executionId}, Delegation instantiated at :{ Delegation.DelegationContext.GetCurrentContext().instantiatedAt}");
            }
        }
        return PrepareNew(serviceId, executedBy, taskName, executionId, updateTaskDetail, hideInActivityHistory, itemTypes);
    }
    
    public virtual TaskInfo PrepareNew(int serviceId, long executedBy, string taskName = null, int executionId = 0, bool updateTaskDetail = true,
        bool hideInActivityHistory = false, List<string> itemTypes = null)
    {
        // Each preparation starts a fresh TaskDetail, which UpdateStatus later updates when
        // updateTaskDetail is true.
        taskDetail = new TaskDetail(serviceId, taskType, taskId, taskName, executionId, hideInActivityHistory, itemTypes, true);

        this.taskName = taskName;
        lastRunTime = DateTime.UtcNow;
        this.executedBy = executedBy;
        taskDetail.executor = executedBy;
        UpdateNextSchedule();
        UpdateStatus(TaskStatus.Preparation, updateTaskDetail);
        CheckForPreviousInterrupt();
        message = string.Empty;
        // UpdateStatus already pushed once. This second push sends the cleared message and the
        // interrupt flag.
        TaskStore.Push(this);

        return this;
    }

    public virtual void CheckForPreviousInterrupt()
    {
        // Looks at the latest earlier execution of any task with the same taskType, not only this
        // taskId. With currentTaskExecutionId at 0, as Finish leaves it, only executions with
        // negative ids qualify.
        var criterion = Restrictions.And(Restrictions.Lt("executionId", currentTaskExecutionId),
            Restrictions.Eq("taskType", taskType));

        var order = new List<Order>
        {
            Order.Desc("executionId"),
        };
        var previousExecution = DBService.FetchDatabaseFirstItem<TaskDetail>(criterion, order);
        if (previousExecution != null && previousExecution.isSuccess == false)
        {
            isPreviousTaskInterrupted = true;
        }
        else
        {
            isPreviousTaskInterrupted = false;
        }
    }

    public virtual TaskInfo PrepareInterrupted()
    {
        // Builds a detail with service id 0 and execution id 0, keeping the original start time
        // from lastRunTime so the interrupted run can be closed later.
        taskDetail = new TaskDetail(0, taskType, taskId, taskName, 0, false, null, true);
        taskDetail.startTime = lastRunTime;
        isFirstExecution = triggerCount == 0;
        TaskStore.Push(this);

        taskDetail.executor = executedBy;

        UpdateNextSchedule();

        return this;
    }

    /// <summary>
    /// Must run before Finish. It creates DiscoveredDatas, which Finish needs in order to save
    /// discovered data, and it sets isFirstExecution from a triggerCount of 0.
    /// </summary>
    public virtual void Start()
    {
        UpdateNextSchedule();
        isFirstExecution = triggerCount == 0;
        lastRunTime = DateTime.UtcNow;
        UpdateStatus(TaskStatus.Running, true);

        TableCache.Put(this, ToPersistTask());

        DiscoveredDatas = new List<DataDiscovery>();

        progressInfo = new TaskProgress();
        message = string.Empty;
    }

    public virtual void Queue(long executor, bool updateTaskDetail = true)
    {
        executedBy = executor;
        UpdateStatus(TaskStatus.Queued, updateTaskDetail);

        TableCache.Put(this, ToPersistTask());
    }

    public virtual void Background()
    {
        UpdateStatus(TaskStatus.Background);

        TableCache.Put(this, ToPersistTask());
    }

    public virtual void SetIdleStatus()
    {
        UpdateStatus(TaskStatus.Idle);

        TableCache.Put(this, ToPersistTask());
    }

    public virtual void UpdateStatus(TaskStatus taskStatus)
    {
        UpdateStatus(taskStatus, false);
    }

    /// <summary>
    /// When updateTaskDetail is true, taskDetail must already exist, normally from PrepareNew or
    /// PrepareInterrupted. The public overload never touches the detail.
    /// </summary>
    private void UpdateStatus(TaskStatus taskStatus, bool updateTaskDetail)
    {
        runStatus = (int)taskStatus;
        if (updateTaskDetail)
            taskDetail.Update(this);

        TaskStore.Push(this);
    }

    public virtual void UpdateClients(string message)
    {
        this.message = message;

        TaskStore.Push(this);
    }

    public virtual void UpdateClients(string message, TaskProgress progressInfo = null)
    {
        this.message = message;

        if (progressInfo != null)
            this.progressInfo = progressInfo;

        TaskStore.Push(this);
    }

    public virtual void UpdateClients(string message, string progress, string finishedInfo = null)
    {
        this.message = message;
        var progressInfo = new ScanInfo(message, progress, finishedInfo);
        this.progressInfo = new TaskProgress(progressInfo);
        TaskStore.Push(this);
    }

    /// <summary>
    /// Keeps taskDataJson, the persisted column, in step with the dictionary. Neither overload
    /// pushes or caches the change.
    /// </summary>
    public virtual void SetTaskData(string key, object value)
    {
        taskData[key] = value;
        taskDataJson = taskData.ToJsonString();
    }

    public virtual void SetTaskData(Dictionary<string, object> taskDataDict)
    {
        foreach (var obj in taskDataDict) taskData[obj.Key] = obj.Value;

        taskDataJson = taskData.ToJsonString();
    }

    public virtual void Finish(TaskResult taskResult)
    {
        try
        {
            if (DiscoveredDatas != null)
                DataDiscovery.StartSaveCachedDataToDBTask(DiscoveredDatas);
            else
                Log.Error("Have to initiate taskinfo.Start() at the beginning of the task. Task ID: " + id);
            // An Error status is kept. Any other status returns to Idle.
            if (runStatus != (int)TaskStatus.Error)
                runStatus = (int)TaskStatus.Idle;

            taskDetail.End(this, taskResult);
            message = taskResult.message;
            result = taskResult.result;

            isLastRunSuccess = taskDetail.isSuccess;
            lastTaskExecutionId = taskDetail.executionId;
            currentTaskExecutionId = 0;

            lastRunTime = taskDetail.endTime;
            timeTaken = taskDetail.timeTaken;

            if (taskDetail.isSuccess)
                lastSucccessTime = lastRunTime;
            else
                lastFailureTime = lastRunTime;

            // triggerCount drives isFirstExecution on the next Start, so the first finished run
            // makes every later run non-first.
            triggerCount++;
            isFirstExecution = false;
            isFullSync = false;
            progressInfo = null;
            completedPercentage = 0;
            UpdateNextSchedule();
            TaskStore.Push(this);
            TableCache.Put(this, ToPersistTask());
        }
        catch (Exception e)
        {
            Log.Exception(e, this.ToJsonString());
            Log.Info(Environment.StackTrace);
            // If any step above throws, the task is still forced to Idle and marked unsuccessful,
            // so it does not stay stuck in Running.
            ExceptionUtil.JustTry(() =>
            {
                runStatus = (int)TaskStatus.Idle;
                isLastRunSuccess = false;
                TaskStore.Push(this);
                TableCache.Put(this, ToPersistTask());
            });
        }
    }

    public virtual bool CanPush(long profileId)
    {
        try
        {
            // An unknown task type or a throwing checker denies access by returning false.
            return AccessCheckers[taskType](taskId, profileId);
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }

    public virtual IDataSyncObject Normalize(long profileId, out bool isNormalized)
    {
        isNormalized = false;
        // An unknown taskType makes the lookup factory throw, and Normalize does not catch that
        // exception.
        var normalizeMethod = NormalizeMethodCache.GetOrAdd(taskType, key => TaskManager.TypeInfo[key].GetMethod("Normalize"));

        if (normalizeMethod != null)
        {
            // The method is invoked as static with (TaskInfo, long, out bool). Its out value is
            // read back from slot 2 of the argument array after the call.
            var normalizeMethodArgument = new object[] { this, profileId, isNormalized };
            var taskInfo = (TaskInfo)normalizeMethod.Invoke(null, normalizeMethodArgument);
            isNormalized = (bool)normalizeMethodArgument[2];

            return taskInfo;
        }

        return this;
    }

    /// <summary>
    /// Equality uses only taskType and taskId, which is the same pair as the mapped composite key.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is not TaskInfo other)
            return false;

        if (other?.taskType == taskType && other.taskId == taskId)
            return true;

        return false;
    }

    /// <summary>
    /// Removes the task from both TableCache and TaskStore. Returns false only when one of them
    /// throws.
    /// </summary>
    public virtual bool Delete()
    {
        try
        {
            var obj = TableCache.Delete<TaskInfo>(id);
            TaskStore.Delete(id);

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e, this.ToJsonString());
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The hash comes from the string "type|id", for example "X|5", so it matches Equals.
        return String.Join("|", new List<object>
        {
            taskType, taskId
        }).GetHashCode();
    }
}

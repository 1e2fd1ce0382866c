using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

/// <summary>
/// Progress snapshot for a running task: a typed info payload plus internal execution logs grouped
/// by log type.
/// </summary>
public class TaskProgress
{
    // Type of progress info
    public virtual string type { get; set; }
    // Progress Info
    public virtual Object info { get; set; }

    // Internal execution logs grouped by log type
    private Dictionary<ExecutionLogType, List<InternalTaskExecutionLog>> internalTaskExecutionLogs = new Dictionary<ExecutionLogType, List<InternalTaskExecutionLog>>();
    // key - ExecutionLogType, value - Dictionary, key - Sub TaskType, value :  percentage allocation for the sub task
    public virtual Dictionary<ExecutionLogType, Dictionary<int, int>> executionLogsPercentageQuota { get; set; } = new Dictionary<ExecutionLogType, Dictionary<int, int>>();
    // Status message with the currently running task and completed items
    public virtual string currentRunningLog { get; set; } = string.Empty;

    public TaskProgress()
    {
    }

    public TaskProgress(object info)
    {
        Initialize(info);
    }

    /// <summary>
    /// The payload is replaced only while no info is set yet or the type is unchanged. A different
    /// type is logged and ignored. A null argument throws once info is set.
    /// </summary>
    public virtual void UpdateInfo(object info)
    {
        if (this.info == null || this.info.GetType() == info.GetType())
        {
            Initialize(info);
            return;
        }

        Log.Info(
            $"TaskProgress info type mismatch, currentRunningType:{this.info.GetType()}, toUpdateType:{info.GetType()}");
    }
    
    private void Initialize(object info)
    {
        this.info = info;
        // type holds the payload's full type name, and is null when info is null.
        type = info?.GetType().FullName;
    }
    
    // returns the running internal log of the given type
    public virtual InternalTaskExecutionLog GetCurrentRunningTaskExecutionLog(ExecutionLogType executionLogType)
    {
        var execLogs = GetExecutionLogsByType(executionLogType);
        if (execLogs != null)
        {
            // Returns the first log in Running status, or null if there is none.
            return execLogs
                .Where(x => x.Status == ExecutionLogStatus.Running)
                .FirstOrDefault();
        }

        // Logged as an error only when the log type was never added. A list with no running entry
        // returns null quietly.
        Log.Error($"Internal task execution logs not found for type:{executionLogType}");
        return null;
    }
    // returns all the saved logs of the given type
    public virtual List<InternalTaskExecutionLog> GetExecutionLogsByType(ExecutionLogType executionLogType)
    {
        if (internalTaskExecutionLogs.ContainsKey(executionLogType))
        {
            return internalTaskExecutionLogs[executionLogType];
        }
        return null;
    }
    
    public virtual void AddInternalTaskExecutionLog(InternalTaskExecutionLog executionLog)
    {
        if (!internalTaskExecutionLogs.TryGetValue(executionLog.LogType, out var execLogs))
        {
            execLogs = new List<InternalTaskExecutionLog>();
            internalTaskExecutionLogs[executionLog.LogType] = execLogs;
        }
        execLogs.Add(executionLog);
    }
}

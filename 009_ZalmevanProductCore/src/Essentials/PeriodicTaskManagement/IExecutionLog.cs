using System;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// Log record for one execution of a task.
    /// </summary>
    public interface IExecutionLog
    {
        /// <summary>
        /// Refers the parent left log. It will be null of the log is for left row.
        /// </summary>
        Guid ParentExecutionLogId { get; set; }

        /// <summary>
        /// Links the log to the task execution by its id.
        /// </summary>
        Guid ExecutionLogId { get; set; }

        int TaskExecutionId { get; set; }

        bool IsInternal { get; set; }

        DateTime StartTime { get; set; }

        DateTime EndTime { get; set; }

        /// <summary>
        /// Read-only, so it is not stored separately from StartTime and EndTime.
        /// </summary>
        TimeSpan TimeTaken { get; }

        /// <summary>
        /// Read-only, so the log type is fixed by the implementation.
        /// </summary>
        ExecutionLogType LogType { get; }

        ExecutionLogStatus Status { get; set; }


        string StatusMessage { get; set; }
    }
}

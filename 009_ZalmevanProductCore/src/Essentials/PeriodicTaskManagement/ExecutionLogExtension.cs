/*
 * Tracks a sub-step log inside the periodic task running on the current context. Start stamps a
 * new id, start time and Running status and, when the context holds a running parent log of the
 * same log type, links the log to that parent and registers it as the parent's current sub log.
 * End counts the outcome on the parent, advances the task's completed percentage, persists the log
 * and forwards its message to the parent. Proceed gates this parent work, so without a task
 * context or running parent the log is still stamped but stays detached.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using System;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public static class ExecutionLogExtension
    {
        /// <summary>
        /// Must run before Update or End; the parent link and TaskExecutionId are set only when
        /// Proceed succeeds.
        /// </summary>
        public static void Start(this IExecutionLog internalTaskSubExecutionLog)
        {
            // Cleared first, so the parent id stays empty unless a running parent of the same type
            // is found below.
            internalTaskSubExecutionLog.ParentExecutionLogId = Guid.Empty;
            internalTaskSubExecutionLog.ExecutionLogId = RandomUtil.Guid();
            internalTaskSubExecutionLog.StartTime = DateTime.UtcNow;
            internalTaskSubExecutionLog.Status = ExecutionLogStatus.Running;

            if (Proceed(internalTaskSubExecutionLog))
            {
                TaskInfo taskInfo = TaskContext.GetCurrent();
                internalTaskSubExecutionLog.TaskExecutionId = taskInfo.currentTaskExecutionId;
                InternalTaskExecutionLog currentTaskExecutionLog = taskInfo.progressInfo.GetCurrentRunningTaskExecutionLog(internalTaskSubExecutionLog.LogType);
                if (currentTaskExecutionLog != null)
                {
                    internalTaskSubExecutionLog.ParentExecutionLogId = currentTaskExecutionLog.ExecutionLogId;
                    internalTaskSubExecutionLog.IsInternal = currentTaskExecutionLog.IsInternal;
                    // This pointer is what GetCurrentlyRunningSubExecutionLog reads back from the
                    // parent's map.
                    currentTaskExecutionLog.currentSubExecutionLog = internalTaskSubExecutionLog.ExecutionLogId;
                    currentTaskExecutionLog.SubExecutionLogs.Add(currentTaskExecutionLog.currentSubExecutionLog, internalTaskSubExecutionLog);
                }
            }
            Log.Info($"Task execution log started, ExecutionLogId: {internalTaskSubExecutionLog.ExecutionLogId}, ExecutionLogType: {internalTaskSubExecutionLog.GetType().FullName}");
        }

        /// <summary>
        /// Leaves this log's own fields alone; the message goes only to the running parent of the
        /// same type, and nothing happens without one.
        /// </summary>
        public static void Update(this IExecutionLog internalTaskSubExecutionLog, string statusMessage)
        {
            if (Proceed(internalTaskSubExecutionLog))
            {
                TaskInfo taskInfo = TaskContext.GetCurrent();
                
                InternalTaskExecutionLog currentTaskExecutionLog = taskInfo.progressInfo.GetCurrentRunningTaskExecutionLog(internalTaskSubExecutionLog.LogType);
                currentTaskExecutionLog?.Update(statusMessage);
            }
        }

        /// <summary>
        /// A success bumps SuccessSubExecutionLog, a failure FailedSubExecutionLog, and either way
        /// completedPercentage grows by the parent's per-sub-log share, e.g. a share of 2.5 over
        /// four ended sub logs adds 10.
        /// </summary>
        private static void UpdateCompletePercentageAndStatus(this IExecutionLog internalTaskSubExecutionLog, bool status)
        {
            if (Proceed(internalTaskSubExecutionLog))
            {
                TaskInfo taskInfo = TaskContext.GetCurrent();

                InternalTaskExecutionLog currentTaskExecutionLog = taskInfo.progressInfo.GetCurrentRunningTaskExecutionLog(internalTaskSubExecutionLog.LogType);
                if (status) currentTaskExecutionLog.SuccessSubExecutionLog++;
                else currentTaskExecutionLog.FailedSubExecutionLog++;
                taskInfo.completedPercentage += currentTaskExecutionLog.TaskExecutionLogInfo.SingleExecutionLogPercentage;
            }
        }

        /// <summary>
        /// The final status, message and end time are set before the insert, so the stored log
        /// already carries them; the parent's message is updated afterwards.
        /// </summary>
        public static void End(this IExecutionLog internalTaskSubExecutionLog, bool status, string statusMessage)
        {
            internalTaskSubExecutionLog.UpdateCompletePercentageAndStatus(status);

            internalTaskSubExecutionLog.Status = status ? ExecutionLogStatus.Success : ExecutionLogStatus.Failed;
            internalTaskSubExecutionLog.StatusMessage = statusMessage;
            internalTaskSubExecutionLog.EndTime = DateTime.UtcNow;
            
            
            DBService.Insert(internalTaskSubExecutionLog, false);
            internalTaskSubExecutionLog.Update(statusMessage);
            Log.Info($"Task execution log ended, ExecutionLogId: {internalTaskSubExecutionLog.ExecutionLogId}, ExecutionLogType: {internalTaskSubExecutionLog.GetType().FullName}");
        }

        /// <summary>
        /// False with an error logged when there is no task context, and silently false when no
        /// parent log of this type is running.
        /// </summary>
        private static bool Proceed(this IExecutionLog internalTaskSubExecutionLog)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo == null)
            {
                Log.Error("Task info returned as null, ExecutionLogType:" + internalTaskSubExecutionLog.GetType().FullName);
                return false;
            }

            if (taskInfo.progressInfo.GetCurrentRunningTaskExecutionLog(internalTaskSubExecutionLog.LogType) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null, logging an error, when the context or its progress info is missing;
        /// otherwise the running parent for the type, which may itself be null.
        /// </summary>
        public static InternalTaskExecutionLog GetCurrentlyRunningInternalTaskExecutionLog(ExecutionLogType logType)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo == null)
            {
                Log.Error("Task info returned as null");
                return null;
            }

            if (taskInfo.progressInfo == null)
            {
                Log.Error("Task info progress info returned as null, taskId:" + taskInfo.id);
                return null;
            }

            return taskInfo.progressInfo.GetCurrentRunningTaskExecutionLog(logType);
        }

        /// <summary>
        /// Returns the sub log whose id the parent holds as currentSubExecutionLog, or null when
        /// there is no parent or that id is not in its map.
        /// </summary>
        public static IExecutionLog GetCurrentlyRunningSubExecutionLog(ExecutionLogType logType)
        {
            InternalTaskExecutionLog taskExecutionLog = GetCurrentlyRunningInternalTaskExecutionLog(logType);
            if (taskExecutionLog != null &&
                taskExecutionLog.SubExecutionLogs.ContainsKey(taskExecutionLog.currentSubExecutionLog))
            {
                return taskExecutionLog.SubExecutionLogs[taskExecutionLog.currentSubExecutionLog];
            }
            return null;
        }
    }
}

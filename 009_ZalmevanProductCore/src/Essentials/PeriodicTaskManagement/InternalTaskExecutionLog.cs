/*
 * Records one timed step of a running periodic task, reports its progress and status text to
 * clients, and stores the result through NHibernate. A caller builds it with an
 * InternalTaskExecutionLogInfo, calls Start, optionally Update, then End. Start and End both read
 * the current TaskInfo from TaskContext and return after logging an error if there is none. Start
 * registers the log in the task's progress data and marks it as the current running log. End
 * derives the status from the attached sub logs, updates task counters and the completed
 * percentage, inserts the row and restores the previously running log. InternalTaskExecutionLogMap
 * maps the class to a table keyed by TaskExecutionId and ExecutionLogId.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public class InternalTaskExecutionLog
    {
        public virtual string TaskType { get; set; } = string.Empty;
        public virtual int TaskId { get; set; }
        public virtual string TaskName { get; set; } = string.Empty;

        public virtual bool IsInternal { get; set; }
        public virtual Guid ExecutionLogId { get; set; }
        public virtual int TaskExecutionId { get; set; }

        public virtual ExecutionLogType LogType { get; set; }
        public virtual int LogSubType { get; set; }

        public virtual long Executor { get; set; }

        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
        /// <summary>
        /// Computed and not mapped; it only means something after End has set EndTime.
        /// </summary>
        public virtual TimeSpan TimeTaken => EndTime - StartTime;
        public virtual ExecutionLogStatus Status { get; set; }
        public virtual string StatusMessage { get; set; } = string.Empty;
        public virtual string AdditionalInfo { get; set; } = string.Empty;

        public virtual Guid currentSubExecutionLog { get; set; }
        public virtual int TotalSubExecutionLog { get; set; } // 0 means no sub execution log
        /// <summary>
        /// Example: 5 succeeded plus 3 failed out of 8 gives 100, and 1 out of 3 gives 33 after
        /// rounding.
        /// </summary>
        public virtual int PercentageCompleted =>  (int) Math.Round((double) CompletedSubExecutionLog / TotalSubExecutionLog * 100);
        public virtual int CompletedSubExecutionLog => FailedSubExecutionLog + SuccessSubExecutionLog;
        public virtual int FailedSubExecutionLog { get; set; }
        public virtual int SuccessSubExecutionLog { get; set; }

        /// <summary>
        /// End recounts Total, Success and Failed from these entries, which replaces the count
        /// taken from the info at construction.
        /// </summary>
        public virtual Dictionary<Guid, IExecutionLog> SubExecutionLogs { get; set; } = new Dictionary<Guid, IExecutionLog>();
        public virtual InternalTaskExecutionLogInfo TaskExecutionLogInfo { get; }

        /// <summary>
        /// The running-log id that was current before Start; End puts it back, so a nested log
        /// hands the marker back to the log that encloses it.
        /// </summary>
        string previousRunningLogId { get; set; } = string.Empty;
        /// <summary>
        /// IsInternal is the inverse of ShowExecutionProgressToClient, so logs hidden from the
        /// client are later left out of the task-level counters in End.
        /// </summary>
        public InternalTaskExecutionLog(ExecutionLogType executionLogType, InternalTaskExecutionLogInfo taskExecutionLogInfo, int logSubType = 0)
        {
            LogType = executionLogType;
            IsInternal = !taskExecutionLogInfo.ShowExecutionProgressToClient;
            TaskExecutionLogInfo = taskExecutionLogInfo;
            TotalSubExecutionLog = taskExecutionLogInfo.SubExecutionLogCount;
            LogSubType = logSubType;
        }

        /// <summary>
        /// Leaves TaskExecutionLogInfo unset, so Start, End and UpdateStatusToClient need an
        /// instance built with the other constructor.
        /// </summary>
        public InternalTaskExecutionLog()
        {

        }

        public virtual void Start()
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo == null)
            {
                Log.Error($"Task info returned as null, ExecutionLogType:{LogType}, ExecutionLogSubType:{LogSubType}");
                return;
            }
            // A new Guid is made on every Start, so starting twice gives the log a new key and a
            // new entry in the progress dictionary.
            ExecutionLogId = RandomUtil.Guid();
            TaskExecutionId = taskInfo.currentTaskExecutionId;
            TaskType = taskInfo.taskType;
            TaskId = taskInfo.taskId;
            TaskName = taskInfo.taskName;
            StartTime = DateTime.UtcNow;
            Status = ExecutionLogStatus.Running;
            Executor = taskInfo.executedBy;
            if (TaskExecutionLogInfo.ShowExecutionProgressToClient)
            {
                if (taskInfo.progressInfo.info == null)
                {
                    taskInfo.progressInfo.UpdateInfo(new Dictionary<string, InternalTaskExecutionLog>());
                }

                // If the progress info holds some other type, the log is not registered as the
                // running log and the previous id is not captured.
                if (taskInfo.progressInfo.info is Dictionary<string, InternalTaskExecutionLog> info)
                {
                    previousRunningLogId = taskInfo.progressInfo.currentRunningLog;
                    // Set current running log Id
                    taskInfo.progressInfo.currentRunningLog = ExecutionLogId.ToString();
                    // Check if this log with the id already exist if exist override it or add
                    info[ExecutionLogId.ToString()] = this;
                }
            }

            // This registration happens whether or not progress is shown to the client.
            taskInfo.progressInfo?.AddInternalTaskExecutionLog(this);

            UpdateStatusToClient();

            Log.Info($"Task execution log started, TaskId:{TaskId}, TaskType:{TaskType}, ExecutionLogType:{LogType}, ExecutionLogSubType:{LogSubType}");
        }

        public virtual void Update(string statusMessage)
        {
            StatusMessage = statusMessage;
            UpdateStatusToClient();
        }

        public virtual void End(object additionalInfo = null) => End(string.Empty, additionalInfo);

        public virtual void End(string statusMessage, object additionalInfo = null)
        {
            TaskInfo taskInfo = TaskContext.GetCurrent();
            if (taskInfo == null)
            {
                Log.Error($"Task info returned as null, ExecutionLogType:{LogType}, ExecutionLogSubType:{LogSubType}");
                return;
            }
            // Unless the progress info type is the full name of the dictionary type, End stops
            // here, without setting EndTime, changing status or inserting a row.
            if (taskInfo.progressInfo.type != typeof(Dictionary<string, InternalTaskExecutionLog>).FullName) return;
            EndTime = DateTime.UtcNow;
            AdditionalInfo = additionalInfo?.ToJsonString() ?? string.Empty;
            TotalSubExecutionLog = SubExecutionLogs.Count;
            SuccessSubExecutionLog = SubExecutionLogs.Values.Count(log => log.Status == ExecutionLogStatus.Success);
            FailedSubExecutionLog = SubExecutionLogs.Values.Count(log => log.Status == ExecutionLogStatus.Failed);

            // Sub logs in any other status count as neither success nor failure. Examples: (0,_,_)
            // gives Failed, (3,0,3) gives Failed, (3,3,0) gives Success, and (3,2,1) gives
            // PartialSuccess.
            Status = (TotalSubExecutionLog, SuccessSubExecutionLog, FailedSubExecutionLog) switch
            {
                (0, _, _) => ExecutionLogStatus.Failed,
                (_, 0, _) => ExecutionLogStatus.Failed,
                (_, _, 0) => ExecutionLogStatus.Success,
                _ => ExecutionLogStatus.PartialSuccess
            };

            // Example: with 2 successes and 1 failure the message is "2 tasks completed
            // successfully, 1 task failed"; with no sub logs it is empty.
            if (string.IsNullOrEmpty(statusMessage))
            {
                List<string> messages = new List<string>();
                if (SuccessSubExecutionLog > 0) messages.Add($"{SuccessSubExecutionLog} task{(SuccessSubExecutionLog == 1 ? "" : "s")} completed successfully");
                if (FailedSubExecutionLog > 0) messages.Add($"{FailedSubExecutionLog} task{(FailedSubExecutionLog == 1 ? "" : "s")} failed");
                StatusMessage = string.Join(", ", messages);
            }
            else
            {
                StatusMessage = statusMessage;
            }

            // Only client-visible logs add to the task-level totals, and exactly one status
            // counter is bumped per End.
            if (!IsInternal)
            {
                taskInfo.taskDetail.totalExecutionLog++;
                Action increment = Status switch
                {
                    ExecutionLogStatus.Success => () => taskInfo.taskDetail.successExecutionLog++,
                    ExecutionLogStatus.Failed => () => taskInfo.taskDetail.failedExecutionLog++,
                    ExecutionLogStatus.PartialSuccess => () => taskInfo.taskDetail.partialSuccessExecutionLog++,
                    _ => () => { }
                };
                increment();
            }

            // Only End writes to the database; Start persists nothing.
            DBService.Insert(this);

            // Update completed percentage
            if (TaskExecutionLogInfo.ShowExecutionProgressToClient && TaskExecutionLogInfo.SubExecutionLogCount == 0) taskInfo.completedPercentage += TaskExecutionLogInfo.TaskPercentageQuota;
            // Revert Current running Log
            if (TaskExecutionLogInfo.ShowExecutionProgressToClient) taskInfo.progressInfo.currentRunningLog = previousRunningLogId;

            // This is sent after currentRunningLog is restored, so clients see the final message
            // while the enclosing log is marked as running again.
            UpdateStatusToClient();

            Log.Info($"Task execution log ended, TaskId:{TaskId}, TaskType:{TaskType}, TimeTaken:{TimeTaken}, Status:{Status}, CompletedPercentage:{taskInfo.completedPercentage}, ExecutionLogType:{LogType}, ExecutionLogSubType:{LogSubType}");
        }

        public virtual void UpdateStatusToClient()
        {
            // Does nothing when status messages are turned off or when no task context is current.
            if(TaskExecutionLogInfo.ShowStatusMessageToClient) TaskContext.GetCurrent()?.UpdateClients(StatusMessage);
        }



        /// <summary>
        /// Equality requires the exact runtime type and both parts of the composite key, the same
        /// pair the mapping uses as its id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(InternalTaskExecutionLog))
            {
                var obj_log = (InternalTaskExecutionLog)obj;
                if (obj_log?.ExecutionLogId == ExecutionLogId && obj_log?.TaskExecutionId == TaskExecutionId) return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Example: the hash of the string "<guid>|42" for TaskExecutionId 42, so equal key
            // pairs give equal hashes.
            return string.Join("|", new List<dynamic>() { ExecutionLogId, TaskExecutionId }).GetHashCode();
        }
    }

    public class InternalTaskExecutionLogMap : ClassMapping<InternalTaskExecutionLog>
    {
        /// <summary>
        /// The table name is a fixed prefix followed by the class name converted from camel case by
        /// StringUtil.
        /// </summary>
        string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(InternalTaskExecutionLog));
        public InternalTaskExecutionLogMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TaskExecutionId);
                map.Property(x => x.ExecutionLogId);
            });

            // Only stored fields are mapped; TimeTaken, PercentageCompleted,
            // CompletedSubExecutionLog, SubExecutionLogs and currentSubExecutionLog have no
            // column.
            Property(x => x.TaskType);
            Property(x => x.TaskId);
            Property(x => x.TaskName);
            Property(x => x.LogType);
            Property(x => x.LogSubType);
            Property(x => x.Executor);

            Property(x => x.IsInternal);

            Property(x => x.StartTime);
            Property(x => x.EndTime);
            Property(x => x.Status);
            Property(x => x.StatusMessage, mapping => mapping.Length(4001));
            Property(x => x.AdditionalInfo, mapping => mapping.Length(4001));
            Property(x => x.TotalSubExecutionLog);
            Property(x => x.SuccessSubExecutionLog);
            Property(x => x.FailedSubExecutionLog);

        }
    }
}

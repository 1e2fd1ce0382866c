/*
 * Tracks one management task execution as a stored progress row keyed by executionId, working
 * through its sub-task items one at a time. The constructor inserts the row immediately. Each
 * NewItem call first saves and records the current ManagementSubTask, then builds the next one
 * from ManagementTaskContext and copies executionSource, cpiType and cpiId onto it. AddChangeInfo
 * and AddTimeSaved act on that current item, so NewItem must be called before them.
 * CompleteProgress closes the last item, and the static Get overloads rebuild an instance from the
 * database to resume a given sub-task.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    public class ManagementTaskProgress : SubTaskProgress<ManagementSubTask>
    {
        /// <summary>
        /// Passed to the base SubTaskProgress constructor by the full constructor.
        /// </summary>
        private static readonly int maxItemToShowInProgress = 5;

        public virtual int executionId { get; set; }
        public virtual int taskDetailId { get; set; }
        public virtual long initiator { get; set; }
        public virtual int waitingForApproval { get; set; }
        public virtual int waitingForDependency { get; set; }
        public virtual int totalTimeSaved { get; set; }
        public virtual int revertCount { get; set; }
        public virtual int parentExecutionId { get; set; }
        public virtual string taskName { get; set; }
        public virtual int executionSource { get; set; }
        public virtual int cpiType { get; set; }
        public virtual int cpiId { get; set; }

        public ManagementTaskProgress() { }
        public ManagementTaskProgress(int executionId, int taskDetailId, int parentExecutionId = 0, string taskName = null) : base(maxItemToShowInProgress)
        {
            this.executionId = executionId;
            this.taskDetailId = taskDetailId;
            revertCount = 0;
            this.parentExecutionId = parentExecutionId;
            this.taskName = taskName;
            // initiator is set only when a current task is present in TaskContext; otherwise it
            // stays 0.
            TaskInfo? taskInfo = TaskContext.GetCurrent();
            if (taskInfo != null)
                initiator = taskInfo.executedBy;

            // Creating an instance with this constructor writes its row at once. The parameterless
            // constructor used when loading from the database does not.
            DBService.Insert(this);
        }

        /// <summary>
        /// creates a new item to be processed after closing the previous one if it exists
        /// </summary>
        public virtual void NewItem<T>(Dictionary<string, object> inputData, Dictionary<string, object> toUpdate) where T : class
        {
            ManagementTaskContext managementTaskContext = ManagementTaskContext.GetCurrentContext();
            // The current item must be saved before onGoingSubTask is replaced; otherwise the
            // previous item would be dropped without being saved.
            CompleteOngoingItem();
            // The full name of T, for example "Namespace.TypeName", is recorded as the context
            // class of the new item.
            string contextClassName = typeof(T).FullName;
            // This overload takes both executionId and subTaskId from the context, while the
            // overload below takes subTaskId from the supplied sub-task.
            onGoingSubTask = new ManagementSubTask(managementTaskContext.executionId, managementTaskContext.subTaskId, contextClassName, inputData, toUpdate);

            // Passing the executionSource,cpiType,cpiId on to the sub-task log
            onGoingSubTask.executionSource = executionSource;
            onGoingSubTask.cpiType = cpiType;
            onGoingSubTask.cpiId = cpiId;

            UpdateProgress(onGoingSubTask.subTaskId, onGoingSubTask);
        }

        /// <summary>
        /// creates a new item to be processed after closing the previous one if it exists(used for creating a subtask that uses existing management sub-task information)
        /// </summary>
        /// <param name="mgmtSubTask"></param>
        public virtual void NewItem(ManagementSubTask mgmtSubTask)
        {
            ManagementTaskContext managementTaskContext = ManagementTaskContext.GetCurrentContext();
            CompleteOngoingItem();
            onGoingSubTask = new ManagementSubTask(managementTaskContext.executionId, mgmtSubTask.subTaskId, mgmtSubTask);

            // Passing the executionSource,cpiType,cpiId on to the sub-task log
            onGoingSubTask.executionSource = executionSource;
            onGoingSubTask.cpiType = cpiType;
            onGoingSubTask.cpiId = cpiId;

            UpdateProgress(onGoingSubTask.subTaskId, onGoingSubTask);
        }

        public virtual void AddChangeInfo(string propertyName, object oldValue, object newValue)
        {
            // The two-value overload passes null for both transformed values.
            onGoingSubTask.AddChangeInfo(propertyName, oldValue, newValue, null, null);
            UpdateProgress(onGoingSubTask.subTaskId, onGoingSubTask);
        }

        public virtual void AddChangeInfo(string propertyName, object oldValue, object newValue, object transformedOldValue, object transformedNewValue)
        {
            onGoingSubTask.AddChangeInfo(propertyName, oldValue, newValue, transformedOldValue, transformedNewValue);
            UpdateProgress(onGoingSubTask.subTaskId, onGoingSubTask);
        }

        /// <summary>
        /// Adds the seconds to both the current item and the execution total; for example, calls
        /// with 30 and then 45 raise totalTimeSaved by 75. No UpdateProgress call follows, so the
        /// new total is written by the next DBService.Update.
        /// </summary>
        public virtual void AddTimeSaved(int totalSecondsSaved)
        {
            onGoingSubTask.AddTimeSaved(totalSecondsSaved);
            totalTimeSaved += totalSecondsSaved;
        }
        /// <summary>
        /// Saves the current item and reports it only if one exists. The progress row itself is
        /// updated on every call, including when there is no current item.
        /// </summary>
        private void CompleteOngoingItem()
        {
            if (onGoingSubTask != null)
            {
                onGoingSubTask?.Persist();
                UpdateProgress(onGoingSubTask.subTaskId, onGoingSubTask);
            }
            DBService.Update(this, true);
        }

        /// <summary>
        /// Completes any ongoing SubTask progress
        /// </summary>
        public override ManagementTaskProgress CompleteProgress()
        {
            // Order matters here: the last item is closed first, then the base class completes,
            // then the row is saved again to store the base class's changes.
            CompleteOngoingItem();
            base.CompleteProgress();
            DBService.Update(this, true);
            return this;
        }

        #region static methods

        /// <summary>
        /// Uses the progress object held by the current management task context and passes along
        /// its approval and dependency wait counts.
        /// </summary>
        public static void CompleteTask(bool singleItemMessage = true)
        {
            ManagementTaskContext mgmtTaskContext = ManagementTaskContext.GetCurrentContext();
            ManagementTaskProgress executionProgress = mgmtTaskContext.executionProgress;
            executionProgress.UpdateTaskStatus(singleItemMessage, executionProgress.waitingForApproval, executionProgress.waitingForDependency);
        }

        /// <summary>
        /// Loads the first progress row for executionId, then that execution's sub-task row for
        /// subTaskId. executedItemLog starts empty, so no earlier item logs are loaded.
        /// </summary>
        public static ManagementTaskProgress Get(int executionId, int subTaskId)
        {
            Dictionary<string, object> properties = new() { { "executionId", executionId } };
            ManagementTaskProgress tasksProgress = DBService.FetchDatabaseFirstItem<ManagementTaskProgress>(Restrictions.AllEq(properties));
            // Reuses the same filter dictionary, so the sub-task query matches on both executionId
            // and subTaskId.
            properties.Add("subTaskId", subTaskId);
            tasksProgress.onGoingSubTask = DBService.FetchDatabaseFirstItem<ManagementSubTask>(Restrictions.AllEq(properties));
            if (tasksProgress.onGoingSubTask != null)
            {
                tasksProgress.onGoingSubTask.executedItemLog = new Dictionary<string, ManagementTaskExecutionLog>();
            }
            return tasksProgress;
        }
        public static ManagementTaskProgress Get(int executionId, int subTaskId, int sequenceId, int subSequenceId)
        {
            Dictionary<string, object> properties = new() { { "executionId", executionId } };
            ManagementTaskProgress tasksProgress = DBService.FetchDatabaseFirstItem<ManagementTaskProgress>(Restrictions.AllEq(properties));
            properties.Add("subTaskId", subTaskId);
            tasksProgress.onGoingSubTask = DBService.FetchDatabaseFirstItem<ManagementSubTask>(Restrictions.AllEq(properties));
            if (tasksProgress.onGoingSubTask != null)
            {
                // Fetches at most 1000 item logs for this execution and sub-task.
                var subTaskItemsList = DBService.FetchDatabaseItems<ManagementTaskExecutionLog>(Restrictions.AllEq(properties), null, 1000).ToList();
                // Keys are "sequenceId|subSequenceId", for example sequence 2 and sub-sequence 0
                // give "2|0". The execution and sub-task are fixed by the filter, so the composite
                // key keeps these keys unique.
                tasksProgress.onGoingSubTask.executedItemLog = subTaskItemsList.Where(executedItem => executedItem != null).ToDictionary(executedItem => $"{executedItem.sequenceId}|{executedItem.subSequenceId}", executedItem => executedItem);
                // The requested item becomes the current log. The indexer throws
                // KeyNotFoundException if that key was not among the fetched logs.
                tasksProgress.onGoingSubTask.currentExecutionLog = tasksProgress.onGoingSubTask.executedItemLog[$"{sequenceId}|{subSequenceId}"];
                // Removing the current item leaves executedItemLog holding only the other items of
                // the sub-task.
                tasksProgress.onGoingSubTask.executedItemLog.Remove($"{sequenceId}|{subSequenceId}");
            }
            
            return tasksProgress;
        }
        #endregion
    }

    #region DB mapping class
    public class ManagementTaskProgressMap : ClassMapping<ManagementTaskProgress>
    {
        public ManagementTaskProgressMap()
        {
            // executionId alone is the key. onGoingSubTask is not mapped and is reattached by the
            // Get methods.
            Id(x => x.executionId);
            Property(x => x.taskDetailId);
            Property(x => x.initiator);
            Property(x => x.totalSubTasks);
            Property(x => x.finishedSubTasks);
            Property(x => x.succeededSubTasks);
            Property(x => x.partiallySucceededSubTasks);
            Property(x => x.failedSubTasks);
            Property(x => x.ongoingSubTaskId);
            Property(x => x.lastCompletedSubTaskId);
            Property(x => x.waitingForApproval);
            Property(x => x.waitingForDependency);
            Property(x => x.totalTimeSaved);
            Property(x => x.revertCount);
            Property(x => x.parentExecutionId);
            Property(x => x.taskName);
            Property(x => x.executionSource);
            Property(x => x.cpiType);
            Property(x => x.cpiId);
        }
    }
    #endregion
}

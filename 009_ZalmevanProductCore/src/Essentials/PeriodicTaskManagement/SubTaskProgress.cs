/*
 * Tracks the progress of a task that is split into numbered subtasks, and reports the outcome to
 * the task returned by TaskContext.GetCurrent. Callers pass each subtask's latest state to
 * UpdateProgress. When a new subtask id appears, the previous ongoing subtask is counted by its
 * status, and an optional item limit keeps only the most recent subtask details. CompleteProgress
 * counts the last subtask, copies this object into the current task's progress info and notifies
 * clients. UpdateTaskStatus then turns the counters into a success flag and a message, and
 * finishes the task, so it is meant to run after CompleteProgress.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public class SubTaskProgress<T> where T : ISubTaskItem
    {
        /// <summary>
        /// Must be set by the caller before subtasks complete. It is the divisor for
        /// completedPercentage, and it decides between singular and plural wording in the status
        /// messages.
        /// </summary>
        public virtual int totalSubTasks { get; set; }
        /// <summary>
        /// Counts every closed-out subtask except those waiting for approval or a dependency, so it
        /// can be lower than the sum of the status counters.
        /// </summary>
        public virtual int finishedSubTasks { get; set; }
        public virtual int succeededSubTasks { get; set; }
        public virtual int partiallySucceededSubTasks { get; set; }
        public virtual int failedSubTasks { get; set; }

        public virtual int ongoingSubTaskId { get; set; }

        /// <summary>
        /// Guards against counting the same ongoing subtask twice when TrackCompletedItem is called
        /// repeatedly.
        /// </summary>
        public virtual int lastCompletedSubTaskId { get; set; }
        public virtual bool isAllSubTasksCompleted { get; set; }

        public virtual Dictionary<int, string> subTaskName { get; set; }

        public virtual Dictionary<int, T> subTaskDetail { get; set; }

        public virtual T onGoingSubTask { get; set; }
        
        /// <summary>
        /// Share of the task's completedPercentage that this tracker fills; 0 turns percentage
        /// updates off.
        /// </summary>
        public virtual int subTaskPercentageQuota { get; set; } = 100;

        
        /// <summary>
        /// 0 means no limit, so every subtask detail is kept until completion.
        /// </summary>
        private int itemLimit { get; set; }
        /// <summary>
        /// Subtask ids in arrival order; it is used only when itemLimit is non-zero, to evict the
        /// oldest detail first.
        /// </summary>
        private Queue<int> itemTracker = new Queue<int>();

        /// <summary>
        /// Set only by CompleteProgress when there is exactly one subtask with a message.
        /// UpdateTaskStatus then reports that message instead of a built summary.
        /// </summary>
        private string overallMessage;

        /// <summary>
        /// Makes CompleteProgress idempotent: a second call returns at once without notifying
        /// again.
        /// </summary>
        private bool isCompleted = false;

        public SubTaskProgress()
        {
            subTaskDetail = new Dictionary<int, T>();
        }

        public SubTaskProgress(int itemLimit)
        {
            this.itemLimit = itemLimit;
            itemTracker = new Queue<int>();

            subTaskDetail = new Dictionary<int, T>();
        }

        public virtual void SetItemLimit(int itemLimit)
        {
            this.itemLimit = itemLimit;
        }

        public virtual void UpdateProgress(int subTaskId, T subTaskInfo)
        {
            // Only a first-seen id closes out the previous subtask and enters the tracker. Later
            // calls for the same id just replace its stored detail.
            if (subTaskDetail.NotContainsKey(subTaskId))
            {
                TrackCompletedItem();

                ongoingSubTaskId = subTaskId;
                if (itemLimit != 0)
                {
                    // With itemLimit 2 and ids 1, 2, 3 arriving, the tracker holds [1,2] when 3
                    // comes, so 1 is dequeued and its detail is removed before 3 is enqueued.
                    if (itemTracker.Count >= itemLimit)
                    {
                        var completedSubTaskId = itemTracker.Dequeue();
                        subTaskDetail.Remove(completedSubTaskId);
                    }
                    itemTracker.Enqueue(subTaskId);
                }
            }

            subTaskDetail[subTaskId] = subTaskInfo;
        }

        public virtual void TrackCompletedItem()
        {
            // Counts the ongoing subtask only if it has not already been counted and its detail is
            // still present.
            if (ongoingSubTaskId != lastCompletedSubTaskId && subTaskDetail.ContainsKey(ongoingSubTaskId))
            {
                lastCompletedSubTaskId = ongoingSubTaskId;
                UpdateTaskStatusCount(subTaskDetail[ongoingSubTaskId]);
            }
        }

        public virtual SubTaskProgress<T> CompleteProgress()
        {
            if (isCompleted) return this;
            
            TrackCompletedItem();

            TaskInfo taskInfo = TaskContext.GetCurrent();
            taskInfo.progressInfo.UpdateInfo(this);

            taskInfo.UpdateClients("");

            // With a single subtask, that subtask's own message becomes the overall message used
            // by UpdateTaskStatus.
            if (totalSubTasks == 1 && subTaskDetail[ongoingSubTaskId].message != null)
                overallMessage = subTaskDetail[ongoingSubTaskId].message;

            // With a limit, the details are dropped once progress has been published, so
            // UpdateProgress and TrackCompletedItem cannot be used on this instance afterwards.
            if (itemLimit != 0)
            {
                ongoingSubTaskId = 0;
                onGoingSubTask = default;
                subTaskDetail = null;
            }
            isCompleted = true;
            return this;
        }

        public virtual void UpdateTaskStatus(bool singleItemMessage = true, int waitingForApproval = 0, int waitingForDependency = 0)
        {
            string message = "";
            TaskInfo taskInfo = TaskContext.GetCurrent();

            try
            {
                taskInfo.taskDetail.totalSubTask = totalSubTasks;
                taskInfo.taskDetail.failedSubTask = failedSubTasks;

                // A single-item message takes priority over every built message. Success then
                // depends only on failedSubTasks being 0.
                if (singleItemMessage && overallMessage != null)
                {
                    taskInfo.Finish(new TaskResult(failedSubTasks == 0, taskInfo.progressInfo, overallMessage));
                }
                else
                {
                    var isSuccess = false;

                    // The branches run in priority order: paused, interrupted, waiting for
                    // approval, waiting for dependency, partial success, full success, then
                    // failure. The first match decides both the message and isSuccess.
                    if (taskInfo.runStatus == (int)TaskStatus.Paused)
                    {
                        message = "Execution paused while processing " + finishedSubTasks + " of " + totalSubTasks + " items.";
                        isSuccess = false;
                    } else if(taskInfo.runStatus == (int)TaskStatus.Interrupted)
                    {
                        if(finishedSubTasks == 0)
                            message = "Error while initializing the task. Please check and retry.";
                        else if(totalSubTasks != finishedSubTasks)
                            message = "Execution interrupted while processing " + finishedSubTasks + " of " + totalSubTasks + " items.";
                        else
                            message = "Execution interrupted at the time of completion. Please check and retry.";

                        isSuccess = false;
                    }
                    else if (waitingForApproval != 0)
                    {
                        message = totalSubTasks == 1 ? "Task waiting for approval." : $"'{waitingForApproval}' Task{(waitingForApproval>1 ? "s" : "")} waiting for approval.";
                        isSuccess = true;
                    }
                    else if (waitingForDependency != 0)
                    {
                        message = totalSubTasks == 1 ? "Task waiting for dependency." : "Some tasks are waiting for dependency.";
                        isSuccess = true;
                    }
                    else if (partiallySucceededSubTasks != 0)
                    {
                        message = totalSubTasks == 1 ? "Task partially succeeded." : $"'{partiallySucceededSubTasks}' Task{(partiallySucceededSubTasks>1 ? "s" : "")} partially succeeded.";
                        isSuccess = true;
                    }
                    else if (failedSubTasks == 0)
                    {
                        // For example, totalSubTasks 5 and finishedSubTasks 5 give "All '5' Tasks
                        // successfully executed."; finishedSubTasks 3 gives "'3' Tasks
                        // successfully executed".
                        message = totalSubTasks == 1 ? "Task successfully executed." : totalSubTasks == finishedSubTasks ? $"All '{totalSubTasks}' Tasks successfully executed." : $"'{finishedSubTasks}' Tasks successfully executed";
                        isSuccess = true;
                    }
                    else
                    {
                        isSuccess = false;
                        if (failedSubTasks == totalSubTasks)
                            message = totalSubTasks == 1 ? "Task failed to execute." : $"All '{totalSubTasks}' Tasks failed to execute. Please check and retry.";
                        else
                            message = $"'{failedSubTasks}' Task{(failedSubTasks>1 ? "s" : "")} failed out of {totalSubTasks}. Please check and retry.";
                    }

                    taskInfo.Finish(new TaskResult(isSuccess, taskInfo.progressInfo, message));
                }
            }
            catch(Exception e)
            {
                // The task is still finished, as failed, carrying whatever message had been built
                // before the exception, possibly empty.
                Log.Exception(e, "");
                taskInfo.Finish(new TaskResult(false, taskInfo.progressInfo, message));
            }
        }

        private void UpdateTaskStatusCount(T subTaskInfo)
        {
            // Waiting subtasks are left out of finishedSubTasks, so isAllSubTasksCompleted stays
            // false while any subtask is waiting.
            if (subTaskInfo.status != SubTaskStatus.waitingForApproval && subTaskInfo.status != SubTaskStatus.waitingForDependency)
                finishedSubTasks++;

            if (subTaskInfo.status == SubTaskStatus.Succeeded)
                succeededSubTasks++;
            else if (subTaskInfo.status == SubTaskStatus.PartiallySucceeded)
                partiallySucceededSubTasks++;
            else if (subTaskInfo.status == SubTaskStatus.Failed)
                failedSubTasks++;

            // Integer arithmetic: finishedSubTasks 3 with quota 100 and totalSubTasks 4 gives 75;
            // finishedSubTasks 1 with totalSubTasks 3 gives 33. A zero totalSubTasks here would
            // throw on division.
            if (subTaskPercentageQuota != 0)
                TaskContext.GetCurrent().completedPercentage = finishedSubTasks * subTaskPercentageQuota / totalSubTasks;

            isAllSubTasksCompleted = totalSubTasks == finishedSubTasks;
        }
    }
}

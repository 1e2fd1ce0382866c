/*
 * Undoes the revertable, succeeded actions recorded for a management workflow execution, and
 * separately retries its failed sub-tasks. Revert starts a temporary task and runs RevertOperation
 * in the background; RevertOperation queries the execution logs, writes an audit record, then
 * walks the logs one sub-task at a time, calling revert functions through a FunctionManager or
 * withdrawing approvals. Between sub-tasks it checkpoints and, on a pause request, stops and keeps
 * its position in a string field. GetTaskState and Resume carry that string across a pause, and
 * Resume marks sub-tasks as processed so RevertOperation skips them.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution;

public class ManagementActionTask : ResilienceTask, IPeriodicTask
{
    /// <summary>
    /// Keys of the form "managementExecutionId|subTaskId", filled only by Resume and checked by
    /// RevertOperation to skip whole sub-tasks.
    /// </summary>
    private HashSet<string> processedItems = new();
    /// <summary>
    /// Position string "contextExecutionId|executionId|taskId" built by RevertOperation, serialized
    /// by GetTaskState and split again by Resume.
    /// </summary>
    private string state;
    /// <summary>
    /// Set when RevertOperation stops on a pause signal; callers then skip every completion step.
    /// </summary>
    private bool paused;

    static ManagementActionTask()
    {
        // Runs once before the type is first used, registering it with TaskInfo for a custom
        // sequence.
        TaskInfo.UseCustomSequence<ManagementActionTask>();
    }

    /// <summary>
    /// Never blocks a start: every call succeeds whatever its arguments.
    /// </summary>
    public TaskResult CanStart(int taskId, Dictionary<string, object> taskData)
    {
        return TaskResult.Success;
    }

    /// <summary>
    /// The returned checker grants every user access to every task id.
    /// </summary>
    public Func<int, long, bool> RegisterAccessChecker()
    {
        return (taskId, userId) => true;
    }

    /// <summary>
    /// The returned getter gives the time of the call for any task id.
    /// </summary>
    public Func<int, DateTime> RegisterNextScheduleTimeGetter()
    {
        return taskId => DateTime.UtcNow;
    }

    /// <summary>
    /// Intentionally does nothing; revert work begins in Revert and continues in Resume.
    /// </summary>
    public void Start(int taskId, Dictionary<string, object> taskData)
    {
    }

    /// <summary>
    /// Returns as soon as the background work is queued. A zero taskId, sequenceId or subSequenceId
    /// means no filter on that column, so Revert(id) undoes the whole execution.
    /// </summary>
    public void Revert(int executionId, int taskId = 0, int sequenceId = 0, int subSequenceId = 0)
    {
        // The temporary task supplies the TaskContext that pause checks and checkpoints in
        // RevertOperation read.
        var taskInfo = TaskInfo.CreateTempTask<ManagementActionTask>();
        taskInfo.PrepareNew(DelegationContext.GetCurrentContext().userId, "Revert Action");
        taskInfo.Start();

        Task.Run(() =>
        {
            using (TaskContext.SetTaskContext(taskInfo))
            {
                // Paired with MarkCompletion below; a paused run returns first and never reaches
                // it.
                MarkInitialization();
                using (new ManagementTaskContext(
                           executionId,
                           taskInfo.taskDetail.executionId,
                           executionId,
                           "Revert Action"))
                {
                    Common.Utils.ExceptionUtil.Try(() => RevertOperation(executionId, taskId, sequenceId,
                        subSequenceId));

                    // A paused revert is left in its Paused state for Resume to continue.
                    if (paused) return;

                    // The two clauses differ only in subSequenceId, so the flag is true exactly
                    // when taskId and sequenceId are both non-zero: Revert(7, 3, 2, 0) passes
                    // true, Revert(7, 3, 0, 0) passes false.
                    ManagementTaskProgress.CompleteTask(
                        (taskId != 0 && sequenceId != 0 && subSequenceId != 0) ||
                        (taskId != 0 && sequenceId != 0 && subSequenceId == 0));
                }

                MarkCompletion();
            }
        });
    }

    private void RevertOperation(int executionId, int taskId, int sequenceId, int subSequenceId)
    {
        var userId = DelegationContext.GetCurrentContext().userId;
        var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

        var executionContext = ManagementTaskContext.GetCurrentContext();
        // Stored before any work so a pause at any sub-task boundary leaves a resumable position.
        state = $"{executionContext.executionId}|{executionId}|{taskId}";
        // Reset on every run, including a resumed one, so only a pause in this run blocks
        // completion.
        paused = false;

        AbstractCriterion criterion = Restrictions.Eq("executionId", executionId);

        // Each optional filter narrows the log query only when its id is non-zero.
        if (taskId != 0) criterion = Restrictions.And(criterion, Restrictions.Eq("subTaskId", taskId));

        if (sequenceId != 0) criterion = Restrictions.And(criterion, Restrictions.Eq("sequenceId", sequenceId));

        if (subSequenceId != 0) criterion = Restrictions.And(criterion, Restrictions.Eq("subSequenceId", subSequenceId));

        criterion = Restrictions.And(criterion, Restrictions.Eq("isRevertable", true));
        criterion = Restrictions.And(criterion, Restrictions.Eq("executionStatus", (int)ActionExecutionStatus.succeeded));

        // Sub-tasks run in ascending id order, and within a sub-task the highest sequence and
        // sub-sequence come first, so actions are undone in reverse of their recorded order.
        var orders = new List<Order>
        {
            Order.Asc("subTaskId"),
            Order.Desc("sequenceId"),
            Order.Desc("subSequenceId")
        };

        var prevExecutionSubTaskId = 0;
        var functionManager = new FunctionManager();

        // An empty result makes the First() calls below throw.
        var executionLogs = DBService.FetchDatabaseItems<ManagementTaskExecutionLog>(criterion, orders);
        // Stays 1 when a single task is reverted.
        var totalRevertedSubTaskCount = 1;

        criterion = Restrictions.Eq("executionId", executionId);
        var execProgress = DBService.FetchDatabaseFirstItem<ManagementTaskProgress>(criterion);

        // When the first log belongs to a workflow profile that can no longer be loaded, nothing
        // is reverted; the execution is recorded as one item with an error and completed.
        if (executionLogs.First().cpiType == (int)ConfigurationProfileType.WorkflowProfile &&
            ConfigurationProfileInfo.Get<WorkflowProfile>(executionLogs.First().cpiId) == null)
        {
            criterion = Restrictions.And(
                Restrictions.Eq("executionId", executionId),
                Restrictions.Eq("subTaskId", executionLogs.FirstOrDefault().subTaskId)
            );

            var subTask = DBService.FetchDatabaseFirstItem<ManagementSubTask>(criterion);

            var errorMsg =
                "Access Denied: Revert operation is not permitted due to recent access changes. Please contact your Super Admin.";

            executionContext.NewItem(subTask);
            executionContext.TotalItem(1);
            execProgress.revertCount++;
            DBService.Update(execProgress);
            // The error is attached to a sequence with id -1 named AccessDenied.
            executionContext.NewSequence("-1", "AccessDenied", -1, false);
            executionContext.UpdateErrorMessage(errorMsg);
            executionContext.UpdateSubTaskStatus();
            executionContext.CompleteExecution();
            return;
        }

        if (taskId == 0)
        {
            //we need to hide the sub-tasks for which there is no revertable actions.
            var logSubTasks = DBService
                .FetchDatabaseItems<ManagementSubTask>(Restrictions.Eq("executionId", executionId)).ToList();
            // For example, 5 sub-tasks of which 2 have no revertable actions give a total of 3.
            var ignoredLogSubTaskCount = logSubTasks
                .Where(x => x.revertableActionCount == 0)
                .Count();
            totalRevertedSubTaskCount = logSubTasks.Count() - ignoredLogSubTaskCount;
        }

        executionContext.TotalItem(totalRevertedSubTaskCount);
        // Incremented on each run, so a resumed revert counts again.
        execProgress.revertCount++;
        DBService.Update(execProgress);

        var actions = "";
        var taskNames = "";
        var reverted = new HashSet<string>();
        var subTaskIds = executionLogs.FirstOrDefault().subTaskId;

        // Names come from the first sub-task's logs; the loop also adds the name of the first log
        // of the next sub-task before it stops.
        foreach (var log in executionLogs)
        {
            reverted.Add(ManagementFunctionInfo.Get(log.actionId)?.displayName);
            if (subTaskIds != log.subTaskId) break;
        }

        // With five names A to E the text is "Reverted A, B, C + 2 more actions"; with one name it
        // is "Reverted A action".
        if (reverted.Count <= 3)
        {
            actions = $"Reverted {string.Join(", ", reverted)} {(reverted.Count == 1 ? "action" : "actions")}";
        }
        else
        {
            actions = $"Reverted {reverted.ElementAt(0)}, {reverted.ElementAt(1)}, {reverted.ElementAt(2)} + {reverted.Count - 3} more {((reverted.Count - 3) == 1 ? "action" : "actions")}";
        }

        // taskNames stays empty unless the revert names no sequence and no sub-sequence.
        if (sequenceId == 0 && subSequenceId == 0)
        {
            taskNames = "Performed overall revert on " + execProgress.taskName;
        }

        // A source value of 1 writes a configuration-profile audit; any other value writes an
        // account audit. Either way the audit id, or 0 when none is returned, goes to the context.
        if (execProgress.executionSource == 1)
        {
            var cpiTracker = ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(
                ConfigurationProfileType.WorkflowProfile,
                ActionName.REVERT,
                $"Reverted {execProgress.taskName}",
                -1,
                actions,
                totalRevertedSubTaskCount,
                userId,
                productId,
                taskNames,
                "Revert execution"
            );
            executionContext.SetAuditDetails(productId, auditId: cpiTracker?.id ?? 0, executedBy: userId);
        }
        else
        {
            var accountAudit = AccountAuditTracker.AddManagementTaskAudit(
                userId,
                productId,
                SubModulesEnum.WORKFLOW_EXECUTIONS,
                ActionName.REVERT,
                DateTime.UtcNow,
                totalRevertedSubTaskCount,
                -1,
                $"Reverted {execProgress.taskName}",
                actions,
                taskNames
            );

            executionContext.SetAuditDetails(productId, auditId: accountAudit?.id ?? 0, executedBy: userId);
        }

        executionContext.SetCpiDetails(execProgress.executionSource, (ConfigurationProfileType)execProgress.cpiType,
            execProgress.cpiId);

        foreach (var log in executionLogs)
        {
            // Skips every log of a sub-task that Resume marked as processed.
            if (processedItems.Contains($"{executionContext.executionId}|{log.subTaskId}")) continue;

            var unitType = (WorkflowUnitType)log.workflowUnitType;

            // Each change of subTaskId closes the previous sub-task and opens the next one in the
            // execution context.
            if (prevExecutionSubTaskId != log.subTaskId)
            {
                if (prevExecutionSubTaskId != 0)
                {
                    // The previous sub-task's function manager is finished before the checkpoint,
                    // so the pause check happens only between sub-tasks.
                    functionManager.FinalExecute();
                    Checkpoint();

                    var taskInfo = TaskContext.GetCurrent();

                    // On a pause request, progress is completed and the task is set to Paused;
                    // paused tells Revert or Resume to skip completion.
                    if (taskInfo.runStatus == (int)PeriodicTaskManagement.TaskStatus.PreparingToPause)
                    {
                        ManagementTaskContext.GetCurrentContext().executionProgress.CompleteProgress();
                        MarkInterruption();

                        taskInfo.UpdateStatus(PeriodicTaskManagement.TaskStatus.Paused);
                        paused = true;

                        Common.Utils.Log.Info("Exiting current execution due to pause signal");
                        return;
                    }

                    // Each sub-task gets its own function manager.
                    functionManager = new FunctionManager();
                }

                criterion = Restrictions.And(
                    Restrictions.Eq("executionId", executionId),
                    Restrictions.Eq("subTaskId", log.subTaskId)
                );

                var subTask = DBService.FetchDatabaseFirstItem<ManagementSubTask>(criterion);
                // Per sub-task revert count, saved before its actions run.
                subTask.revertCount++;
                DBService.Update(subTask);

                executionContext.NewItem(subTask);
            }

            if (unitType == WorkflowUnitType.ActionUnit)
            {
                var actionId = log.actionId;
                var actionInfo = ManagementFunctionInfo.Get(actionId);

                var revertFunctionName = actionInfo.revertFunction;

                // An action without a revert function is logged and skipped;
                // prevExecutionSubTaskId is still updated so the sub-task boundary is not
                // re-triggered.
                if (revertFunctionName.IsNullOrEmpty())
                {
                    Common.Utils.Log.Error("Revert function is not added for " + actionInfo.functionName);
                    prevExecutionSubTaskId = log.subTaskId;
                    continue;
                }

                var revertFunctionInfo = ManagementFunctionInfo.Get(revertFunctionName);
                var arguments = new Dictionary<string, object>();

                // Each change entry is a pair; the second element is used when the revert function
                // sets useNewValueForRevert, else the first.
                foreach (var (key, value) in log.changeInfo)
                {
                    if (revertFunctionInfo.useNewValueForRevert)
                        arguments.Add(key, value[1]);
                    else
                        arguments.Add(key, value[0]);
                }

                var classInfo = ManagementClassInfo.Get(revertFunctionInfo.className);
                var sourceInfo = new Dictionary<string, object>();

                // Output values are copied into the log's context data and fill arguments only for
                // keys that changeInfo did not supply.
                if (log.outputValue != null)
                {
                    foreach (var (key, value) in log.outputValue)
                    {
                        log.contextData[key] = value;

                        if (!arguments.ContainsKey(key))
                            arguments[key] = value;
                    }
                }

                ManagementActionExecutor.GetCurrectSourceData(classInfo, log.contextData, sourceInfo,
                    classInfo.className, revertFunctionInfo);

                // The log's revert count is saved before the revert function is executed.
                log.revertCount++;
                DBService.Update(log);

                executionContext.NewSequenceForRevertExecution(log.sequenceId, log.subSequenceId,
                    revertFunctionInfo.functionId.ToString(), "Reverting - " + actionInfo.displayName, log.workflowUnitType);

                functionManager.Execute(revertFunctionInfo.functionName, sourceInfo, arguments,
                    revertMainActionId: actionInfo.functionId);
            }
            else if (unitType == WorkflowUnitType.ApprovalUnit)
            {
                // Throws if details has no approvalReqId or the value is not a GUID.
                var approvalReqId =
                    Guid.Parse(log.details["approvalReqId"].ToString());

                var approvalStatus =
                    ApprovalStatus.Get(approvalReqId);

                approvalStatus.Withdraw();
            }
            else
            {
                // Conditional revert is not required.
            }

            prevExecutionSubTaskId = log.subTaskId;
        }

        // Finishes the last sub-task's function manager, which the loop never reaches for its
        // final sub-task.
        functionManager.FinalExecute();
        executionContext?.CompleteExecution();
    }

    /// <summary>
    /// Re-runs failed sub-tasks of an execution, or one sub-task when subTaskId is non-zero, one
    /// after another on the calling thread.
    /// </summary>
    public static void Retry(int executionId, int subTaskId = 0)
    {
        var conjunction = new Conjunction();

        conjunction.Add(Restrictions.Eq("executionId", executionId));
        conjunction.Add(Restrictions.Eq("isFailed", true));

        if (subTaskId != 0)
        {
            conjunction.Add(Restrictions.Eq("subTaskId", subTaskId));
        }

        var logs = DBService.FetchDatabaseItems<ManagementSubTask>(conjunction);

        foreach (var subTask in logs)
        {
            // Each sub-task carries its own serialized workflow state, from which a new executor
            // is rebuilt.
            var state = StringExtensions
                .DeserializeFromJson<WorkflowExecutionState>(subTask.state);

            var workflowExecutor = new WorkflowExecutor(state);

            workflowExecutor.Retry();
        }
    }

    #region [Task Management]

    public override string GetTaskState()
    {
        // Serializes the position string that RevertOperation built, for Resume to read back.
        return state.ToJsonString();
    }

    public override void Resume(string taskState)
    {
        var taskInfo = TaskContext.GetCurrent();

        state = taskState.DeserializeFromJson<string>();

        // Fields are the management context's execution id, the reverted execution id and the task
        // id, in that order.
        var info = state.Split("|");
        var execId = int.Parse(info[0]);
        var executionId = int.Parse(info[1]);
        var subTaskId = int.Parse(info[2]);

        var criterion = Restrictions.Eq("executionId", execId);
        // With a task id the query filters by subTaskId alone, replacing the execution filter.
        if (subTaskId != 0) criterion = Restrictions.Eq("subTaskId", subTaskId);

        foreach (var task in DBService.FetchDatabaseItems<ManagementSubTask>(criterion))
        {
            // These keys make RevertOperation skip the matching sub-tasks entirely.
            processedItems.Add($"{task.executionId}|{task.subTaskId}");
        }

        try
        {
            using (new ManagementTaskContext(execId, taskInfo.taskDetail.executionId, subTaskId))
            {
                // The saved task id is passed as the task filter; sequence and sub-sequence are
                // always 0 here, so a resumed run covers whole sub-tasks.
                RevertOperation(executionId, subTaskId, 0, 0);
                if (paused) return;
                ManagementTaskProgress.CompleteTask();
            }
        }
        catch (Exception e)
        {
            // Any exception marks the task Interrupted and finishes it with a failed result
            // carrying the completed progress.
            Common.Utils.Log.Exception(e);

            taskInfo.UpdateStatus(PeriodicTaskManagement.TaskStatus.Interrupted);

            taskInfo.Finish(new TaskResult(false,
                ((ManagementTaskProgress)taskInfo.progressInfo.info).CompleteProgress()));
        }
    }

    #endregion
}

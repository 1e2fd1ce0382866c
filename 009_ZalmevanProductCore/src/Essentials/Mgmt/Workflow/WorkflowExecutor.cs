/*
 * Runs a configured workflow profile over each item of an input data source, following that
 * workflow's node graph from its entry point for every item. Execute picks the input source and
 * item class, InvokeProcess closes Process<T> over that class by reflection, and Process<T> opens
 * a task whose background run sets up audit and management context before Start<T> loops over the
 * items. For each item, Start<T> fills the shared itemData with layout defaults and resolved node
 * input values, then ProcessNode recurses through the nodes inside a fresh FunctionManager.
 * Strings can hold macros, which GetExtractedValue resolves recursively, with GetValueFromSource
 * reading values from item data, from node output values in the current context, or from runtime
 * user sources. A node can put the item on hold through PrepareHold; Resume(Guid, bool) and Retry
 * continue from the saved WorkflowExecutionState, and Resume(string) restarts a paused run from
 * GetTaskState's JSON.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.States;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System.Text.Json.Serialization;
using System;
using System.Threading.Tasks;
using Zalmevan.Configurations.Enums;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Workflow
{
    /// <summary>
    /// A resumable task that holds both the loaded profile and the mutable state of the item being
    /// processed. The workflow node handlers receive this instance, and so do the state snapshot
    /// types built from it, so its public fields are part of what they can reach.
    /// </summary>
    public class WorkflowExecutor : ResilienceTask
    {
        public int workflowId;
        public WorkflowProfile workflow;
        /// <summary>
        /// True only for draft runs. It makes Process&lt;T&gt; audit the run as RunTest without
        /// converting the report batch, and it is passed on to CompleteIteration for each item.
        /// </summary>
        public bool isTestMode = false;
        /// <summary>
        /// ProcessNode passes over these node ids by following their onSuccess link, and
        /// GenerateActionNames leaves them out of the audit label. Execute(ReportDetails, ...)
        /// replaces the list only when it is given a non-null list.
        /// </summary>
        public List<string> nodeIdToSkip = new List<string>();
        /// <summary>
        /// One tracker for the whole run. Each item's FunctionManager receives it, Start&lt;T&gt;
        /// persists it after each item, and CheckDependency looks macro names up in it.
        /// </summary>
        private DependencyTracker dependencyTracker = new DependencyTracker();

        /// <summary>
        /// The item class used as T when Process&lt;T&gt; is closed by reflection. Both Execute
        /// overloads set it before InvokeProcess runs.
        /// </summary>
        private Type sourceType;
        private InputDataSource inputDataSource;
        /// <summary>
        /// Each using block in this class assigns a new manager here and disposes it when the block
        /// ends. GetDynamicUsersList calls through this field, so it is only meaningful while one
        /// of those blocks is running.
        /// </summary>
        private FunctionManager functionManager;
        /// <summary>
        /// Cached reflection handles to the private generic Process and Start methods. The name
        /// strings must match those methods; if either were renamed, GetMethod would return null
        /// and MakeGenericMethod would fail.
        /// </summary>
        private static readonly MethodInfo ExecuteWorkflowMethod = typeof(WorkflowExecutor)
            .GetMethod("Process", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Used only by Resume(string), which runs Start&lt;T&gt; directly on the calling thread
        /// instead of creating a new task through Process&lt;T&gt;.
        /// </summary>
        private static readonly MethodInfo StartMethod = typeof(WorkflowExecutor)
          .GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance);

        /*for resuming task*/
        public int taskId;
        public int executionId;
        public int version;
        /// <summary>
        /// Set only by the WorkflowExecutionState constructor. Resume(Guid, bool) and Retry read
        /// its ids, node and item data, so they need an executor built that way.
        /// </summary>
        private WorkflowExecutionState state;
        /// <summary>
        /// The values of the item being processed, keyed by global id or by "nodeId|globalId".
        /// Start, Resume, Retry, GetExtractedValue and GetSourceDataFromContext all write into it.
        /// </summary>
        public Dictionary<string, object> itemData;
        /// <summary>
        /// Set at the start of every ProcessNode call, including a call with a null id, so it
        /// always names the node that was entered last.
        /// </summary>
        public string executingNodeId;

        private IWorkflowNodeFactory _nodeFactory;

        public ReportDetails reportDetails;
        /// <summary>
        /// Passed to SetItemLimit when an approval resumes, so progress shows at most five items.
        /// </summary>
        private static int maxItemToShowInProgress = 5;

        /// <summary>
        /// GetExtractData wraps each context reference of the form "sourceId.attributeName" between
        /// two copies of this marker. GetValueFromSource finds the wrapped text with a regex and
        /// swaps in the runtime value.
        /// </summary>
        private static readonly string UniqueDelimiter = "⊠⊠";

        /// <summary>
        /// Held per executor. Each constructor or InitializeWorkflow call fills it for this
        /// executor's workflow, and runtime lookups in GetValueFromSource use it.
        /// </summary>
        private Dictionary<string, RunTimeUserInfo> runtimeContextInfo = new Dictionary<string, RunTimeUserInfo>();

        /// <summary>
        /// Leaves workflow unset and runtimeContextInfo empty. Resume(string) fills both through
        /// InitializeWorkflow before it runs anything.
        /// </summary>
        public WorkflowExecutor()
        {

        }

        /// <summary>
        /// Loads the saved version of the profile through InitializeWorkflow.
        /// </summary>
        public WorkflowExecutor(int workflowId, int version)
        {
            InitializeWorkflow(workflowId, version);
        }

        /// <summary>
        /// With includeDraft, the draftId chooses the draft through GetSelected and the run becomes
        /// a test run. Otherwise GetByVersion is called with includeDraft false.
        /// </summary>
        public WorkflowExecutor(int workflowId, int version, bool includeDraft = false, int draftId = 0)
        {
            this.workflowId = workflowId;
            this.version = version;

            //Get WorkflowProfile

            if (includeDraft)
            {
                workflow = ConfigurationProfileInfo.GetSelected<WorkflowProfile>(workflowId, version, draftId);
            }
            else
            {
                workflow = ConfigurationProfileInfo.GetByVersion<WorkflowProfile>(workflowId, version, includeDraft);
            }

            // Draft executions are audited as RunTest, and Process<T> skips the batch conversion
            // for them.
            isTestMode = includeDraft;

            runtimeContextInfo = RuntimeData.GetExecutionTimeSource(workflow, "-1");
        }

        /// <summary>
        /// Keeps the held state for Resume(Guid, bool) and Retry, and reloads the profile at the
        /// version that was saved in it.
        /// </summary>
        public WorkflowExecutor(WorkflowExecutionState state)
        {
            this.state = state;
            InitializeWorkflow(state.workflowId, state.version);
        }

        /// <summary>
        /// Validates the given profile and uses it as is. workflowId and version are never assigned
        /// here, so they keep their default of 0, and that 0 is what later ManagementTaskContext
        /// creation receives.
        /// </summary>
        public WorkflowExecutor(WorkflowProfile workflowProfile)
        {
            workflowProfile.Validate();
            workflow = workflowProfile;
            runtimeContextInfo = RuntimeData.GetExecutionTimeSource(workflow, "-1");
        }

        /// <summary>
        /// Loads the profile through WorkflowProfile.GetUsingVersion and rebuilds the runtime
        /// sources for it. Resume(string) also calls this, so a resumed executor always works from
        /// a freshly loaded profile.
        /// </summary>
        private void InitializeWorkflow(int workflowId, int versionId)
        {
            this.workflowId = workflowId;
            version = versionId;

            //Get WorkflowProfile
            workflow = WorkflowProfile.GetUsingVersion(workflowId, version);

            runtimeContextInfo = RuntimeData.GetExecutionTimeSource(workflow, "-1");
        }

        /// <summary>
        /// Returns the manager of the item or resume that is currently running. Each using block in
        /// this class reassigns the field.
        /// </summary>
        public FunctionManager GetFunctionManager()
        {
            return functionManager;
        }
        /// <summary>
        /// Serializes this executor together with its input data source to JSON. Resume(string)
        /// deserializes exactly this shape.
        /// </summary>
        public override string GetTaskState()
        {
            WorkflowInitializationState initializationState = new WorkflowInitializationState(this, inputDataSource);
            return initializationState.ToJsonString();
        }

        /// <summary>
        /// Rebuilds a paused run from GetTaskState's JSON. It reloads the profile, restores the
        /// report and input source, then opens product, delegated user and management scopes from
        /// the saved context before calling Start&lt;T&gt;. It does not go through
        /// Process&lt;T&gt;, so no new task is created and the items run on the caller's thread.
        /// Any exception marks the current task Interrupted.
        /// </summary>
        public override void Resume(string taskState)
        {
            var initializationState = taskState.DeserializeFromJson<WorkflowInitializationState>();

            InitializeWorkflow(initializationState.executionState.workflowId, initializationState.executionState.version);

            reportDetails = initializationState.reportDetails;

            inputDataSource = new InputDataSource(initializationState.inputDataSourceState);

            // Captured before the try block so the catch can still mark this task Interrupted.
            var task = TaskContext.GetCurrent();

            try
            {
                // Nested using scopes close in reverse order when the block ends, including when
                // an exception is thrown.
                using (MicroserviceContext.ForProduct(initializationState.executionState.mgmtTaskContext.productId))
                {

                    using (DelegationContext.User(initializationState.executionState.mgmtTaskContext.initiatorId))
                    {

                        // The saved task detail, execution and sub-task ids are restored along
                        // with the output param values, so node outputs from before the pause stay
                        // reachable through GetValueFromSource.
                        using (ManagementTaskContext mgmtContext = new ManagementTaskContext(workflowId,
                                initializationState.executionState.mgmtTaskContext.taskDetailId,
                                initializationState.executionState.mgmtTaskContext.executionId,
                                initializationState.executionState.mgmtTaskContext.subTaskId,
                                0,
                                initializationState.executionState.mgmtTaskContext.outputParamValues))
                        {
                            mgmtContext.SetAuditDetails(initializationState.executionState.mgmtTaskContext.moduleId,
                                initializationState.executionState.mgmtTaskContext.auditId,
                                initializationState.executionState.mgmtTaskContext.initiatorId);
                            mgmtContext.SetCpiDetails(1, ConfigurationProfileType.WorkflowProfile, workflowId);

                            var auditDetail = ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(
                                ConfigurationProfileType.WorkflowProfile, ActionName.Resume,
                                workflow.name, workflow.profileId, $"Resumed the workflow - {workflow.name} execution",
                                inputDataSource.totalItems, ManagementTaskContext.GetCurrentContext().executedBy,
                                ManagementTaskContext.GetCurrentContext().moduleId);

                            // The report's class type becomes T, which drives Initialize and
                            // Enumerate inside Start<T>.
                            var reportConfig = ReportConfigCache.Get(initializationState.reportDetails.reportId);
                            var runMethod = StartMethod
                                .MakeGenericMethod(reportConfig.classType);
                            // Start<T> catches its own exceptions and returns false, so this call
                            // normally returns. CompleteTask therefore runs whether the items
                            // finished, paused or stopped early.
                            runMethod.Invoke(this, null);

                            //completing the task
                            ManagementTaskProgress.CompleteTask();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);

                task.UpdateStatus(TaskStatus.Interrupted);
            }
        }

        /// <summary>
        /// Builds the input source from the report, takes the item class from the cached report
        /// config, and starts the run. A null skip list keeps whatever list was already set.
        /// </summary>
        public void Execute(ReportDetails reportDetails, List<string> skipNodeIds = null)
        {
            if (skipNodeIds != null)
                nodeIdToSkip = skipNodeIds;
            inputDataSource = new InputDataSource(reportDetails);
            this.reportDetails = reportDetails;

            var reportConfig = ReportConfigCache.Get(reportDetails.reportId);
            /*ClassType retrieval*/
            sourceType = reportConfig.classType;

            InvokeProcess();
        }

        /// <summary>
        /// Takes in-memory rows instead of a report. Keys ending in ":context" carry context values
        /// for a node: the text before the first '|' names that node, for example "n1|x:context"
        /// belongs to node "n1". Those values are copied into that node's contextParams and the key
        /// is removed, so it never reaches item data. ToList copies the keys, which is why removing
        /// keys inside the loop is allowed.
        /// </summary>
        public void Execute(Type targetClass, List<Dictionary<string, object>> objectDetails)
        {
            foreach (var data in objectDetails)
            {
                foreach (var key in data.Keys.ToList())
                {
                    if (key.EndsWith(":context"))
                    {
                        var sourceKey = key.Split('|').First();

                        EtlDataUploaderForWorkflow.ExtractContextParam(workflow.nodes[sourceKey].actionUnit.contextParams, data);
                        data.Remove(key);
                    }
                }
            }

            inputDataSource = new InputDataSource(objectDetails, false);

            sourceType = targetClass;

            InvokeProcess();
        }

        /// <summary>
        /// Closes Process&lt;T&gt; over sourceType at runtime, because the item class is only known
        /// from the report config or the caller.
        /// </summary>
        private void InvokeProcess()
        {
            var runMethod = ExecuteWorkflowMethod
                .MakeGenericMethod(sourceType);

            runMethod.Invoke(this, null);
        }

        /// <summary>
        /// Reads the user, product and item count from the caller's contexts before starting the
        /// background task, and the lambda audits with these captured values. A temporary
        /// ManagementActionTask is prepared and started first, so taskId and executionId are known
        /// before any item runs.
        /// </summary>
        private bool Process<T>() where T : class
        {
            long loginId = DelegationContext.GetCurrentContext().userId;
            int serviceID = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            int totalCount = inputDataSource.totalItems;

            TaskInfo taskInfo = TaskInfo.CreateTempTask<ManagementActionTask>();

            bool taskStatus = false;
            try
            {
                using (TaskContext.SetTaskContext(taskInfo))
                {
                    taskInfo.PrepareNew(DelegationContext.GetCurrentContext().userId, workflow.name, 0, true, false, workflow.itemTypes);
                    taskInfo.Start();
                    taskId = taskInfo.taskId;
                    executionId = taskInfo.taskDetail.executionId;

                    // The run itself happens on a background task, and Process returns without
                    // waiting for it. The catch below only covers task setup. Exceptions inside
                    // this lambda are logged and finish the task as failed.
                    Task.Run(() =>
                    {
                        try
                        {
                        // Each run gets its own management context, keyed by the new task detail's
                        // execution id.
                        using (ManagementTaskContext mgmtContext = new ManagementTaskContext(workflowId,
                                taskInfo.taskDetail.executionId, 0, workflow.name))
                        {
                            ConfigurationProfileAudit auditDetail;

                            // A normal run converts the report batch to executed and names the
                            // audit "Executed - " plus the batch name, falling back to the
                            // workflow name when the conversion returns null. A test run uses
                            // RunTest and the workflow name. Both descriptions include the label
                            // from GenerateActionNames.
                            if (!isTestMode)
                            {
                                string executedBatchName = EtlTableMetaDataInfo.ConvertBatchToExecuted(reportDetails, ManagementTaskContext.GetCurrentContext().executionId);

                                auditDetail = ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(ConfigurationProfileType.WorkflowProfile, ActionName.Run, workflow.name, workflow.profileId,
                                   $"Triggered from agent - {workflow.name} ({GenerateActionNames()})",
                                   totalCount, loginId, serviceID, "Executed - " + (executedBatchName ?? workflow.name));
                            }
                            else
                            {
                                auditDetail = ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(ConfigurationProfileType.WorkflowProfile, ActionName.RunTest, workflow.name, workflow.profileId,
                                    $"Triggered from agent - {workflow.name} ({GenerateActionNames()})",
                                    totalCount, loginId, serviceID, "Test executed - " + workflow.name);
                            }

                            // Uses audit id 0 when no audit record came back.
                            mgmtContext.SetAuditDetails(serviceID, auditDetail != null ? auditDetail.id : 0, loginId);
                            mgmtContext.SetCpiDetails(1, Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.WorkflowProfile, workflow.profileId);

                            // Start<T> runs between the initialization mark and CompleteTask.
                            // CompleteTask runs even when Start<T> returns false after a pause, a
                            // licence stop or an error.
                            MarkInitialization();
                            taskStatus = this.Start<T>();
                            ManagementTaskProgress.CompleteTask();
                        }

                        // Runs after the management context scope has closed, and only when
                        // nothing above threw.
                        MarkCompletion();

                        //If dependency is generated for classRef this should be called to complete the missing dependency reference in other actions.
                        DependencyTracker.TryResolvingDependency();
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                            // Finishes the task as failed with its current progress. This relies
                            // on progressInfo.info being a ManagementTaskProgress.
                            taskInfo.Finish(new TaskResult(false, ((ManagementTaskProgress)taskInfo.progressInfo.info).CompleteProgress()));
                        }

                    });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                taskInfo.Finish(new TaskResult(false, ((ManagementTaskProgress)taskInfo.progressInfo.info).CompleteProgress()));
            }
            return taskStatus;
        }

        /// <summary>
        /// Builds a short label from the names of the nodes that are not skipped, in the order
        /// workflow.nodes enumerates them. Five nodes A to E give "A, B, C + 2 actions", four give
        /// "A, B, C + 1 action", three give "A, B, C", one gives "A" and none give "". On an
        /// exception it logs and returns null, which the audit interpolation renders as empty text.
        /// </summary>
        public string GenerateActionNames()
        {
            try
            {
                string actionNames = "";
                var actionNodes = workflow.nodes
                    .Where(item => nodeIdToSkip == null || !nodeIdToSkip.Contains(item.Key))
                    .Select(item => item.Value)
                    .ToArray();

                for (int index = 0; index < actionNodes.Length; index++)
                {
                    actionNames += actionNodes[index].name;

                    // Checked before the index 2 test, so a list of exactly three names ends here
                    // without any suffix.
                    if (index == actionNodes.Length - 1)
                        break;

                    // Getting here means a fourth node exists, so the list stops after three names
                    // and counts the rest in the suffix.
                    if (index == 2)
                    {
                        int remainingCount = actionNodes.Length - 3;
                        actionNames += remainingCount > 0
                            ? $" + {remainingCount} {(remainingCount == 1 ? "action" : "actions")}"
                            : "";
                        break;
                    }

                    actionNames += ", ";
                }

                return actionNames;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Processes the items one by one. Each item first needs manager access and one unit of
        /// resource usage; without access the usage is not charged at all because of the
        /// short-circuit. When either check fails, the reason is recorded, the execution is
        /// completed and false is returned, so the remaining items are not processed. Otherwise the
        /// item is resolved and run from the entry node, and its results are saved before the pause
        /// check.
        /// </summary>
        private bool Start<T>() where T : class
        {
            var task = TaskContext.GetCurrent();

            bool isCompleted = true;
            try
            {
                /* loading the objects */
                inputDataSource.Initialize<T>();
                // Enumeration is limited to the properties that GetRequiredProps collects. That
                // call happens once, before GetExtractData replaces workflow.inputs.
                foreach (var item in inputDataSource.Enumerate<T>(GetRequiredProps<T>()))
                {
                    bool hasManagerAccess = AccountManager.IsLoggedInAdminHasManagementAccess();
                    if (!hasManagerAccess || !ResourceManager.UpdateResourceUsage<WorkflowProfile>(sourceId: 0,
                            serviceId: MicroserviceContext.GetCurrentContext().GetCurrentProductId(),
                            usageCount: 1))
                    {
                        var mgmtContext = ManagementTaskContext.GetCurrentContext();

                        string errorMessage = "You have reached your agent execution limit. Please update your license or contact the admin.";

                        if (!hasManagerAccess)
                            errorMessage = "You don’t have manager access to execute the agent. Please contact the admin.";

                        // The reason is recorded as its own sequence, "ManagerAccess" or
                        // "LicenseLimit", so the stop shows up in progress.
                        mgmtContext.NewSequence("-1", !hasManagerAccess ? "ManagerAccess" : "LicenseLimit", -1);

                        mgmtContext.UpdateErrorMessage(errorMessage);
                        mgmtContext.TotalItem(mgmtContext.subTaskId);
                        mgmtContext.UpdateSubTaskStatus();
                        ManagementTaskContext.GetCurrentContext().CompleteExecution();

                        return false;
                    }

                    // itemData refers to the enumerated dictionary itself, so GetDynamicConfig and
                    // GetExtractData write straight into the item.
                    itemData = item;

                    // Layout defaults go in first, and only for keys the item lacks.
                    // GetExtractData then adds node input values and resolves their macros against
                    // that data.
                    GetDynamicConfig(ref itemData);

                    //initializing nodeExecution
                    using (functionManager = new FunctionManager())
                    {
                        // Every item's manager receives the same tracker, so dependencies collect
                        // across items and are persisted after each one.
                        functionManager.UpdateDepedencyInstance(dependencyTracker); 
                        GetExtractData(workflow.nodes, itemData);
                        // Runs recursively from the entry node until a node returns no next id,
                        // puts the item on hold, or throws.
                        ProcessNode(workflow.entryPointId);
                        /**
                         * After the execution for one item is completed,
                         * update the subTask to save the status
                         */
                        ManagementTaskContext.GetCurrentContext().UpdateSubTaskStatus();
                        // "droid.etl:id" holds the item id, and the cast needs a boxed int. Items
                        // without the key complete as id 0.
                        var itemId = item.ContainsKey("droid.etl:id") ? (int)item["droid.etl:id"] : 0;
                        ManagementTaskContext.GetCurrentContext().CompleteIteration(itemId, isTestMode);
                        dependencyTracker.Persist();
                    }

                    // The pause signal is checked only after this checkpoint, so an item that has
                    // started always finishes before the run stops.
                    Checkpoint();

                    // On pause the method audits, completes progress, marks the interruption and
                    // sets Paused. It breaks out of the loop with isCompleted false, and the stats
                    // update below still runs.
                    if (task.runStatus == (int)TaskStatus.Paused)
                    {
                        var auditDetail = ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(ConfigurationProfileType.WorkflowProfile, ActionName.Pause, workflow.name, workflow.profileId,
                            $"Paused the workflow - {workflow.name} execution",
                            inputDataSource.totalItems, ManagementTaskContext.GetCurrentContext().executedBy,
                            ManagementTaskContext.GetCurrentContext().moduleId);

                        ManagementTaskContext.GetCurrentContext().executionProgress
                            .CompleteProgress();
                        MarkInterruption();
                        task.UpdateStatus(TaskStatus.Paused);
                        Log.Info("Exiting current execution due to pause signal");
                        isCompleted = false;
                        break;
                    }
                }

                // Runs once after the loop, both when the items finish and when a pause breaks
                // out. It is skipped by the licence or access stop and by exceptions.
                WorkflowManager.UpdateExecutionStat(workflowId, ManagementTaskContext.GetCurrentContext().executionProgress.totalTimeSaved, ManagementTaskContext.GetCurrentContext().subTaskId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                task.UpdateStatus(TaskStatus.Interrupted);

                return false;
            }

            return isCompleted;
        }

        /// <summary>
        /// Collects every property an item needs: the item id, the global ids of the workflow
        /// inputs, the required params of each action's class, the switch properties that are not
        /// inputs, and the layout's global identifiers. The HashSet drops duplicates. Node types
        /// other than action and switch add nothing.
        /// </summary>
        private HashSet<string> GetRequiredProps<T>()
        {
            HashSet<string> props = new HashSet<string>();

            props.Add("droid.etl:id");

            // 1. Collect all the inputs in workflow		
            if (workflow.inputs != null)
            {
                foreach (var input in workflow.inputs.Values)
                {
                    props.Add(input.globalId);
                }
            }

            /* 2. Parse through the nodes and get the props out of each
             * node params, conditions etc.,*/
            foreach (WorkflowNode node in workflow.nodes.Values)
            {
                if ((int)node.workflowUnitType == (int)WorkflowUnitType.ActionUnit)
                {
                    /* Action node */
                    ActionUnit actionUnit = node.actionUnit;
                    ManagementFunctionInfo function = ManagementFunctionInfo.Get(actionUnit.actionId);
                    ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(function.className);

                    //Getting Required params from the actions
                    foreach (var requiredParams in managementClassInfo.requiredParams)
                    {
                        // requiredParams is a collection of collections, so each one is merged
                        // into the set.
                        props.UnionWith(requiredParams);
                    }
                }
                else if ((int)node.workflowUnitType == (int)WorkflowUnitType.SwitchUnit)
                {
                    /* Switch node */
                    var switchUnit = node.switchUnit;
                    var property = switchUnit.property;
                    if (workflow.inputs.NotContainsKey(property))
                        props.Add(property);
                }
            }

            // A layoutId of 0 means there is no layout. GetDynamicConfig uses the same test.
            if (workflow.layoutId != 0)
            {
                var requiredGlobalIdentifiers = WorkflowManager.GetRequiredGlobalIdentifiersForWorkflow(workflow);

                foreach (var globalIdentifier in requiredGlobalIdentifiers)
                {
                    if (!props.Contains(globalIdentifier))
                        props.Add(globalIdentifier);
                }
            }

            return props;
        }

        /// <summary>
        /// Walks the layout's tabs, categories and sub-menus, parsing each sub-menu's data_json.
        /// Where defaultSettings has a non-empty dynamicValue, that value is stored under the
        /// contextUniqueId, but only when the item lacks that key, so item values win. For example,
        /// with no "x" in the item and a dynamicValue of "5", itemData["x"] becomes "5". The
        /// dictionary is changed in place and is never reassigned.
        /// </summary>
        private void GetDynamicConfig(ref Dictionary<string, object> itemData)
        {
            if (workflow.layoutId != 0)
            {
                foreach (var categories in workflow.layoutDetail.tabs)
                {
                    foreach (var category in categories.categoryList)
                    {
                        foreach (var subCategory in category.subMenu)
                        {
                            var item = subCategory.data_json.DeserializeFromJson<Dictionary<string, object>>();
                            if (item.ContainsKey("defaultSettings"))
                            {
                                // Serializes the nested value again and parses it as a dictionary,
                                // whatever object type the first parse produced.
                                var val = item["defaultSettings"].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                                if (val.ContainsKey("dynamicValue"))
                                {
                                    var value = val["dynamicValue"]?.ToString();
                                    if (value != null && !value.ToString().IsNullOrEmpty())
                                    {
                                        var itemId = item["contextUniqueId"].ToString();
                                        if (itemData.NotContainsKey(itemId)) itemData[itemId] = value;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a JSON deep copy, so node handlers can change the node without touching
        /// workflow.nodes. An unknown id throws KeyNotFoundException.
        /// </summary>
        public WorkflowNode GetNode(string nodeId)
        {
            return workflow.nodes[nodeId].CloneByJson<WorkflowNode>();
        }

        /**
         * Executing the workflowNodes until any one of
         * dead end (or)
         * some error
         * */
        public void ProcessNode(string nodeId)
        {
            try
            {
                executingNodeId = nodeId;

                if (nodeId == null)
                {
                    PrepareHold();
                    return;
                }
                var workflowNode = GetNode(nodeId);
                // A skipped node opens no sequence and runs no handler. The chain always continues
                // with its onSuccess link and never its onFailure link.
                if (nodeIdToSkip != null && nodeIdToSkip.Contains(nodeId))
                {
                    Log.Info("Skipped nodeID " + nodeId + " : " + nodeIdToSkip.ToJsonString());
                    if (!workflowNode.onSuccess.IsNullOrEmpty())
                        ProcessNode(workflowNode.onSuccess);
                    return;
                }

                WorkflowUnitType nodeType = (WorkflowUnitType)workflowNode.workflowUnitType;

                ManagementTaskContext context = ManagementTaskContext.GetCurrentContext();

                // Every node that runs gets its own sequence and display info before its handler
                // executes.
                context.NewSequence(workflowNode.id, workflowNode.name, workflowNode.workflowUnitType);
                context.updateDisplayInfo(workflowNode.name, workflowNode.id);

                // The handler is chosen by node type and receives this executor along with the
                // cloned node.
                IWorkflowNode workflowNodeObj = WorkflowManager.GetNodeByType(nodeType);

                // Passing the ItemDataSource for content or config update.
                NodeResponse nodeResponse = workflowNodeObj.Execute(this, workflowNode);

                if (!nodeResponse.errorMessage.IsNullOrEmpty())
                    context.UpdateErrorMessage(nodeResponse.errorMessage);

                if (!nodeResponse.infoMessage.IsNullOrEmpty())
                    context.UpdateExecutionMessage(nodeResponse.infoMessage);

                // A hold does not stop the chain by itself: when the response also carries a next
                // id, processing goes on after the hold state is saved.
                if (nodeResponse.doHold)
                    PrepareHold();

                if (!nodeResponse.nextNodeId.IsNullOrEmpty())
                    ProcessNode(nodeResponse.nextNodeId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage("Unexpected error happened");
            }
        }

        /// <summary>
        /// Returns the macro name when the function declares a generated dependency that the
        /// tracker already holds, and null otherwise. The name is dependencyToBeGenerated, a dot,
        /// then the context's nodeId; for example "User" and "n3" give "User.n3".
        /// </summary>
        public string CheckDependency(Essentials.Mgmt.Workflow.Units.ActionUnit.ContextParam contextParams)
        {
            string dependencyMacroId = null;
            var details = ManagementFunctionInfo.Get(contextParams.functionId);
            if (!details.dependencyToBeGenerated.IsNullOrEmpty())
            {
                var dependencyClass = ManagementClassInfo.Get(details.className);
                string className = contextParams.nodeId;
                string macroName = details.dependencyToBeGenerated + "." + className;
                var dependencyExist = dependencyTracker.VerifyPresence(macroName);

                if (dependencyExist)
                {
                    dependencyMacroId = macroName;
                    return macroName;
                }
            }

            return null;
        }

        /// <summary>
        /// A new snapshot of this executor on each call. PrepareHold serializes it.
        /// </summary>
        public WorkflowExecutionState GetNodeState()
        {
            return new WorkflowExecutionState(this);
        }

        /// <summary>
        /// Runs a single node's handler outside ProcessNode. It opens no sequence, records no
        /// messages, ignores the response and follows no next node. A fresh FunctionManager is
        /// assigned to the shared field for the call.
        /// </summary>
        public void DependencyExecute(string functionName, string nodeId)
        {
            using (functionManager = new FunctionManager())
            {
                var workflowNode = GetNode(nodeId);

                WorkflowUnitType nodeType = (WorkflowUnitType)workflowNode.workflowUnitType;

                IWorkflowNode workflowNodeObj = WorkflowManager.GetNodeByType(nodeType);

                // Passing the ItemDataSource for content or config update.
                NodeResponse nodeResponse = workflowNodeObj.Execute(this, workflowNode);
            }
        }

        /// <summary>
        /// Continues a held item once an approval is decided, using the saved state. The task,
        /// management context and audit details are restored and the approval is completed. The
        /// step's execution log row is reloaded so the decision message attaches to it. The run
        /// then continues from onSuccess when approved or onFailure when rejected. Before the next
        /// node runs, layout defaults and node inputs are rebuilt, then the iteration, progress and
        /// task are completed. Errors are logged together with the request id and the outcome.
        /// </summary>
        public void Resume(Guid approvalReqId, bool isSuccess)
        {
            try
            {
                using (TaskContext.SetTaskContext<ManagementActionTask>(state.taskId))
                {
                    using (ManagementTaskContext mgmtContext =
                        new ManagementTaskContext(workflowId, state.mgmtTaskContext.taskDetailId,
                        state.mgmtTaskContext.executionId, state.mgmtTaskContext.subTaskId,
                        state.mgmtTaskContext.sequenceId, state.mgmtTaskContext.subSequenceId,
                        state.mgmtTaskContext.outputParamValues))
                    {
                        var currentTaskInfo = TaskContext.GetCurrent();

                        mgmtContext.SetAuditDetails(state.mgmtTaskContext.moduleId,
                                state.mgmtTaskContext.auditId,
                                state.mgmtTaskContext.initiatorId);
                        mgmtContext.SetCpiDetails(1, ConfigurationProfileType.WorkflowProfile, state.workflowId);

                        taskId = currentTaskInfo.taskId;
                        executionId = currentTaskInfo.taskDetail.executionId;

                        ManagementTaskContext mgmtContextInstance = ManagementTaskContext.GetCurrentContext();
                        mgmtContextInstance.executionProgress.SetItemLimit(maxItemToShowInProgress);

                        mgmtContextInstance.CompleteApproval(approvalReqId);
                        string logMsg = isSuccess ? "Approved Successfully" : "Approval Rejected";
                        // Matches the log row on execution id, sub-task id and sequence id,
                        // combined with NHibernate Restrictions.And.
                        mgmtContextInstance.executionProgress.onGoingSubTask.currentExecutionLog = DBService.FetchDatabaseFirstItem<ManagementTaskExecutionLog>(
                            Restrictions.And(
                                Restrictions.Eq("executionId", state.mgmtTaskContext.executionId),
                                Restrictions.And(
                                    Restrictions.Eq("subTaskId", state.mgmtTaskContext.subTaskId),
                                    Restrictions.Eq("sequenceId", state.mgmtTaskContext.sequenceId))
                            ));

                        mgmtContextInstance.UpdateExecutionMessage(logMsg);
                        itemData = InputDataSource.MgmtConvertToType(state.itemData);

                        WorkflowNode currentNode = workflow.nodes[state.nodeId];
                        // A node without the chosen link gives a null id, and ProcessNode(null)
                        // puts the item on hold again.
                        var nextNodeId = isSuccess ? currentNode.onSuccess : currentNode.onFailure;

                        // A progress object is built from the execution progress only when the
                        // restored task has none.
                        currentTaskInfo.progressInfo = currentTaskInfo.progressInfo ?? new TaskProgress(mgmtContextInstance.executionProgress);
                        mgmtContextInstance.executionProgress.lastCompletedSubTaskId = 0;

                        // Both steps have to run again here because GetExtractData rebuilds
                        // workflow.inputs and each node's input values for this item.
                        GetDynamicConfig(ref itemData);
                        GetExtractData(workflow.nodes, itemData);

                        using (functionManager = new FunctionManager())
                        {
                            ProcessNode(nextNodeId);
                            mgmtContextInstance.UpdateSubTaskStatus();
                            var itemId = itemData.ContainsKey("droid.etl:id") ? (int)itemData["droid.etl:id"] : 0;
                            mgmtContextInstance.CompleteIteration(itemId, isTestMode, true);

                            mgmtContextInstance.executionProgress
                                .CompleteProgress();

                            ManagementTaskProgress.CompleteTask(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(approvalReqId, isSuccess));
            }
        }

        /**
         * Getting the extracted data and placing in Plate
         */
        public void GetExtractData(Dictionary<string, WorkflowNode> nodes, Dictionary<string, object> sourceData)
        {
            // The profile's inputs are rebuilt on every call. This also restores the ContextValue
            // type of fields that GetValueFromSource switched to Static after resolving them for
            // the previous item.
            workflow.inputs = new Dictionary<string, InputFieldInfo>();
            foreach (WorkflowNode node in nodes.Values)
            {
                //ADD All Input Param of all actionUnits
                if (node.workflowUnitType == (int)WorkflowUnitType.ActionUnit)
                {
                    foreach (InputFieldInfo fieldInfo in node.actionUnit.inputParams.Values)
                    {
                        InputFieldInfo field = fieldInfo.CloneByJson<InputFieldInfo>();
                        // For node "n1" and global id "user.email" the key is "n1|user.email".
                        string id = node.id + "|" + field.globalId;
                        string data = field.paramData;
                        Dictionary<string, object> paramData = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                        if (field.valueType == Mgmt.Input.ValueType.Static)
                        {
                            sourceData[id] = field.value;
                        }
                        else if (field.valueType == Mgmt.Input.ValueType.ContextValue)
                        {
                            // True only when defaultSettings is present and non-empty. A null
                            // entry makes the left side null, and null == true is false.
                            if (paramData.ContainsKey("defaultSettings") && !paramData["defaultSettings"]?.ToString().IsNullOrEmpty() == true)
                            {
                                Dictionary<string, object> settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(paramData["defaultSettings"].ToString());
                                Attributes managementObjectInfo = ManagementObjectManager.GetInfo(paramData["globalIdentifier"].ToString());
                                string attributeSource = managementObjectInfo.managementDataSource;
                                if (settings.ContainsKey("contextValue"))
                                {
                                    object contextValue = settings["contextValue"];
                                    contextValue = ManagementObjectManager.ConvertPropertyToType(managementObjectInfo.managementGlobalIdentifier, contextValue);
                                    if (attributeSource != null)
                                    {
                                        // The data source is read as
                                        // "productId,attributeProfileId"; for example "3,17" gives
                                        // product 3 and attribute profile 17.
                                        string[] sourceInfo = attributeSource.Split(",");
                                        int productId = int.Parse(sourceInfo[0]);
                                        int attributeProfileId = int.Parse(sourceInfo[1]);
                                        Attributes attributeInfo = AttributesCache.GetAttributeInfo(attributeProfileId, productId);
                                        // The result starts from the field's own converted list.
                                        // Each context item is then removed from it and appended
                                        // as a wrapped "item.attributeName" reference. For
                                        // example, field ["a","b"], context ["b"] and attribute
                                        // "mail" give ["a", wrapped "b.mail"].
                                        if (contextValue is IList contextValueList)
                                        {
                                            List<object> updatedList = new List<object>();

                                            if (field.value != null)
                                            {
                                                object currentFieldValue = ManagementObjectManager.ConvertPropertyToType(managementObjectInfo.managementGlobalIdentifier, field.value);
                                                if (currentFieldValue is IList fieldValueList)
                                                {
                                                    foreach (var item in fieldValueList)
                                                    {
                                                        updatedList.Add(item);
                                                    }
                                                }
                                            }

                                            foreach (var item in contextValueList)
                                            {
                                                // The managementAttributeName is preferred, with
                                                // attributeName as the fallback.
                                                string newValue = item?.ToString() + "." + (attributeInfo.managementAttributeName ?? attributeInfo.attributeName);
                                                newValue = UniqueDelimiter + newValue + UniqueDelimiter;

                                                updatedList.Remove(item);
                                                updatedList.Add(newValue);
                                            }

                                            contextValue = updatedList;

                                        }
                                        else
                                        {
                                            contextValue = contextValue?.ToString() + "." + (attributeInfo.managementAttributeName ?? attributeInfo.attributeName);
                                            contextValue = $"{UniqueDelimiter}{contextValue}{UniqueDelimiter}";
                                        }
                                    }

                                    // Without a data source, the converted context value is stored
                                    // unwrapped.
                                    sourceData[id] = contextValue;
                                }
                            }
                        }
                        else if (field.valueType == Mgmt.Input.ValueType.Dynamic)
                        {
                            if (paramData.ContainsKey("defaultSettings") && !paramData["defaultSettings"]?.ToString().IsNullOrEmpty() == true)
                            {
                                Dictionary<string, object> settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(paramData["defaultSettings"].ToString());
                                if (settings.ContainsKey("dynamicValue"))
                                {
                                    sourceData[id] = settings["dynamicValue"];
                                }
                            }
                        }
                        else if (field.valueType == Mgmt.Input.ValueType.RunTimeGenerator)
                        {
                            // Requires an attributeSettings entry. A new value is generated for
                            // every item.
                            var fieldSetting = JsonConvert.DeserializeObject<Dictionary<string, object>>(paramData["attributeSettings"].ToString());
                            object generatedValue = GeneratorFunctions.PrepareByGlobalId(field.globalId, fieldSetting);
                            sourceData[id] = generatedValue;
                        }
                        workflow.inputs.Add(id, field);
                    }
                }
            }

            // The keys are copied first because GetExtractedValue can add entries to itemData,
            // which is this same dictionary when Start<T> or Resume passes it in.
            var copiedKeys = new List<string>(sourceData.Keys);

            foreach (string key in copiedKeys)
            {
                if (sourceData[key] != null && sourceData[key] is string)
                {
                    var stringTuple = MacroRegexHandler.changeNestedMacroUnicodeToUnique(sourceData[key]
                        .ToString());
                    MatchCollection matches = MacroRegexHandler.globalMacroRegex.Matches(stringTuple);
                    if (matches.Count > 0)
                    {
                        // isInitial true leaves a macro in place when its value is empty and does
                        // not copy that empty value into itemData. GetCurrentSourceData later
                        // passes isInitial false, which replaces every macro.
                        stringTuple = GetExtractedValue(sourceData, key, sourceData, false, null, false, 0, true);
                        sourceData[key] = DynamicValue.computeValue(null, stringTuple);
                    }

                }

            }
        }

        /// <summary>
        /// Starts from a deep copy of sourceList, or an empty dictionary, so the caller's
        /// dictionary is never changed. Each id is looked up, with "" when nothing is found,
        /// optionally transformed, and written back. Later ids can see the values written for
        /// earlier ones. A null or empty idList returns the copy as it is.
        /// </summary>
        public Dictionary<string, object> GetSourceListFromIds(List<string> idList, bool needValueTransform = true, Dictionary<string, object> sourceList = null)
        {
            var generatedSourceList = new Dictionary<string, object>();
            if (sourceList != null)
            {
                generatedSourceList = sourceList.DeepCopy();
            }
            if (idList == null || idList.Count < 1)
            {
                return generatedSourceList;
            }
            idList.ForEach(delegate (string id)
            {
                object val = GetValueFromSource(generatedSourceList, id) ?? "";
                if (needValueTransform)
                {
                    val = DynamicValue.GetTransformedValue(id, val);
                }

                if (generatedSourceList.ContainsKey(id))
                {
                    generatedSourceList[id] = val;
                }
                else
                {
                    generatedSourceList.Add(id, val);
                }
            });

            return generatedSourceList;

        }

        /// <summary>
        /// Returns a new dictionary with every value transformed by its key. A null input gives an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetTransformedSourceObject(Dictionary<string, object> sourceList)
        {
            var updatedTransformedList = new Dictionary<string, object>();
            if (sourceList != null)
            {
                foreach (var (key, value) in sourceList)
                {
                    var transformedValue = DynamicValue.GetTransformedValue(key, value);
                    updatedTransformedList.Add(key, transformedValue);
                }
            }
            return updatedTransformedList;
        }



        /// <summary>
        /// Resolves every macro in the text stored under uniqueKey, taking macro values from
        /// sourceToCheck. For each match the base macro names the key, a value that itself holds
        /// macros is resolved recursively, and any operations with nested macros are resolved
        /// first. The value is then inserted with computeMacroValue. transformedDataSource caches
        /// transformed values by key within one call chain. Returns null when the key has no value.
        /// </summary>
        public string GetExtractedValue(Dictionary<string, object> sourceData, string uniqueKey, Dictionary<string, object> sourceToCheck, bool needValueTransform = false, Dictionary<string, object> transformedDataSource = null, bool isOperationsMacro = false, int loopCount = 0, bool isInitial = false, ModulesEnum module = ModulesEnum.ProductCore, List<string> warningList = null)
        {
            // loopCount is passed by value and rises by one per nesting level. Calls arriving with
            // 0 to 20 resolve, and the 22nd nested call returns null, which stops self-referencing
            // macros.
            if (loopCount > 20)
                return null;
            loopCount++;

            var baseVal = GetValueFromSource(sourceData, uniqueKey, module, warningList)?.ToString();
            if (transformedDataSource == null) transformedDataSource = new Dictionary<string, object>();

            if (baseVal != null)
            {
                string updatedBaseVal = baseVal.ToString();
                if (!isOperationsMacro)
                {
                    // Operations text has already been prepared by the caller through
                    // changeModifiedNestedMacroUnicodeToDefault, so this conversion is skipped for
                    // it.
                    updatedBaseVal = MacroRegexHandler.changeNestedMacroUnicodeToUnique(updatedBaseVal);
                }
                MatchCollection matches = MacroRegexHandler.globalMacroRegex.Matches(updatedBaseVal);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        string fullmacroName = match.Value;
                        var fullMacroVal = fullmacroName;
                        string keyToCheck = match.Value;

                        // When a base macro is found, the key is the disclosed base rather than
                        // the whole match, so operation suffixes do not break the lookup.
                        var baseMacroAndOps = MacroRegexHandler.GetBaseMacroAndOperationsFromSingleMacro(match.Value?.ToString(), true);
                        if (baseMacroAndOps != null && baseMacroAndOps.TryGetValue("base", out string baseMacro))
                            keyToCheck = MacroRegexHandler.DiscloseFromMacroUnicode(baseMacro);


                        // The attribute is the last '|' segment, for example "n1|user.mail" gives
                        // "user.mail".
                        var attributeName = keyToCheck.ToString().Split("|").Last();
                        object val = GetValueFromSource(sourceToCheck, keyToCheck, module, warningList);
                        object transformedVal = "";
                        object extractedValue = val ?? "";

                        // With transformation on, a non-empty value whose attribute is known and
                        // not yet cached is converted to its type, and the converted string
                        // becomes the extracted value.
                        if (needValueTransform)
                        {
                            if (val != null && !string.IsNullOrEmpty(val.ToString()))
                            {
                                Attributes attribute = ManagementObjectManager.GetInfo(attributeName);
                                if (attribute != null && !transformedDataSource.ContainsKey(keyToCheck))
                                {
                                    transformedVal = ManagementObjectManager.ConvertPropertyToType(attributeName, val);
                                }
                            }
                            if (transformedVal != null && !string.IsNullOrEmpty(transformedVal.ToString()))
                            {
                                extractedValue = transformedVal.ToString();
                            }
                        }

                        // A value that still holds macros is resolved by recursing on its own key,
                        // with a new cache for that branch.
                        MatchCollection baseMatches = MacroRegexHandler.globalMacroRegex.Matches(extractedValue.ToString());
                        if (baseMatches.Count > 0)
                        {
                            extractedValue = GetExtractedValue(sourceData, keyToCheck, sourceToCheck, needValueTransform, null, isOperationsMacro, loopCount, isInitial, module, warningList);
                        }
                        else if (needValueTransform)
                        {
                            if (transformedDataSource.ContainsKey(keyToCheck))
                            {
                                extractedValue = transformedDataSource[keyToCheck];
                            }
                            else if (transformedVal != null && !string.IsNullOrEmpty(transformedVal.ToString()))
                            {
                                extractedValue = DynamicValue.GetTransformedValue(attributeName, transformedVal, true);
                                if (extractedValue != null && !string.IsNullOrEmpty(extractedValue.ToString()))
                                {
                                    transformedDataSource[keyToCheck] = extractedValue;
                                }
                            }
                        }

                        // Nested macros inside the operations are resolved through a temporary
                        // dictionary, then put back into the full macro text before it is
                        // computed.
                        if (baseMacroAndOps != null && baseMacroAndOps.TryGetValue("operations", out string operations))
                        {
                            MatchCollection opMatches = MacroRegexHandler.nestedMacrosGlobalRegex.Matches(operations);
                            if (opMatches.Count > 0)
                            {
                                var modifiedMacroOperations = new Dictionary<string, object>
                                    { { "macroOperations",  MacroRegexHandler.changeModifiedNestedMacroUnicodeToDefault(operations) } };
                                string extractedOps = GetExtractedValue(modifiedMacroOperations, "macroOperations", sourceToCheck, needValueTransform, transformedDataSource, true, loopCount, isInitial, module, warningList)?.ToString() ?? "";

                                fullMacroVal = fullMacroVal.Replace(operations, extractedOps);
                            }
                        }


                        // The braces around keyToCheck mark where computeMacroValue puts the
                        // transformed value inside the full macro text.
                        string transformedValue = DynamicValue.GetTransformedValue(attributeName, extractedValue, true)?.ToString() ?? "";
                        var stringVal = DynamicValue.computeMacroValue(fullMacroVal, ("{" + keyToCheck + "}"), transformedValue);

                        if (!isInitial || (extractedValue != null && !extractedValue.ToString().IsNullOrEmpty()))
                            updatedBaseVal = updatedBaseVal.Replace(match.Value, stringVal);

                        // Only untransformed values are copied into itemData, so item data keeps
                        // raw values for later lookups.
                        if (!needValueTransform && (!isInitial || (extractedValue != null && !extractedValue.ToString().IsNullOrEmpty())))
                            itemData[keyToCheck] = extractedValue;

                    }

                    baseVal = updatedBaseVal;
                }
            }

            return baseVal;
        }

        /// <summary>
        /// Looks a key up in this order: a non-null entry in sourceData, the current context's
        /// output param values, then "runtime:" keys resolved through runtimeContextInfo. Returns
        /// null when none of them match. For ContextValue inputs, wrapped references are swapped
        /// for the attribute value of the first resolved runtime user, and references that cannot
        /// be resolved add their display text to warningList.
        /// </summary>
        public object GetValueFromSource(Dictionary<string, object> sourceData, string uniqueKey, ModulesEnum module = ModulesEnum.ProductCore, List<string> warningList = null)
        {
            string[] splitArr = uniqueKey.Split('|');
            string nodeId = splitArr.Length > 1 ? splitArr.First() : "";
            string keyToCheck = splitArr.Last();
            object val = null;

            // When no list is given, warnings are collected into a local list that nobody reads.
            if (warningList == null)
                warningList = new List<string>();

            // A key that holds null counts as absent, so the lookup falls through to the output
            // param values.
            if (sourceData.ContainsKey(uniqueKey) && sourceData[uniqueKey] != null)
            {
                val = sourceData[uniqueKey];
                if (workflow.inputs.ContainsKey(uniqueKey) && workflow.inputs[uniqueKey].valueType == Mgmt.Input.ValueType.ContextValue)
                {
                    List<object> contextValues = new List<object>();
                    object curCont = val;
                    // A single string is wrapped so both shapes share one loop. At the end a
                    // string input gets back the first resolved value, or null when none resolved,
                    // and a list input gets the whole list.
                    if (val.GetType() == typeof(string))
                        curCont = new List<object>() { val };
                    if (curCont is IEnumerable frontContexts)
                    {
                        foreach (var fCont in frontContexts)
                        {
                            object tempContent = null;
                            // Define the pattern to match the content between the unique delimiters
                            string pattern = Regex.Escape(UniqueDelimiter) + "(.+?)" + Regex.Escape(UniqueDelimiter);

                            // Create a Regex object
                            Regex regex = new Regex(pattern);

                            // Find the first match
                            Match match = regex.Match(fCont.ToString());
                            if (match.Success)
                            {
                                // The reference is split at its last dot, so "src.mail" gives
                                // source "src" and key "mail", and "a.b.mail" gives "a.b" and
                                // "mail". The source must exist in runtimeContextInfo, or the
                                // indexer throws KeyNotFoundException.
                                string value = match.Groups[1].Value;
                                string uId = value.Substring(0, value.LastIndexOf('.'));
                                string key = value.Substring(value.LastIndexOf('.') + 1);
                                RunTimeUserInfo fieldData = runtimeContextInfo[uId];
                                List<RunTimeUserDetails> contexDetail = GetDynamicUsersList(new List<RunTimeUserInfo>() { fieldData }, itemData, module).ToList();
                                // GetDynamicUsersList yields exactly one entry per config, so
                                // First is that entry, and only its first user is read.
                                List<object> sourceList = contexDetail.First().SourceList;
                                if (sourceList.Any())
                                    tempContent = GetValueFromObject(sourceList.First(), key) ?? "";

                                if (tempContent != null && !tempContent.ToString().IsNullOrEmpty())
                                    contextValues.Add(tempContent);
                                else
                                    warningList.Add(fieldData.displayText);
                            }
                            else
                            {
                                // Entries that are not wrapped references are kept as they are.
                                contextValues.Add(fCont);
                            }
                        }
                    }
                    val = val.GetType() == typeof(string) ? contextValues.FirstOrDefault() : contextValues;
                    sourceData[uniqueKey] = val;
                    // Storing the resolved value and switching the field to Static keeps later
                    // lookups for this item from resolving it again. GetExtractData restores the
                    // type for the next item.
                    workflow.inputs[uniqueKey].valueType = Mgmt.Input.ValueType.Static;
                }
            }
            else if (ManagementTaskContext.GetCurrentContext().outputParamValues.ContainsKey(uniqueKey))
            {
                object outputValue = ManagementTaskContext.GetCurrentContext().outputParamValues[uniqueKey];
                if (outputValue != null)
                    val = outputValue;
            }
            else if (uniqueKey.StartsWith("runtime:"))
            {
                // Splitting with a count of 2 keeps any later colons in the id. For example,
                // "runtime:src.mail" gives source "src" and key "mail".
                string uId = uniqueKey.Split(new Char[] { ':' }, 2)[1];
                string classId = uId.Substring(0, uId.LastIndexOf('.'));
                string key = uId.Substring(uId.LastIndexOf('.') + 1);
                RunTimeUserInfo fieldData = runtimeContextInfo[classId];
                List<RunTimeUserDetails> contexDetail = GetDynamicUsersList(new List<RunTimeUserInfo>() { fieldData }, itemData, module).ToList();
                List<object> sourceList = contexDetail.First().SourceList;
                if (sourceList.Any())
                    val = GetValueFromObject(sourceList.First(), key) ?? "";
            }
            return val;
        }

        /// <summary>
        /// Uses the given value unless it is empty, in which case the key is looked up instead, and
        /// a null lookup returns null. Macros are resolved against a deep copy that holds the value
        /// under the key, so sourceData is left unchanged. Even without macros, the value comes
        /// back as a string after the unicode conversion.
        /// </summary>
        public object GetDynamicValue(Dictionary<string, object> sourceData, string uniqueKey, object value, bool needValueTransform = false)
        {
            object val = value != null ? value : ""; ;

            if ((val.ToString()).IsNullOrEmpty())
                val = GetValueFromSource(sourceData, uniqueKey);

            if (val == null)
                return val;

            val = MacroRegexHandler.changeNestedMacroUnicodeToUnique(val?.ToString());
            MatchCollection matches = MacroRegexHandler.globalMacroRegex.Matches(val?.ToString());
            if (matches.Count > 0)
            {
                var localSource = sourceData.DeepCopy();
                localSource[uniqueKey] = val;
                val = GetExtractedValue(localSource, uniqueKey, localSource, needValueTransform);
            }

            return val;
        }

        public List<string> GetMailList(RunTimeUserInfo paramData, Dictionary<string, object> sourceData, List<string> errorList)
        {
            List<string> mailList = new List<string>();
            List<RunTimeUserInfo> paramDataList = new List<RunTimeUserInfo>() { paramData };
            foreach (RunTimeUserDetails contexDetail in GetDynamicUsersList(paramDataList, sourceData))
            {
                // No resolved users puts the item on hold and records the reason. The entry is
                // then skipped.
                if (contexDetail.SourceList == null || contexDetail.SourceList.Count == 0)
                {
                    PrepareHold();
                    if (!contexDetail.errorDetail.IsNullOrEmpty())
                    {
                        errorList.Add(contexDetail.errorDetail);
                    }
                    continue;
                }

                foreach (var item in contexDetail.SourceList)
                {
                    // Items that are not ProductUser are converted by calling their Prepare method
                    // through dynamic binding, which fails at runtime if they have none.
                    var user = item is ProductUser productUser ? productUser : (ProductUser)((dynamic)item).Prepare();
                    var mail = user.GetMail().ToString();
                    if (mail != null)
                    {
                        mailList.Add(mail);
                    }
                }
            }

            return mailList;
        }


        /// <summary>
        /// Resolves each approver config into ApproverInfo entries. An empty result puts the item
        /// on hold and records the error. An exception for one entry is logged and drops only that
        /// entry's remaining users, while the other entries still run. A null SourceList makes the
        /// loop below throw, which is caught the same way.
        /// </summary>
        public List<ApproverInfo> GetApprovers(List<RunTimeUserInfo> approverData, Dictionary<string, object> sourceData, List<string> errorList)
        {
            List<ApproverInfo> approverInfoList = new List<ApproverInfo>();
            foreach (RunTimeUserDetails contexDetail in GetDynamicUsersList(approverData, sourceData))
            {
                try
                {
                    if (contexDetail.SourceList == null || contexDetail.SourceList.Count == 0)
                    {
                        PrepareHold();
                        if (!contexDetail.errorDetail.IsNullOrEmpty())
                        {
                            errorList.Add(contexDetail.errorDetail);
                        }
                    }

                    foreach (var item in contexDetail.SourceList)
                    {
                        var user = item is ProductUser productUser ? productUser : (ProductUser)((dynamic)item).Prepare();
                        ApproverInfo approverInfo = new ApproverInfo()
                        {
                            approverEmail = user.GetMail().ToString(),
                            approverGuid = user.ObjectId,
                            approverName = user.DisplayName.ToString()
                        };
                        approverInfo.Verify();
                        approverInfoList.Add(approverInfo);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            return approverInfoList;
        }


        /// <summary>
        /// Yields one RunTimeUserDetails per config, lazily, as the caller enumerates. Classes with
        /// required params get a reference built through functionManager from the node's context
        /// data. Other classes are created with the module and the current user's object id, and
        /// their users are resolved with dynamic scope turned off. A failure still yields the
        /// entry, carrying "&lt;displayText&gt; is not found".
        /// </summary>
        public IEnumerable<RunTimeUserDetails> GetDynamicUsersList(List<RunTimeUserInfo> dynamicUserConfig,
            Dictionary<string, object> sourceData, ModulesEnum module = ModulesEnum.ProductCore)
        {

            foreach (RunTimeUserInfo runTimeUserInfo in dynamicUserConfig)
            {
                RunTimeUserDetails userDetails = new RunTimeUserDetails();
                try
                {
                    userDetails.selectedId = runTimeUserInfo.selectedGlobalId;
                    userDetails.displayText = runTimeUserInfo.displayText;

                    ManagementClassInfo managementClassInfo =
                        ManagementClassInfo.Get(runTimeUserInfo.className);
                    if (managementClassInfo.requiredParams != null && managementClassInfo.requiredParams.Any())
                    {
                        WorkflowNode node = workflow.nodes[runTimeUserInfo.nodeId];
                        var inputData = new Dictionary<string, object>();
                        var sourceDataNew = new Dictionary<string, object>();
                        // The node's context data is built from the item values together with the
                        // run's output param values.
                        sourceDataNew = sourceData.AddRange(ManagementTaskContext.GetCurrentContext().outputParamValues);

                        GetSourceData(node, sourceDataNew, inputData);
                        userDetails.classRef =
                            functionManager.GetClassObjectReference(managementClassInfo, inputData, sourceDataNew);
                        userDetails = DynamicUser.GetDynamicUsers(userDetails);
                    }
                    else
                    {
                        // The class needs a constructor that takes the module and a user object
                        // id.
                        userDetails.classRef = Activator.CreateInstance(managementClassInfo.classRef, module, DelegationContext.GetCurrentContext().user.objectId);
                        using (DelegationContext.User(applyDynamicScope: false))
                        {
                            userDetails = DynamicUser.GetDynamicUsers(userDetails);
                        }
                    }
                }
                catch (Exception ex)
                {
                    userDetails.errorDetail = runTimeUserInfo.displayText + " is not found";
                    Log.Exception(ex);
                }

                yield return userDetails;
            }
        }

        /// <summary>
        /// Tries a property with the exact key, then the key with its first letter upper-cased
        /// ("mail" gives "Mail"), then the attribute's managementAttributeName. A property holding
        /// null falls through to the next attempt. Any exception, such as the one from an empty
        /// key, is logged and gives null.
        /// </summary>
        public object GetValueFromObject(object user, string attributeKey)
        {
            try
            {
                string attribute = char.ToUpper(attributeKey[0]) + attributeKey.Substring(1);

                if (user.GetType().GetProperty(attributeKey)?.GetValue(user) != null)
                {
                    return user.GetType().GetProperty(attributeKey)?.GetValue(user);
                }
                else if (user.GetType().GetProperty((attribute))?.GetValue(user) != null)
                {
                    return user.GetType().GetProperty((attribute))?.GetValue(user);
                }

                Attributes info = ManagementObjectManager.GetInfo(attributeKey);
                if (info != null)
                    return user.GetType().GetProperty((info.managementAttributeName))?.GetValue(user);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        /// <summary>
        /// Serializes a fresh snapshot into the current context's hold data. GetMailList and
        /// GetApprovers can call it once for each unresolved entry.
        /// </summary>
        public void PrepareHold()
        {
            WorkflowExecutionState state = GetNodeState();
            var mgmt = ManagementTaskContext.GetCurrentContext();

            mgmt.PrepareHoldTask(state.ToJsonString());
        }

        /// <summary>
        /// Runs the saved node itself again, not the one after it, inside a new temporary task and
        /// a context restored from the saved state. Unlike Resume it does not rebuild layout
        /// defaults or node inputs, so it works from the saved item data as converted by
        /// ConvertToType. Exceptions are logged.
        /// </summary>
        public void Retry()
        {
            try
            {
                using (TaskContext.SetTaskContext(TaskInfo.CreateTempTask<ManagementActionTask>()))
                {
                    using (ManagementTaskContext mgmtContext =
                        new ManagementTaskContext(workflowId, state.mgmtTaskContext.taskDetailId,
                        state.mgmtTaskContext.executionId, state.mgmtTaskContext.subTaskId,
                        state.mgmtTaskContext.sequenceId, state.mgmtTaskContext.outputParamValues))
                    {
                        ManagementTaskContext mgmtContextInstance = ManagementTaskContext.GetCurrentContext();
                        itemData = InputDataSource.ConvertToType(state.itemData);

                        WorkflowNode currentNode = workflow.nodes[state.nodeId];
                        ManagementTaskContext.GetCurrentContext().UpdateFailedTask(false);
                        using (functionManager = new FunctionManager())
                        {
                            ProcessNode(state.nodeId);
                            mgmtContextInstance.UpdateSubTaskStatus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds the values an action node sends. String inputs are resolved with isInitial false,
        /// so every macro is replaced and unresolved context values are collected into warningList.
        /// Other inputs are read directly. Each value is then converted to its attribute type.
        /// Update functions leave out inputs whose converted value is null, while other function
        /// types keep them. The context source data is filled last.
        /// </summary>
        public void GetCurrentSourceData(WorkflowNode node, Dictionary<string, object> sourceData, Dictionary<string, object> updatedSource, Dictionary<string, object> toUpdateData, List<string> warningList = null)
        {
            //Get Actions params
            ActionUnit actionUnit = node.actionUnit;
            ManagementFunctionInfo function = ManagementFunctionInfo.Get(actionUnit.actionId);

            if (warningList == null)
                warningList = new List<string>();

            foreach (KeyValuePair<string, InputFieldInfo> inputField in node.actionUnit.inputParams)
            {
                object val = inputField.Value.value;

                // The indexer needs the "nodeId|key" entry to exist in sourceData, or it throws
                // KeyNotFoundException.
                if (sourceData[node.id + "|" + inputField.Key] != null
                    && sourceData[node.id + "|" + inputField.Key] is string)
                {
                    val = GetExtractedValue(sourceData, node.id + "|" + inputField.Key, sourceData, false, null, false, 0, false, (ModulesEnum)function.moduleId, warningList);
                }
                else
                {
                    val = GetValueFromSource(sourceData, node.id + "|" + inputField.Key, (ModulesEnum)function.moduleId, warningList);
                }

                object valDefault = val;
                val = ManagementObjectManager.ConvertPropertyToType(inputField.Key, val);
                // When conversion gives null for a List<string> attribute, the raw value is
                // wrapped as a one-item list. A null raw value stays null.
                if (val == null && valDefault != null)
                {
                    Type castType = ManagementObjectManager.GetInfo(inputField.Value.globalId).managementDataType;
                    if (castType == typeof(List<string>))
                    {
                        List<string> valList = new List<string>();
                        valList.Add(valDefault.ToString());
                        val = valList;
                    }
                }
                if (function.functionType != FunctionTypes.Update || val != null)
                    toUpdateData.Add(inputField.Key, val);
            }
            GetSourceData(node, sourceData, updatedSource);
        }

        public void GetSourceData(WorkflowNode node, Dictionary<string, object> sourceData, Dictionary<string, object> updatedSourceData)
        {
            GetSourceDataFromContext(node.actionUnit.contextParams, sourceData, updatedSourceData);
        }

        /// <summary>
        /// For a Create context whose source node's function has the same class, copies the
        /// non-empty output values stored under "sourceNode|output". Then each param is handled. A
        /// key without ':' holds a nested context, which is recursed into a sub-dictionary named by
        /// its last segment in lower case, so "n2|Manager" becomes "manager". Any other key gets
        /// its configured value, or a lookup under the full key when that value is empty, converted
        /// to its attribute type.
        /// </summary>
        public void GetSourceDataFromContext(ActionUnit.ContextParam contextParams, Dictionary<string, object> sourceData, Dictionary<string, object> updatedSourceData)
        {
            if (contextParams?.functionType == (int)FunctionTypes.Create)
            {
                ManagementFunctionInfo function = ManagementFunctionInfo.Get(workflow.nodes[contextParams.nodeId].actionUnit.actionId);
                if (function.className == contextParams.className)
                {
                    foreach (var output in function.outputParams)
                    {
                        string outKey = contextParams.nodeId + "|" + output;
                        object outValue = GetValueFromSource(sourceData, outKey);
                        if (outValue != null && !outValue.ToString().IsNullOrEmpty())
                            updatedSourceData.Add(output, outValue);
                    }
                }
            }
            // The contextParams null check lives in the loop condition, so a null context adds
            // nothing.
            for (int index = 0; contextParams != null && index < contextParams.paramsList.Count; index++)
            {
                var paramData = contextParams.paramsList.ElementAt(index);
                if (!paramData.Key.Contains(':'))
                {
                    string key = paramData.Key.Split('|').Last().ToLower();
                    updatedSourceData.Add(key, new Dictionary<string, object>());

                    ActionUnit.ContextParam nestedContext = JsonConvert.DeserializeObject<ActionUnit.ContextParam>(paramData.Value.ToJsonString());
                    GetSourceDataFromContext(nestedContext, sourceData, (Dictionary<string, object>)updatedSourceData[key]);
                }
                else
                {

                    object value = contextParams.paramsList[paramData.Key];
                    value = value != null && !value.ToString().IsNullOrEmpty() ? value : GetValueFromSource(sourceData, paramData.Key);
                    var splittedParam = paramData.Key.Split('|');
                    string key = splittedParam.Last();
                    value = ManagementObjectManager.ConvertPropertyToType(key, value);
                    updatedSourceData.Add(key, value);

                    // The value is also copied into itemData, but only when the item lacks that
                    // key, so later macros on this item can refer to it.
                    if (itemData.NotContainsKey(paramData.Key))
                        itemData.Add(paramData.Key, value);

                }
            }
        }

        /// <summary>
        /// Exposes the run-wide tracker to other code in the same assembly.
        /// </summary>
        internal DependencyTracker GetDependencyTracker()
        {
            return dependencyTracker;
        }
    }
}

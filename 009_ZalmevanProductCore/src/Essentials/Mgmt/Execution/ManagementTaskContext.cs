/*
 * Tracks one management workflow execution. A context holds the ids of the current execution,
 * sub-task, sequence and sub-sequence, and forwards statuses, messages, change records and output
 * values to its ManagementTaskProgress and to the execution logs of the ongoing sub-task. Each
 * context registers itself in a static cache keyed by executionId and stores that id as a string
 * in an AsyncLocal slot, so GetCurrentContext can find it from code in the same async flow;
 * Dispose removes the entry and restores the scope that was active before. Sub-task and sequence
 * counters advance through NewItem, NewSequence and NewSubSequence, and many update methods act on
 * the sub-task at ongoingSubTaskId. ManagementTaskContextState copies the current context's ids
 * into a plain snapshot.
 */
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.Common.Extensions;
using System.Reflection.Metadata;
using System.Threading;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    /// <summary>
    /// Live state of one execution, shared by every caller that resolves it through
    /// GetCurrentContext; the counters here and the logs reached through executionProgress are the
    /// coordinates that every status and message update is written against.
    /// </summary>
    [Serializable]
    public class ManagementTaskContext : IDisposable
    {
        /// <summary>
        /// Process-wide registry from executionId to its live context, filled by Set and emptied by
        /// Dispose; every access takes a lock on the dictionary itself because contexts of
        /// different executions are set and removed concurrently.
        /// </summary>
        private static Dictionary<int, ManagementTaskContext> cache = new Dictionary<int, ManagementTaskContext>();

        public int workflowId;
        public int subTaskId;
        public int sequenceId;
        public int executionId;
        public int taskDetailId;
        /// <summary>
        /// Position inside the current sequence; NewSequence resets it to 0 and NewSubSequence
        /// increments it, so the pair (sequenceId, subSequenceId) names one execution log entry,
        /// keyed as "sequenceId|subSequenceId" in executedItemLog.
        /// </summary>
        public int subSequenceId = 0;
        public string nodeId = null;
        public string nodeName;
        public int workflowUnitType;
        /// <summary>
        /// Keys have the form "&lt;param value&gt;|&lt;lower-cased param key&gt;" as written by the
        /// setOutput methods; NewItem&lt;T&gt; replaces the dictionary so one item's outputs are
        /// not carried into the next.
        /// </summary>
        public Dictionary<string, object> outputParamValues = new Dictionary<string, object>();
        public ManagementTaskProgress executionProgress;
        public Dictionary<int, Dictionary<string, object>> templateInfo;
        public string instantiatedAt;
        public string persistentModel;
        public bool isCompleted = false;
        /// <summary>
        /// Entries "subTaskId|id" already given a success or error through the single-id overloads,
        /// so the first outcome reported for an id within a sub-task wins.
        /// </summary>
        public HashSet<string> statusUpdatedIds = new HashSet<string>();
        /// <summary>
        /// Scope id that was current when Set ran, put back by Dispose so an outer execution
        /// becomes current again after a nested one ends.
        /// </summary>
        private object previousScope = null;
        public int moduleId;
        public long auditId;
        public long executedBy;
        public int parentExecutionId;

        /// <summary>
        /// Wraps the AsyncLocal slot that carries the current executionId string; values set in an
        /// async flow are visible to the work it starts afterwards but not to its caller.
        /// </summary>
        [DebuggerDisplay("ManagementTaskContext = {Context}")]
        private class ManagementTaskContextTS
        {
            private static readonly AsyncLocal<object> _managementTaskContextTS = new AsyncLocal<object>();
            public object Context
            {
                get => (_managementTaskContextTS.Value as ManagementTaskContextHolder)?.Context;
                // Clears the slot before storing a new holder, and a null value leaves the slot
                // empty, so LogicalGetData then returns null.
                set
                {
                    object holder = _managementTaskContextTS.Value;
                    if (holder != null) _managementTaskContextTS.Value = null;
                    if (value != null) _managementTaskContextTS.Value = new ManagementTaskContextHolder { Context = value };
                }
            }

            public static object LogicalGetData() => (_managementTaskContextTS.Value as ManagementTaskContextHolder)?.Context;

            /// <summary>
            /// Creates a throwaway instance only to run the Context setter; the slot itself is
            /// static, so the instance keeps nothing.
            /// </summary>
            public static void LogicalSetData(object context) => new ManagementTaskContextTS { Context = context };
            private sealed class ManagementTaskContextHolder
            {
                public object Context;
            }
        }

        public ManagementTaskContext() { }
        /// <summary>
        /// Starts a new execution: a fresh executionId comes from SequenceIdGenerator, a new
        /// progress record is created for it, and Set makes this context current.
        /// </summary>
        public ManagementTaskContext(int workflowId, int taskDetailId, int parentExecutionId = 0, string taskName = null, Dictionary<int, Dictionary<string, object>> templateInfo = null)
        {
            this.workflowId = workflowId;
            this.taskDetailId = taskDetailId;
            executionId = SequenceIdGenerator.GetNextInt<ManagementTaskContext>();
            executionProgress = new ManagementTaskProgress(executionId, taskDetailId, parentExecutionId, taskName);
            outputParamValues = new Dictionary<string, object>();
            this.parentExecutionId = parentExecutionId;
            this.templateInfo = templateInfo;
            Set();
        }

        /// <summary>
        /// Resumes an existing execution by loading its progress for the given sub-task. If any
        /// step throws, the exception is only logged and Set is not reached, so the object is
        /// neither cached nor made current.
        /// </summary>
        public ManagementTaskContext(int workflowId, int taskDetailId, int executionId, int subTaskId, int sequenceId, Dictionary<string, object> outputParamValues, int parentExecutionId = 0, Dictionary<int, Dictionary<string, object>> templateInfo = null)
        {
            try
            {
                this.workflowId = workflowId;
                this.taskDetailId = taskDetailId;
                this.executionId = executionId;
                this.subTaskId = subTaskId;
                this.sequenceId = sequenceId;
                executionProgress = ManagementTaskProgress.Get(this.executionId, subTaskId);
                this.outputParamValues = outputParamValues;
                this.parentExecutionId = parentExecutionId;
                this.templateInfo = templateInfo;
                // Puts the loaded ongoing sub-task back into subTaskDetail and points
                // ongoingSubTaskId at it, because the update methods look the sub-task up through
                // that id. Dictionary.Add throws if the id is already present, which lands in the
                // catch below.
                if(executionProgress.onGoingSubTask != null)
                {
                    executionProgress.subTaskDetail.Add(executionProgress.onGoingSubTask.subTaskId, executionProgress.onGoingSubTask);
                    executionProgress.ongoingSubTaskId = executionProgress.onGoingSubTask.subTaskId;
                }
                Set();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
            }
        }

        /// <summary>
        /// Resumes a run whose executionId is the workflowId itself; sequence ids and output values
        /// stay at their defaults.
        /// </summary>
        public ManagementTaskContext(int workflowId, int taskDetailId, int subTaskId)
        {
            try
            {
                this.workflowId = workflowId;
                this.taskDetailId = taskDetailId;
                executionId = workflowId;
                this.subTaskId = subTaskId;
                executionProgress = ManagementTaskProgress.Get(executionId, subTaskId);
                if (executionProgress.onGoingSubTask != null)
                {
                    executionProgress.subTaskDetail.Add(executionProgress.onGoingSubTask.subTaskId, executionProgress.onGoingSubTask);
                    executionProgress.ongoingSubTaskId = executionProgress.onGoingSubTask.subTaskId;
                }
                Set();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
            }
        }

        /// <summary>
        /// Resumes at an exact sequence and sub-sequence position, loading progress for that
        /// position.
        /// </summary>
        public ManagementTaskContext(int workflowId, int taskDetailId, int executionId, int subTaskId, int sequenceId, int subSequenceId, Dictionary<string, object> outputParamValues, int parentExecutionId = 0, Dictionary<int, Dictionary<string, object>> templateInfo = null)
        {
            try
            {
                this.workflowId = workflowId;
                this.taskDetailId = taskDetailId;
                this.executionId = executionId;
                this.subTaskId = subTaskId;
                this.sequenceId = sequenceId;
                this.subSequenceId = subSequenceId;
                executionProgress = ManagementTaskProgress.Get(this.executionId, subTaskId, sequenceId, subSequenceId);
                this.outputParamValues = outputParamValues;
                this.parentExecutionId = parentExecutionId;
                this.templateInfo = templateInfo;
                if (executionProgress.onGoingSubTask != null)
                {
                    executionProgress.subTaskDetail.Add(executionProgress.onGoingSubTask.subTaskId, executionProgress.onGoingSubTask);
                    executionProgress.ongoingSubTaskId = executionProgress.onGoingSubTask.subTaskId;
                    // Unlike the other resuming constructors, this one also resets
                    // lastCompletedSubTaskId to 0 once the ongoing sub-task is restored.
                    executionProgress.lastCompletedSubTaskId = 0;
                }
                Set();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
            }
        }

        /// <summary>
        /// Returns null when no scope id is set in this async flow. If the id is set but its entry
        /// was already removed by Dispose, the dictionary indexer throws KeyNotFoundException
        /// instead.
        /// </summary>
        public static ManagementTaskContext GetCurrentContext()
        {
            if (!(ManagementTaskContextTS.LogicalGetData() is string id)) return null;
            lock (cache) return cache[int.Parse(id)];
        }

        public void SetAuditDetails(int moduleId, long auditId, long executedBy)
        {
            this.moduleId = moduleId;
            this.auditId = auditId;
            this.executedBy = executedBy;
        }

        public void SetCpiDetails(int source, ConfigurationProfileType type, int cpiId)
        {
            executionProgress.executionSource = source;
            executionProgress.cpiType = (int)type;
            executionProgress.cpiId = cpiId;
        }

        /// <summary>
        /// True when nodeId equals the main context node configured on this workflow's profile.
        /// </summary>
        public bool isCurrentNodeMainOne(string nodeId)
            => WorkflowProfile.Get(workflowId).mainContextNodeId == nodeId;

        /// <summary>
        /// Fills the display name and id of the current sub-task. The persistent model comes from
        /// the management class info of processingObject's type or, when that is empty, from the
        /// class named first in its required parameters; its display columns are then read from
        /// targetObject by reflection.
        /// </summary>
        public void updateDisplayInfo(object processingObject, Dictionary<string, object> inputData, Dictionary<string, object> toUpdate)
        {
            try
            {
                Type processingType = processingObject.GetType();
                object targetObject = processingType.GetProperty("targetObject").GetValue(processingObject);
                ManagementClassInfo classInfo = ManagementClassInfo.Get(processingType.Name);
                string persistentModelName = classInfo.relatedPersistentModel;
                if (StringExtensions.IsNullOrEmpty(classInfo.relatedPersistentModel))
                {
                    ManagementClassInfo requiredClassInfo = ManagementClassInfo.Get(classInfo.requiredParams[0][0]);
                    if (!StringExtensions.IsNullOrEmpty(requiredClassInfo.relatedPersistentModel))
                        persistentModelName = requiredClassInfo.relatedPersistentModel;
                }
                PersistentModelInfo persistentModelInfo = PersistentModelInfo.Get(persistentModelName);
                // With no loaded target object, display values are derived from the input data
                // instead; index 0 of the result is the name and index 1 the id.
                if (targetObject == null)
                {
                    string[] displayValues = ManagementSubTask.FindDisplayValuesForCurrentMgmntSubTask(persistentModelInfo.name, inputData, toUpdate);
                    executionProgress.subTaskDetail[subTaskId].displayName = displayValues[0];
                    executionProgress.subTaskDetail[subTaskId].displayId = displayValues[1];
                    return;
                }
                Type targetType = targetObject.GetType();
                // Case-insensitive public instance lookup, so a display column named "name" also
                // matches a property Name.
                BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public;
                // Name and id are read in separate ExceptionUtil.Try calls so a failure on one
                // column does not prevent setting the other.
                ExceptionUtil.Try(() => executionProgress.subTaskDetail[subTaskId].displayName = targetType.GetProperty(persistentModelInfo.mainColumnForDisplay, flags).GetValue(targetObject).ToString());
                ExceptionUtil.Try(() => executionProgress.subTaskDetail[subTaskId].displayId = targetType.GetProperty(persistentModelInfo.mainColumnForDisplayId, flags).GetValue(targetObject).ToString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error in updating displayName/Id of current task in management");
            }
        }

        /// <summary>
        /// Changes the display name only when nodeId is the workflow's main context node; other
        /// nodes leave it untouched.
        /// </summary>
        public void updateDisplayInfo(string displayName, string nodeId)
        {
            if (isCurrentNodeMainOne(nodeId))
            {
                executionProgress.subTaskDetail[subTaskId].displayName = displayName;
            }
        }

        public ManagementTaskExecutionLog GetCurrentExecutionLog()
            => executionProgress.onGoingSubTask.currentExecutionLog;

        public ManagementTaskProgress GetProgressData()
            => executionProgress;
        public void TotalItem(int count)
            => executionProgress.totalSubTasks = count;

        /// <summary>
        /// Opens the next item: subTaskId goes up by one and sequenceId returns to 0, so the first
        /// NewSequence of the item yields sequence 1. Progress is pushed to clients before the
        /// output values are cleared.
        /// </summary>
        public void NewItem<T>(Dictionary<string, object> inputData, Dictionary<string, object> toUpdate) where T : class
        {
            sequenceId = 0;
            subTaskId++;
            executionProgress.NewItem<T>(inputData, toUpdate);

            UpdateProgress();
            outputParamValues = new Dictionary<string, object>();
        }

        /// <summary>
        /// Adopts an already built sub-task and its id without resetting the sequence counter or
        /// pushing progress.
        /// </summary>
        public void NewItem(ManagementSubTask mgmtSubTask)
        {
            subTaskId = mgmtSubTask.subTaskId;
            executionProgress.NewItem(mgmtSubTask);
        }
        /// <summary>
        /// Places the context at an explicit sequence and sub-sequence taken from the caller,
        /// rather than advancing the counters, and logs an in-progress entry there.
        /// </summary>
        public void NewSequenceForRevertExecution(int sequenceId, int subSequenceId, string nodeId, string nodeName, int workflowUnitType)
        {
            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];

            this.nodeId = nodeId;
            this.nodeName = nodeName;
            this.workflowUnitType = workflowUnitType;
            this.sequenceId = sequenceId;
            this.subSequenceId = subSequenceId;
            subTask.AddExecutionLog(sequenceId, nodeId, nodeName, workflowUnitType, (int)ActionExecutionStatus.inProgress, false, subSequenceId);

            UpdateProgress();
        }

        /// <summary>
        /// For a normal sequence the node fields are replaced and the counters move, e.g. sequence
        /// 2 with sub-sequence 3 becomes sequence 3 with sub-sequence 0. With dependencyExecution
        /// the counters and node fields stay as they are, and the log entry is written at the
        /// current position, flagged as dependency execution.
        /// </summary>
        public void NewSequence(string nodeId, string nodeName, int workflowUnitType, bool dependencyExecution = false)
        {
            if (!dependencyExecution)
            {
                this.nodeId = nodeId;
                this.nodeName = nodeName;
                this.workflowUnitType = workflowUnitType;
                sequenceId++;
                subSequenceId = 0;
            }

            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.AddExecutionLog(sequenceId, this.nodeId, this.nodeName, this.workflowUnitType, (int)ActionExecutionStatus.inProgress, false, subSequenceId, false, dependencyExecution);


            UpdateProgress();
        }

        /// <summary>
        /// Advances only the sub-sequence counter and logs an entry that carries the node details
        /// passed in, which default to null and 0. The new entry is marked revertable unless
        /// isRevertable is false, and no progress is pushed.
        /// </summary>
        public void NewSubSequence(bool isFromAction = false, bool isRevertable = true, string nodeId = null, string nodeName = null, int workflowUnitType = 0)
        {
            subSequenceId++;

            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.AddExecutionLog(sequenceId, nodeId, nodeName, workflowUnitType, (int)ActionExecutionStatus.inProgress, false, subSequenceId, isFromAction);
            if (isRevertable)
                updateRevertable();
        }

        /// <summary>
        /// Sets the action's status first. The message goes to the in-memory current log when that
        /// log is the addressed position; otherwise the older log is looked up by key, e.g.
        /// sequence 3 and sub-sequence 1 give "3|1", and saved straight away through DBService.
        /// </summary>
        public void UpdateExecutionMessageForExecutedAction(int sequenceId, int subSequenceId, string msg, ActionExecutionStatus executionStatus = ActionExecutionStatus.none)
        {
			UpdateActionExecutionStatus(sequenceId, subSequenceId, executionStatus);
            if (executionProgress.onGoingSubTask.currentExecutionLog.sequenceId == sequenceId && executionProgress.onGoingSubTask.currentExecutionLog.subSequenceId == subSequenceId)
                UpdateExecutionMessage(msg);
            else
            {
                ManagementTaskExecutionLog taskExecutionLog = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId].executedItemLog[$"{sequenceId}|{subSequenceId}"];
                taskExecutionLog.executionMessage = msg;
                DBService.Update(taskExecutionLog);
            }                
        }

        /// <summary>
        /// A response of 0 for an action still in progress marks it failed, counts the failure on
        /// the sub-task and records the node name among failedActions. The execution time is
        /// stamped in every case.
        /// </summary>
        public void UpdateSequenceResponse(int response)
        {
            if(executionProgress.onGoingSubTask.currentExecutionLog.executionStatus == (int)ActionExecutionStatus.inProgress && response == 0)
            {
                executionProgress.onGoingSubTask.currentExecutionLog.executionStatus = (int)ActionExecutionStatus.failed;
                executionProgress.onGoingSubTask.failureCount++;
                executionProgress.onGoingSubTask.failedActions.Add(this.executionProgress.onGoingSubTask.currentExecutionLog.nodeName);
                executionProgress.onGoingSubTask.currentExecutionLog.errorMessage = "Unexpected error happened ";
            }
            executionProgress.onGoingSubTask.currentExecutionLog.executionTime = DateTime.UtcNow;
        }

        /// <summary>
        /// A null details map is replaced by an empty one. Optional values go under "displayName"
        /// and "desc", and the caller's dictionary is changed and stored as is.
        /// </summary>
        public void UpdateSequenceDetails(Dictionary<string, object> details, string displayName = null, string description = null)
        {
            if (details == null)
                details = new Dictionary<string, object>();

            if (displayName != null)
                details["displayName"] = displayName;

            if (description != null)
                details["desc"] = description;

            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.currentExecutionLog.details = details;
        }
        public void UpdateSequenceActionDetails(int classId, int actionId)
        {
            executionProgress.onGoingSubTask.currentExecutionLog.classId = classId;
            executionProgress.onGoingSubTask.currentExecutionLog.actionId = actionId;
        }

        public void UpdateExecutionMessage(string msg)
        {
            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.currentExecutionLog.executionMessage = msg;
        }

        public void UpdateContextDisplayName(string value)
        {
            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.currentExecutionLog.contextDisplayName = value;
        }

        /// <summary>
        /// Entries are copied into a new dictionary before the merge, so later changes to the
        /// caller's map do not reach the log. Keys already present are overwritten, and each
        /// overwrite is logged as an error. Nothing is stored when the ongoing sub-task has no
        /// current log.
        /// </summary>
        public void AddContextData(Dictionary<string, object> contextData)
        {
            ManagementTaskExecutionLog contextLog = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId].currentExecutionLog;
            Dictionary<string, object> mergedData = new Dictionary<string, object>();
            foreach(var data in contextData)
            {
                mergedData.Add(data.Key, data.Value);
            }

            if(contextLog != null)
            {
                if (contextLog.contextData == null)
                    contextLog.contextData = mergedData;
                else
                {
                    foreach (string mergedDataKey in mergedData.Keys)
                    {
                        if (contextLog.contextData.ContainsKey(mergedDataKey))
                            Log.Error("Overwriting the context data for the key " + mergedDataKey + " in: " + contextLog.ToJsonString(false));
                        contextLog.contextData[mergedDataKey] = mergedData[mergedDataKey];
                    }
                }
            }
        }

        /// <summary>
        /// Same merge as AddContextData, applied to the log's outputValue map: existing keys are
        /// overwritten with an error logged, and nothing happens without a current log.
        /// </summary>
        public void AddOutputValue(Dictionary<string, object> outputValue)
        {
            ManagementTaskExecutionLog contextLog = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId].currentExecutionLog;
            Dictionary<string, object> mergedData = new Dictionary<string, object>();
            foreach (var output in outputValue)
            {
                mergedData.Add(output.Key, output.Value);
            }

            if (contextLog != null)
            {
                if (contextLog.outputValue == null)
                    contextLog.outputValue = mergedData;
                else
                {
                    foreach (string key in mergedData.Keys)
                    {
                        if (contextLog.outputValue.ContainsKey(key))
                            Log.Error("Overwriting the ouput data for the key " + key + " in: " + contextLog.ToJsonString(false));
                        contextLog.outputValue[key] = mergedData[key];
                    }
                }
            }
        }

        /// <summary>
        /// Records a property change with its old value. For an object that is being added, the old
        /// value stays null. Otherwise a missing target object is loaded through Get, and it is
        /// kept on mgmtClass so later calls reuse it, before the old value is read from the cached
        /// property descriptors.
        /// </summary>
        public void AddChangeInfo<T>(IManagementFunction<T> mgmtClass, string globalIdentifier, string propertyName, object newValue) where T : class
        {
            try
            {
                object oldValue = null;

                if (!mgmtClass.isObjectToBeAdded)
                {
                    if (mgmtClass.targetObject == null)
                    {
                        mgmtClass.targetObject = ExceptionUtil.JustTry(mgmtClass.Get);
                    }
                    if(mgmtClass.targetObject != null)
                        oldValue = ExceptionUtil.Try(() => PropertyDescriptorCollectionCache.Get(mgmtClass.targetObject.GetType())[propertyName].GetValue(mgmtClass.targetObject));
                }
                executionProgress.AddChangeInfo(globalIdentifier, oldValue, newValue);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, globalIdentifier + " " + propertyName);
            }
        }

        /// <summary>
        /// Reflection version of the lazy load above: reads the "targetObject" property and, when
        /// it is null, calls a parameterless "Get" method and stores its result back. Any failure,
        /// such as a missing property, is logged and the method returns null.
        /// </summary>
        public object GetCurrentObjectData(object mgmtClass)
        {
            try
            {
                Type classType = mgmtClass.GetType();
                PropertyInfo enumPropertyInfo = classType.GetProperty("targetObject");
                object targetObject = enumPropertyInfo.GetValue(mgmtClass);
                if (targetObject == null)
                {
                    MethodInfo getObjectMethodInfo = classType.GetMethod("Get");
                    targetObject = getObjectMethodInfo.Invoke(mgmtClass, null);
                    enumPropertyInfo.SetValue(mgmtClass, targetObject);
                }
                return targetObject;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public void updateRevertable(bool isRevertable = true)
        {
            ManagementSubTask subTask = executionProgress.subTaskDetail[executionProgress.ongoingSubTaskId];
            subTask.currentExecutionLog.isRevertable = isRevertable;
        }

        /// <summary>
        /// Maps the property to its management global identifier for type T and uses propertyName
        /// itself whenever the lookup produces null.
        /// </summary>
        public void AddChangeInfo<T>(string propertyName, object oldValue, object newValue) where T : class
        {
            string globalIdentifier = ExceptionUtil.Try(() => ManagementObjectManager.GetInfo<T>(propertyName)?.managementGlobalIdentifier) ?? propertyName;
            executionProgress.AddChangeInfo(globalIdentifier, oldValue, newValue);
        }

        public void AddChangeInfo(string globalIdentifier, object oldValue, object newValue)
        {
            executionProgress.AddChangeInfo(globalIdentifier, oldValue, newValue);
        }

        public void AddChangeInfo(string globalIdentifier, object oldValue, object newValue, object transformedOldValue, object transformedNewValue)
        {
            executionProgress.AddChangeInfo(globalIdentifier, oldValue, newValue, transformedOldValue, transformedNewValue);
        }

        public void AddTimeSaved(int totalSecondsSaved)
        {
            executionProgress.AddTimeSaved(totalSecondsSaved);
        }

        /// <summary>
        /// Counts pending approvals on the progress record, one per request; CompleteApproval
        /// counts them back down.
        /// </summary>
        public virtual void AddApprovalReq(Guid approvalReqId)
        {
            executionProgress.onGoingSubTask.AddApprovalReq(approvalReqId);
            executionProgress.waitingForApproval++;
        }

        public virtual void CompleteApproval(Guid approvalReqId)
        {
            executionProgress.onGoingSubTask.CompleteApproval(approvalReqId);
            executionProgress.waitingForApproval--;
        }

        /// <summary>
        /// Marks the current action as waiting for a dependency. The progress counter rises only
        /// when a sub-task goes from 0 to 1 waiting dependencies, so it counts sub-tasks that are
        /// waiting, not dependencies: two dependencies on one sub-task leave it at 2 and the
        /// progress at 1.
        /// </summary>
        public virtual void AddDependency()
        {
            UpdateActionExecutionStatus(sequenceId, subSequenceId, ActionExecutionStatus.waitingForDepedency);

            executionProgress.onGoingSubTask.waitingForDependency++;
            if(executionProgress.onGoingSubTask.waitingForDependency == 1)
                executionProgress.waitingForDependency++;
        }

        /// <summary>
        /// Reverse of AddDependency: the progress counter drops only when the sub-task's own count
        /// reaches 0.
        /// </summary>
        public virtual void CompleteDependency()
        {
            executionProgress.onGoingSubTask.waitingForDependency--;
			if(executionProgress.onGoingSubTask.waitingForDependency == 0)
            	executionProgress.waitingForDependency--;
        }

        /// <summary>
        /// Registers this context under its executionId and makes that id the current scope. The
        /// previous scope is remembered only when it differs from this context's own id, so calling
        /// Set again on a context that is already current keeps the outer scope for Dispose.
        /// </summary>
        public void Set()
        {
            lock (cache) cache[executionId] = this;
            object currentScope = ManagementTaskContextTS.LogicalGetData();
            if (!executionId.ToString().Equals(currentScope)) previousScope = currentScope;
            ManagementTaskContextTS.LogicalSetData(executionId.ToString());
        }

        /// <summary>
        /// Copies the progress into the running task's progress info, creating it on first use, and
        /// notifies that task's clients. Failures, such as having no current task, are logged and
        /// not thrown.
        /// </summary>
        public void UpdateProgress()
        {
            try
            {                                
                TaskInfo task = TaskContext.GetCurrent();
                if (task.progressInfo == null)
                {
                    task.progressInfo = new TaskProgress(executionProgress);
                }
                else
                    task.progressInfo.UpdateInfo(executionProgress);
                task.UpdateClients("");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Test mode writes nothing. Otherwise each output parameter key is translated to its
        /// property name through ManagementGlobalReference, and the row is tagged with sub-task,
        /// execution and task detail ids. Because Dictionary.Add is used, two parameters that map
        /// to the same property, or to one of the three tag names, make the call throw.
        /// </summary>
        public void CompleteIteration(int inputId, bool isTestMode, bool isUpdate = false)
        {
            if (isTestMode)
            {

            }
            else
            {
                string persistentModel = WorkflowProfile.Get(workflowId).persistentModel;

                Dictionary<string, object> toUpdate = new Dictionary<string, object>();

                foreach (var param in outputParamValues)
                {
                    string paramName = param.Key;
                    string reference = ManagementGlobalReference.Get(paramName).propertyName;
                    toUpdate.Add(reference, param.Value);
                }

                toUpdate.Add("subTaskId", subTaskId);
                toUpdate.Add("executionId", executionId);
                toUpdate.Add("taskExecutionId", taskDetailId);

                // isUpdate rewrites the output row already stored for this input; otherwise a row
                // is added.
                if (isUpdate)
                    EtlTableMetaDataInfo.UpdateOutputTable(workflowId, inputId, toUpdate);
                else
                    EtlTableMetaDataInfo.PopulateOutputTable(workflowId, inputId, toUpdate);
            }
        }

        /// <summary>
        /// For each entry, the key is resolved to a management attribute and that property is read
        /// from outputObj; null values are skipped. With keys {"Email": "node7"}, a non-null Email
        /// value is stored as "node7|email" in outputParamValues and as "email" in the current
        /// log's output values.
        /// </summary>
        public void setOutputValues(object outputObj, Dictionary<string, string> keys)
        {
            Dictionary<string, object> outputValuesList = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> param in keys)
            {
                Attributes currAttr = ManagementObjectManager.GetInfo(param.Key.ToLower());
                PropertyInfo currPropInfo = outputObj.GetType().GetProperty(currAttr.managementAttributeName);

                if (currPropInfo.GetValue(outputObj) != null)
                {
                    object outputValue = currPropInfo.GetValue(outputObj);
                    outputParamValues[param.Value + "|" + param.Key.ToLower()] = outputValue;
                    outputValuesList[param.Key.ToLower()] = outputValue;
                }
            }
            if (outputParamValues != null)
            {
                this.AddOutputValue(outputValuesList);
            }
        }

        /// <summary>
        /// Writes the same string for every key, using the "&lt;value&gt;|&lt;lower-cased key&gt;"
        /// form for the context and the lower-cased key for the log.
        /// </summary>
        public void setOutputValue(string value, Dictionary<string, string> keys)
        {
            Dictionary<string, object> outputValuesList = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> param in keys)
            {
                outputParamValues[param.Value + "|" + param.Key.ToLower()] = value;
                outputValuesList[param.Key.ToLower()] = value;
            }
            if (outputParamValues != null)
            {
                this.AddOutputValue(outputValuesList);
            }
        }

        /// <summary>
        /// Values are looked up in outputValuesList by the exact key casing, so a key missing there
        /// throws KeyNotFoundException. The whole list, not only the mapped entries, is merged into
        /// the current log with its original keys.
        /// </summary>
        public void SetOutputParamValue(Dictionary<string, object> outputValuesList, Dictionary<string, string> OutputParams)
        {
            foreach (KeyValuePair<string, string> param in OutputParams)
            {
                outputParamValues[param.Value + "|" + param.Key.ToLower()] = outputValuesList[param.Key];
            }

            if (outputParamValues != null)
            {
                this.AddOutputValue(outputValuesList);
            }
        }

        public void UpdateFailedTask(bool isFailed = true)
            => executionProgress.onGoingSubTask.isFailed = isFailed;

        public void UpdateErrorMessage(string error = "")
            => executionProgress.onGoingSubTask.UpdateError(error);

        public void UpdateActionExecutionStatus(int sequenceId, int subSequenceId, ActionExecutionStatus status)
            => executionProgress.onGoingSubTask.UpdateActionExecutionStatus(sequenceId, subSequenceId, status);

        public void UpdateSuccess(List<string> id, string msg = null)
            => executionProgress.onGoingSubTask.UpdateSuccessInSeq(id, msg);

        public void UpdateWarning(List<string> id, string msg = null)
            => executionProgress.onGoingSubTask.UpdateWarning(id, msg);

        public void UpdateWarning(string msg = null)
            => executionProgress.onGoingSubTask.UpdateWarning(msg);

        public void UpdateSuccessForAll(bool updateWarningMsg = false, string warningMsg = null)
            => executionProgress.onGoingSubTask.UpdateSuccessForAll(updateWarningMsg, warningMsg);

        /// <summary>
        /// A string message is passed through unchanged; any other object is serialized to JSON
        /// first.
        /// </summary>
        public void UpdateErrorMessage(List<string> id, object errorMsg = null)
            => executionProgress.onGoingSubTask.UpdateErrorInSeq(id, errorMsg is string ? errorMsg as string : errorMsg.ToJsonString(false));

        /// <summary>
        /// Applies only when the current log's actionId equals actionId (0 by default) and this id
        /// has not yet had an outcome in this sub-task, for example key "4|17" for sub-task 4 and
        /// id "17". If there is no progress, ongoing sub-task or current log, the comparison is
        /// false and nothing is recorded.
        /// </summary>
        public void UpdateErrorMessage(string id, object errorMsg = null, int actionId = 0)
        {
            if(!statusUpdatedIds.Contains($"{subTaskId}|{id}") && executionProgress?.onGoingSubTask?.currentExecutionLog?.actionId == actionId)
            {
                statusUpdatedIds.Add($"{subTaskId}|{id}");
                executionProgress.onGoingSubTask.UpdateErrorInSeq(new List<string> { id }, errorMsg is string ? errorMsg as string : errorMsg.ToJsonString(false));
            }
        }

        /// <summary>
        /// Same guard and shared id set as the single-id UpdateErrorMessage, so an id that already
        /// received an error is never marked successful afterwards, and the reverse.
        /// </summary>
        public void UpdateSuccess(string id, int actionId = 0)
        {
            if(!statusUpdatedIds.Contains($"{subTaskId}|{id}") && executionProgress?.onGoingSubTask?.currentExecutionLog?.actionId == actionId)
            {
                statusUpdatedIds.Add($"{subTaskId}|{id}");
                executionProgress.onGoingSubTask.UpdateSuccessInSeq(new List<string> { id }, null);
            }
        }

        public void UpdatetTempErrorMessage(string error = "")
            => executionProgress.onGoingSubTask.tempErrorMessage = error;

        public void PrepareHoldTask(string state)
            => executionProgress.onGoingSubTask.PreserveTaskSate(state);

        public void UpdateSubTaskStatus()
            => executionProgress.onGoingSubTask.UpdateSubTaskStatus();

        public void setPersistentModel(string persistentModel)
        {
            this.persistentModel = persistentModel;
        }

        /// <summary>
        /// Idempotent: only the first call completes the progress record.
        /// </summary>
        public void CompleteExecution()
        {
            if (isCompleted) return;
            executionProgress.CompleteProgress();
            isCompleted = true;
        }

        /// <summary>
        /// Removes the cache entry and restores the scope saved by Set. A context that never
        /// reached Set leaves no entry, and its previousScope is null, so the scope is cleared.
        /// </summary>
        public void Dispose()
        {
            Log.Enabled($"Removing progress data for executionId:{executionId}");
            lock (cache) cache.Remove(executionId);
            ManagementTaskContextTS.LogicalSetData(previousScope);
        }
    }
    /// <summary>
    /// Plain snapshot of the current context's position and audit ids, together with the initiating
    /// user and the product id, taken from their own ambient contexts.
    /// </summary>
    public class ManagementTaskContextState
    {
        public int subTaskId;
        public int executionId;
        public int sequenceId;
        public int subSequenceId;
        public int taskDetailId;
        public long initiatorId;
        public Dictionary<string, object> outputParamValues;
        public int moduleId;
        public long auditId;
        public int productId;

        public ManagementTaskContextState() { }

        /// <summary>
        /// Needs a current management context: GetCurrentContext returns null when no scope is set
        /// in this flow, and then reading its fields throws NullReferenceException.
        /// outputParamValues is copied by reference, so it is the same dictionary the live context
        /// uses.
        /// </summary>
        private void PrepareState()
        {
            ManagementTaskContext mCtx = ManagementTaskContext.GetCurrentContext();
            this.initiatorId = Essentials.Delegation.DelegationContext.GetCurrentContext().userId;
            this.subTaskId = mCtx.subTaskId;
            this.executionId = mCtx.executionId;
            this.sequenceId = mCtx.sequenceId;
            this.subSequenceId = mCtx.subSequenceId;
            this.taskDetailId = mCtx.taskDetailId;
            this.outputParamValues = mCtx.outputParamValues;
            this.auditId = mCtx.auditId;
            this.moduleId = mCtx.moduleId;
            this.productId = Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductId();
        }

        /// <summary>
        /// Only way to fill a snapshot, because PrepareState is private.
        /// </summary>
        public static ManagementTaskContextState GetState()
        {
            ManagementTaskContextState subTaskContextState = new ManagementTaskContextState();
            subTaskContextState.PrepareState();
            return subTaskContextState;
        }
    }
}

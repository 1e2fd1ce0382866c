/*
 * Tracks one subtask of a management execution and saves it to the database along with its
 * per-action execution logs. A subtask is built in one of two ways: from a persistent model plus
 * its input and update data, which yields its display name, display id, primary-key map and unique
 * key, or by copying those identity values from another subtask under new ids. While the workflow
 * runs, AddExecutionLog keeps one open log in currentExecutionLog and files each finished one in
 * executedItemLog under "sequenceId|subSequenceId". The Update* methods mark logs succeeded,
 * failed or warned by that same key. UpdateSubTaskStatus derives the overall status from the
 * approval, dependency and failure counters and from the logs, and Persist saves the open log and
 * then inserts or updates the subtask itself.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    /// <summary>
    /// Equals and GetHashCode use only executionId and subTaskId, so two instances with the same
    /// pair are treated as one subtask in sets and dictionary keys.
    /// </summary>
    public class ManagementSubTask : ISubTaskItem
    {
        public virtual int executionId { get; set; }

        /// <summary>
        /// Identifier for a group of action for a given object
        /// </summary>
        public virtual int subTaskId { get; set; }

        /// <summary>
        /// Maps a property name to a two-item list of old value and new value; AddChangeInfo
        /// overwrites an existing entry, so the last change to a property wins.
        /// </summary>
        public virtual Dictionary<string, List<object>> changeInfo { get; set; }

        /// <summary>
        /// Running total of the seconds passed to AddTimeSaved, across all actions of this subtask.
        /// </summary>
        public virtual int totalTimeSaved { get; set; }

        public virtual bool hasPendingTask { get; set; }

        public virtual int pendingTaskCount { get; set; }

        public virtual int retryCount { get; set; }

        public virtual DateTime nextRetryTime { get; set; }

        public virtual string displayName { get; set; }

        public virtual string displayId { get; set; }

        public virtual DateTime updateTime { get; set; }

        public virtual DateTime creationTime { get; set; }

        /// <summary>
        /// Finished logs keyed "sequenceId|subSequenceId", for example "3|1"; the current log joins
        /// them when AddExecutionLog replaces it or when Persist runs.
        /// </summary>
        public virtual Dictionary<string, ManagementTaskExecutionLog> executedItemLog { get; set; }

        /// <summary>
        /// Kept in step with approvalRequests: AddApprovalReq raises it on every call, and
        /// CompleteApproval lowers it only for an id still in the set.
        /// </summary>
        public virtual int waitingForApproval { get; set; }

        public virtual int revertableActionCount { get; set; } = 0; // LOCAL only (no persist) 

        public virtual HashSet<Guid> approvalRequests { get; set; }

        public virtual int waitingForDependency { get; set; }

        /// <summary>
        /// Raised once per id by UpdateSuccessInSeq and once per promoted log by
        /// UpdateSuccessForAll.
        /// </summary>
        public virtual int succeededCount { get; set; }

        /// <summary>
        /// Raised each time AddExecutionLog opens a new log; dependency executions do not raise it.
        /// </summary>
        public virtual int totalExecutedItemLogCount { get; set; } = 0; // LOCAL only (no persist) 

        /// <summary>
        /// Raised by UpdateActionExecutionStatus on every call with status none, including repeated
        /// calls for the same action.
        /// </summary>
        public virtual int actionStatusAsNoneCount { get; set; } // LOCAL only (no persist)

        public virtual bool isFailed { get; set; }

        /// <summary>
        /// UpdateError raises it on every call; UpdateErrorInSeq raises it only the first time an
        /// action gets an error message.
        /// </summary>
        public virtual int failureCount { get; set; }

        /// <summary>
        /// Holds node names, so two failed actions with the same node name appear once here even
        /// though failureCount counts both.
        /// </summary>
        public virtual HashSet<string> failedActions { get; set; }
        public virtual string failureMessage { get; set; }

        /// <summary>
        /// UpdateErrorInSeq uses this as the message when it is called without one.
        /// </summary>
        public virtual string tempErrorMessage { get; set; } // Used to store error message from ErrorNode, only available for ExecutionProgressNotifier to handle new UI

        /// <summary>
        /// Persist clears this through PreserveTaskSate(null) unless isFailed is set, so the state
        /// outlives only a failed run.
        /// </summary>
        public virtual string state { get; set; }

        /// <summary>
        /// Assigned by UpdateSubTaskStatus; when some action is still in progress, that method
        /// leaves the previous value in place.
        /// </summary>
        public virtual SubTaskStatus status { get; set; }

        /// <summary>
        /// Primary-key attribute name to its value, filled by GetUniqueKey and shared by reference
        /// with subtasks made by the copy constructor.
        /// </summary>
        public virtual Dictionary<string, object> objRef { get; set; }

        /// <summary>
        /// Set by Persist from the single log's error message, or from its execution message when
        /// there is none, only when exactly one log is filed.
        /// </summary>
        public virtual string message { get; set; }

        public virtual string uniqueKey { get; set; } //subtask unique identifying key

        /// <summary>
        /// The open log that AddChangeInfo, AddTimeSaved, UpdateError and the single-argument
        /// UpdateWarning write to; several of these dereference it without a null check.
        /// </summary>
        public virtual ManagementTaskExecutionLog currentExecutionLog { get; set; }

        public virtual int revertCount { get; set; }

        public virtual long auditId { get; set; }

        public virtual long executedBy { get; set; }

        public virtual int moduleId { get; set; }

        public virtual int parentExecutionId { get; set; }

        public virtual int executionSource { get; set; } = 0; 

        public virtual int cpiType { get; set; } 

        public virtual int cpiId { get; set; } 

        public virtual int serviceId { get; set; }

        /// <summary>
        /// Skips Init, so the collections stay null and audit fields stay zero until the caller
        /// fills them; the Update* methods dereference executedItemLog and failedActions.
        /// </summary>
        public ManagementSubTask()
        {
        }

        /// <summary>
        /// Shared setup for both building constructors: fresh empty collections, the product id of
        /// the current microservice context and the audit values of the current management task
        /// context. creationTime stays default, which Persist reads as not yet inserted.
        /// </summary>
        private void Init(int executionId, int subTaskId)
        {
            serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            var mgmtContext = ManagementTaskContext.GetCurrentContext();

            this.executionId = executionId;
            this.subTaskId = subTaskId;
            // Persist later copies this value into creationTime on first insert, so it also
            // records when the subtask was built.
            this.updateTime = DateTime.UtcNow;
            this.executedItemLog = new Dictionary<string, ManagementTaskExecutionLog>();
            this.changeInfo = new Dictionary<string, List<object>>();
            this.failedActions = new HashSet<string>();
            auditId = mgmtContext.auditId;
            moduleId = mgmtContext.moduleId;
            executedBy = mgmtContext.executedBy;
            parentExecutionId = mgmtContext.parentExecutionId;
        }

        public ManagementSubTask(int executionId, int subTaskId, string persistentModel, Dictionary<string, object> inputData, Dictionary<string, object> toUpdate)
        {
            // Runs first so the ids, context values and collections exist even if the lookups
            // below throw.
            Init(executionId, subTaskId);

            try
            {
                // Display values are looked up only for models that PersistentModelInfo knows; for
                // others, displayName and displayId stay null.
                if (PersistentModelInfo.Items.ContainsKey(persistentModel))
                {
                    var displayValues = FindDisplayValuesForCurrentMgmntSubTask(persistentModel, inputData, toUpdate);

                    this.displayName = displayValues[0];
                    this.displayId = displayValues[1];
                }

                this.objRef = new Dictionary<string, object>();
                // GetUniqueKey fills objRef as it goes, so objRef must be a fresh dictionary here;
                // a primary-key attribute seen twice would make Dictionary.Add throw.
                this.uniqueKey = GetUniqueKey(persistentModel, inputData, toUpdate, objRef);
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so a failed lookup still aborts
                // construction.
                Log.Exception(e);
                throw;
            }
        }

        /// <summary>
        /// Returns {displayName, displayId}, with an entry left null when none of the model's
        /// allowed properties appears in either dictionary. A null dictionary is skipped.
        /// </summary>
        public static string[] FindDisplayValuesForCurrentMgmntSubTask(string persistentModel, Dictionary<string, object>? inputData, Dictionary<string, object>? toUpdate)
        {
            string[] displayValues = new string[2]; 

            List<string> allowedDisplayNameProp = PersistentModelInfo.GetMainDisplayNameProperty(persistentModel);
            List<string> allowedDisplayIdProp = PersistentModelInfo.GetMainDisplayIdProperty(persistentModel);

            List<Dictionary<string, object>> dataList = new List<Dictionary<string, object>>();
            // inputData is read first and toUpdate second, so when both hold a display property
            // the value from toUpdate wins.
            dataList.Add(inputData);
            dataList.Add(toUpdate);

            foreach (var data in dataList)
            {
                string mathingGlobalidName = GetMatchingGlobalId(data, allowedDisplayNameProp);

                // The name value is cast, so a non-string value throws InvalidCastException; the
                // id value below is converted with ToString, so any type works there.
                if (mathingGlobalidName != null)
                    displayValues[0] = (string)data[mathingGlobalidName];

                mathingGlobalidName = GetMatchingGlobalId(data, allowedDisplayIdProp);

                if (mathingGlobalidName != null)
                    displayValues[1] = data[mathingGlobalidName]?.ToString();
            }

            return displayValues;
        }

        /// <summary>
        /// Copies the identity of an existing subtask under new ids; logs, counters and change info
        /// start empty. objRef is the same dictionary instance, so a change through either subtask
        /// shows in both.
        /// </summary>
        public ManagementSubTask(int executionId, int subTaskId, ManagementSubTask mgmtSubTask)
        {
            this.Init(executionId, subTaskId);
            this.displayName = mgmtSubTask.displayName;
            this.displayId = mgmtSubTask.displayId;
            this.objRef = mgmtSubTask.objRef;
            this.uniqueKey = mgmtSubTask.uniqueKey;
        }

        /// <summary>
        /// Builds the key by taking, for each primary-key attribute in the order AttributesCache
        /// returns them, the first matching value from inputData and then toUpdate. Each value is
        /// turned into its JSON form, and the parts are joined with "|". For example, two
        /// attributes whose values serialize to A and B give "A|B". An attribute found in neither
        /// dictionary adds no part, and an empty attribute list gives an empty string.
        /// </summary>
        public static string GetUniqueKey(string persistentModel, Dictionary<string, object> inputData, Dictionary<string, object> toUpdate, Dictionary<string, object> objRef)
        {
            var primaryKeyAttributeList = AttributesCache.GetPrimaryKeyAttributeList(persistentModel);
            bool hasPrimaryKeyAttribute = false;
            var uniqueKeyParts = new List<string>();

            foreach (var primaryKeyAttribute in primaryKeyAttributeList)
            {
                hasPrimaryKeyAttribute = false;
                List<Dictionary<string, object>> dataList = new List<Dictionary<string, object>>();
                dataList.Add(inputData);
                dataList.Add(toUpdate);

                foreach (var data in dataList)
                {
                    // An attribute with more than one global identifier is matched only by its
                    // managementGlobalIdentifier; an attribute with one identifier is matched by
                    // that identifier itself.
                    var mathingGlobalidName = GetMatchingGlobalId(data, primaryKeyAttribute.globalIdentifier?.Count > 1 ? new List<string>() { primaryKeyAttribute.managementGlobalIdentifier } : primaryKeyAttribute.globalIdentifier);

                    if (mathingGlobalidName != null)
                    {
                        hasPrimaryKeyAttribute = true;
                        objRef?.Add(primaryKeyAttribute.attributeName, data[mathingGlobalidName]);
                        uniqueKeyParts.Add(data[mathingGlobalidName].ToJsonString());
                        Log.Info($"{primaryKeyAttribute.attributeName}:{data[mathingGlobalidName]}");
                        // Stops at the first dictionary that matches, so inputData takes priority
                        // here, the opposite of the order used for display values.
                        break;
                    }
                }
            }

            if (!hasPrimaryKeyAttribute)
            {
                objRef = null;
            }

            return string.Join("|", uniqueKeyParts);
        }

        /// <summary>
        /// Records the change on the subtask and on the current log, both raw and transformed. A
        /// null currentExecutionLog, or a property already present in the current log, makes Add
        /// throw. The exception is logged and not rethrown, so the subtask-level changeInfo may
        /// hold the pair while the log lacks its transformed entry.
        /// </summary>
        public virtual void AddChangeInfo(string propertyName, object oldValue, object newValue,
                                                              object transformedOldValue = null, object transformedNewValue = null)
        {
            try
            {
                // A property changed by an earlier action is only logged and then overwritten.
                if (changeInfo.ContainsKey(propertyName))
                    Log.Info("Already '" + propertyName + "' updated by another action!");

                changeInfo[propertyName] = new List<object>() { oldValue, newValue };
                currentExecutionLog.changeInfo.Add(propertyName, new List<object>() { oldValue, newValue });

                // A caller-supplied transformed value is used as given when it is not null;
                // otherwise the raw value goes through TransformChangeInfo, with the property name
                // used as the global id.
                var transformedOldVal = TransformChangeInfo(propertyName, (transformedOldValue != null) ? transformedOldValue : oldValue);
                var transformedNewVal = TransformChangeInfo(propertyName, (transformedNewValue != null) ? transformedNewValue : newValue);

                currentExecutionLog.transformedChangeInfo.Add(propertyName, new List<object>() { transformedOldVal, transformedNewVal });
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(propertyName, oldValue, newValue), true);
            }
        }

        /// <summary>
        /// Returns the value unchanged when the global id has no attribute info or when the chosen
        /// transformer field is empty. Both branches call the same MgmtChangeDataTransform, so the
        /// flag only decides which field must be set for the transform to run.
        /// </summary>
        public static object TransformChangeInfo(string globalId, object value, bool useMgmtClientTransformer = true)
        {
            var attrInfo = ManagementObjectManager.GetInfo(globalId);

            if (attrInfo == null)
            {
                return value;
            }

            if (useMgmtClientTransformer)
            {
                if (!attrInfo.managementClientTransformer.IsNullOrEmpty())
                    return ValueTransformer.ValueTransformer.MgmtChangeDataTransform(attrInfo.attributeId, value);
            }
            else
            {
                if (!attrInfo.clientTransformer.IsNullOrEmpty())
                    return ValueTransformer.ValueTransformer.MgmtChangeDataTransform(attrInfo.attributeId, value);
            }

            return value;
        }

        /// <summary>
        /// Example: calls with 30 and then 20 on the same log leave totalTimeSaved at 50 and the
        /// log's value at 30. The log keeps only the first non-zero amount, and a null log is
        /// skipped because null == 0 is false.
        /// </summary>
        public virtual void AddTimeSaved(int totalSecondsSaved)
        {
            totalTimeSaved += totalSecondsSaved; // entire subTask time saved using sub task obj
            if (currentExecutionLog?.totalTimeSaved == 0)
                currentExecutionLog.totalTimeSaved = totalSecondsSaved; // per action time saved using current executionLog obj
        }

        /// <summary>
        /// The set is created on first use; the counter rises even when the id is already in the
        /// set.
        /// </summary>
        public virtual void AddApprovalReq(Guid approvalReqId)
        {
            if (approvalRequests == null)
                approvalRequests = new HashSet<Guid>();
            approvalRequests.Add(approvalReqId);
            waitingForApproval += 1;
        }

        public virtual void CompleteApproval(Guid approvalReqId)
        {
            // An unknown or already completed id changes nothing, so the counter cannot drop below
            // zero through repeated calls.
            if (approvalRequests.Contains(approvalReqId))
            {
                approvalRequests.Remove(approvalReqId);
                waitingForApproval -= 1;
            }
        }

        /// <summary>
        /// Opens or updates the current log in one of three ways. isFromAction starts a new log
        /// that inherits the previous log's message, time saved, context and source fields, and it
        /// needs a current log to exist. dependencyExecution only updates the current log in place.
        /// Otherwise a new log is built from the arguments and from this subtask's source fields.
        /// </summary>
        public virtual void AddExecutionLog(int sequenceId, string nodeId, string nodeName, int workflowUnitType,
                                    int executionStatus, bool isPending, int subSequenceId, bool isFromAction = false, bool dependencyExecution = false)
        {
            // The finished log is saved and filed under "sequenceId|subSequenceId" before a new
            // one replaces it. Persist may have filed it under that key already, so the entry is
            // set rather than added. Dependency executions keep updating the same log, so nothing
            // is filed for them.
            if ((currentExecutionLog != null) && !dependencyExecution)
            {
                DBService.TryInsertOrUpdate(currentExecutionLog);
                executedItemLog[$"{currentExecutionLog.sequenceId}|{currentExecutionLog.subSequenceId}"] = currentExecutionLog;
            }

            if (isFromAction)
            {
                ManagementTaskExecutionLog prevExecutionLog = currentExecutionLog;
                // A null nodeId or nodeName and a workflowUnitType of 0 fall back to the previous
                // log's values; change info and status are not carried over.
                currentExecutionLog = new ManagementTaskExecutionLog(executionId, subTaskId, sequenceId,
                    nodeId ?? prevExecutionLog.nodeId, nodeName ?? prevExecutionLog.nodeName, workflowUnitType != 0 ? workflowUnitType : prevExecutionLog.workflowUnitType, executionStatus, isPending, subSequenceId);
                currentExecutionLog.executionMessage = prevExecutionLog.executionMessage;
                currentExecutionLog.totalTimeSaved = prevExecutionLog.totalTimeSaved;
                currentExecutionLog.contextData = prevExecutionLog.contextData;
                currentExecutionLog.contextDisplayName = prevExecutionLog.contextDisplayName;
                currentExecutionLog.details = prevExecutionLog.details;
                currentExecutionLog.actionId = prevExecutionLog.actionId;
                currentExecutionLog.classId = prevExecutionLog.classId;
                totalExecutedItemLogCount++;
                currentExecutionLog.executionSource = prevExecutionLog.executionSource;
                currentExecutionLog.cpiType = prevExecutionLog.cpiType;
                currentExecutionLog.cpiId = prevExecutionLog.cpiId;
            }
            else if (dependencyExecution)
            {
                // Only the status changes; the same log object stays current and is not filed.
                currentExecutionLog.executionStatus = executionStatus;
                var mgmtContext = ManagementTaskContext.GetCurrentContext();
                // Puts the log's own module, audit id and executor back into the task context, so
                // later work in this execution uses the audit details of the action being
                // continued.
                mgmtContext.SetAuditDetails(currentExecutionLog.moduleId, currentExecutionLog.auditId, currentExecutionLog.executedBy);
            }
            else
            {
                currentExecutionLog = new ManagementTaskExecutionLog(executionId, subTaskId, sequenceId,
                                         nodeId, nodeName, workflowUnitType, executionStatus, isPending, subSequenceId);

                // Fresh logs take their source and cpi fields from the subtask rather than from a
                // previous log.
                currentExecutionLog.executionSource = this.executionSource;
                currentExecutionLog.cpiType = this.cpiType;
                currentExecutionLog.cpiId = this.cpiId;

                totalExecutedItemLogCount++;
            }
        }

        //To aggregate executed logs before persisting it
        public virtual void Persist()
        {
            // The open log is filed and upserted, but it stays current, so a later AddExecutionLog
            // saves it again and overwrites the same key with the same object.
            if (executedItemLog != null && currentExecutionLog != null)
            {
                // Checked first because Dictionary.Add throws on a duplicate key, and
                // AddExecutionLog may already have filed this log.
                if (!executedItemLog.ContainsKey($"{currentExecutionLog.sequenceId}|{currentExecutionLog.subSequenceId}"))
                {
                    executedItemLog.Add($"{currentExecutionLog.sequenceId}|{currentExecutionLog.subSequenceId}", currentExecutionLog);
                }

                DBService.TryInsertOrUpdate(currentExecutionLog);
            }

            if (executedItemLog?.Count == 1) // not for errorNode
                message = currentExecutionLog.errorMessage ?? currentExecutionLog.executionMessage;

            // A subtask that is not failed has its saved state cleared; a failed one keeps it.
            if((!isFailed) && state != null)
            {
                this.PreserveTaskSate(null);
            }

            // A default creationTime marks a subtask never inserted; it takes the construction
            // time from updateTime, and every later call becomes an Update.
            if (this.creationTime == default)
            {
                this.creationTime = this.updateTime;
                this.updateTime = DateTime.UtcNow;
                DBService.Insert(this);
            }
            else
            {
                this.updateTime = DateTime.UtcNow;
                DBService.Update(this);
            }
        }

        /// <summary>
        /// Takes the error message of the first failed log in executedItemLog's enumeration order.
        /// The current log is consulted only when nothing is filed yet, and nothing changes while
        /// failureCount is zero.
        /// </summary>
        public virtual void UpdateFailureMessage() //For MultiOb
        {
            if (this.failureCount > 0)
            {
                if(executedItemLog.Count > 0)
                {
                    // FirstOrDefault returns a default pair with a null value when no log failed;
                    // the Equals check keeps failureMessage as it was in that case.
                    var errorKvp = executedItemLog.FirstOrDefault(kvp => kvp.Value.executionStatus == (int)ActionExecutionStatus.failed);
                    if (!errorKvp.Equals(default(KeyValuePair<string, ManagementTaskExecutionLog>)))
                        failureMessage = errorKvp.Value.errorMessage;
                }
                else if(currentExecutionLog != null && !currentExecutionLog.errorMessage.IsNullOrEmpty())
                {
                    failureMessage = currentExecutionLog.errorMessage;
                }
            }
        }

        /// <summary>
        /// Derives status from the filed logs plus the current one, in priority order: pending
        /// approvals, then pending dependencies, then action outcomes. Example: one failed and one
        /// succeeded log give PartiallySucceeded; only failed logs give Failed; any mix of
        /// succeeded and none gives Succeeded; an in-progress log with no failure leaves status
        /// unchanged.
        /// </summary>
        public virtual void UpdateSubTaskStatus() // For MultiOb
        {
            List<ManagementTaskExecutionLog> actions = new List<ManagementTaskExecutionLog>();

            if (executedItemLog != null && executedItemLog.Count > 0)
                actions = executedItemLog.Values.ToList();

            // The current log may also already be in executedItemLog after Persist, so it can
            // appear twice in this list.
            if (currentExecutionLog != null)
                actions.Add(currentExecutionLog);

            if (waitingForApproval > 0)
                status = SubTaskStatus.waitingForApproval;
            else if (waitingForDependency > 0)
                status = SubTaskStatus.waitingForDependency;
            else
            {
                if (actions.Any(action => action.executionStatus == (int)ActionExecutionStatus.failed))
                {
                    if (actions.Any(action => action.executionStatus == (int)ActionExecutionStatus.succeeded))
                    {
                        status = SubTaskStatus.PartiallySucceeded;
                    }
                    else
                    {
                        status = SubTaskStatus.Failed;
                    }
                }
                else if (actions.All(action => action.executionStatus == (int)ActionExecutionStatus.succeeded || action.executionStatus == (int)ActionExecutionStatus.none))
                {
                    // All is true on an empty list, so a subtask with no logs and no pending waits
                    // ends as Succeeded.
                    status = SubTaskStatus.Succeeded;
                }
            }

            // With failures, the message comes from the first failed action; with no failures and
            // no actions at all, a generic message is set so the subtask still reports a reason.
            if (this.failureCount > 0)
            {
                if (actions.Count > 0)
                {
                    var errorKvp = actions.FirstOrDefault(kvp => kvp.executionStatus == (int)ActionExecutionStatus.failed);
                    if (errorKvp != null && !errorKvp.Equals(default(KeyValuePair<int, ManagementTaskExecutionLog>)))
                        failureMessage = errorKvp.errorMessage;
                }
            }
            else if (actions.Count == 0)
            {
                failureMessage = "Unexpected error occurred while processing.";
            }

            // Counts succeeded action units whose log is marked revertable; this count is not
            // persisted.
            revertableActionCount = actions.Where(action => action.executionStatus == (int)ActionExecutionStatus.succeeded && action.workflowUnitType == (int)WorkflowUnitType.ActionUnit && action.isRevertable).Count();
        }

        /// <summary>
        /// Keys are "sequenceId|subSequenceId". A pair that matches neither the current log nor a
        /// filed entry throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public virtual void UpdateActionExecutionStatus(int sequenceId, int subSequenceId, ActionExecutionStatus status) //For MultiOb
        {
            if (currentExecutionLog.sequenceId == sequenceId && currentExecutionLog.subSequenceId == subSequenceId)
            {
                currentExecutionLog.executionStatus = (int)status;
            }
            else
                executedItemLog[$"{sequenceId}|{subSequenceId}"].executionStatus = (int)status;

            // Counted on every call with none, so setting the same action to none twice counts it
            // twice.
            if (status == ActionExecutionStatus.none)
                actionStatusAsNoneCount++;
        }

        /// <summary>
        /// Each id has the form "sequenceId|subSequenceId". Filed logs are saved at once, while the
        /// current log changes only in memory until Persist or the next AddExecutionLog saves it.
        /// </summary>
        public virtual void UpdateSuccessInSeq(List<string> seqIdList, string msg = null)
        {
            foreach (var seqId in seqIdList)
            {
                // Example: "3|1" gives sequenceId 3 and subSequenceId 1, and an id without "|"
                // such as "5" gives 5 for both; a non-numeric part makes int.Parse throw.
                int sequenceId = int.Parse(seqId.Split('|').First());
                int subSequenceId = int.Parse(seqId.Split('|').Last());

                ManagementTaskExecutionLog actionObj;
                if (executedItemLog.ContainsKey(seqId))
                {
                    actionObj = executedItemLog[seqId];
                    actionObj.executionStatus = (int)ActionExecutionStatus.succeeded;
                    if (msg != null)
                        actionObj.executionMessage = msg;
                    DBService.Update(actionObj);
                }
                else if (currentExecutionLog.sequenceId == sequenceId && currentExecutionLog.subSequenceId == subSequenceId)
                {
                    currentExecutionLog.executionStatus = (int)ActionExecutionStatus.succeeded;
                }

                // Runs once per id, and succeededCount rises per id even when no log matched it.
                TemplateObjectInfo.UpdateChangeInfo();
                succeededCount++;
            }
        }

        /// <summary>
        /// Same lookup as UpdateSuccessInSeq; a null message clears an existing warning, and only
        /// filed logs are saved at once.
        /// </summary>
        public virtual void UpdateWarning(List<string> seqIdList, string msg = null)
        {
            foreach (var seqId in seqIdList)
            {
                int sequenceId = int.Parse(seqId.Split('|').First());
                int subSequenceId = int.Parse(seqId.Split('|').Last());

                if (executedItemLog.ContainsKey(seqId))
                {
                    var actionObj = executedItemLog[seqId];
                    actionObj.warningMessage = msg;
                    DBService.Update(actionObj);
                }
                else if (currentExecutionLog.sequenceId == sequenceId && currentExecutionLog.subSequenceId == subSequenceId)
                {
                    currentExecutionLog.warningMessage = msg;
                }
            }
        }

        /// <summary>
        /// Writes to the current log without a null check.
        /// </summary>
        public virtual void UpdateWarning(string msg = null)
        {
            currentExecutionLog.warningMessage = msg;
        }

        /// <summary>
        /// Only logs still in progress become succeeded and are counted; failed and none logs keep
        /// their status. When updateWarningMsg is set, the warning is written to every log whatever
        /// its status.
        /// </summary>
        public virtual void UpdateSuccessForAll(bool updateWarningMsg = false, string warningMsg = null) // UI related changes not included
        {
            foreach (var actionObj in executedItemLog.Values)
            {
                if (updateWarningMsg)
                    actionObj.warningMessage = warningMsg;

                if (actionObj.executionStatus == (int)ActionExecutionStatus.inProgress)
                {
                    actionObj.executionStatus = (int)ActionExecutionStatus.succeeded;
                    succeededCount++;

                    // Only filed logs that changed status are saved here; the current log is saved
                    // later with the rest of the subtask.
                    DBService.Update(actionObj);
                }
            }

            if (currentExecutionLog != null)
            {
                if (updateWarningMsg)
                    currentExecutionLog.warningMessage = warningMsg;

                if (currentExecutionLog.executionStatus == (int)ActionExecutionStatus.inProgress)
                {
                    currentExecutionLog.executionStatus = (int)ActionExecutionStatus.succeeded;
                    succeededCount++;
                }
            }
        }

        /// <summary>
        /// Every call counts as a new failure, unlike UpdateErrorInSeq, which counts an action
        /// once. Without a current log, the message goes straight to failureMessage because there
        /// is no log to attach it to.
        /// </summary>
        public virtual void UpdateError(string errorMsg) // For single Ob
        {
            failureCount++;

            if (currentExecutionLog == null)
            {
                Log.Info("Error before subTask is initialized: " + errorMsg);
                failureMessage = errorMsg;
            }
            else
            {
                // Marks only the current log; UpdateFailureMessage or UpdateSubTaskStatus later
                // copy its message to the subtask.
                currentExecutionLog.executionStatus = (int)ActionExecutionStatus.failed;
                currentExecutionLog.errorMessage = errorMsg;
                failedActions.Add(currentExecutionLog.nodeName);
            }
        }

        /// <summary>
        /// An action is counted as failed only the first time it gets an error message; later calls
        /// replace the message without raising failureCount again.
        /// </summary>
        public virtual void UpdateErrorInSeq(List<string> seqIdList, string? errorMessage = null)
        {
            // A null or empty argument falls back to tempErrorMessage.
            var msg = errorMessage.IsNullOrEmpty() ? tempErrorMessage : errorMessage;
            foreach (var seqId in seqIdList)
            {
                int sequenceId = int.Parse(seqId.Split('|').First());
                int subSequenceId = int.Parse(seqId.Split('|').Last());

                if (executedItemLog.ContainsKey(seqId))
                {
                    ManagementTaskExecutionLog actionObj = executedItemLog[seqId];
                    actionObj.executionStatus = (int)ActionExecutionStatus.failed;
                    if (actionObj.errorMessage.IsNullOrEmpty())
                    {
                        failedActions.Add(actionObj.nodeName);
                        failureCount++;
                    }

                    actionObj.errorMessage = msg;

                    // Filed logs are saved immediately; the current log below is saved later by
                    // Persist.
                    DBService.Update(actionObj);
                }
                else if (currentExecutionLog.sequenceId == sequenceId && currentExecutionLog.subSequenceId == subSequenceId)
                {
                    //only update failed count & failure node names if this action doesn't have any errors
                    if (currentExecutionLog.errorMessage.IsNullOrEmpty())
                    {
                        failedActions.Add(currentExecutionLog.nodeName);
                        failureCount++;
                    }

                    currentExecutionLog.errorMessage = msg;
                    currentExecutionLog.executionStatus = (int)ActionExecutionStatus.failed;
                }
            }
            msg = null;
        }

        /// <summary>
        /// Persist calls this with null to clear the state of a subtask that is not failed.
        /// </summary>
        public virtual void PreserveTaskSate(string stateData)
        {
            this.state = stateData;
        }

        public override bool Equals(Object obj)
        {
            if (obj is not ManagementSubTask) return false;
            ManagementSubTask mgmtSubTask = (ManagementSubTask)obj;
            
            // The type check above rejects null, so only the two ids decide equality.
            if (mgmtSubTask?.executionId == this.executionId && mgmtSubTask.subTaskId == this.subTaskId) 
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the text "executionId|subTaskId", for example "7|2", which matches the two
            // fields compared in Equals.
            return string.Join("|", new List<object>() { this.executionId, this.subTaskId }).GetHashCode();
        }

        /// <summary>
        /// Returns the first of data's keys, in the dictionary's enumeration order, that appears in
        /// globalId, or null when data is null or nothing matches.
        /// </summary>
        private static string GetMatchingGlobalId(Dictionary<string, object> data, List<string> globalId)
        {
            try
            {
                if (data != null)
                    return data.Keys.Intersect(globalId).FirstOrDefault();
            }
            catch (Exception e)
            {
                // Errors such as a null globalId list are logged with both inputs and swallowed,
                // and the method returns null, so callers treat them as no match.
                Log.Exception(e, data?.ToJsonString() + " " + globalId?.ToJsonString(), true);
            }
            return null;
        }
    }
}

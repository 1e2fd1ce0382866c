/*
 * Runs a configured management action, or a plain attribute update when the action id is zero,
 * over the items of a report as a tracked background task. The constructor collects the action ids
 * and the required property names. Execute builds an InputDataSource, resolves the report's class
 * type, and uses reflection to close the generic Process and Start over that type. Process
 * registers a task and runs Start on a worker. Start maps the received update values to global
 * reference ids, writes an audit entry, then runs the collected functions on each input item
 * through a FunctionManager, checkpointing after each item so a pause can stop the run and Resume
 * can restart Start from the saved state. A separate Execute overload reads attribute values
 * through value-getter functions instead of running actions.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using System.Reflection;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

using System.Runtime.InteropServices;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AutomatedDataCollection;

using Zalmevan.ProductCore.Essentials.ResilienceTaskManagement;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;

using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using TaskStatus = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskStatus;




namespace Zalmevan.ProductCore.Essentials.Mgmt.Execution
{
    /// <summary>
    /// Derives from ResilienceTask, and its GetTaskState and Resume overrides let the task
    /// infrastructure save and restart a run.
    /// </summary>
    class ManagementActionExecutor : ResilienceTask
    {
        /// <summary>
        /// Open generic method handles looked up once in the static constructor, then closed with
        /// MakeGenericMethod over the report's class type, which is only known at run time.
        /// </summary>
        static MethodInfo StartMethod;
        static MethodInfo ProcessMethod;
        /// <summary>
        /// Ids of the main action plus every function pulled in by an updated attribute; the set
        /// makes each function run once per item even if it is added several times.
        /// </summary>
        private HashSet<int> actionsToPerform = new HashSet<int> { };
        /// <summary>
        /// Union of the required parameter names of all collected classes and functions; Start
        /// passes a copy to Enumerate so each input item carries these values.
        /// </summary>
        private HashSet<string> requiredProps = new HashSet<string>() { };
        int actionId, reportId;
        Type sourceType;
        private InputDataSource inputDataSource;
        /// <summary>
        /// Raw update values keyed as the caller sent them; Prepare turns them into toUpdate, keyed
        /// by global reference id.
        /// </summary>
        private Dictionary<string, object> updateDataReceived;
        Dictionary<string, object> toUpdate = new Dictionary<string, object>();
        /// <summary>
        /// Set in Initialize to the requested action, then reassigned inside Start's loop to each
        /// function as it runs, so after Start it holds the last function executed.
        /// </summary>
        private ManagementFunctionInfo mainFunctionInfo = null!;
        private bool _runSynchronously = false;
        static MethodInfo getValueMethod;
        /// <summary>
        /// When true, Execute feeds a single item built from toUpdate instead of report rows or
        /// object details.
        /// </summary>
        bool sourceRefNotRequired;
        /// <summary>
        /// Set by Resume so that Start skips the audit and context setup that Resume has already
        /// done from the saved state.
        /// </summary>
        private bool isResumed = false;
        /// <summary>
        /// Built in Prepare and serialized by GetTaskState; Resume restores it from JSON.
        /// </summary>
        private ManagementActionInitializationState state;

        /// <summary>
        /// The strings must match the private method names; after a rename, GetMethod returns null
        /// and the first MakeGenericMethod call throws NullReferenceException.
        /// </summary>
        static ManagementActionExecutor()
        {
            StartMethod = typeof(ManagementActionExecutor).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic);
            ProcessMethod = typeof(ManagementActionExecutor).GetMethod("Process", BindingFlags.NonPublic | BindingFlags.Instance);
            getValueMethod = typeof(ManagementActionExecutor).GetMethod("GetAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private Dictionary<int, Dictionary<string, object>>? templateInfo;
        /// <summary>
        /// Leaves every field at its default until Resume or Initialize fills it.
        /// </summary>
        public ManagementActionExecutor()
        {

        }
        public ManagementActionExecutor(int actionId, Dictionary<string, object> toUpdate, Dictionary<int, Dictionary<string, object>>? templateInfo = null, bool runSynchronously = false)
        {
            _runSynchronously = runSynchronously;
            Initialize(actionId, toUpdate, templateInfo);
        }

        /// <summary>
        /// An actionId of 0 means a plain attribute update: no function is looked up here, and
        /// Prepare adds functions one attribute at a time. A null templateInfo is replaced with an
        /// empty dictionary so ManagementTaskContext always receives one.
        /// </summary>
        void Initialize(int actionId, Dictionary<string, object> toUpdate, Dictionary<int, Dictionary<string, object>>? templateInfo = null)
        {
            this.actionId = actionId;
            this.updateDataReceived = toUpdate;
            this.templateInfo = templateInfo ?? new Dictionary<int, Dictionary<string, object>>();

            if (actionId != 0)
            {
                this.actionsToPerform.Add(actionId);
                mainFunctionInfo = ManagementFunctionInfo.Get(actionId);
                sourceRefNotRequired = mainFunctionInfo.sourceRefNotRequired;
                VerifyActionRequirement(actionId);
            }
        }
        /// <summary>
        /// Items come from the report details unless sourceRefNotRequired is set; the result is the
        /// task detail that Process returns.
        /// </summary>
        public object Execute(ReportDetails reportDetails)
        {
            inputDataSource = sourceRefNotRequired ? new InputDataSource(new List<Dictionary<string, object?>> { this.toUpdate }, false) : new InputDataSource(reportDetails);
            var reportConfig = ReportConfigCache.Get(reportDetails.reportId);
            reportId = reportDetails.reportId;
            sourceType = reportConfig.classType;
            return InvokeProcess();
        }
        /// <summary>
        /// Same as the report-details overload, but the items are supplied directly as dictionaries
        /// of attribute values.
        /// </summary>
        public object Execute(int reportId, List<Dictionary<string, object?>> objectDetails)
        {
            inputDataSource = sourceRefNotRequired ? new InputDataSource(new List<Dictionary<string, object?>> { this.toUpdate }, false) : new InputDataSource(objectDetails, false);
            var reportConfig = ReportConfigCache.Get(reportId);
            sourceType = reportConfig.classType;
            this.reportId = reportId;
            return InvokeProcess();
        }
 
        /// <summary>
        /// Needs sourceType set first; an exception thrown inside Process reaches the caller
        /// wrapped in TargetInvocationException.
        /// </summary>
        object InvokeProcess()
        {
            var genericProcess = ProcessMethod.MakeGenericMethod(sourceType);
            return genericProcess.Invoke(this, null)!;
        }

        /// <summary>
        /// Registers a temporary task, then runs Start on a worker thread inside a
        /// ManagementTaskContext. Failures on the worker are logged and the task is marked
        /// Interrupted and finished as unsuccessful; they are not rethrown, even when the caller
        /// waits.
        /// </summary>
        object Process<T>() where T : class
        {
            // Read here on the calling thread, before the work moves to Task.Run.
            long initiatorId = DelegationContext.GetCurrentContext().userId;
            var taskInfo = TaskInfo.CreateTempTask<ManagementActionTask>();

            // GetTaskName reads inputDataSource.totalItems, so Execute must have assigned
            // inputDataSource before this call.
            string taskName = GetTaskName(reportId);
            List<string> singularPluralForms = ManagementFunctionInfo.FindSingularPlural(actionId);

            Task executionTask;
            using (TaskContext.SetTaskContext(taskInfo))
            {
                taskInfo.PrepareNew(initiatorId, taskName, updateTaskDetail: true, hideInActivityHistory: GetIsHiddenInActivityHistory(reportId), itemTypes: singularPluralForms);
                taskInfo.Start();

                executionTask = Task.Run(() =>
                {
                    try
                    {
                        // MarkInitialization and MarkCompletion bracket the run; when Start
                        // throws, MarkCompletion and dependency resolution are skipped.
                        MarkInitialization();
                        using (var tempContext = new ManagementTaskContext(actionId, taskInfo.taskDetail.executionId, 0, taskName, templateInfo))
                        {
                            this.Start<T>();
                            ManagementTaskProgress.CompleteTask(true);
                        }
                        MarkCompletion();
                        DependencyTracker.TryResolvingDependency();
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        taskInfo.UpdateStatus(TaskStatus.Interrupted);
                        // Progress is completed only when the task's progress info is a
                        // ManagementTaskProgress; otherwise the result carries null.
                        taskInfo.Finish(new TaskResult(false, taskInfo?.progressInfo?.info is ManagementTaskProgress progress ? progress.CompleteProgress() : null));
                    }
                });
                // Create functions, functions flagged executeSynchronously and callers that passed
                // runSynchronously block until the worker ends; all other callers get the task
                // detail back at once while the work continues.
                if (mainFunctionInfo?.functionType == FunctionTypes.Create || (mainFunctionInfo?.executeSynchronously ?? false) || _runSynchronously)
                    executionTask.Wait();
                return taskInfo.taskDetail;
            }
        }
        /// <summary>
        /// With actionId 0 the name is "Updated " followed by the plural model name when there is
        /// more than one item, for example 3 items give the plural and 1 item gives the singular.
        /// Otherwise it is the function's display name.
        /// </summary>
        private string GetTaskName(int reportId) =>
             (actionId == 0) ? $"Updated {((inputDataSource.totalItems > 1) ? ReportConfigCache.Get(reportId).displayPersistentModelName : ReportConfigCache.Get(reportId).displayPersistentModelNameSingular)}" : ManagementFunctionInfo.Get(actionId).displayName;


        /// <summary>
        /// True when the report's persistent model is registered with hideInActivityHistory set.
        /// Because &amp;&amp; binds tighter than ||, the database lookup for a WorkflowBased
        /// dynamic table of that model runs only when the first chain is false.
        /// </summary>
        private bool GetIsHiddenInActivityHistory(int reportId) =>
            ReportConfigCache.Get(reportId) is { persistentModel: { } persistentModel } reportConfig &&
             PersistentModelInfo.Items.ContainsKey(persistentModel) &&
                PersistentModelInfo.Items[persistentModel].hideInActivityHistory ||
             DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.And(Restrictions.Eq(nameof(DynamicTableMetaDataInfo.persistentModel), ReportConfigCache.GetPersistentModel(reportId)), Restrictions.Eq(nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.WorkflowBased))) != null;


        /// <summary>
        /// Adds the function id and merges into requiredProps every alternative group of the
        /// class's required parameters, plus the function's own list.
        /// </summary>
        void VerifyActionRequirement(int actionId)
        {
            var managementFunctionInfo = ManagementFunctionInfo.Get(actionId);
            this.actionsToPerform.Add(managementFunctionInfo.functionId);
            var managementClassInfo = ManagementClassInfo.Get(managementFunctionInfo.className);
            foreach (var rp in managementClassInfo.requiredParams)
            {
                this.requiredProps.UnionWith(rp);
            }
            if (managementFunctionInfo.requiredParams != null)
                this.requiredProps.UnionWith(managementFunctionInfo.requiredParams);
        }

        /// <summary>
        /// Must run before Start enumerates items: it initializes the data source for T and
        /// snapshots state. Each received key is resolved to a global reference id, and keys that
        /// resolve to null are skipped.
        /// </summary>
        void Prepare<T>() where T : class
        {
            inputDataSource.Initialize<T>();
            state = new(reportId, actionId, updateDataReceived, inputDataSource);
            bool blockReqPropAdd = false;

            // A plain update on a type carrying the "droid.etl:id" attribute pulls in the function
            // that owns that attribute, so at least that function runs.
            if (actionId == 0 && GlobalAttributeReference.GetAll(typeof(T).FullName).ContainsKey("droid.etl:id"))
            {
                VerifyActionRequirement(ManagementFunctionInfo.Get(ManagementObjectManager.GetInfo("droid.etl:id").managementFunction).functionId);
            }

            foreach (var prop in updateDataReceived)
            {
                try
                {
                    var globalRefId = inputDataSource.GetGlobalRefId<T>(prop.Key);
                    if (globalRefId == null)
                    {
                        continue;
                    }

                    // On types with "droid.etl:id" the value is stored as received; otherwise it
                    // is converted to the attribute's type. If two keys map to the same id, Add
                    // throws, the catch below logs it, and the second key is dropped.
                    if (GlobalAttributeReference.GetAll(typeof(T).FullName).ContainsKey("droid.etl:id"))
                        toUpdate.Add(globalRefId, prop.Value);
                    else
                        toUpdate.Add(globalRefId, ManagementObjectManager.ConvertPropertyToType(globalRefId, prop.Value));

                    // For those types, only "droid.etl:" attributes go on to pull in their own
                    // functions.
                    if (GlobalAttributeReference.GetAll(typeof(T).FullName).ContainsKey("droid.etl:id") && !globalRefId.StartsWith("droid.etl:"))
                    {
                        continue;
                    }


                    // For an Update action, or when no source reference is needed, an attribute
                    // that is not among the main function's required parameters pulls in its own
                    // management function.
                    if ((sourceRefNotRequired ? true : actionId != 0 && ManagementFunctionInfo.Get(actionId)?.functionType == FunctionTypes.Update))
                    {
                        blockReqPropAdd = !mainFunctionInfo.requiredParams.Contains(globalRefId);
                    }

                    // For a plain update, every mapped attribute pulls in its managing function.
                    // The flag is reset so the next key is judged on its own.
                    if ((actionId == 0) | blockReqPropAdd)
                    {
                        blockReqPropAdd = false;
                        var globalRefInfo = ManagementObjectManager.GetInfo(globalRefId);
                        if (globalRefInfo != null && globalRefInfo.managementFunction != null)
                        {
                            var globalRefFunction = ManagementFunctionInfo.Get(globalRefInfo.managementFunction);
                            this.VerifyActionRequirement(globalRefFunction.functionId);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure on one key is logged and the loop moves on to the next key.
                    Log.Exception(e, $"Error while setting propKey:" + prop.Key);
                }
            }
        }

        void Start<T>() where T : class
        {
            Prepare<T>();

            var taskinfo = TaskContext.GetCurrent();
            var mgmtTaskContext = ManagementTaskContext.GetCurrentContext();
            mgmtTaskContext.setPersistentModel(typeof(T).FullName!);
            int counter = inputDataSource.totalItems;
            var initiatorId = DelegationContext.GetCurrentContext().userId;
            int currentProductId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
            string taskName = GetTaskName(reportId);
            // Needs at least one collected function; First throws InvalidOperationException when a
            // plain update resolved no managed attribute.
            List<string> singularPluralForms = ManagementFunctionInfo.FindSingularPlural(actionsToPerform.First());
            var mgmtFunctionInfo = ManagementFunctionInfo.Get(actionsToPerform.First());
            // App functions get audit id 0 and the AppTask type. All others write an audit entry,
            // counted as bulk when there is more than one item, and get the WebTask type.
            if (!isResumed)
            {
                if (mgmtFunctionInfo != null && mgmtFunctionInfo.isAppFunction)
                {
                    mgmtTaskContext.SetAuditDetails(currentProductId, 0, initiatorId);
                    mgmtTaskContext.SetCpiDetails((int)ManagementTaskTypes.AppTask, ConfigurationProfile.ConfigurationProfileType.Unspecified, reportId);
                }
                else
                {
                    var audit = AccountAuditTracker.AddManagementTaskAudit(initiatorId, currentProductId, counter > 1 ? SubModulesEnum.BulkManagementTask : SubModulesEnum.ManagementTask, Zalmevan.Configurations.Enums.ActionName.ExecutedAction, DateTime.UtcNow, counter, actionsToPerform.First(), taskName, $"Triggered from {ReportConfigCache.Get(reportId)?.reportName} report", singularPluralForms?[0] ?? ReportConfigCache.Get(reportId).displayPersistentModelNameSingular);
                    mgmtTaskContext.SetAuditDetails(currentProductId, audit!=null ? audit.id : 0, initiatorId);
                    mgmtTaskContext.SetCpiDetails((int)ManagementTaskTypes.WebTask,ConfigurationProfile.ConfigurationProfileType.Unspecified, reportId);
                }
            }

            // Each item gets a fresh FunctionManager. Each function receives the item's values,
            // shaped by GetCurrectSourceData, together with the shared toUpdate values.
            foreach (var updateData in inputDataSource.Enumerate<T>(new HashSet<string>(requiredProps)))
            {
                FunctionManager functionManager = new FunctionManager();
                foreach (var funcToPerform in actionsToPerform)
                {
                    mainFunctionInfo = ManagementFunctionInfo.Get(funcToPerform);
                    Dictionary<string, object?> toAdd = [];
                    var classInfo = ManagementClassInfo.Get(mainFunctionInfo.className);

                    GetCurrectSourceData(classInfo, updateData, toAdd, classInfo.className, mainFunctionInfo);

                    bool success = functionManager.Execute(mainFunctionInfo.functionName, toAdd, toUpdate);
                    // For functions with output parameters, a success copies into the item any
                    // toAdd keys it does not already have, so later functions on the same item can
                    // read them; a failure skips the item's remaining functions. Functions without
                    // output parameters continue either way.
                    if (mainFunctionInfo.outputParams != null && mainFunctionInfo.outputParams.Count > 0)
                    {
                        if (success)
                        {
                            foreach (var previousValue in toAdd)
                            {
                                if (updateData!.NotContainsKey(previousValue.Key))
                                    updateData![previousValue.Key] = previousValue.Value;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    // After a Create function, its required parameters are removed from toUpdate;
                    // because toUpdate is shared, this holds for all later functions and items.
                    if (mainFunctionInfo.functionType == FunctionTypes.Create)
                        RemoveRequiredPropertyIfCreate<T>(mainFunctionInfo.requiredParams);
                }

                // Runs once per item, after all of the item's functions.
                functionManager.FinalExecute();
                functionManager.PersistDependency();
                
                // Checkpoint comes before the pause check, so a pause stops the run between items
                // and never inside one.
                Checkpoint();

                // On a pause, writes a Paused audit entry, completes progress, marks the run
                // interrupted, sets the status to Paused and returns, leaving the remaining items
                // for Resume.
                if (taskinfo.runStatus == (int)TaskStatus.PauseTriggered)
                {
                   var audit = AccountAuditTracker.AddManagementTaskAudit(mgmtTaskContext.executedBy, mgmtTaskContext.moduleId, inputDataSource.totalItems>1 ? SubModulesEnum.BulkManagementTask : SubModulesEnum.ManagementTask, Zalmevan.Configurations.Enums.ActionName.PausedAction, DateTime.UtcNow, inputDataSource.totalItems, actionId, taskinfo.taskName, $"Paused the execution of {taskinfo.taskName}");
                   ManagementTaskContext.GetCurrentContext().executionProgress.CompleteProgress();
                    MarkInterruption();
                    taskinfo.UpdateStatus(TaskStatus.Paused);
                    Log.Info("Exiting current execution due to pause signal");
                    return;
                }
            }
        }


        /// <summary>
        /// Reads attribute values synchronously without creating a task. The properties map each
        /// global reference id to a flag that chooses the back-link getter.
        /// </summary>
        public object Execute(int reportId, List<Dictionary<string, object?>> objectDetails,Dictionary<string,bool> properties)
        {
            List<object> parameters = new List<object> { properties };
            inputDataSource = new InputDataSource(objectDetails, false);
            var reportConfig = ReportConfigCache.Get(reportId);
            var getValueMethodRef = getValueMethod.MakeGenericMethod(reportConfig.classType);
            var val = getValueMethodRef.Invoke(this, parameters.ToArray());
            return val;
        }

        /// <summary>
        /// For each key with a value-getter function, a true flag uses the getter's
        /// backLinkFunction and its class, and a false flag uses the getter itself. The reference
        /// object is built only once, from the first eligible key, and every later key invokes its
        /// method on that same instance. A key missing from ItemsByGlobalId throws
        /// KeyNotFoundException.
        /// </summary>
        Dictionary<string, object?> GetAttributeValue<T>(Dictionary<string,bool> properties) where T : class
        {
            Dictionary<string, object?> values = new Dictionary<string, object?>();
            inputDataSource.Initialize<T>();
            object? refObjectInstance = null;
            bool firstTime = true;
            foreach (var prop in properties)
            {
                var globalRefInfo = ManagementObjectManager.ItemsByGlobalId[prop.Key];

                if (!globalRefInfo.managementValueGetterFunction.IsNullOrEmpty())
                {
                    var valueGetterInfo =ManagementFunctionInfo.Get(globalRefInfo.managementValueGetterFunction);
                    
                    if (valueGetterInfo != null)
                    {
                        ManagementFunctionInfo? valueGetterReferenceInfo=null;
                        ManagementClassInfo? valueGetterReferenceClassInfo = null;
                        if (prop.Value)
                        {
                            valueGetterReferenceInfo =ManagementFunctionInfo.Get(valueGetterInfo.backLinkFunction);
                            if(valueGetterReferenceInfo!=null)
                            {
                                valueGetterReferenceClassInfo = ManagementClassInfo.Get(valueGetterReferenceInfo.className);
                            }
                        }
                        else
                        {
                            valueGetterReferenceInfo = valueGetterInfo;
                            valueGetterReferenceClassInfo = ManagementClassInfo.Get(valueGetterInfo.className);
                        }

                       if (firstTime)
                        {
                            foreach (var rp in valueGetterReferenceClassInfo?.requiredParams!)
                            {
                                this.requiredProps.UnionWith(rp);
                            }
                            firstTime = false;
                            // Only the first input item is read; an empty source makes First
                            // throw.
                            var srcData = inputDataSource.Enumerate<T>(new(requiredProps)).First();
                            Dictionary<string, object?> updatedSouceData = new();
                            GetCurrectSourceData(valueGetterReferenceClassInfo!, srcData, updatedSouceData, valueGetterReferenceClassInfo!.className, valueGetterReferenceInfo);

                            refObjectInstance = ManagementClassInfo.PrepareObjectReference(valueGetterReferenceClassInfo!, updatedSouceData, new(), new(), null);
                        }

                        // The method is invoked with no arguments on the shared instance; without
                        // a reference function the value is null.
                        object? val = valueGetterReferenceInfo!=null ?  valueGetterReferenceInfo.methodRef.Invoke(refObjectInstance, null) : null;
                        values.Add(prop.Key, val);
                    }
                }
            }
            return values;

        }

        /// <summary>
        /// Chooses the groups of required parameters: the function's defaultClassRequiredParam when
        /// set, otherwise the class's alternatives. The groups are tried in order, and the first
        /// group in which every value is filled is kept. Example: with groups
        /// [["a:x"],["b:y","c:z"]] and a source holding only b:y and c:z, the first group gives a:x
        /// = null and is cleared, then the second fills both values and returns. When no group is
        /// complete, the output ends empty.
        /// </summary>
        public static void GetCurrectSourceData(ManagementClassInfo classRef, Dictionary<string, object?>? sourceData, Dictionary<string, object?> updatedSourceData, string mainClassName, ManagementFunctionInfo? managementFunctionInfo = null)
        {
            List<List<string>> reqParamList = [];
            if (classRef == null)
                return;
            if (managementFunctionInfo != null && !managementFunctionInfo.defaultClassRequiredParam.IsNullOrEmpty())
                reqParamList = [managementFunctionInfo.defaultClassRequiredParam];
            else
                reqParamList = classRef.requiredParams;


            for (int i = 0; i < reqParamList.Count; i++)
            {
                List<string> requiredParams = reqParamList[i];
                for (int j = 0; j < requiredParams.Count; j++)
                {
                    var key = requiredParams[j];


                    // A key without ':' names another class, whose values are gathered recursively
                    // into a nested dictionary stored under "{key}_{j}". Nested classes always use
                    // their own required parameters.
                    if (!key.Contains(':'))
                    {
                        // The rename to newKey applies only to the copy.
                        var refClassInfo = ManagementClassInfo.Get(key).DeepCopy();
                        var newKey = $"{key}_{j}";
                        updatedSourceData.Add(newKey, new Dictionary<string, object?>());
                        refClassInfo.className = newKey;
                        GetCurrectSourceData(refClassInfo, sourceData, (Dictionary<string, object?>)updatedSourceData[newKey], mainClassName);
                    }
                    else
                    {
                        object? val = null;
                        if (sourceData != null && sourceData.ContainsKey(key))
                            val = sourceData[key];

                        // An attribute missing from the source is stored as null, which fails the
                        // completeness check below.
                        updatedSourceData[key] = val;
                    }
                    if (j == requiredParams.Count - 1)
                    {
                        // Runs after a group's last key: a null value or an empty nested
                        // dictionary clears the output so the next group starts fresh.
                        if (updatedSourceData.Values.Any(value => value == null || value is Dictionary<string, object> && !((Dictionary<string, object>)value).Any()))
                        {
                            updatedSourceData.Clear();
                        }
                        else
                            return;
                    }
                }

            }
        }

        

        #region Resume

        /// <summary>
        /// Serializes the current state, which Prepare builds, as JSON.
        /// </summary>
        public override string GetTaskState()
        {
            return state.GetUpdatedState().ToJsonString();
        }
        /// <summary>
        /// Restores the saved state, then re-runs Initialize to rebuild actionsToPerform and
        /// requiredProps. It enters the saved product and user contexts and rebuilds the
        /// ManagementTaskContext from the saved ids and output values, always with the WebTask
        /// type. It writes a Resumed audit entry and calls Start with isResumed set, so Start adds
        /// no new audit entry. Start's Prepare reinitializes the data source and replaces state.
        /// </summary>
        public override void Resume(string taskState)
        {
            state = taskState.DeserializeFromJson<ManagementActionInitializationState>();
            isResumed = true;
            reportId = state.reportId;
            actionId = state.actionId;
            inputDataSource = new InputDataSource(state.inputDataSourceState);

            updateDataReceived = state.updateDataReceived;
            Initialize(actionId, state.updateDataReceived);
            var tempTask = TaskContext.GetCurrent();

            try
            {
                using (MicroserviceContext.ForProduct(state.mgmtTaskContext.productId))
                {
                    using (DelegationContext.User(state.mgmtTaskContext.initiatorId))
                    {
                        using (var tempContext = new ManagementTaskContext(actionId, state.mgmtTaskContext.taskDetailId, state.mgmtTaskContext.executionId, state.mgmtTaskContext.subTaskId, state.mgmtTaskContext.sequenceId, state.mgmtTaskContext.outputParamValues, 0))
                        {
                            tempContext.SetAuditDetails(state.mgmtTaskContext.moduleId, state.mgmtTaskContext.auditId, state.mgmtTaskContext.initiatorId);
                            tempContext.SetCpiDetails((int)ManagementTaskTypes.WebTask,ConfigurationProfile.ConfigurationProfileType.Unspecified, state.reportId);
                            var audit = AccountAuditTracker.AddManagementTaskAudit(state.mgmtTaskContext.initiatorId, state.mgmtTaskContext.moduleId, inputDataSource.totalItems>1 ? SubModulesEnum.BulkManagementTask : SubModulesEnum.ManagementTask, Zalmevan.Configurations.Enums.ActionName.ResumedAction, DateTime.UtcNow, inputDataSource.totalItems, actionId, tempTask.taskName, $"Resumed the execution of {tempTask.taskName}");
                            var reportConfig = ReportConfigCache.Get(reportId);
                            var startMethod = StartMethod.MakeGenericMethod(reportConfig.classType);
                            startMethod.Invoke(this, null);
                            ManagementTaskProgress.CompleteTask(false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                tempTask.UpdateStatus(TaskStatus.Interrupted);
                // Any failure, including a TargetInvocationException from the reflected Start,
                // marks the task Interrupted and finishes it as unsuccessful.
                tempTask.Finish(new TaskResult(false, ((ManagementTaskProgress)tempTask.progressInfo.info).CompleteProgress()));
            }

        }

        #endregion Resume


        #region License
        /// <summary>
        /// App functions always pass. Other functions must be licensed as management-function
        /// product items; a failure is logged and returns false.
        /// </summary>
        public static bool HasValidLicenseForMgmtAction(int actionId)
        {
            var functionInfo = ManagementFunctionInfo.Get(actionId);

            if (functionInfo != null && functionInfo.isAppFunction)
            {
                return true;
            }
            if (LicenseManagement.CheckIsProductItemAllowed(actionId, (int)Zalmevan.ProductCore.Essentials.ReportBoard.BoardItemType.MANAGEMENT_FUNCTION))
                return true;
            Log.Error($"Action ID '{actionId}/{functionInfo?.functionName}' does not have the required license to execute.");
            return false;
        }
        #endregion License

        
        /// <summary>
        /// Removes each listed key from toUpdate; keys that are absent are ignored by
        /// Dictionary.Remove.
        /// </summary>
        private void RemoveRequiredPropertyIfCreate<T>(List<string> requiredParamList) where T : class
        {
            requiredParamList.ForEach(key => toUpdate.Remove(key));
        }

        
    }
}

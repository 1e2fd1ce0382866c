/*
 * Tracks named dependencies between workflow steps and holds back dependent work until every
 * dependency it waits on has been verified. During a run, an instance collects origins through
 * Add, links dependents to them through Verify, and Persist writes both kinds to the database and
 * then clears its maps. The static TryResolvingDependency pass reloads every stored row into
 * static caches and runs each due origin's registered verify method by reflection. It deletes
 * verified origins, executes any dependent whose origins are all gone, and schedules itself again
 * for the earliest pending trigger time. A label must be registered with Register before the pass
 * can verify origins that carry it.
 */
using System.Reflection;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;


namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency
{
    /// <summary>
    /// Instance members collect the dependencies of one run; static members hold the label registry
    /// and the caches rebuilt on each resolving pass, which every instance and every scheduled run
    /// shares.
    /// </summary>
    public class DependencyTracker
    {
        /// <summary>
        /// Item limit passed to the execution progress when a resolved dependent is executed.
        /// </summary>
        private static readonly int maxItemToShowInProgress = 5;
        /// <summary>
        /// Origins added in this run, keyed by full dependency name; Persist writes only those that
        /// gained at least one dependent.
        /// </summary>
        private Dictionary<string, DependencyInfo> dependencyOrgin = new Dictionary<string, DependencyInfo>();
        /// <summary>
        /// Dependents keyed by dependent id, then by "sequenceId|subSequenceId", so a dependent
        /// waiting on several origins at one position is stored once.
        /// </summary>
        private Dictionary<string, Dictionary<string, DependencyInfo>> dependentMap = new Dictionary<string, Dictionary<string, DependencyInfo>>();
        /// <summary>
        /// For each origin name, the dependent position keys linked to it by Verify; Add creates
        /// the entry, and Verify's indexer relies on it existing.
        /// </summary>
        private Dictionary<string, List<string>> depentOrginMap = new Dictionary<string, List<string>>();
        /// <summary>
        /// Full dependency names grouped by the segment after their last dot; Persist does not
        /// clear it.
        /// </summary>
        private Dictionary<string, List<string>> provisionedDependencyNodes = new Dictionary<string, List<string>>();
        /// <summary>
        /// Static executor rebuilt by ProcessPickedItem for the picked item's workflow and then
        /// used by ExecuteResolvedNode, so that method only works after ProcessPickedItem has set
        /// it up for the same workflow.
        /// </summary>
        private static Workflow.WorkflowExecutor workflowExecutor;

        /// <summary>
        /// Process-wide registry of dependency labels and their verify functions, keyed by the
        /// label that comes before the first dot of a dependency name.
        /// </summary>
        private static Dictionary<string, DependencyLabelConfig> DependencyLabelConfigs = new Dictionary<string, DependencyLabelConfig>();
        /// <summary>
        /// Origin rows from the last load, nested as workflowId, executionId, subTaskId, then
        /// dependency name; resolved origins are removed from it, and that removal is how
        /// dependents learn they are free.
        /// </summary>
        private static Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, DependencyInfo>>>> AllDependencyOrginCache = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, DependencyInfo>>>>();
        /// <summary>
        /// One representative origin per workflow, execution and sub-task, so each sub-task is
        /// processed once per pass.
        /// </summary>
        private static List<DependencyInfo> AllDependencyOrginInfo = new List<DependencyInfo>();
        /// <summary>
        /// Dependent rows from the last load, nested as workflowId, executionId, subTaskId, the
        /// dependent's own name, sequenceId and subSequenceId.
        /// </summary>
        private static Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>>>> nonMainSourceNodes = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>>>>();

        /// <summary>
        /// Adds a label with its verify function ("Class.Method") and timing value; Dictionary.Add
        /// throws on a name that is already registered, so each label can be registered only once
        /// per process.
        /// </summary>
        public static void Register(string dependencyName, string verifyFunction, int timeToVerify)
        {
            var dependencyLabel = new DependencyLabelConfig(dependencyName, verifyFunction, timeToVerify);
            DependencyLabelConfigs.Add(dependencyName, dependencyLabel);


        }
        /// <summary>
        /// Looks up the label by the part before the first dot, so "Label.17" resolves to the entry
        /// for "Label"; returns null when no such label is registered.
        /// </summary>
        public static DependencyLabelConfig GetDependency(string dependencyName = "")
        {
            if (DependencyLabelConfigs.ContainsKey(dependencyName.Split('.')[0]))
            {
                return DependencyLabelConfigs[dependencyName.Split('.')[0]];
            }
            else return null;
        }
        /// <summary>
        /// Records an origin for this run; a repeated name is ignored and keeps the first data. The
        /// name is also indexed by its last dotted segment, e.g. "a.b.42" is listed under "42".
        /// </summary>
        public void Add(string dependencyName, string function, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            if (dependencyOrgin.ContainsKey(dependencyName)) return;
            DependencyInfo dependency = new DependencyInfo(dependencyName, function, sourceData, toUpdate, true);
            dependencyOrgin.Add(dependencyName, dependency);
            depentOrginMap.Add(dependencyName, new List<string>());
            if (!provisionedDependencyNodes.ContainsKey(dependencyName.Split(".").Last()))
            {
                provisionedDependencyNodes.Add(dependencyName.Split(".").Last(), new List<string>());
            }
            provisionedDependencyNodes[dependencyName.Split(".").Last()].Add(dependencyName);

        }
        /// <summary>
        /// True only for origins added to this instance since its last Persist.
        /// </summary>
        public bool VerifyPresence(string dependencyName)
        {
            if (dependencyOrgin.ContainsKey(dependencyName))
            {
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Returns the live list of full names stored under that last segment, or a new empty list
        /// when none exist.
        /// </summary>
        public List<string> getDependencyOrigin(string nodeId)
        {
            if (provisionedDependencyNodes.ContainsKey(nodeId))
            {
                return provisionedDependencyNodes[nodeId];
            }
            else return new List<string>();
        }

        /// <summary>
        /// Writes origins that have at least one linked dependent, then every dependent, and resets
        /// the per-run maps so the instance starts empty for the next batch.
        /// </summary>
        public void Persist()
        {
            foreach (var x in dependencyOrgin)
            {
                // Origins nobody waits on are not stored, so the resolving pass never verifies
                // them.
                if (depentOrginMap[x.Value.dependencyName].Count > 0)
                    DBService.Insert(x.Value);
            }

            foreach (var map in dependentMap.Values)
            {
                foreach (var item in map)
                {
                    DBService.Insert(item.Value, false);
                }
            }
            // Only these three maps are reset here; provisionedDependencyNodes keeps its entries.
            dependencyOrgin = new Dictionary<string, DependencyInfo>();
            dependentMap = new Dictionary<string, Dictionary<string, DependencyInfo>>();
            depentOrginMap = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// Links one dependent to every listed name that is an origin in this instance and returns
        /// whether any matched; names not added through Add are skipped.
        /// </summary>
        public bool Verify(List<string> dependencyNamesList, string dependentId, string function, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            var flag = false;
            foreach (var dependencyName in dependencyNamesList)
            {
                if (dependencyOrgin.ContainsKey(dependencyName))
                {
                    // A fresh DependencyInfo is built for each match, but only the first one built
                    // for a given position key is stored; later matches just append their name to
                    // that stored entry.
                    var d = new DependencyInfo(dependentId, function, sourceData, toUpdate, false);
                    if (!dependentMap.ContainsKey(dependentId)) dependentMap.Add(dependentId, new Dictionary<string, DependencyInfo>());
                    // Position key taken from the new entry, e.g. sequenceId 3 and subSequenceId 0
                    // give "3|0".
                    var key = d.sequenceId.ToString() + "|" + d.subSequenceId.ToString();
                    if (!dependentMap[dependentId].ContainsKey(key)) dependentMap[dependentId].Add(key, d);
                    // A name repeated in the input list is appended again, so the dependent would
                    // list it twice.
                    dependentMap[dependentId][key].dependentList.Add(dependencyName);
                    depentOrginMap[dependencyName].Add(key);
                    flag = true;
                }
            }
            if (flag)
            {
                // The current task context is told once per call, however many names matched.
                ManagementTaskContext.GetCurrentContext().AddDependency();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Runs one resolving pass over all stored dependencies and returns false only if an
        /// exception escapes the pass, which is logged.
        /// </summary>
        public static bool TryResolvingDependency()
        {
            try
            {
                Log.Info($"Resolving Dependency on {DateTime.UtcNow}");
                
                // The job id from the previous pass is kept in the cache, so any pending run is
                // cancelled before a new one is planned; this keeps at most one resolver job
                // queued through this key.
                var resolverSchedulerId = CacheManager.Get("workflow-dependency-scheduleid");
                if (resolverSchedulerId != null)
                    JobScheduler.UnscheduleJob((long)resolverSchedulerId);

                DependencyTracker dependencyTracker = new DependencyTracker();


                DateTime upcomingScheduleDate = DateTime.MinValue;

                // Rebuilds all static caches from the database, so each pass starts from stored
                // state.
                LoadDependencyOrgins();

                foreach (var dependencyInfo in AllDependencyOrginInfo)
                {
                    // Skips representatives whose origin is no longer cached, for example when an
                    // earlier item in this loop deleted the whole execution after its workflow
                    // profile was found missing.
                    if (!CheckLatestPresence(dependencyInfo))
                    {

                        continue;
                    }
                    DateTime nextScheduleDate = ProcessPickedItem(dependencyInfo);

                    // The first non-MinValue date seeds the result; after that, a date replaces it
                    // only if it lies in the future and is earlier. For example, dates of 10:00
                    // and then 09:30, both still ahead, leave 09:30.
                    if (upcomingScheduleDate == DateTime.MinValue && (nextScheduleDate > DateTime.MinValue || nextScheduleDate > DateTime.UtcNow))
                        upcomingScheduleDate = nextScheduleDate;

                    if (nextScheduleDate > DateTime.UtcNow && nextScheduleDate < upcomingScheduleDate)
                    {
                        upcomingScheduleDate = nextScheduleDate;
                    }
                }


                // MinValue means nothing is waiting on a later time, so no job is scheduled and
                // the pass runs again only when triggered from elsewhere.
                if (upcomingScheduleDate != DateTime.MinValue)
                {
                    Log.Info($"Next scheduled on {upcomingScheduleDate}");
                    var userId = DelegationContext.GetCurrentContext().userId;
                    resolverSchedulerId = JobScheduler.SetSchedule(TriggerOnScheduled, new Dictionary<string, object>(), upcomingScheduleDate);
                    // Stores the new job id so the next pass can cancel it.
                    CacheManager.Put("workflow-dependency-scheduleid", resolverSchedulerId, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }


        }
        /// <summary>
        /// Clears the three static caches and fills them from every DependencyInfo row; the empty
        /// conjunction applies no filter. Rows are ordered by execution, sub-task, sequence and
        /// sub-sequence.
        /// </summary>
        private static void LoadDependencyOrgins()
        {
            nonMainSourceNodes = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>>>>();
            AllDependencyOrginCache = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<string, DependencyInfo>>>>();
            AllDependencyOrginInfo = new List<DependencyInfo>();
            var queryRestrictions = new Conjunction();
            var sortingQuery = new List<Order>
            {
                Order.Asc("executionId"),
                Order.Asc("subTaskId"),
                Order.Asc("sequenceId"),
                Order.Asc("subSequenceId")
            };

            List<DependencyInfo> allDependencyOrginInfo = DBService.FetchDatabaseItems<DependencyInfo>(queryRestrictions, sortingQuery)?.ToList();
            foreach (var dependencyInfo in allDependencyOrginInfo)
            {

                // Origins go into AllDependencyOrginCache and dependents into nonMainSourceNodes.
                if (dependencyInfo.isMainSource == true)
                {
                    if (!AllDependencyOrginCache.ContainsKey(dependencyInfo.workflowId)) AllDependencyOrginCache.Add(dependencyInfo.workflowId, new Dictionary<int, Dictionary<int, Dictionary<string, DependencyInfo>>>());
                    if (!AllDependencyOrginCache[dependencyInfo.workflowId].ContainsKey(dependencyInfo.executionId)) AllDependencyOrginCache[dependencyInfo.workflowId].Add(dependencyInfo.executionId, new Dictionary<int, Dictionary<string, DependencyInfo>>());
                    // The first origin seen for a new workflow, execution and sub-task becomes
                    // that sub-task's representative in AllDependencyOrginInfo.
                    if (!AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId].ContainsKey(dependencyInfo.subTaskId))
                    {
                        AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId].Add(dependencyInfo.subTaskId, new Dictionary<string, DependencyInfo>());
                        AllDependencyOrginInfo.Add(dependencyInfo);
                    }

                    if (!AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].ContainsKey(dependencyInfo.dependencyName)) AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Add(dependencyInfo.dependencyName, new DependencyInfo());
                    // Tags the stored time as UTC without shifting its value, matching the UTC
                    // clock used in the due checks.
                    dependencyInfo.triggerAfter =  DateTime.SpecifyKind(dependencyInfo.triggerAfter, DateTimeKind.Utc);
                    // The placeholder added above is overwritten, so a duplicate row at the same
                    // key leaves the later row in the cache.
                    AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName] = dependencyInfo;
                }
                else
                {
                    if (!nonMainSourceNodes.ContainsKey(dependencyInfo.workflowId)) nonMainSourceNodes.Add(dependencyInfo.workflowId, new Dictionary<int, Dictionary<int, Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>>>());
                    if (!nonMainSourceNodes[dependencyInfo.workflowId].ContainsKey(dependencyInfo.executionId)) nonMainSourceNodes[dependencyInfo.workflowId].Add(dependencyInfo.executionId, new Dictionary<int, Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>>());
                    if (!nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId].ContainsKey(dependencyInfo.subTaskId)) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId].Add(dependencyInfo.subTaskId, new Dictionary<string, Dictionary<int, Dictionary<int, DependencyInfo>>>());
                    if (!nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].ContainsKey(dependencyInfo.dependencyName)) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Add(dependencyInfo.dependencyName, new Dictionary<int, Dictionary<int, DependencyInfo>>());
                    if (!nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName].ContainsKey(dependencyInfo.sequenceId)) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName].Add(dependencyInfo.sequenceId, new Dictionary<int, DependencyInfo>());
                    if (!nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName][dependencyInfo.sequenceId].ContainsKey(dependencyInfo.subSequenceId)) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName][dependencyInfo.sequenceId].Add(dependencyInfo.subSequenceId, new DependencyInfo());

                    // As with origins, a later row at the same position replaces an earlier one.
                    nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName][dependencyInfo.sequenceId][dependencyInfo.subSequenceId] = dependencyInfo;
                }
            }
        }
        /// <summary>
        /// Job callback handed to JobScheduler; it ignores its parameters and reports true whatever
        /// the pass returns.
        /// </summary>
        public static object TriggerOnScheduled(Dictionary<string, object> paramsData)
        {
            Log.Info($"Triggered TryResolvingDependency() on {DateTime.UtcNow}");
            TryResolvingDependency();
            return true;
        }

        /// <summary>
        /// Verifies every origin of the item's sub-task, then executes the dependents of that
        /// sub-task that are now free. Returns the earliest trigger time among origins still
        /// unresolved, or MinValue if none.
        /// </summary>
        public static DateTime ProcessPickedItem(DependencyInfo dependencyInfo)
        {
            DateTime nextScheduleDate = DateTime.MinValue;
            if (CheckLatestPresence(dependencyInfo))
            {
                // This is the live cache dictionary rather than a copy, so origins that Resolver
                // removes also disappear from later lookups in this method.
                var allDependencies = GetSpecificDependencies(dependencyInfo);
                foreach (var dependency in allDependencies)
                {
                    dependency.Value.triggerAfter = DateTime.SpecifyKind(dependency.Value.triggerAfter, DateTimeKind.Utc);
                    bool isDependencyResolved = Resolver(dependency.Value);
                    // The first unresolved origin with a set trigger time seeds the result; later
                    // unresolved origins with an earlier time replace it. For example, pending
                    // times of 12:00 and 11:00 return 11:00.
                    if (!isDependencyResolved && nextScheduleDate == DateTime.MinValue && (dependency.Value.triggerAfter > DateTime.MinValue || dependency.Value.triggerAfter > DateTime.UtcNow))
                        nextScheduleDate = dependency.Value.triggerAfter;

                    if (!isDependencyResolved && nextScheduleDate > dependency.Value.triggerAfter)
                        nextScheduleDate = dependency.Value.triggerAfter;

                }
                // The task detail supplies the service and the executing user, so the verification
                // and the dependent execution below run under that product and that user's
                // delegation.
                var taskDetail = DBService.FetchDatabaseFirstItem<TaskDetail>(Restrictions.Eq("executionId", dependencyInfo.taskDetailId));
                var serviceId = taskDetail.serviceId;
                using (MicroserviceContext.ForProduct(serviceId))
                using (DelegationContext.User(taskDetail.executor))
                {
                    if(dependencyInfo.workflowId!=0){

                        WorkflowProfile workflowProfile = ConfigurationProfileInfo.Get<WorkflowProfile>(dependencyInfo.workflowId);
                        // A workflow whose profile can no longer be loaded has every stored row of
                        // this execution removed, and nothing is scheduled for it.
                        if(workflowProfile==null) {
                            DeleteAllDependentItem(dependencyInfo);
                            return DateTime.MinValue;
                        }
                        workflowProfile.Validate();
                        // Replaces the shared static executor that ExecuteResolvedNode uses for
                        // the dependents below.
                        workflowExecutor = new WorkflowExecutor(workflowProfile);

                    }
                    

                    Dictionary<string, Dictionary<string, ActionUnit.ContextParam>> setOfDependentList = new Dictionary<string, Dictionary<string, ActionUnit.ContextParam>>();

                    // Indexes straight into the dependent cache for this sub-task, so that entry
                    // must have been loaded for this call to proceed.
                    foreach (var dependencyNodes in nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Values)   //dependencyName
                    {
                        foreach (var sequenceNodes in dependencyNodes.Values) //sequenceId
                        {
                            foreach (var dependent in sequenceNodes) //subsequenceId
                            {
                                var data = dependent.Value;
                                var status = CheckOringDependency(data);
                                // Function names with a dot run as "Class.Method" through
                                // FunctionManager; names without a dot run as workflow nodes,
                                // which needs a workflow id. A dotless name with workflow id 0
                                // matches neither branch, so that dependent waits.
                                if (status && dependencyInfo.workflowId != 0 && !data.function.Contains('.')) ExecuteResolvedNode(data);
                                else if (status && data.function.Contains('.')) ExecuteResolvedFunction(data);

                            }
                        }

                    }
                    
                }
            }
            return nextScheduleDate;
        }


        /// <summary>
        /// A dependent is free only when none of the origin names it lists remain in the origin
        /// cache; an empty list counts as free.
        /// </summary>
        private static bool CheckOringDependency(DependencyInfo dependent)
        {
            foreach (string dependecyName in dependent.dependentList)
            {
                // The four-argument lookup returns null, after logging, when the key path is
                // missing, and a missing entry is what marks an origin as resolved.
                bool status = GetDependency(dependent.workflowId, dependent.executionId, dependent.subTaskId, dependecyName) == null;
                if (!status) return false;
            }
            return true;

        }
        /// <summary>
        /// Resumes the workflow at the dependent's node with its saved source data under a task
        /// context that matches the dependent's coordinates, then deletes the dependent's row and
        /// cache entry.
        /// </summary>
        private static void ExecuteResolvedNode(DependencyInfo item)
        {
            var taskDetail = DBService.FetchDatabaseItems<TaskDetail>(Restrictions.Eq("executionId", item.taskDetailId)).Select(x => x.taskId).ToList();
            // Only the first task id found for the task detail is used.
            using (TaskContext.SetTaskContext<ManagementActionTask>(taskDetail[0]))
            using (new ManagementTaskContext(item.workflowId, item.taskDetailId, item.executionId, item.subTaskId, item.sequenceId, item.subSequenceId, new Dictionary<string, object>(), 0))
            {
                ManagementTaskContext ctx = ManagementTaskContext.GetCurrentContext();
                ctx.executionProgress.SetItemLimit(maxItemToShowInProgress);
                FunctionManager functionManager = new FunctionManager();
                var source = item.sourceData.DeserializeFromJson<Dictionary<string, object>>();
                var toUpdate = item.toUpdate.DeserializeFromJson<Dictionary<string, object>>();
                // The shared executor gets this dependent's item data, which is why it must
                // already have been built for the same workflow.
                workflowExecutor.itemData = source;

                // Continues the workflow from the stored function against the node of the current
                // execution log.
                workflowExecutor.DependencyExecute(item.function, ctx.GetCurrentExecutionLog().nodeId);

                ctx.CompleteDependency();
                functionManager.FinalExecute();
                ctx.executionProgress.CompleteProgress();
                ManagementTaskProgress.CompleteTask();

            }
            // Runs after the contexts are disposed, so the dependent is removed once its execution
            // block has finished.
            DeleteDependentItem(item);


        }
        /// <summary>
        /// Same sequence as ExecuteResolvedNode, but runs the stored "Class.Method" function with
        /// both the saved source and update data instead of resuming a workflow.
        /// </summary>
        private static void ExecuteResolvedFunction(DependencyInfo item)
        {
            var taskDetail = DBService.FetchDatabaseItems<TaskDetail>(Restrictions.Eq("executionId", item.taskDetailId)).Select(x => x.taskId).ToList();
            using (TaskContext.SetTaskContext<ManagementActionTask>(taskDetail[0]))
            using (new ManagementTaskContext(item.workflowId, item.taskDetailId, item.executionId, item.subTaskId, item.sequenceId, item.subSequenceId, new Dictionary<string, object>(), 0))
            {
                ManagementTaskContext ctx = ManagementTaskContext.GetCurrentContext();
                ctx.executionProgress.SetItemLimit(maxItemToShowInProgress);
                FunctionManager functionManager = new FunctionManager();
                var source = item.sourceData.DeserializeFromJson<Dictionary<string, object>>();
                var toUpdate = item.toUpdate.DeserializeFromJson<Dictionary<string, object>>();
                functionManager.Execute(item.function, source, toUpdate);

                ctx.CompleteDependency();
                functionManager.FinalExecute();
                ctx.executionProgress.CompleteProgress();
                ManagementTaskProgress.CompleteTask();

            }
            DeleteDependentItem(item);

        }
        /// <summary>
        /// Removes every stored row of the execution, both origins and dependents, and drops that
        /// execution's branch from the origin cache.
        /// </summary>
        private static void DeleteAllDependentItem(DependencyInfo orginDependencyInfo)
        {
            var queryRestrictions = new Conjunction();
            queryRestrictions.Add(Restrictions.Eq("workflowId", orginDependencyInfo.workflowId));
            queryRestrictions.Add(Restrictions.Eq("executionId", orginDependencyInfo.executionId));
            DBService.DeleteDatabaseItems<DependencyInfo>(queryRestrictions);
            DeleteExecutionDependencieInCache(orginDependencyInfo);
            Log.Info($"Removed all dependentInfo:{orginDependencyInfo.dependencyName}:{orginDependencyInfo.workflowId} :{orginDependencyInfo.executionId}");
        }

        /// <summary>
        /// Removes only the dependent rows at this exact position, then prunes the matching entry
        /// from the dependent cache.
        /// </summary>
        private static void DeleteDependentItem(DependencyInfo dependencyInfo)
        {
            var queryRestrictions = new Conjunction();
            queryRestrictions.Add(Restrictions.Eq("workflowId", dependencyInfo.workflowId));
            queryRestrictions.Add(Restrictions.Eq("executionId", dependencyInfo.executionId));
            queryRestrictions.Add(Restrictions.Eq("subTaskId", dependencyInfo.subTaskId));
            queryRestrictions.Add(Restrictions.Eq("sequenceId", dependencyInfo.sequenceId));
            queryRestrictions.Add(Restrictions.Eq("subSequenceId", dependencyInfo.subSequenceId));
            queryRestrictions.Add(Restrictions.Eq("isMainSource", false));
            DBService.DeleteDatabaseItems<DependencyInfo>(queryRestrictions);
            DeleteNonMainSourceDependentItemInCache(dependencyInfo);
            Log.Info("Removed dependentInfo:" + dependencyInfo.dependencyName + " ");
        }

        /// <summary>
        /// Walks a context parameter tree depth-first and collects
        /// "&lt;dependencyToBeGenerated&gt;.&lt;nodeId&gt;" for each node whose function produces
        /// one of the given dependency names; the first node found for a name is kept. Parameters
        /// whose key contains ':' are not descended into, and the same dictionary passed in is
        /// returned.
        /// </summary>
        private static Dictionary<string, ActionUnit.ContextParam> GetDependentList(ActionUnit.ContextParam contextParams, List<string> dependencyId, Dictionary<string, ActionUnit.ContextParam> nodeBasedDependency)
        {
            var functionInfo = ManagementFunctionInfo.Get(contextParams.functionId);
            if (!functionInfo.dependencyToBeGenerated.IsNullOrEmpty() && dependencyId.Contains(functionInfo.dependencyToBeGenerated))
            {
                var nodeId = contextParams.nodeId.ToString();
                string dependencyName = functionInfo.dependencyToBeGenerated + "." + nodeId;
                if (!nodeBasedDependency.ContainsKey(dependencyName)) nodeBasedDependency.Add(dependencyName, contextParams);

            }

            for (var i = 0; i < contextParams.paramsList.Count; i++)
            {
                KeyValuePair<string, object> currentParam = contextParams.paramsList.ElementAt(i);
                if (!currentParam.Key.Contains(':'))
                {

                    // Each nested parameter value is round-tripped through JSON to read it as a
                    // ContextParam before recursing.
                    ActionUnit.ContextParam displayParams = Newtonsoft.Json.JsonConvert.DeserializeObject<ActionUnit.ContextParam>(currentParam.Value.ToJsonString());
                    GetDependentList(displayParams, dependencyId, nodeBasedDependency);

                }

            }
            return nodeBasedDependency;
        }

        /// <summary>
        /// Decides whether one origin is satisfied. It returns true when the sub-task has no
        /// origins left, or when the label's verify method returns a non-null value. It returns
        /// false while the trigger time is still ahead, when the method returns null, or when an
        /// exception escapes.
        /// </summary>
        private static bool Resolver(DependencyInfo dependencyInfo)
        {
            try
            {
                var dependency = GetDependency(dependencyInfo.dependencyName);
                var dependencycount = GetDependencyCount(dependencyInfo);
                // A count of zero counts as resolved and triggers the delete at once.
                if (dependencycount == 0)
                {
                    DeleteDependencies(dependencyInfo);
                    return true;
                }
                // Not due yet; the caller uses triggerAfter to plan the next pass.
                if (dependencyInfo.triggerAfter >= DateTime.UtcNow)
                {
                    return false;
                }

                object verifier = null;

                using (new ManagementTaskContext(dependencyInfo.workflowId, dependencyInfo.taskDetailId, dependencyInfo.executionId, dependencyInfo.subTaskId, dependencyInfo.sequenceId, new Dictionary<string, object>(), 0))
                {
                    var source = dependencyInfo.sourceData.DeserializeFromJson<Dictionary<string, object>>();
                    var toUpdate = dependencyInfo.toUpdate.DeserializeFromJson<Dictionary<string, object>>();

                    FunctionManager functionManager = new FunctionManager();

                    // The verify function is expected as "Class.Method": the first part selects
                    // the class info and the second the public instance method.
                    var splittedValue = dependency.verifyFunction.Split('.');

                    var classInfo = ManagementClassInfo.Get(splittedValue[0]);
                    object classRef = functionManager.GetClassObjectReference(classInfo, source, toUpdate);
                    
                    var functionInfo = ManagementFunctionInfo.Get(dependency.verifyFunction);
                    // Without function info the method is invoked with no arguments.
                    List<object> paramValue = functionInfo != null? functionManager.GetMethodParams(functionInfo, source, toUpdate) : null;

                    var method = ManagementClassInfo.Get(splittedValue[0]).classRef.GetMethod(splittedValue[1], BindingFlags.Instance | BindingFlags.Public);

                    try
                    {
                        verifier = method.Invoke(classRef, paramValue?.ToArray());
                    }
                    catch (Exception ex)
                    {
                        // A throwing verify method sets verifier to a non-null string, so the
                        // origin is treated as resolved and deleted below.
                        verifier = "error";
                        Log.Error("Resolved source with error", ex);
                    }

                }
                // Any non-null return counts as success; the origin's row and cache entry are
                // removed, which frees dependents that wait only on it.
                if (verifier != null)
                {
                    DeleteDependencies(dependencyInfo);
                    Log.Info("Dependencies Resolver", dependencyInfo.dependencyName, dependencyInfo.executionId);
                    return true;
                }

                return false;


            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception thrown while resolve dependency");

                return false;

            }

        }

        /// <summary>
        /// Returns the cached origins of the item's sub-task, or an empty dictionary after logging
        /// when the key path is missing.
        /// </summary>
        private static Dictionary<string, DependencyInfo> GetSpecificDependencies(DependencyInfo dependencyInfo)
        {
            try
            {
                Dictionary<string, DependencyInfo> dependencyData = AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId];
                return dependencyData;
            }
            catch (Exception e)
            {
                Log.Error("No specified value are there", e);
                return new Dictionary<string, DependencyInfo>();

            }
        }
        /// <summary>
        /// Returns the cached origin at the given key path, or null after logging when any level is
        /// missing.
        /// </summary>
        private static DependencyInfo GetDependency(int workflowId, int executionId, int itemId, string dependencyName)
        {
            try
            {
                DependencyInfo dependencyData = AllDependencyOrginCache[workflowId][executionId][itemId][dependencyName];
                return dependencyData;
            }
            catch (Exception e)
            {
                Log.Error("No specified value are there", e);
                return null;
            }
        }
        /// <summary>
        /// True while the origin is still in the cache; a missing key at any level gives false.
        /// </summary>
        private static bool CheckLatestPresence(DependencyInfo dependencyInfo)
        {
            try
            {
                return AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Drops the whole execution branch; returns true also when there was nothing to remove.
        /// </summary>
        private static bool DeleteExecutionDependencieInCache(DependencyInfo dependencyInfo)
        {
            try
            {
                if (AllDependencyOrginCache.ContainsKey(dependencyInfo.workflowId) && AllDependencyOrginCache[dependencyInfo.workflowId].ContainsKey(dependencyInfo.executionId))
                    return AllDependencyOrginCache[dependencyInfo.workflowId].Remove(dependencyInfo.executionId);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Removes one origin name from its sub-task; returns false when the key path is missing.
        /// </summary>
        private static bool DeleteDependencieInCache(DependencyInfo dependencyInfo)
        {
            try
            {
                return AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Remove(dependencyInfo.dependencyName);

            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the stored origin rows of this name in the sub-task, then its cache entry, which
        /// is the step that unblocks waiting dependents.
        /// </summary>
        private static void DeleteDependencies(DependencyInfo dependencyInfo)
        {
            var queryRestrictions = new Conjunction();
            queryRestrictions.Add(Restrictions.Eq("workflowId", dependencyInfo.workflowId));
            queryRestrictions.Add(Restrictions.Eq("executionId", dependencyInfo.executionId));
            queryRestrictions.Add(Restrictions.Eq("dependencyName", dependencyInfo.dependencyName));
            queryRestrictions.Add(Restrictions.Eq("subTaskId", dependencyInfo.subTaskId));
            queryRestrictions.Add(Restrictions.Eq("isMainSource", true));
            DBService.DeleteDatabaseItems<DependencyInfo>(queryRestrictions);
            DeleteDependencieInCache(dependencyInfo);
            Log.Info("Removed dependencyInfo:" + dependencyInfo.dependencyName + " ");
        }
        /// <summary>
        /// Removes the dependent entry, then prunes each level left empty, upward to the execution;
        /// the workflow-level entry is kept. Exceptions from missing keys are logged and swallowed.
        /// </summary>
        private static void DeleteNonMainSourceDependentItemInCache(DependencyInfo dependencyInfo)
        {
            try
            {
                nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName][dependencyInfo.sequenceId].Remove(dependencyInfo.subSequenceId);
                if (nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName][dependencyInfo.sequenceId].Count == 0) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName].Remove(dependencyInfo.sequenceId);
                if (nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId][dependencyInfo.dependencyName].Count == 0) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Remove(dependencyInfo.dependencyName);
                if (nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Count == 0) nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId].Remove(dependencyInfo.subTaskId);
                if (nonMainSourceNodes[dependencyInfo.workflowId][dependencyInfo.executionId].Count == 0) nonMainSourceNodes[dependencyInfo.workflowId].Remove(dependencyInfo.executionId);

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Number of origins still cached for the item's sub-task; throws if that key path is
        /// missing, which Resolver catches.
        /// </summary>
        private static int GetDependencyCount(DependencyInfo dependencyInfo)
        {
            return AllDependencyOrginCache[dependencyInfo.workflowId][dependencyInfo.executionId][dependencyInfo.subTaskId].Count;
        }

    }
}

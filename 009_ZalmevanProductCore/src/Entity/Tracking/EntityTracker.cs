/*
 * Keeps the stored records of tracked monitoring entities of type M in step with the management
 * profile rules for a scope. Each run first un-tracks items that no longer match any include rule,
 * then adds or refreshes the items the rules now select. Runs start from SyncFor, ExecuteRule,
 * ExecuteByProfile or Clear. Each run is registered as a task keyed by the profile's hash, so a
 * second run for the same profile returns false while the first is RUNNING. Where M is known only
 * at runtime, the generic workers are reached through cached MethodInfo objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public static class EntityTracker
    {
        /// <summary>
        /// Chooses when management actions run. When false, Include runs the pending actions right
        /// after each qualifying entity is saved. When true, it collects rows and flushes them
        /// every _maxEntitiesCountToStoreInCacheToDoMgmtActions items, then flushes the remainder
        /// after the loop.
        /// </summary>
        private static bool _doMgmtActionsInBulk = false;

        /// <summary>
        /// Flush size for bulk mode. Include flushes when the running item counter is a multiple of
        /// this value, so with 100 it flushes at the 100th, 200th and later items. Leftover rows,
        /// such as the 50 after the 250th item, wait for the final flush.
        /// </summary>
        private static int _maxEntitiesCountToStoreInCacheToDoMgmtActions = 100;

        /// <summary>
        /// Maps each monitoring entity type to one validator. ValidateToExclude calls that
        /// validator with the items a rule change would un-track. It returns a pass flag and a
        /// message.
        /// </summary>
        private static Dictionary<Type, Func<IEnumerable<object>, (bool, string)>> _excludeValidators
            = new Dictionary<Type, Func<IEnumerable<object>, (bool, string)>>();

        /// <summary>
        /// Registers the exclude validator for M. Dictionary.Add throws ArgumentException if M
        /// already has one, so each type can be registered only once for the life of the process.
        /// </summary>
        public static void RegisterValidator<M>(Func<IEnumerable<object>, (bool, string)> validator)
            where M : class, IMonitoringEntity
        {
            _excludeValidators.Add(typeof(M), validator);
        }

        /// <summary>
        /// Task type name used together with a profile's hash code to identify the TaskInfo of one
        /// tracking run. Both IsAlreadyRunning and ExecuteByProfile&lt;M&gt; build the same key, so
        /// they refer to the same task.
        /// </summary>
        public static readonly string taskType = typeof(EntityTrackingJob).Name;

        /// <summary>
        /// Sync for only the profiles associated to the monitoring entity class.
        /// </summary>
        /// <typeparam name="M">Monitoring Entity class</typeparam>
        /// <returns></returns>
        public static bool SyncFor<M>(bool updateClients = false) where M : class, IMonitoringEntity, new()
        {
            // Runs every stored profile whose config id matches M's config, one after another.
            // Management mode is off for these runs.
            Log.Info("Starting sync for: " + typeof(M).Name);
            var startTime = DateTime.Now;
            var result = true;
            foreach (var profile in DBService.FetchDatabaseItems<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(
                p => p.monitoringEntityConfigId == MonitoringEntityConfig.Get<M>().Id)))
            {
                // The compound & evaluates its right side every time, so one failing profile makes
                // the result false but does not stop the remaining profiles from running.
                result &= ExecuteByProfile<M>(profile,
                    byMgmt: false, updateClients: updateClients);
            }
            Log.Info($"Time taken to complete sync for: {typeof(M).Name} => {DateTime.Now - startTime}");
            return result;
        }

        /// <summary>
        /// Execute the rule for given set of rules on given MonitoringEntity Class. 
        /// </summary>
        /// <typeparam name="M">Monitoring Entity class</typeparam>
        /// <param name="scopeType">Scope Type</param>
        /// <param name="scopeId">Scope Id</param>
        /// <returns></returns>
        public static bool ExecuteRule<M>(int scopeType, int scopeId, Action<M> preparer = null, bool byMgmt = false)
            where M : class, IMonitoringEntity, new()
        {
            // Stays false when no profile matches the scope pair and M's config. In that case
            // nothing is executed.
            var result = false;
            var profile = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(
                        p => p.ScopeType == scopeType && p.ScopeId == scopeId && p.monitoringEntityConfigId == MonitoringEntityConfig.Get<M>().Id));
            if (profile != null)
            {
                // Clients are always told to update on this path, unlike SyncFor where the caller
                // decides.
                result = ExecuteByProfile<M>(profile, preparer, byMgmt, updateClients: true);
            }
            return result;
        }

        internal static bool IsAlreadyRunning(EntityTrackingProfileInfo profile)
        {
            // A profile counts as running only while its task's status is RUNNING. The lookup uses
            // the same taskType and hash key that ExecuteByProfile<M> uses when it starts the
            // task.
            var isRunning = TaskInfo.Get(taskType, profile.GetHashCode()).runStatus == TaskRunStatus.RUNNING;
            if (isRunning)
            {
                Log.Info($"Entity tracking is already running for {profile.monitoringEntityConfigId}|{profile.ScopeType}|{profile.ScopeId}");
            }
            return isRunning;
        }

        public static bool ExecuteByProfile(EntityTrackingProfileInfo profile, object preparer = null, bool byMgmt = false, bool updateClients = false)
        {
            // Closes the private generic ExecuteByProfile<M> over the profile's
            // MonitoringEntityType and calls it. The preparer is passed as a plain object, so it
            // must be null or an Action of that exact entity type for the invocation to bind.
            return (bool)GenericUtil.InvokeGenericMethod(ExecuteByProfileMethodInfo, profile.MonitoringEntityType, null,
                new object[] { profile, preparer, byMgmt, updateClients });
        }

        /// <summary>
        /// The NonPublic|Static flags leave out the public non-generic overload of the same name.
        /// This lookup therefore finds only the private generic worker.
        /// </summary>
        private static MethodInfo ExecuteByProfileMethodInfo = typeof(EntityTracker).GetMethod(nameof(ExecuteByProfile), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Runs one tracking pass for a profile. The steps are: refuse if already running, start
        /// the task, exclude, include, finish the task, recompute statistics, and then possibly
        /// queue initial sync jobs. Returns false for a null profile, when a run is already in
        /// progress, or when either phase fails.
        /// </summary>
        private static bool ExecuteByProfile<M>(EntityTrackingProfileInfo profile, Action<M> preparer = null, bool byMgmt = false, bool updateClients = false)
            where M : class, IMonitoringEntity, new()
        {
            var result = false;
            if (profile != null)
            {
                if (IsAlreadyRunning(profile))
                {
                    return false;
                }
                Log.Info($"Starting Execution => MonitoringEntityModel:{typeof(M).FullName} | ScopeType:{profile.ScopeType} | ScopeId:{profile.ScopeId}");
                var startTime = DateTime.Now;
                var isNewEntityAdded = false;
                // The task is tied to the current delegation user. Start comes before any data
                // work, so IsAlreadyRunning reports RUNNING for the whole pass.
                var taskInfo = TaskInfo.Get(taskType, profile.GetHashCode())
                    .PrepareNew(DelegationContext.GetCurrentContext().userId);
                taskInfo.Start();
                // The non-short-circuit & makes Include run even when Exclude failed, and Exclude
                // always runs first. Items that dropped out of the rules are therefore un-tracked
                // before new ones are added. The pass succeeds only if both phases return true.
                result = Exclude<M>(profile, byMgmt) & Include<M>(profile, out isNewEntityAdded, preparer, byMgmt);
                taskInfo.Finish(new TaskResult(result));
                // Statistics are recomputed after the task is finished, so the counts reflect both
                // phases.
                EntityTrackingStatistics.Compute(profile, false, updateClients: updateClients);
                Log.Info($"Time taken to complete rule execution: {DateTime.Now - startTime}");
                try
                {
                    var monitoringEntityType = typeof(M);
                    // Sync jobs are queued only for types that implement ISyncQueueEntity and only
                    // when Include actually inserted a new row. Re-tracking an existing row does
                    // not trigger them.
                    if (typeof(ISyncQueueEntity).IsAssignableFrom(monitoringEntityType) && isNewEntityAdded)
                    {
                        var queueJobType = typeof(AbstractEntitySyncJob<>).MakeGenericType(new Type[] { monitoringEntityType });
                        // Every class that inherits from AbstractEntitySyncJob of M is started as
                        // its own task for the profile's scope id. The task data carries the
                        // IsInitialSync key with a null value.
                        foreach (var entSyncType in ClassUtil.GetInheritedClasses(queueJobType))
                        {
                            if (queueJobType.IsAssignableFrom(entSyncType))
                            {
                                TaskManager.Run(entSyncType.Name, profile.ScopeId, DelegationContext.GetCurrentContext().userId, taskData: new Dictionary<string, object>()
                                {
                                    {AbstractEntitySyncJob<ISyncQueueEntity>.IsInitialSync, null}
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while queuing sync jobs is only logged. The tracking result
                    // computed above is still returned unchanged.
                    Log.Exception(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Adds or refreshes tracked M records for every monitored entity that the profile's
        /// include rules select, and records management history and actions along the way.
        /// isNewEntityAdded becomes true only when at least one row is inserted. Returns false if
        /// any unhandled exception occurs; all work done before the failure stays in place.
        /// </summary>
        public static bool Include<M>(EntityTrackingProfileInfo profileInfo, out bool isNewEntityAdded, Action<M> preparer = null, bool byMgmt = false)
            where M : class, IMonitoringEntity, new()
        {
            isNewEntityAdded = false;
            try
            {
                // Returns true and does nothing unless the management profile cache has this
                // profile type, this profile id, and at least one entry marked toInclude. Because
                // of operator precedence, the Count test is reached only after both lookups have
                // succeeded.
                if (!(DelegationProfileManager.MgmtProfileCache.ContainsKey(profileInfo.profileType) &&
                    DelegationProfileManager.MgmtProfileCache[profileInfo.profileType].ContainsKey(profileInfo.profileId)) ||
                    DelegationProfileManager.MgmtProfileCache[profileInfo.profileType][profileInfo.profileId]
                    .Where(kvp => kvp.Value.toInclude).Count() == 0)
                {
                    return true;
                }
                var authenticatedUserId = AppAuthenticator.GetLoggedInUserId();
                var monitoredEntityType = MonitoringEntityManager.GetMonitoredEntityTypeOf<M>();
                var totalProperties = MonitoringEntityManager.GetAllMappedProperties<M>();
                var mappedIdProperties = MonitoringEntityManager.GetMappedIdProperties<M>();
                var mappedNonIdProperties = new Dictionary<PropertyInfo, PropertyInfo>();
                var type = typeof(M);
                // Maps a profile item id to that item's actions. Each action maps its numeric id
                // to the parameters parsed from JSON. DoActions uses this map to find what to run
                // for a bucket of rows.
                var actionsByProfileId = new Dictionary<int, Dictionary<int, Dictionary<string, object>>>();
                // Maps a property name of M to the attribute id string. Only properties whose
                // attribute has a managementGlobalIdentifier are included. It selects which values
                // of each entity are handed to management actions.
                var globalActionFieldsMap = new Dictionary<string, string>();
                var monitoringEntityConfig = MonitoringEntityConfig.Get<M>();
                var reportId = monitoringEntityConfig.MonitoringEntityReport;
                // Rows waiting for management actions, bucketed by the profile item id that
                // decides which actions apply. DoActions empties this map.
                var objDetailsByProfileId = new Dictionary<int, List<Dictionary<string, object>>>();
                var itemCounterToExecute = 0;
                var timeTakenByManagementActions = TimeSpan.Zero;
                var executionContext = ManagementTaskContext.GetCurrentContext();
                executionContext?.setPersistentModel(monitoredEntityType.FullName);
                // Builds globalActionFieldsMap from the attribute cache for every public property
                // of M.
                foreach (var prop in type.GetProperties())
                {
                    var attributeInfo = AttributesCache.GetAttributeInfo(type.FullName, prop.Name, false);
                    if (attributeInfo != null && !attributeInfo.managementGlobalIdentifier.IsNullOrEmpty())
                        globalActionFieldsMap[prop.Name] = attributeInfo.attributeId.ToString();
                }
                // Non-id mappings are the full mapping minus the id keys. Keys are properties of M
                // and values are properties of the monitored entity, which is the direction used
                // for copying below.
                foreach (var propertyPair in totalProperties)
                {
                    if (!mappedIdProperties.ContainsKey(propertyPair.Key))
                        mappedNonIdProperties.Add(propertyPair.Key, propertyPair.Value);
                }
                // Starts with the monitored-entity property names that M maps. Below, it gains the
                // attribute names used by include filters that target this monitored type, so
                // ProcessFilterWiseRecord can read every column the filters need. A filter with no
                // propertyName is resolved through its attribute id.
                var mainDisplayColumnName = totalProperties.Values.Select(p => p.Name).ToList();
                // Fetch profile details with management actions
                var profileDetails = DBService.FetchDatabaseItems<ManagementProfileDetail>(Restrictions.Where<ManagementProfileDetail>(
                        mpd => mpd.profileType == (int)ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile && mpd.profileId == profileInfo.profileId)).ToList();
                foreach (var profile in profileDetails)
                {
                    profile.Parse();
                    if (profile.toInclude && monitoredEntityType == profile._filterClassType)
                    {
                        foreach (var filter in profile._filterObj)
                        {
                            var attributeName = filter.propertyName.IsNullOrEmpty() ?
                                AttributesCache.GetAttributeInfo(monitoredEntityType.FullName, filter.id).attributeName : filter.propertyName;
                            if (!mainDisplayColumnName.Contains(attributeName))
                                mainDisplayColumnName.Add(attributeName);
                        }
                    }
                    // Only profile items that carry additional data get an entry. Each key is
                    // converted to an int action id, and each value is deserialized from its JSON
                    // string into a parameter dictionary.
                    if (profile.additionalData != null && profile.additionalData.Keys.Count > 0)
                    {
                        actionsByProfileId[profile.itemId] = new Dictionary<int, Dictionary<string, object>>();
                        foreach (var action in profile.additionalData)
                            actionsByProfileId[profile.itemId][Convert.ToInt32(action.Key)] =
                                (action.Value.ToString()).DeserializeFromJson<Dictionary<string, object>>();
                    }
                }
                var includeProfiles = profileDetails.Where(mpd => mpd.toInclude).ToList();
                // The do/while(false) runs its body exactly once.
                do
                {
                    var firstTime = true;
                    var updateSubTaskItems = false;
                    var propertyInfos = GetDisplayPropertyInfos(monitoredEntityType, out var extraDisplayColumns);
                    var delegationContext = DelegationContext.GetCurrentContext();
                    var taskContext = TaskContext.GetCurrent();
                    var taskName = "Add ";
                    var taskCount = 0;
                    var updateTaskCount = 0;
                    // When scope is enabled, this prepares a single equality rule on the entity
                    // type's scope column with the profile's scope id.
                    var actionFields = monitoringEntityConfig.IsScopeDisabled ? null :
                        new List<ReportRule>
                        {
                            ReportRule.CreateWithType(profileInfo.Config.EntityType,
                            PersistentModelInfo.Get(profileInfo.Config.EntityType.FullName).scopeColumn, ComparisonOperator.eq, profileInfo.ScopeId),
                        };
                    // CreateNewMngmntActionHistory<MonitoringEntityModel>
                    var newMngmntActionHistoryInfo = typeof(ManagementTaskContext).GetMethod("NewItem",
                        new Type[] { typeof(Dictionary<string, object>), typeof(Dictionary<string, object>) }).MakeGenericMethod(monitoredEntityType);
                    var entityRestrictions = GetEntityRestrictionsFor<M>(profileInfo.ScopeId);
                    var entitySortOptions = GetEntitySortOptionsFor<M>();
                    // ProcessFilterWiseRecord yields pairs of a monitored entity and the profile
                    // items that selected it. The entity restrictions and sort options come from
                    // the monitoring entity's report configuration.
                    foreach (var entityProfileDetails in ConfigurationProfileDelegation.ProcessFilterWiseRecord(monitoredEntityType, profileDetails,
                        DelegationContext.GetCurrentContext().userId, mainDisplayColumnName, entityRestrictions,
                        entitySortOptions))
                    {
                        // Done once, before the first yielded entity, and only outside system
                        // scope. If nothing is yielded, no count is taken and updateSubTaskItems
                        // stays false, so no history rows are recorded.
                        if (firstTime && !delegationContext.isSystemScope)
                        {
                            // Despite its name, this subquery returns the id tuples of the M
                            // records currently tracked in the scope. The "not in" below therefore
                            // counts monitored entities, visible under the delegation rules, that
                            // are not yet tracked.
                            var entitiesToRemove = GetMonitoringEntityDetachedCriteria<M>(profileInfo.ScopeType, profileInfo.ScopeId);
                            using (var session = DBService.GetSession())
                            {
                                var updateCriteria = session.CreateCriteria(monitoredEntityType);
                                DelegationRuleManager.UpdateDelegationRules(updateCriteria);
                                updateCriteria.Add(new MultiPropertiesSubqueryExpression(mappedIdProperties.Values.Select(p => p.Name).ToArray(),
                                    "not in", entitiesToRemove));
                                updateCriteria.Add(entityRestrictions);
                                updateCriteria.SetProjection(Projections.RowCount());
                                // updateTaskCount is the number of entities this pass will start
                                // tracking. Removal counts already stored in the execution
                                // progress can be added to it below.
                                updateTaskCount = updateCriteria.List<int>()[0];
                            }
                            if (updateTaskCount > 0)
                            {
                                if (byMgmt && executionContext != null)
                                {
                                    // Set Execution Progress to zero for log the data.
                                    executionContext.executionProgress = new ManagementTaskProgress(executionContext.executionId, executionContext.taskDetailId, 0);
                                }
                                // When not running by management and an earlier phase already set
                                // sub-tasks, for example removals, the task is renamed "Update"
                                // and the totals are summed. For example, 3 removals and 5
                                // additions give 8. Without an execution context, nothing is
                                // summed.
                                if (!byMgmt && executionContext?.executionProgress?.totalSubTasks > 0)
                                {
                                    taskName = "Update ";
                                    updateTaskCount = executionContext.executionProgress.totalSubTasks + updateTaskCount;
                                }
                                executionContext?.TotalItem(updateTaskCount);
                                updateSubTaskItems = true;
                                if (taskContext != null)
                                {
                                    // Uses the plural item name when the total is above one, so a
                                    // total of 1 gives "Add " plus the singular name and 2 gives
                                    // the plural. After summing with earlier sub-tasks, the prefix
                                    // is "Update ".
                                    taskName += updateTaskCount > 1 ? profileInfo.Config.ItemNamePlural : profileInfo.Config.ItemNameSingular;
                                    taskContext.taskName = taskName;
                                    taskContext.taskDetail.taskName = taskName;
                                    taskContext.taskDetail.isPausable = false;
                                }
                            }
                            firstTime = false;
                        }
                        using (DelegationContext.Existing(delegationContext)) // Mgmt action will break as it refers to current delegation context.. hence using Existing.
                        {
                            var entity = entityProfileDetails.Key;
                            var profiles = entityProfileDetails.Value;
                            // An entity that no include rule matches is not tracked.
                            if (profiles.Count == 0)
                                continue;
                            var profilesAsString = new List<string>();
                            // The highest matching item id decides which action set applies to
                            // this entity. For example, if items 4 and 7 match and actions exist
                            // only for item 4, maxItemId is 7 and no actions run for this entity.
                            var maxItemId = profiles.Count > 0 ? profiles.Max(p => p.itemId) : 0;
                            var isDefinedInActionFields = actionsByProfileId.Keys.Contains(maxItemId);
                            var objDetails = new Dictionary<string, object>();
                            // FilteredVia stores a JSON list of "type|id|item" strings for every
                            // profile item that selected the entity.
                            foreach (var profile in profiles) profilesAsString.Add($"{profile.profileType}|{profile.profileId}|{profile.itemId}");
                            var filteredVia = profilesAsString.ToJsonString();
                            // A probe carrying only the scope and the mapped id values.
                            // EntityHelper.Fetch uses it to look up an existing tracked record.
                            var mEntity = new M()
                            {
                                ScopeType = profileInfo.ScopeType,
                                ScopeId = profileInfo.ScopeId,
                            };
                            if (isDefinedInActionFields)
                            {
                                if (globalActionFieldsMap.ContainsKey("ScopeType")) objDetails[globalActionFieldsMap["ScopeType"]] = mEntity.ScopeType;
                                if (globalActionFieldsMap.ContainsKey("ScopeId")) objDetails[globalActionFieldsMap["ScopeId"]] = mEntity.ScopeId;
                            }
                            // Initial Values.
                            foreach (var mappedIdProperty in mappedIdProperties)
                            {
                                var targetPropValue = mappedIdProperty.Value.GetValue(entity);
                                mappedIdProperty.Key.SetValue(mEntity, targetPropValue);
                                if (isDefinedInActionFields && globalActionFieldsMap.ContainsKey(mappedIdProperty.Key.Name))
                                    objDetails[globalActionFieldsMap[mappedIdProperty.Key.Name]] = targetPropValue;
                            }
                            var newMngObjDetails = new Dictionary<string, object>();
                            // Builds the history row keyed by global identifier. Values in the
                            // main display column get the prefix "Added ", matching the "Removed "
                            // prefix used in Exclude.
                            foreach (var property in propertyInfos)
                            {
                                var yellowObj = property.Value.GetValue(entity);
                                if (extraDisplayColumns.Contains(property.Key))
                                    yellowObj = $"Added {yellowObj}";
                                newMngObjDetails[property.Key] = yellowObj;
                            }
                            var tracked = EntityHelper.Fetch<M>(mEntity);
                            // A history item and sequence are recorded only when counting happened
                            // and the entity is being newly tracked: no record exists, or one
                            // exists but is not under tracking. Entities that are already tracked
                            // are refreshed without a history row.
                            if (executionContext != null && updateSubTaskItems && (tracked == null || (tracked != null && !tracked.IsUnderTracking)))
                            {
                                newMngmntActionHistoryInfo.Invoke(executionContext, new object[] { newMngObjDetails, null });
                                executionContext.NewSequence("0", taskName, 1);
                                taskCount++;
                            }
                            var isNewEntity = false;
                            var isAdding = false;
                            object removedItem = null;
                            // An existing record is loaded and refreshed in place, which keeps its
                            // generated ids and added date.
                            if (tracked != null)
                            {
                                mEntity = tracked;
                                DynamicUpdateExtension.Load(ref mEntity);
                                mEntity.FilteredVia = filteredVia;
                                // Re-tracking a previously un-tracked record marks it as added
                                // again by the current user. It also decrements the statistics for
                                // its costing status by one and runs the preparer, if one was
                                // given.
                                if (!mEntity.IsUnderTracking)
                                {
                                    isAdding = true;
                                    mEntity.AddedBy = authenticatedUserId;
                                    mEntity.IsUnderTracking = true;
                                    mEntity.RecentlyTrackedDateTime = DateTime.UtcNow;
                                    if (mEntity is ICostableEntity costableEntity)
                                        EntityTrackingStatistics.UpdateForType(type, profileInfo.ScopeType, profileInfo.ScopeId, costableEntity.CostingStatus, -1);
                                    if (preparer != null)
                                        ExceptionUtil.Try(() => preparer(mEntity));
                                }
                                // Copies a source value onto the record only when the source is
                                // not null and differs from the current value. A null source never
                                // clears a stored value. A failure on one property is swallowed by
                                // ExceptionUtil.Try and does not stop the others.
                                foreach (var propertyPair in mappedNonIdProperties)
                                {
                                    ExceptionUtil.Try(() =>
                                    {
                                        var tValue = propertyPair.Value.GetValue(entity);
                                        var trValue = propertyPair.Key.GetValue(mEntity);
                                        if ((tValue != null || trValue != null) && (tValue != null && !tValue.Equals(trValue)))
                                            propertyPair.Key.SetValue(mEntity, tValue);
                                    });
                                }
                                // Writes the loaded changes with DynamicUpdate before UnLoad, and
                                // only then updates the table cache. OnTrack runs only for a
                                // re-tracked record.
                                mEntity.DynamicUpdate();
                                mEntity.UnLoad(true);
                                if (mEntity is ITableCache tableCacheEnabledEntity)
                                {
                                    TableCache.PutForType(type, mEntity);
                                }
                                if (isAdding)
                                    ExceptionUtil.Try(() => mEntity.OnTrack());
                            }
                            else
                            {
                                // Insert
                                isAdding = true;
                                isNewEntity = true;
                                // A new record gets the same UTC time for its added, updated and
                                // recently-tracked timestamps. Every non-id value is copied from
                                // the monitored entity.
                                mEntity.AddedDate = DateTime.UtcNow;
                                mEntity.UpdatedDate = DateTime.UtcNow;
                                mEntity.FilteredVia = filteredVia;
                                mEntity.IsUnderTracking = true;
                                mEntity.RecentlyTrackedDateTime = DateTime.UtcNow;
                                mEntity.AddedBy = authenticatedUserId;
                                foreach (var mappedNonIdProperty in mappedNonIdProperties)
                                {
                                    var val = mappedNonIdProperty.Value.GetValue(entity);
                                    mappedNonIdProperty.Key.SetValue(mEntity, val);
                                    if (isDefinedInActionFields && globalActionFieldsMap.ContainsKey(mappedNonIdProperty.Key.Name)) objDetails[globalActionFieldsMap[mappedNonIdProperty.Key.Name]] = val;
                                }
                                // Prepare and then the caller's preparer run before the insert, so
                                // whatever they set is part of the saved row. An exception in
                                // either one is swallowed.
                                ExceptionUtil.Try(() => mEntity.Prepare());
                                if (preparer != null)
                                    ExceptionUtil.Try(() => preparer(mEntity));
                                DBService.Insert(mEntity, false);
                                if (mEntity is ITableCache tableCacheEnabledEntity)
                                {
                                    TableCache.PutForType(type, mEntity);
                                }
                                ExceptionUtil.Try(() => mEntity.OnAdd());
                                // Sync-queue entities get the profile version as their
                                // SyncPriority through a separate dynamic update after the insert.
                                if (mEntity is ISyncQueueEntity)
                                    DBService.DynamicUpdate(mEntity, (M lw) => ((ISyncQueueEntity)lw).SyncPriority = profileInfo.version);
                                isNewEntityAdded = true;
                                mEntity = EntityHelper.Fetch<M>(mEntity); // Update the properties using newly inserted entity which will have all generated ids.
                            }
                            // Action rows are built only for entities that are being added. Each
                            // mapped value is re-read from the saved record, so generated values
                            // are included, and a failure on one property is logged and skipped.
                            if (isDefinedInActionFields && (isNewEntity || isAdding))
                            {
                                foreach (var property in globalActionFieldsMap)
                                {
                                    try
                                    {
                                        objDetails[property.Value] = PropertyDescriptorCollectionCache.Get(type)[property.Key].GetValue(mEntity);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Exception(ex);
                                    }
                                }
                                itemCounterToExecute++;
                                // Files the row under maxItemId so that DoActions runs that item's
                                // actions for it.
                                if (objDetailsByProfileId.ContainsKey(maxItemId))
                                    objDetailsByProfileId[maxItemId].Add(objDetails);
                                else
                                    objDetailsByProfileId[maxItemId] = new List<Dictionary<string, object>> { objDetails };

                                if (!_doMgmtActionsInBulk)
                                {
                                    // In per-item mode, the pending rows, which here contain just
                                    // this entity, are acted on at once. The record is then
                                    // fetched again so the steps below see what the actions
                                    // stored.
                                    timeTakenByManagementActions += DoActions(reportId, actionsByProfileId, objDetailsByProfileId);
                                    mEntity = EntityHelper.Fetch<M>(mEntity);
                                }
                                else if (itemCounterToExecute % _maxEntitiesCountToStoreInCacheToDoMgmtActions == 0)
                                {
                                    timeTakenByManagementActions += DoActions(reportId, actionsByProfileId, objDetailsByProfileId);
                                }
                            }
                            if (isNewEntity)
                                ExceptionUtil.Try(() => mEntity.PostAdd());
                            if (isAdding)
                                MonitoringEntityAudit.Add<M>(mEntity, ActionName.TrackMonitoringEntity);
                            // If performing saveOrUpdate on a costable entity object with
                            // ScopeType/ScopeId not set (for a new record or updated record),
                            // the entity will not have any token provisioned/reserved record.
                            if (mEntity is ICostableEntity costable)
                            {
                                // A new costable record, or one that is enabled but on hold for
                                // lack of license, goes through Enable. Any other costable record
                                // only has its required token total recomputed.
                                if (isNewEntity || (costable.CostingStatus == (int)CostingStatus.ENABLED && costable.CostingOnHoldReason == (int)CostingOnHoldReason.NO_LICENSE))
                                    CostableEntityLicenser.Enable(ref costable);
                                else
                                    CostableEntityLicenser.ComputeAndUpdateTotalTokensRequired(ref costable, false);
                            }

                            if (isAdding && executionContext != null)
                            {
                                // Profile version 1 reports a created rule, and any other version
                                // reports an updated rule.
                                executionContext.UpdateExecutionMessage(profileInfo.version == 1 ? "Rule Created Successfully." : "Rule Updated Successfully.");
                                executionContext.UpdateSuccessForAll();
                                executionContext.UpdateSubTaskStatus();
                            }
                        }
                    }
                    // In management mode, the ongoing sub-task's succeeded count is reset to zero
                    // after the loop.
                    if (byMgmt && executionContext != null && executionContext.executionProgress != null && executionContext.executionProgress.onGoingSubTask != null)
                    {
                        executionContext.executionProgress.onGoingSubTask.succeededCount = 0;
                    }
                    // Bulk mode flushes the rows left over after the last full batch of
                    // _maxEntitiesCountToStoreInCacheToDoMgmtActions items.
                    if (_doMgmtActionsInBulk)
                        timeTakenByManagementActions += DoActions(reportId, actionsByProfileId, objDetailsByProfileId);
                } while (false);
                Log.Info($"Total time taken to execute management actions => {timeTakenByManagementActions}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps each global identifier of the model's main display column and main display id
        /// column to its property on the type. The global identifiers of the main display column
        /// are also returned in mainDisplayColumnName. For example, if the main display column has
        /// identifiers x and y, both map to the same property and both go into the out list.
        /// </summary>
        public static Dictionary<string, PropertyInfo> GetDisplayPropertyInfos(Type type, out List<string> mainDisplayColumnName)
        {
            mainDisplayColumnName = new List<string>();
            string key = type.FullName;
            var propertyInfos = new Dictionary<string, PropertyInfo>();
            PersistentModelInfo pmInfo = PersistentModelInfo.Get(key);
            var columnsForDisplay = new List<string> { pmInfo.mainColumnForDisplay, pmInfo.mainColumnForDisplayId };
            foreach (string identifier in columnsForDisplay)
            {
                // A model may define only one of the two display columns, so a missing identifier
                // is skipped.
                if (identifier == null)
                    continue;
                Attributes attributes = AttributesCache.GetAttributeInfo(key, identifier, false);
                PropertyInfo p = type.GetProperty(identifier);
                // A column without global identifiers adds nothing, since the identifiers are the
                // keys of the result.
                if (attributes.globalIdentifier == null || attributes.globalIdentifier.Count == 0)
                {
                    continue;
                }
                if (p != null)
                {
                    foreach (var attr in attributes.globalIdentifier)
                    {
                        propertyInfos[attr] = p;
                        if (pmInfo.mainColumnForDisplay == identifier)
                            mainDisplayColumnName.Add(attr);
                    }
                }
            }
            return propertyInfos;
        }

        /// <summary>
        /// Drains objDetailsByProfileId one item bucket at a time. Every action configured for that
        /// item id runs synchronously against all of the bucket's rows, and then the bucket is
        /// removed. Each key must have an entry in actionsByProfileId; Include only files rows
        /// whose item id has actions. Returns the wall-clock time spent.
        /// </summary>
        private static TimeSpan DoActions(int reportId, Dictionary<int, Dictionary<int, Dictionary<string, object>>> actionsByProfileId, Dictionary<int, List<Dictionary<string, object>>> objDetailsByProfileId)
        {
            var minStart = DateTime.Now;
            while (objDetailsByProfileId.Count > 0)
            {
                var profileId = objDetailsByProfileId.Keys.FirstOrDefault();
                var entityDetailsPerProfile = objDetailsByProfileId[profileId];
                foreach (var action in actionsByProfileId[profileId])
                    new ManagementActionExecutor(action.Key, action.Value, runSynchronously: true).Execute(reportId, entityDetailsPerProfile);
                // Removing the bucket empties the map as it goes, so later flushes never repeat
                // rows that were already acted on.
                objDetailsByProfileId.Remove(profileId);
            }
            return DateTime.Now - minStart;
        }

        /// <summary>
        /// Un-tracks M records in the profile's scope that are under tracking and removable. When
        /// include rules exist, only records whose ids no longer appear among the monitored
        /// entities allowed by the scope, report filters and delegation rules are un-tracked. When
        /// no include rule exists, every such record is un-tracked, which is how Clear empties a
        /// scope. Returns false after logging any exception.
        /// </summary>
        private static bool Exclude<M>(EntityTrackingProfileInfo profileInfo, bool byMgmt)
            where M : class, IMonitoringEntity
        {
            try
            {
                var hasNoIncludeRules = !(DelegationProfileManager.MgmtProfileCache.ContainsKey(profileInfo.profileType) &&
                    DelegationProfileManager.MgmtProfileCache[profileInfo.profileType].ContainsKey(profileInfo.profileId)) ||
                    DelegationProfileManager.MgmtProfileCache[profileInfo.profileType][profileInfo.profileId]
                    .Where(kvp => kvp.Value.toInclude).Count() == 0;
                var batchSize = 1000;
                var delegationContext = DelegationContext.GetCurrentContext();
                var executionContext = ManagementTaskContext.GetCurrentContext();
                var taskContext = TaskContext.GetCurrent();
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria<M>();
                    // Builds e => e.IsUnderTracking && e.CanRemove at runtime from the interface
                    // getters, so NHibernate can translate it for the concrete M.
                    var yCont = Expression.Parameter(typeof(IMonitoringEntity), "e");
                    criteria.Add(Restrictions.Where<IMonitoringEntity>(Expression.Lambda<Func<IMonitoringEntity, bool>>(Expression.AndAlso(
                        Expression.Property(yCont, typeof(IMonitoringEntity).GetMethod("get_IsUnderTracking")),
                        Expression.Property(yCont, typeof(IMonitoringEntity).GetMethod("get_CanRemove"))), yCont)));
                    PartitionRecordManager.UpdatePartitionIdInCriteria<M>(criteria);
                    // Adding scope check which will limit the record to the specified scope.
                    if (!MonitoringEntityConfig.Get<M>().IsScopeDisabled)
                    {
                        var entity = Expression.Parameter(typeof(M), "m");
                        // Equivalent to m => m.ScopeType == profileInfo.ScopeType && m.ScopeId ==
                        // profileInfo.ScopeId. The profile values are read through constant
                        // expressions.
                        criteria.Add(Restrictions.Where<M>(Expression.Lambda<Func<M, bool>>(Expression.AndAlso(
                            Expression.Equal(Expression.Property(entity, typeof(IEntity).GetMethod("get_ScopeType")), Expression.Property(Expression.Constant(profileInfo), typeof(EntityTrackingProfileInfo).GetMethod("get_ScopeType"))),
                            Expression.Equal(Expression.Property(entity, typeof(IEntity).GetMethod("get_ScopeId")), Expression.Property(Expression.Constant(profileInfo), typeof(EntityTrackingProfileInfo).GetMethod("get_ScopeId")))
                            ), entity)));
                    }
                    if (!hasNoIncludeRules)
                    {
                        // Selects tracked records whose mapped id tuple is not in the set of
                        // monitored entities that still pass the entity restrictions for the
                        // scope. These are the items the rules no longer cover.
                        var propertyMaps = new MultiPropertiesSubqueryExpression(MonitoringEntityManager.GetMappedIdProperties<M>().Keys.Select(p => p.Name).ToArray(),
                            "not in", GetEntityDetachedCriteria<M>(profileInfo.ScopeId));
                        // Session is required and hence impersonation is needed in this case.
                        using (DelegationContext.ImpersonatedContextForConfigurationProfile<EntityTrackingProfileInfo>(DelegationContext.GetCurrentContext().userId, profileInfo))
                        {
                            DelegationRuleManager.UpdateDelegationRules(propertyMaps.Criteria);
                        }
                        criteria.Add(propertyMaps);
                    }
                    // Each query returns at most 1000 rows. The row count below is taken from a
                    // clone with a RowCount projection, which leaves the paging query itself
                    // unchanged.
                    criteria.SetMaxResults(batchSize);
                    // If there are no items/actions, then skip MGMT specific code.
                    var totalCountCriteria = CriteriaTransformer.Clone(criteria).SetProjection(Projections.RowCount());
                    IList<M> results = null;
                    var propertyInfos = GetDisplayPropertyInfos(typeof(M), out var mainDisplayColumnName);
                    // Mgmt actions will show the count for overall filtered management rule..
                    var taskCount = totalCountCriteria.List<int>()[0];
                    // Removal history is recorded only outside management mode, outside system
                    // scope, and when an execution context exists.
                    var isMgmtRuleMode = !byMgmt && !delegationContext.isSystemScope && executionContext != null;
                    if (taskCount > 0)
                    {
                        if (taskContext != null && !delegationContext.isSystemScope)
                        {
                            // If sub-tasks were already counted, that total replaces the removal
                            // count in the task name. Without an execution context, the removal
                            // count is kept.
                            taskCount = executionContext?.executionProgress?.totalSubTasks > 0 ? executionContext.executionProgress.totalSubTasks : taskCount;
                            var taskName = "Remove " + (taskCount > 1 ? profileInfo.Config.ItemNamePlural : profileInfo.Config.ItemNameSingular);
                            taskContext.taskName = taskName;
                            taskContext.taskDetail.taskName = taskName;
                        }
                        if (isMgmtRuleMode)
                            executionContext.TotalItem(taskCount);
                    }
                    // No first-result offset is set, so each pass re-runs the query from the
                    // start. A batch is passed over only if the rows it returned no longer match
                    // the criteria after removal. The loop ends when a batch returns fewer than
                    // 1000 rows.
                    do
                    {
                        results = criteria.List<M>();
                        foreach (var result in results)
                        {
                            // Every fetched record goes through the licensing removal; the
                            // returned status flags are not used here.
                            var (status, isManagementWorthy) = EntityTrackingLicensing.Remove(result);
                            // Mgmt begin
                            if (isMgmtRuleMode)
                            {
                                var objDetails = new Dictionary<string, object>();
                                foreach (var property in propertyInfos)
                                {
                                    var val = property.Value.GetValue(result);
                                    // The history row prefixes the main display column with
                                    // "Removed ", and the sub-task status is updated after each
                                    // item.
                                    if (mainDisplayColumnName.Contains(property.Key)) val = $"Removed {val}";
                                    objDetails[property.Key] = val;
                                }
                                executionContext.NewItem<M>(objDetails, null);
                                executionContext.UpdateSubTaskStatus();
                            }
                            // Mgmt end
                        }
                    } while (results.Count == batchSize);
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
        /// Lazily yields the M records that Exclude would un-track, built from the given profile
        /// details instead of the management cache. Because of yield inside using, the session
        /// stays open until enumeration finishes or the enumerator is disposed. Unlike Exclude,
        /// this pages with SetFirstResult, 1000 rows per page.
        /// </summary>
        private static IEnumerable<object> EnumerateMonitoringEntitiesToBeExcluded<M>(int scopeType, int scopeId, List<ManagementProfileDetail> profileDetails)
            where M : class, IMonitoringEntity
        {
            using (var session = DBService.GetSession())
            {
                var batchSize = 1000;
                var page = 0;
                var criteria = session.CreateCriteria<M>();
                var yCont = Expression.Parameter(typeof(IMonitoringEntity), "e");
                criteria.Add(Restrictions.Where<IMonitoringEntity>(Expression.Lambda<Func<IMonitoringEntity, bool>>(Expression.AndAlso(
                    Expression.Property(yCont, typeof(IMonitoringEntity).GetMethod("get_IsUnderTracking")),
                    Expression.Property(yCont, typeof(IMonitoringEntity).GetMethod("get_CanRemove"))), yCont)));
                PartitionRecordManager.UpdatePartitionIdInCriteria<M>(criteria);
                if (!MonitoringEntityConfig.Get<M>().IsScopeDisabled)
                {
                    var entity = Expression.Parameter(typeof(M), "m");
                    criteria.Add(Restrictions.Where<M>(Expression.Lambda<Func<M, bool>>(Expression.AndAlso(
                        Expression.Equal(Expression.Property(entity, typeof(IEntity).GetMethod("get_ScopeType")), Expression.Property(Expression.Constant(new { scopeType }), "scopeType")),
                        Expression.Equal(Expression.Property(entity, typeof(IEntity).GetMethod("get_ScopeId")), Expression.Property(Expression.Constant(new { scopeId }), "scopeId"))
                        ), entity)));
                }
                if (profileDetails.Any(p => p.toInclude))
                {
                    var propertyMaps = new MultiPropertiesSubqueryExpression(MonitoringEntityManager.GetMappedIdProperties<M>().Keys.Select(p => p.Name).ToArray(),
                        "not in", GetEntityDetachedCriteria<M>(scopeId));
                    // Delegation rules are applied to the subquery under a context impersonated
                    // from the supplied profile details with ImpersonationType.Logic.
                    using (var delegationContext = DelegationContext.ImpersonatedContext(DelegationContext.GetCurrentContext().userId, profileDetails, ImpersonationType.Logic))
                    {
                        DelegationRuleManager.UpdateDelegationRules(propertyMaps.Criteria);
                    }
                    criteria.Add(propertyMaps);
                }
                criteria.SetMaxResults(batchSize);
                IList<M> results = null;
                do
                {
                    results = criteria.SetFirstResult(page * batchSize).List<M>();
                    foreach (var result in results)
                    {
                        yield return result;
                    }
                    page++;
                } while (results.Count == batchSize);
            }
        }

        /// <summary>
        /// Reaches ValidateToExclude for the profile's runtime entity type. It returns the pass
        /// flag and message from M's registered validator, (true, "") when M has none, or (false,
        /// error text) when the check throws.
        /// </summary>
        public static (bool, string) Validate(EntityTrackingProfileInfo profile, List<ManagementProfileDetail> profileDetails)
        {
            return ((bool, string))GenericUtil.InvokeGenericMethod(ValidateToExcludeMethodInfo, profile.MonitoringEntityType, null
                , new object[] { profile.ScopeType, profile.ScopeId, profileDetails });
        }

        private static readonly MethodInfo ValidateToExcludeMethodInfo = typeof(EntityTracker).
            GetMethod(nameof(ValidateToExclude), BindingFlags.NonPublic | BindingFlags.Static);

        private static (bool, string) ValidateToExclude<M>(int scopeType, int scopeId, List<ManagementProfileDetail> profileDetails)
            where M : class, IMonitoringEntity
        {
            try
            {
                // The validator receives the lazy sequence, so database work happens only as far
                // as the validator enumerates it. Exceptions thrown during that enumeration inside
                // Invoke are caught below.
                return _excludeValidators.ContainsKey(typeof(M)) ?
                    _excludeValidators[typeof(M)].Invoke(EnumerateMonitoringEntitiesToBeExcluded<M>(scopeType, scopeId, profileDetails)) :
                    (true, "");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return (false, "Unexpected error happened!!!");
        }

        /// <summary>
        /// Builds a subquery that projects the mapped id properties of M for records under
        /// tracking. When scope is enabled, it also limits them to the given scope pair. Include
        /// uses it to find entities that are not yet tracked.
        /// </summary>
        public static DetachedCriteria GetMonitoringEntityDetachedCriteria<M>(int scopeType, int scopeId)
            where M : IMonitoringEntity
        {
            var mappedIdPropertyInfos = MonitoringEntityManager.GetMappedIdProperties<M>();
            var projections = Projections.ProjectionList();
            foreach (var mappedPropInfo in mappedIdPropertyInfos.Keys) projections.Add(Projections.Property(mappedPropInfo.Name));
            var criteria = DetachedCriteria.For<M>()
                .SetProjection(projections);
            if (!MonitoringEntityConfig.Get<M>().IsScopeDisabled)
            {
                var entity = Expression.Parameter(typeof(M), "m");
                // The parameter is converted to the interface that declares each getter. The
                // filter reads as ScopeType and ScopeId equal to the given values and
                // IsUnderTracking true.
                criteria.Add(Restrictions.Where<M>(Expression.Lambda<Func<M, bool>>(Expression.AndAlso(
                    Expression.AndAlso(
                        Expression.Equal(Expression.Property(Expression.Convert(entity, typeof(IEntity)), typeof(IEntity).GetMethod("get_ScopeType")), Expression.Property(Expression.Constant(new { scopeType }), "scopeType")),
                        Expression.Equal(Expression.Property(Expression.Convert(entity, typeof(IEntity)), typeof(IEntity).GetMethod("get_ScopeId")), Expression.Property(Expression.Constant(new { scopeId }), "scopeId"))
                    ),
                    Expression.Property(Expression.Convert(entity, typeof(IMonitoringEntity)), typeof(IMonitoringEntity).GetMethod("get_IsUnderTracking"))
                    ), entity)));
            }
            else
            {
                var entity = Expression.Parameter(typeof(M), "m");
                criteria.Add(Restrictions.Where<M>(Expression.Lambda<Func<M, bool>>(Expression.Property(
                        Expression.Convert(entity, typeof(IMonitoringEntity)), typeof(IMonitoringEntity)
                        .GetMethod("get_IsUnderTracking")), entity)));
            }
            return criteria;
        }

        /// <summary>
        /// Projects the id columns of the monitored entity for rows that pass
        /// GetEntityRestrictionsFor. Exclude uses this as the set of entities that are still
        /// selected.
        /// </summary>
        public static DetachedCriteria GetEntityDetachedCriteria<M>(int scopeId)
            where M : IMonitoringEntity
        {
            var monitoredEntityType = MonitoringEntityManager.GetMonitoredEntityTypeOf(typeof(M));
            var mappedIdPropertyInfos = MonitoringEntityManager.GetMappedIdProperties<M>();
            var projections = Projections.ProjectionList();
            foreach (var mappedIdPropertyInfo in mappedIdPropertyInfos.Values) projections.Add(Projections.Property(mappedIdPropertyInfo.Name));
            var criteria = DetachedCriteria.For(monitoredEntityType)
                .SetProjection(projections).Add(GetEntityRestrictionsFor<M>(scopeId));
            return criteria;
        }

        public static ICriterion GetEntityRestrictionsFor<M>(int scopeId)
            where M : IMonitoringEntity
        {
            // Closes GetEntityRestrictions over the monitored entity type as E and M, because the
            // monitored type is only found at runtime.
            return (ICriterion)GenericUtil.InvokeGenericMethod(GetEntityRestrictionsMethodInfo,
                new Type[] { MonitoringEntityManager.GetMonitoredEntityTypeOf<M>(), typeof(M) }, null, new object[] { scopeId });
        }

        private static MethodInfo GetEntityRestrictionsMethodInfo = typeof(EntityTracker).GetMethod(nameof(GetEntityRestrictions), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Combines the partition restriction for E and, when scope is enabled, equality of E's
        /// scope property with scopeId. When M's config names an entity report other than
        /// SystemReports.Empty and that report has filters, the report's filters are added too.
        /// With none of these, the conjunction is empty.
        /// </summary>
        private static ICriterion GetEntityRestrictions<E, M>(int scopeId)
            where E : IEntity where M : IMonitoringEntity
        {
            var conjunction = new Conjunction();
            PartitionRecordManager.UpdatePartitionIdInJunction<E>(conjunction);
            if (!MonitoringEntityConfig.Get<M>().IsScopeDisabled)
            {
                conjunction.Add(Restrictions.Eq(EntityManager.GetScopePropertyInfo<E>().Name, scopeId));
            }
            var reportId = MonitoringEntityConfig.Get<M>().EntityReport;
            if (reportId != (int)SystemReports.Empty)
            {
                var reportConfig = ReportConfigCache.Get(reportId);
                if (reportConfig.filters != null)
                    ReportHelper.GetFilterCriteria(reportConfig, conjunction, reportConfig.filters);
            }
            return conjunction;
        }

        public static List<Order> GetEntitySortOptionsFor<M>()
            where M : IMonitoringEntity
        {
            return (List<Order>)GenericUtil.InvokeGenericMethod(GetEntitySortOptionsMethodInfo,
                new Type[] { MonitoringEntityManager.GetMonitoredEntityTypeOf<M>(), typeof(M) }, null, new object[] { });
        }
        private static MethodInfo GetEntitySortOptionsMethodInfo = typeof(EntityTracker).GetMethod(nameof(GetEntitySortOptions), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Turns the entity report's sortBy entries into orders. A value equal to SortOrder.Asc
        /// sorts ascending and any other value sorts descending. The list is empty when there is no
        /// report or it has no sort entries.
        /// </summary>
        private static List<Order> GetEntitySortOptions<E, M>()
            where E : IEntity where M : IMonitoringEntity
        {
            var sortedList = new List<Order>();
            var reportId = MonitoringEntityConfig.Get<M>().EntityReport;
            if (reportId != (int)SystemReports.Empty)
            {
                var reportConfig = ReportConfigCache.Get(reportId);
                if (reportConfig.sortBy != null && reportConfig.sortBy.Count > 0)
                {
                    foreach (var pair in reportConfig.sortBy)
                        sortedList.Add(pair.Value == (int)Essentials.ReportChart.SortOrder.Asc ? Order.Asc(pair.Key) : Order.Desc(pair.Key));
                }
            }
            return sortedList;
        }

        /// <summary>
        /// Reaches Clear for a runtime type through the cached generic definition.
        /// </summary>
        private static bool ClearForType(Type type, int scopeType, int scopeId) => (bool)GenericUtil.InvokeGenericMethod(ClearMethodInfo, type, null, new object[] { scopeType, scopeId });

        /// <summary>
        /// GetMethods returns public members only. The filter picks the generic definition of Clear
        /// that has two parameters.
        /// </summary>
        private static readonly MethodInfo ClearMethodInfo = typeof(EntityTracker).GetMethods().FirstOrDefault(
            m => m.Name == nameof(Clear) && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

        /// <summary>
        /// Removes M's tracking rule for the scope and un-tracks its records. Returns true when
        /// scope is disabled for M, when no rule exists, or after clearing. Returns false after
        /// logging an exception.
        /// </summary>
        public static bool Clear<M>(int scopeType, int scopeId)
            where M : class, IMonitoringEntity, new()
        {
            try
            {
                if (!MonitoringEntityConfig.IsScopeEnabled<M>())
                {
                    // UI is not pointing to the scope specified.
                    return true;
                }
                var config = MonitoringEntityConfig.Get<M>();
                var profile = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(Restrictions.Where<EntityTrackingProfileInfo>(p => p.monitoringEntityConfigId == config.Id && p.ScopeType == scopeType && p.ScopeId == scopeId));
                if (profile == null)
                {
                    // There is no rule configured.
                    return true;
                }
                // The order matters. The rule's management details are deleted and the profile
                // cache is rebuilt before the run, so the cache no longer holds this rule's
                // entries when the run reads it. Exclude then has no include rules and un-tracks
                // every removable record in scope, and Include returns early.
                profile.MarkAsDeleted();
                // Needed to refresh/clear Mgmt Profile Cache for this removed Rule Info.
                DelegationProfileManager.DeleteManagementProfileDetail(ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile, profile.profileId);
                DelegationProfileManager.Initialize();
                // Limitation: Remove all current entities and try to use same Rule info by changing status to MarkedForDeletion.
                ExecuteByProfile<M>(profile);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool ClearAll(int scopeType, int scopeId)
        {
            try
            {
                // Clears every registered monitoring entity type for the scope. Each type's own
                // result is ignored, so true means only that no exception escaped the loop.
                foreach (var type in MonitoringEntity.Types.Values)
                    ClearForType(type, scopeType, scopeId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}

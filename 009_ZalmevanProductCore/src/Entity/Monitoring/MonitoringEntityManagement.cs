/*
 * Queues named management actions against a monitoring entity and runs them in order, and
 * maintains the handpicked include and exclude filters of an entity tracking profile. Actions are
 * queued by name through the public action methods or AddAction, optionally with a reflected
 * method and its arguments. Execute then drains the queue first-in first-out: it sends known names
 * to built-in handlers that act on targetObject, invokes the recorded method for any other name,
 * and reports each outcome to the current ManagementTaskContext. propertiesToBeUpdated and
 * costablePropertiesToBeUpdated carry values from the queuing methods to the handlers. Adding
 * entities needs PrepareDataForAddEntitiesAndAddAction first, which parses the request and queues
 * AddEntities; AddEntities then merges the picked ids into the profile, upserts it and replays
 * actionsToBePerformedAfterTracking on each newly tracked entity, while the static Exclude and
 * SyncNow act on an entity directly without the queue.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileDetail;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
namespace Zalmevan.ProductCore.Entity.Monitoring;
using SyncQueue = Zalmevan.ProductCore.Entity.Sync.SyncQueue;
/// <summary>
/// M is the monitoring entity row type. Each instance holds one queue of actions, their per-action
/// results and one overall status, and nothing here clears them, so later Execute calls on the same
/// instance still see earlier failures. Subclasses supply ConstructorCallBack and can queue further
/// actions through AddAction with a method.
/// </summary>
public abstract class MonitoringEntityManagement<M> :IManagementFunction<M> where M : class, IMonitoringEntity, new()
{
    #region Properties and Variables
    /// <summary>
    /// Get returns this object, while every built-in handler in Execute reads and writes
    /// targetObject instead; the two are separate properties and nothing here copies one into the
    /// other.
    /// </summary>
    public M objectToUpdate {get;set;}
    public M targetObject { get; set; }
    /// <summary>
    /// Keyed by property name of M. UpdateStatus and UpdateSyncPriority write into it, and an
    /// UpdateThis action later sets every entry it holds onto targetObject, so a value queued for
    /// one action can also be applied by UpdateThis.
    /// </summary>
    public Dictionary<string, object> propertiesToBeUpdated { get; set; } = new Dictionary<string, object>();
    /// <summary>
    /// Read only by the UpdateCostableProperty handler, which passes on just the entries whose key
    /// names a costable property of M.
    /// </summary>
    public Dictionary<string, object> costablePropertiesToBeUpdated { get; set; } = new Dictionary<string, object>();
    /// <summary>
    /// Maps action id to action name. Execute dispatches on this name, so the names written by the
    /// action methods must match the strings compared in Execute exactly.
    /// </summary>
    private Dictionary<int, string> _actions { get; set; } = new();
    /// <summary>
    /// Per-action outcome; an action that throws gets no entry here.
    /// </summary>
    private Dictionary<int, bool> _actionsExecutionResult { get; set; } = new();
    /// <summary>
    /// Filled by GeneralHelpers.FormActionSequenceIdLink and keyed by action name. Execute looks
    /// the list up by name to tell the task context which sequence entries succeeded or failed, so
    /// every name reaching Execute must have gone through AddAction.
    /// </summary>
    private Dictionary<string, List<string>> _actionsSequenceIds { get; set; } = new();
    /// <summary>
    /// Only actions queued with a method get entries here and in _requiredParams, both under the
    /// same id; Execute uses them for names that have no built-in handler.
    /// </summary>
    private Dictionary<int, System.Reflection.MethodInfo> _actionMethods { get; set; } = new();
    private Dictionary<int, object[]> _requiredParams { get; set; } = new();
    /// <summary>
    /// Ids waiting to run, in first-in first-out order; Execute empties it, and AddEntities moves
    /// its contents aside for a while.
    /// </summary>
    private Queue<int> _actionsToBeExecuted { get; set; } = new();
    private Type _entityType = typeof(M);
    /// <summary>
    /// Set by the first UpdateThis call and never cleared, so at most one UpdateThis action is
    /// queued per instance however often it is called.
    /// </summary>
    private bool _isUpdateActionAdded = false;
    public string result { get; set; } = "";
    /// <summary>
    /// Property descriptors of M, looked up by name when setting values. The indexer returns null
    /// for a name M lacks, and the ?. calls in Execute then skip that entry.
    /// </summary>
    protected readonly System.ComponentModel.PropertyDescriptorCollection _pdc = PropertyDescriptorCollectionCache.Get(typeof(M));
    private int _lastActionId = 0;
    /// <summary>
    /// Configuration for M, read once per instance; it supplies the entity model, entity type, tab
    /// id and item names used throughout.
    /// </summary>
    private readonly MonitoringEntityConfig _config = MonitoringEntityConfig.Get<M>();
    public bool isObjectToBeAdded { get; set; }
    /// <summary>
    /// Pre-increments on every read, so ids start at 1 and each read uses up an id; read it exactly
    /// once per action.
    /// </summary>
    private int _newActionId { get => ++_lastActionId; }
    /// <summary>
    /// Typed ids parsed from the request by PrepareDataForAddEntitiesAndAddAction; AddEntities
    /// merges them into the include filter, and its success message counts them.
    /// </summary>
    private List<object> _newPickedIds = new();
    /// <summary>
    /// Each tuple holds an action name, an optional method and that method's arguments. AddEntities
    /// queues and runs all of them once for every entity that its call newly brings under tracking.
    /// </summary>
    protected List<(string, System.Reflection.MethodInfo, object[])> actionsToBePerformedAfterTracking = new();
    /// <summary>
    /// Names removed from propertiesToBeUpdated after that replay; filled by
    /// UpdateProperiesToBeRemoved.
    /// </summary>
    private HashSet<string> _propertiesToBeRemovedAfterActionPerformedForNewlyTracked = new();
    /// <summary>
    /// Set by PrepareEntityMetaData. AddEntities dereferences it without a check, so
    /// PrepareDataForAddEntitiesAndAddAction must run before AddEntities.
    /// </summary>
    private Attributes? _entityIdAttribute;
    /// <summary>
    /// Concrete type used to deserialise JSON id lists, so that List.Contains compares like with
    /// like. A boxed int never equals a boxed long, so ids parsed as the wrong numeric type would
    /// never match.
    /// </summary>
    private Type? _entityIdPropertyType;
    /// <summary>
    /// Passed unchanged to EntityTrackerController.Upsert in AddEntities; it stays null unless
    /// PrepareDataForAddEntitiesAndAddAction was given one.
    /// </summary>
    private Action<M>? _preparer = null;
    #endregion
    #region Constructor
    protected MonitoringEntityManagement()
    {
    }
    /// <summary>
    /// AddEntities calls this with each newly tracked monitoring row just before replaying the
    /// post-tracking actions on it. The override runs first, and the replayed handlers then read
    /// targetObject.
    /// </summary>
    protected abstract void ConstructorCallBack(M mEntity);
    #endregion

    #region Utils
    /// <summary>
    /// Records the name under a fresh id, queues that id and links the name to its sequence ids.
    /// The id is returned so the overload below can attach a method to the same action.
    /// </summary>
    protected int AddAction(string actionName)
    {
        var actionId = _newActionId;
        _actions[actionId] = actionName;
        _actionsToBeExecuted.Enqueue(actionId);
        GeneralHelpers.FormActionSequenceIdLink(actionName, _actionsSequenceIds);
        return actionId;
    }
    /// <summary>
    /// With a null methodInfo this behaves like the single-argument overload. Such an action
    /// succeeds only if Execute has a built-in branch for its name; otherwise it is recorded as
    /// failed with an empty message.
    /// </summary>
    protected void AddAction(string actionName, MethodInfo methodInfo, params object[] requiredParams)
    {
        int actionId = AddAction(actionName);
        if (methodInfo != default)
        {
            _actionMethods[actionId] = methodInfo;
            _requiredParams[actionId] = requiredParams;
        }
    }
    #endregion
    #region I_MGMT_FUNCTION
    public M Get() => objectToUpdate;
    /// <summary>
    /// Set from the request by PrepareDataForAddEntitiesAndAddAction; AddEntities uses them to find
    /// the tracking profile and the monitored rows of this scope.
    /// </summary>
    public int ScopeType { get; set; }
    public int ScopeId { get; set; }
    public int response { get; set; } = 0;
    #endregion
    #region ACTIONS
    /// <summary>
    /// These queue-only actions take no data. Their handlers in Execute act on targetObject and are
    /// recorded as failed if it does not implement the interface the handler casts to.
    /// </summary>
    public void SyncNow() => AddAction("SyncNow");
    public void FullSync() => AddAction("FullSync");
    /// <summary>
    /// The handler unboxes this value as int and calls Disable for any value other than
    /// (int)CostingStatus.Enabled.
    /// </summary>
    public void UpdateStatus(int status)
    {
        propertiesToBeUpdated["CostingStatus"] = status;
        AddAction("UpdateStatus");
    }
    public void UpdateCostableProperty() => AddAction("UpdateCostableProperty");
    /// <summary>
    /// The handler copies this value onto targetObject's SyncPriority, saves the entity, then marks
    /// SyncPriority for removal after any post-tracking replay.
    /// </summary>
    public void UpdateSyncPriority(int syncPriority)
    {
        propertiesToBeUpdated["SyncPriority"] = syncPriority;
        AddAction("UpdateSyncPriority");
    }
    #endregion
    #region EntityTracking
    /// <summary>
    /// Resolves the id column of the configured entity model to its attribute, then finds the type
    /// of the matching property on the entity type. When the entity type has no such property, ids
    /// are treated as strings.
    /// </summary>
    private void PrepareEntityMetaData()
    {
        _entityIdAttribute = AttributesCache.GetAttributeInfo(_config.EntityModel, PersistentModelInfo.Get(_config.EntityModel).idColumn, false);
        _entityIdPropertyType = _config.EntityType.GetProperty(_entityIdAttribute.attributeName)?.PropertyType ?? typeof(string);
    }
    /// <summary>
    /// Closes DeserializeAndSet over a type known only at run time and invokes it statically, so
    /// the typed parse can follow _entityIdPropertyType.
    /// </summary>
    private static void DeserializeAndSetUsingType(Type type, string listJson, List<object> list) =>
        GenericUtil.InvokeGenericMethod(DeserializeAndSetMethodInfo,
        type, null, new object[] { listJson, list });
    /// <summary>
    /// Appends to list without clearing it, so repeated calls accumulate; the JSON must be an array
    /// of T.
    /// </summary>
    private static void DeserializeAndSet<T>(string listJson, List<object> list)
    {
        foreach (var element in listJson.DeserializeFromJson<T[]>(true))
            list.Add(element);
    }
    /// <summary>
    /// The request is a JSON object whose scopeType, scopeId and data keys are read with the
    /// dictionary indexer, so a missing key throws KeyNotFoundException before anything is queued.
    /// data is serialised back to JSON and parsed as an array of the id type, for example [12, 15]
    /// for int ids. AddEntities is queued as a reflected method with no arguments, so Execute
    /// invokes it on this instance and takes its (bool, string) result.
    /// </summary>
    protected void PrepareDataForAddEntitiesAndAddAction(string actionName, string dataFromClient, Action<M>? preparer = null)
    {
        var requestDictionary = dataFromClient.DeserializeFromJson<Dictionary<string, object>>(true);
        ScopeType = Convert.ToInt32(requestDictionary["scopeType"]); 
        ScopeId = Convert.ToInt32(requestDictionary["scopeId"]);
        PrepareEntityMetaData();
        DeserializeAndSetUsingType(_entityIdPropertyType, requestDictionary["data"].ToJsonString(), _newPickedIds);
        AddAction(actionName, AddEntitiesMethodInfo);
        _preparer = preparer;
    }
    /// <summary>
    /// Adds names to the removal set, ignoring duplicates. Execute calls it whenever it applies a
    /// costable property or SyncPriority.
    /// </summary>
    protected void UpdateProperiesToBeRemoved(params string[] props)
    {
        foreach (var p in props)
            if(!_propertiesToBeRemovedAfterActionPerformedForNewlyTracked.Contains(p))
                _propertiesToBeRemovedAfterActionPerformedForNewlyTracked.Add(p);
    }
    /// <summary>
    /// Selects the profile details that belong to an entity tracking profile with the given
    /// profileId.
    /// </summary>
    private static Func<int, ICriterion> _profileDetailRestriction = profileId => Restrictions.Where<ManagementProfileDetail>(mpd => mpd.profileType == (int)Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile && mpd.profileId == profileId);
    /// <summary>
    /// Runs from Execute through AddEntitiesMethodInfo. It loads or creates the tracking profile
    /// for the current scope and config, merges the picked ids into its handpicked include filter,
    /// drops them from its handpicked exclude filter, saves everything through
    /// EntityTrackerController.Upsert, then replays post-tracking actions on newly tracked
    /// entities.
    /// </summary>
    public (bool,string) AddEntities()
    {
        // Builds a multi-property subquery on the mapped id property names against the monitored
        // rows of this scope; op is the SQL operator, "in" or "not in".
        Func<string, MultiPropertiesSubqueryExpression> getMonitoredEntityCriteria = (string op) => new MultiPropertiesSubqueryExpression(MonitoringEntityManager.GetMappedIdProperties<M>().Values.Select(p => p.Name).ToArray(), op, EntityTracker.GetMonitoringEntityDetachedCriteria<M>(ScopeType, ScopeId));
        // Same shape, but on the mapped keys against the entity rows of ScopeId; used below to
        // load the monitoring rows of newly tracked entities.
        Func<string, MultiPropertiesSubqueryExpression> getEntityCriteria = (string op) => new MultiPropertiesSubqueryExpression(MonitoringEntityManager.GetMappedIdProperties<M>().Keys.Select(p => p.Name).ToArray(), op, EntityTracker.GetEntityDetachedCriteria<M>(ScopeId));
        var mecCriterion = Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.ScopeType == ScopeType && etpi.ScopeId == ScopeId && etpi.monitoringEntityConfigId == _config.Id);
        var mec = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(mecCriterion);
        // mecIsNew starts as "no profile exists yet". It is also set to true when the profile
        // exists but has no handpicked include detail, and from then on it means "the include rule
        // is fresh and gets the full picked list".
        var mecIsNew = mec == default;
        // Projects only the entity id column, so the fetches below return bare ids rather than
        // entities.
        var projections = Projections.ProjectionList();///For select queries
        projections.Add(Projections.Property(_entityIdAttribute.attributeName));
        List<object> newlyPickedEntityIds = new List<object>();
        // Works out which picked ids were not tracked before this call, but only when there are
        // post-tracking actions to run. With a new profile every picked id counts; otherwise ids
        // the monitored subquery already matches are dropped, for example picked [1, 2, 3] with 2
        // already tracked gives [1, 3].
        if(actionsToBePerformedAfterTracking != null && actionsToBePerformedAfterTracking.Count > 0)
        {
            if(mecIsNew)
                newlyPickedEntityIds = _newPickedIds;
            else
            {
                var unmonitoredcriterion = Restrictions.And(getMonitoredEntityCriteria("not in"), Restrictions.In(_entityIdAttribute.attributeName, _newPickedIds));
                foreach(var n in DBService.FetchDatabaseItemsByProjectionForType(_config.EntityType, unmonitoredcriterion, projections))
                    newlyPickedEntityIds.Add(n);
            }
        }
        // The picker-mode filter category for this config's tab. First throws
        // InvalidOperationException if the template has none, before anything is written.
        var pickerTemplate = TemplateLoader.Get(TemplateType.EntityTracking).delegationFilterCategory.Values.SelectMany(l => l).Where(dfc => dfc.tabId == _config.Id && dfc.isPickerMode).First();
        // Id rule with the IN operator. Its value is filled below, either with all picked ids or
        // by merging into an existing rule that takes its place.
        ReportRule entityFilterRule = new ReportRule
        {
            id = _entityIdAttribute.attributeId,
            condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN
        };
        var modelConfig = PersistentModelInfo.Get(_config.MonitoringEntityModel);
        string name = modelConfig.itemNamePlural;
        /// Creating a new profile detail for inclusion filter
        var mpdInclude = new ManagementProfileDetail 
        { 
            name = "Handpicked " + name, 
            description = "Added via forms", 
            toInclude = true, 
            filterPersistentModel = _config.EntityModel, 
            categoryId = 1, 
            tabId = _config.Id, 
            delegationId = pickerTemplate.delegationId, 
            templateId = pickerTemplate.templateId, 
            isPickerMode = true, 
            filterType = (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects, 
            refId = Guid.NewGuid(),
            _filterObj = new() { entityFilterRule }
        };
        ManagementProfileDetail mpdIncludeToAdd;
        List<ManagementProfileDetail> mpdetails;
        // For a new profile, PrepareNew sets it up as an entity tracking profile, and its only
        // detail is the new include detail.
        if (mecIsNew)
        {
            mec = new EntityTrackingProfileInfo
            {
                ScopeType = ScopeType,
                ScopeId = ScopeId,
                monitoringEntityConfigId = _config.Id,
            };
            mec.PrepareNew<EntityTrackingProfileInfo>(Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.EntityTrackingProfile);
            mpdetails = new List<ManagementProfileDetail> { mpdInclude };
        }
        else
        {
            // For an existing profile, all its details are loaded; the include and exclude details
            // found in this list are edited in place, so the list passed to Upsert carries the
            // changes.
            mpdetails = DBService.FetchDatabaseItems<ManagementProfileDetail>(_profileDetailRestriction(mec.profileId)).ToList();
            var existingIncludeProfileDetail = mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && mpd.toInclude && mpd.filterType == (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).FirstOrDefault();
            // No handpicked include detail yet: the new one is added, and mecIsNew is switched on
            // so its rule is filled with the whole picked list rather than merged.
            if(existingIncludeProfileDetail == default)
            {
                mpdetails.Add(mpdInclude);
                mecIsNew = true;
            }
            else
            {
                
                // Reuses the existing include detail: its stored filter JSON is parsed and the
                // first rule is taken as the id rule, so entityFilterRule now points into this
                // detail and editing its value changes the detail itself.
                mpdInclude = mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && mpd.toInclude && mpd.filterType == (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).First();
                mpdInclude._filterObj = mpdInclude.filter.DeserializeFromJson<List<ReportRule>>(true);
                entityFilterRule = mpdInclude._filterObj[0];
            }
            // If a handpicked exclude detail exists, any id picked again is taken out of its list
            // so an earlier exclusion does not cancel the include; for example excluded [4, 7] and
            // picked [7, 9] leaves [4]. The filter JSON is rewritten only when something was
            // removed.
            var mpdExclude = mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && mpd.toInclude == false && mpd.filterType == (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).FirstOrDefault();
            if(mpdExclude != default)
            {
                mpdExclude._filterObj = mpdExclude.filter.DeserializeFromJson<List<ReportRule>>(true);
                var entityIdsInExcludeFilterList = new List<object>();
                DeserializeAndSetUsingType(_entityIdPropertyType, mpdExclude._filterObj[0].value, entityIdsInExcludeFilterList);
                bool hasIncludedItemsInExclude = false;
                foreach (object idToAdd in _newPickedIds)
                    if (entityIdsInExcludeFilterList.Contains(idToAdd))
                    {
                        entityIdsInExcludeFilterList.Remove(idToAdd);
                        hasIncludedItemsInExclude = true;
                    }
                if (hasIncludedItemsInExclude)
                {
                    mpdExclude._filterObj[0].value = entityIdsInExcludeFilterList.ToJsonString();
                    mpdExclude.filter = mpdExclude._filterObj.ToJsonString();
                }
            }
        }
        /// If the profile detail for inclusion does not have any values, do an update
        if (mecIsNew)
        {
            // Fresh rule: its value is the whole picked list as JSON.
            entityFilterRule.value = _newPickedIds.ToJsonString();
            mpdIncludeToAdd = mpdInclude;/// Add this profile detail to the collection
        }
        else
        {
            // Merge: the stored ids are parsed as the id type, each picked id not yet present is
            // appended, and the list is written back. For example stored [1, 2] and picked [2, 5]
            // give [1, 2, 5], keeping the order of the existing ids.
            var valuesList = new List<object>();
            DeserializeAndSetUsingType(_entityIdPropertyType, entityFilterRule.value, valuesList);
            var valuesListToAdd = new List<object>();
            foreach (var idToAdd in _newPickedIds)
                if (!valuesList.Contains(idToAdd))
                {
                    valuesList.Add(idToAdd);
                    valuesListToAdd.Add(idToAdd);
                }
            entityFilterRule.value = valuesList.ToJsonString();
            var _ruleToAdd = new ReportRule
            {
                id = entityFilterRule.id,
                condition = entityFilterRule.condition,
                value = valuesListToAdd.ToJsonString()
            };
            mpdIncludeToAdd = new ManagementProfileDetail
            {
                name = mpdInclude.name,
                description = mpdInclude.description,
                toInclude = mpdInclude.toInclude,
                filterPersistentModel = mpdInclude.filterPersistentModel,
                categoryId = mpdInclude.categoryId,
                tabId = mpdInclude.tabId,
                delegationId = mpdInclude.delegationId,
                templateId = mpdInclude.templateId,
                isPickerMode = mpdInclude.isPickerMode,
                filterType = mpdInclude.filterType,
                refId = mpdInclude.refId,
                _filterObj = new() { _ruleToAdd }
            };
        }
        // Serialises the rules back into the filter string. In every branch mpdInclude is the
        // object inside mpdetails, so this is what Upsert stores.
        mpdInclude.filter = mpdInclude._filterObj.ToJsonString();
        if(!mecIsNew)
            mpdIncludeToAdd.filter = mpdIncludeToAdd._filterObj.ToJsonString();
        (bool success, object message) = EntityTrackerController.Upsert(mec, mpdetails, _preparer);
        if (success == false)
            return (success, message?.ToString());
        // After saving, only those newly picked ids that the monitored subquery now matches are
        // kept, because only they have monitoring rows to act on.
        if (actionsToBePerformedAfterTracking != null && actionsToBePerformedAfterTracking.Count > 0)
        {
            var newlyTrackedEntityIds = new List<object>();
            var trackedCriterion = Restrictions.And(getMonitoredEntityCriteria("in"), Restrictions.In(_entityIdAttribute.attributeName, newlyPickedEntityIds));
            foreach (var n in DBService.FetchDatabaseItemsByProjectionForType(_config.EntityType, trackedCriterion, projections))
                newlyTrackedEntityIds.Add(n);
            if (newlyTrackedEntityIds.Count > 0)
            {
                // Actions still waiting in the queue are moved aside so that each per-entity
                // Execute below runs only the replayed actions; they are restored afterwards in
                // their original order.
                var pendingActions = new Queue<int>();
                while (_actionsToBeExecuted.Count > 0)
                    pendingActions.Enqueue(_actionsToBeExecuted.Dequeue());
                var entityCriterion = getEntityCriteria("in");
                entityCriterion.Criteria.Add(Restrictions.In(_entityIdAttribute.attributeName, newlyTrackedEntityIds));
                // For each monitoring row of a newly tracked entity, the callback runs, all
                // post-tracking actions are queued and Execute drains them. A failure for any
                // entity sets the overall status to false. Because the waiting actions were moved
                // aside, this nested Execute sees only the replayed actions.
                foreach (var trackedEntity in DBService.FetchDatabaseItems<M>(entityCriterion))
                {
                    ConstructorCallBack(trackedEntity);
                    foreach (var action in actionsToBePerformedAfterTracking)
                        AddAction(action.Item1, action.Item2, action.Item3);
                    Execute();
                }
                // Drops the property values applied during replay, so an UpdateThis in the
                // restored queue does not write them again.
                foreach (var prop in _propertiesToBeRemovedAfterActionPerformedForNewlyTracked)
                    if (propertiesToBeUpdated.ContainsKey(prop))
                        propertiesToBeUpdated.Remove(prop);
                while (pendingActions.Count > 0)
                    _actionsToBeExecuted.Enqueue(pendingActions.Dequeue());
            }
        }
        // Counts all picked ids, including ones already tracked; for example a single id gives "1
        // " plus the singular item name plus " added to tracking." under the default continuous
        // name.
        return (true, $"{_newPickedIds.Count} {(_newPickedIds.Count == 1 ? _config.ItemNameSingular : _config.ItemNamePlural)} added to {GetContinousName()}.");
    }
    public void Remove() => AddAction("Remove");
    /// <summary>
    /// Returns the "continousName" entry under "lexicals" in M's config environment variables, or
    /// "tracking" when the config or either key is missing. An entry that is present but null
    /// yields null.
    /// </summary>
    public static string GetContinousName()
    {
        string continousName = "tracking";
        var config = MonitoringEntityConfig.Get<M>();
        if (config != null && config.EnvironmentVariables != null && config.EnvironmentVariables.ContainsKey("lexicals") && config.EnvironmentVariables["lexicals"].ContainsKey("continousName"))
        {
            continousName = config.EnvironmentVariables["lexicals"]["continousName"]?.ToString();
        }
        return continousName;
    }
    /// <summary>
    /// Cached once per closed generic type. The first needs NonPublic and Static because
    /// DeserializeAndSet is private static. The second is what
    /// PrepareDataForAddEntitiesAndAddAction queues.
    /// </summary>
    private static readonly MethodInfo DeserializeAndSetMethodInfo = typeof(MonitoringEntityManagement<M>).GetMethod(nameof(DeserializeAndSet), BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo AddEntitiesMethodInfo = typeof(MonitoringEntityManagement<M>).GetMethod(nameof(AddEntities));
    /// <summary>
    /// Removes one entity from tracking without the queue. It adds its monitored entity's id to the
    /// handpicked exclude filter of the scope's tracking profile, removes that id from the other
    /// picker include filters, flags the row CanRemove and upserts the profile. When scope is
    /// disabled, the profile for scope 0/0 is used.
    /// </summary>
    public static (bool success, string message) Exclude(M entity)
    {
        int scopeType;
        int scopeId;
        var config = MonitoringEntityConfig.Get<M>();
        var entityIdAttribute = AttributesCache.GetAttributeInfo(config.EntityModel, PersistentModelInfo.Get(config.EntityModel).idColumn, false);
        var entityIdPropertyType = config.EntityType.GetProperty(entityIdAttribute.attributeName)?.PropertyType ?? typeof(string);
        if(config.IsScopeDisabled)
        {
            scopeType = 0;
            scopeId = 0;
        }
        else
        {
            scopeType = entity.ScopeType;
            scopeId = entity.ScopeId;
            }
        var mecCriterion = Restrictions.Where<EntityTrackingProfileInfo>(etpi => etpi.ScopeType == scopeType && etpi.ScopeId == scopeId && etpi.monitoringEntityConfigId == config.Id);
        var mec = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(mecCriterion);
        // With no profile for this scope nothing is changed; an error is logged and a generic
        // failure is returned.
        if(mec != null)
        {
            // When the entity has no monitored entity, the filters stay as they are, but the
            // CanRemove flag and the upsert below still happen.
            var me = entity.MonitoredEntity();
            var mpdetails = DBService.FetchDatabaseItems<ManagementProfileDetail>(_profileDetailRestriction(mec.profileId)).ToList();
            if (me != null)
            {
                // The monitored entity's id, read by reflection through the model's id column.
                // Equals later compares it with ids parsed as the id property type.
                var meId = config.EntityType.GetProperty(PersistentModelInfo.Get(config.EntityModel).idColumn).GetValue(me);
                var pickerTemplate = TemplateLoader.Get(TemplateType.EntityTracking).delegationFilterCategory.Values.SelectMany(l => l).Where(dfc => dfc.tabId == config.Id && dfc.isPickerMode).First();
                ManagementProfileDetail mpdExclude;
                // No handpicked exclude detail yet: one is created whose single rule lists just
                // this id.
                if (mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && !mpd.toInclude && mpd.filterType == (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).FirstOrDefault() == default)
                {/// Creating a new profile detail for exclusion filter
                    mpdExclude = new ManagementProfileDetail
                    {
                        name = $"Removed {config.ItemNamePlural}",
                        description = "Removed via action",
                        toInclude = false,
                        filterPersistentModel = config.EntityModel,
                        categoryId = 1,
                        tabId = config.Id,
                        delegationId = pickerTemplate.delegationId,
                        templateId = pickerTemplate.templateId,
                        isPickerMode = true,
                        filterType = (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects,
                        refId = Guid.NewGuid(),
                        _filterObj = new List<ReportRule>
                        {
                            new ()
                            {
                                id = entityIdAttribute.attributeId,
                                condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN,
                                value = new List<object>{meId}.ToJsonString()
                            }
                        }
                    };
                    mpdetails.Add(mpdExclude);
                }
                else
                {
                    ///modify
                    mpdExclude = mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && !mpd.toInclude && mpd.filterType == (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).First();
                    // Existing exclude detail: the ids in its first rule are parsed, this id is
                    // appended and the list is stored back.
                    mpdExclude._filterObj = mpdExclude.filter.DeserializeFromJson<List<ReportRule>>(true);
                    var entityIdsInExcludeFilterList = new List<object>();
                    DeserializeAndSetUsingType(entityIdPropertyType, mpdExclude._filterObj[0].value, entityIdsInExcludeFilterList);
                    entityIdsInExcludeFilterList.Add(meId);
                    mpdExclude._filterObj[0].value = entityIdsInExcludeFilterList.ToJsonString();
                }
                mpdExclude.filter = mpdExclude._filterObj.ToJsonString();
                // Picker include details that are not handpicked have this id removed from their
                // first rule's list; their filter string is rewritten only if the id was there.
                foreach(var ip in mpdetails.Where(mpd => mpd.tabId == pickerTemplate.tabId && mpd.delegationId == pickerTemplate.delegationId && mpd.templateId == pickerTemplate.templateId && mpd.isPickerMode && mpd.toInclude && mpd.filterType != (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.FilterType.HandpickedObjects).ToList())
                    if(ip != null)
                    {
                        ip._filterObj = ip.filter.DeserializeFromJson<List<ReportRule>>(true);
                        var entityIdsInIncludeFilterList = new List<object>();
                        DeserializeAndSetUsingType(entityIdPropertyType, ip._filterObj[0].value, entityIdsInIncludeFilterList);
                        if(entityIdsInIncludeFilterList.Contains(meId))
                        {
                            entityIdsInIncludeFilterList.Remove(meId);
                            ip._filterObj[0].value = entityIdsInIncludeFilterList.ToJsonString();
                            ip.filter = ip._filterObj.ToJsonString();
                        }
                    }
            }
            // CanRemove is written to the database and the caches are refreshed before the upsert.
            // If the upsert fails, the flag is written back to false and the caches are refreshed
            // again, so the row's flag follows the upsert outcome.
            DBService.DynamicUpdate(entity, (M idType) => idType.CanRemove = true);
            if (entity is ITableCache)
                TableCache.PutForType(config.MonitoringEntityType, entity);
            if (typeof(IScope).IsAssignableFrom(config.MonitoringEntityType))
                ScopeInfoCache.Put((IScope) entity);
            (bool success, object message) = EntityTrackerController.Upsert(mec, mpdetails, null);
            if (!success)
            {
                DBService.DynamicUpdate(entity, (M idType) => idType.CanRemove = false);
                if (entity is ITableCache)
                    TableCache.PutForType(config.MonitoringEntityType, entity);
                if (typeof(IScope).IsAssignableFrom(config.MonitoringEntityType))
                    ScopeInfoCache.Put((IScope)entity);
            }
            // On success the message names the entity; otherwise the upsert's message is returned.
            return (success, success ? $"Removed {entity.Name} {config.ItemNameSingular} from {GetContinousName()} successfully." : message.ToString());
        }
        Log.Error($"Profile not found for MonitoringEntityModel:{config.MonitoringEntityModel} | ScopeType:{scopeType} | ScopeId:{scopeId}");
        return (false, "Invalid operation.");
    }
    #endregion
    public void AddToQueue() => AddAction("AddToQueue");
    public void UpdateThis() /// Use this to update the targetObject, properties will be filled by the upper block
    {
        if (_isUpdateActionAdded)
            return;
        _isUpdateActionAdded = true;
        AddAction("UpdateThis");
    }
    /// <summary>
    /// Refuses costable entities that are disabled. With entity-level sync configured, the entity
    /// syncs on its own; otherwise it looks for a running sync near this entity, narrowed to the
    /// same scope, enabled costing status and tracked rows where those apply. If one is found, the
    /// entity joins that sync's queue unless it is already in it; only when none is found does the
    /// entity start its own sync.
    /// </summary>
    public static (bool success, string message) SyncNow<T>(T entity, bool isFullSync = false) where T : class, ISyncQueueEntity
    {
        var entityType = entity.GetType();
        if (entity is ICostableEntity costableEntity && !costableEntity.IsEnabled())
            return (false, "Please enable '" + entity.Name + "' to start sync.");
        var config = MonitoringEntityConfig.Get(entityType);
        if (config.IsEntityLevelSync)
            return entity.SyncNow();
        Conjunction syncIdCriterion = new Conjunction();
        bool isRestrictionsAdded = false;
        if(!config.IsScopeDisabled)
        {
            syncIdCriterion.Add(Restrictions.Where<M>(m => m.ScopeType == entity.ScopeType && m.ScopeId == entity.ScopeId));
            isRestrictionsAdded = true;
        }
        if (typeof(ICostableEntity).IsAssignableFrom(entityType))
        {
            syncIdCriterion.Add(Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int)CostingStatus.Enabled));
            isRestrictionsAdded = true;
        }
        if (typeof(IMonitoringEntity).IsAssignableFrom(entityType))
        {
            syncIdCriterion.Add(Restrictions.Where<IMonitoringEntity>(e => e.IsUnderTracking));
            isRestrictionsAdded = true;
        }
        // The restriction is passed only when at least one clause was added; null means no extra
        // narrowing.
        var neighbourSyncEntityId = SyncQueue.GetNeighbourSyncId(entity, isRestrictionsAdded ? syncIdCriterion : null);
        if (neighbourSyncEntityId != Guid.Empty)
        {
            // Already queued: nothing is added, and the message depends on whether the call came
            // from FullSync.
            if (SyncQueue.Contains(neighbourSyncEntityId, entity))
                if(isFullSync)
                    return (true, $"Resync Request updated, will be processed in upcoming sync");
                else
                    return (true, $"'" + entity.Name + "' is already in sync queue.");
            SyncQueue.AddToQueue(neighbourSyncEntityId, entity);
            return (true, $"Added to current sync in queue.");
        }
        return entity.SyncNow();
    }
    /// <summary>
    /// BeforeFullSync runs before the queue check, so it runs even when the entity then only joins,
    /// or is already in, an existing sync.
    /// </summary>
    private static (bool success, string message) FullSync<T>(T entity) where T : class, ISyncQueueEntity
    {
        if (entity is ICostableEntity costableEntity && !costableEntity.IsEnabled())
            return (false, "Please enable '" + entity.Name + "' to start full sync.");
        entity.BeforeFullSync();
        return SyncNow(entity, true);
    }
    /// <summary>
    /// Drains the queue in first-in first-out order and reports each action's outcome to the
    /// current ManagementTaskContext when one exists. A handler whose cast of targetObject fails
    /// leaves success false and is reported as a failure with an empty message. Returns
    /// _finalExecutionStatus, which any failure in this call or an earlier one has set to false.
    /// </summary>
    public virtual bool Execute()
    {
        while (_actionsToBeExecuted.Count > 0)
        {
            var actionId = _actionsToBeExecuted.Dequeue();
            bool success = false;
            string message = "";
            try
            {
                /// For CostableEntity
                if (_actions[actionId] == "UpdateStatus")
                {
                    var ce = targetObject as ICostableEntity;
                    if(ce != null)
                        (success, message) = (int)propertiesToBeUpdated["CostingStatus"] != (int)CostingStatus.Enabled ? CostableEntityLicenser.Disable(ref ce) : CostableEntityLicenser.Enable(ref ce);
                }


                else if (_actions[actionId] == "UpdateCostableProperty")
                {
                    var ce = targetObject as ICostableEntity;
                    if(ce != null)
                    {
                        Dictionary<string, object> propertiesToUpdate = new();
                        // Only properties that CostableEntityManager reports as costable for M are
                        // passed on; other keys in costablePropertiesToBeUpdated are ignored. Each
                        // property passed on is also marked for removal after post-tracking
                        // replay.
                        foreach (var propInfo in CostableEntityManager.GetCostableProperties(_entityType))
                            if (costablePropertiesToBeUpdated.ContainsKey(propInfo.Name))
                            {
                                propertiesToUpdate[propInfo.Name] = costablePropertiesToBeUpdated[propInfo.Name];
                                UpdateProperiesToBeRemoved(propInfo.Name);
                            }
                        (success, message) = CostableEntityLicenser.UpdateCostableProperties(ref ce, propertiesToUpdate);
                    }
                }

                else if (_actions[actionId] == "UpdateSyncPriority")
                {
                    var sqe = targetObject as ISyncQueueEntity;
                    if (sqe != null)
                    {
                        string prop = "SyncPriority";
                        if(propertiesToBeUpdated.ContainsKey(prop))
                        {
                            // The value is set only when one was queued, but the entity is saved
                            // either way.
                            _pdc[prop]?.SetValue(sqe, propertiesToBeUpdated[prop]);
                            UpdateProperiesToBeRemoved(prop);
                        }
                        success = DBService.Update(sqe, true);
                        message = success ? "Sync priority updated successfully." : "Sync priority updation failed.";
                    }
                }

                else if (_actions[actionId] == "SyncNow")
                {
                    var sqe = targetObject as ISyncQueueEntity;
                    if(sqe != null)
                        (success, message) = SyncNow(sqe);
                }

                else if (_actions[actionId] == "FullSync")
                {
                    var sqe = targetObject as ISyncQueueEntity;

                    if(sqe != null)
                        (success, message) = FullSync(sqe);
                }
                
                else if (_actions[actionId] == "AddToQueue")
                {
                    var sqeMap = targetObject;
                    var syncQueueEntityToAddToQueue = sqeMap as ISyncQueueEntity;
                    if (syncQueueEntityToAddToQueue != null)
                    {
                        // Unlike the static SyncNow, only the scope restriction is applied here,
                        // and only when scope is enabled for M. With no neighbouring sync the
                        // action fails instead of starting a new one.
                        var neighbourSyncEntityId = SyncQueue.GetNeighbourSyncId(syncQueueEntityToAddToQueue, MonitoringEntityConfig.IsScopeEnabled<M>() ? Restrictions.Where<M>(m => m.ScopeType == syncQueueEntityToAddToQueue.ScopeType && m.ScopeId == syncQueueEntityToAddToQueue.ScopeId) : null);
                        if (neighbourSyncEntityId != Guid.Empty)
                        {
                            SyncQueue.AddToQueue(neighbourSyncEntityId, syncQueueEntityToAddToQueue);
                            success = true;
                            message = "Added successfully!";
                        }
                        else
                        {
                            success = false;
                            message = "No sync found!";
                        }
                    }
                }
                else if (_actions[actionId] == "Remove")
                    (success, message) = Exclude(targetObject);
                else if (_actions[actionId] == "UpdateThis")
                {
                    // Every queued property is set by name, skipping names M lacks, and then the
                    // entity is saved once.
                    foreach (var prop in propertiesToBeUpdated)
                        _pdc[prop.Key]?.SetValue(targetObject, propertiesToBeUpdated[prop.Key]);
                    success = DBService.Update(targetObject, true);
                    message = success ? "Updated Successfully!" : "Update Failed!";
                }
                else
                {
                    // Any other name runs its recorded method, statically or on this instance,
                    // with the stored arguments. A method returning (bool, string) supplies the
                    // outcome; with any other return type the action counts as a success once
                    // Invoke returns. An exception thrown by the method arrives wrapped in
                    // TargetInvocationException, so the catch below logs the wrapper's message.
                    if (_actionMethods.ContainsKey(actionId) && _actionMethods[actionId] != default)
                    {
                        if (_actionMethods[actionId]?.ReturnType == typeof(ValueTuple<bool, string>))
                            (success,message) = (_actionMethods[actionId].IsStatic ? ((bool, string))_actionMethods[actionId].Invoke(null, _requiredParams[actionId]) : ((bool, string))_actionMethods[actionId].Invoke(this, _requiredParams[actionId]));
                        else
                        {
                            if (_actionMethods[actionId].IsStatic)
                                _actionMethods[actionId].Invoke(null, _requiredParams[actionId]);
                            else
                                _actionMethods[actionId].Invoke(this, _requiredParams[actionId]);
                            success = true;
                            message = "Executed successfully.";
                        }

                    }
                }
                // On success the message is recorded and this action's sequence ids are marked
                // done; on failure the message is recorded against them and the overall status is
                // cleared.
                if (success)
                {
                    ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessage(message);
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(_actionsSequenceIds[_actions[actionId]]);
                    _actionsExecutionResult[actionId] = true;
                }
                else
                {
                    ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(_actionsSequenceIds[_actions[actionId]], message);
                    _actionsExecutionResult[actionId] = false;
                    _finalExecutionStatus = false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Both exceptions and actions that return failure clear this flag, and
                // the flag is never reset, so it stays false for later Execute calls on this
                // instance.
                _finalExecutionStatus = false; /// More than one actions added, overall status is false when 'One of them' fails
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage(_actionsSequenceIds[_actions[actionId]], ex.Message);
            }
        }
        return _finalExecutionStatus;
    }
    /// <summary>
    /// Starts true and is only ever set to false.
    /// </summary>
    private bool _finalExecutionStatus = true;
}

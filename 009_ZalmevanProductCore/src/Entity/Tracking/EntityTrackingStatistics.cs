/*
 * Keeps per-module, per-scope counts of entities and tokens as NHibernate rows, filled from add-on
 * objects held in a shared static dictionary keyed by costable entity type full name. Compute
 * walks the stored tracking profiles, refreshes each matching add-on, and upserts one row per
 * module and scope. When scope-level stats are on, it also upserts one row per scope in a model
 * generated at runtime, with a column per monitoring entity type plus summed totals. Initialize
 * must run first for that path, because it loads the add-ons and builds the model type and its
 * property descriptors. RequestCompute merges concurrent requests onto one background worker, and
 * client updates go through a shared data store.
 */
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Persistence;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static Zalmevan.ProductCore.AutomatedDataCollection.Constants;
using static Zalmevan.ProductCore.Essentials.Reporting.Configuration.PersistentModelInfo;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.ProductCore.Entity.Tracking
{
    public class EntityTrackingStatisticsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<EntityTrackingStatistics>
    {
        public EntityTrackingStatisticsMap()
        {
            // The table name is the application prefix followed by the underscore form of the
            // class name.
            Table($"{ApplicationInfo.TableNamePrefix}{StringUtil.CamelCaseToUnderscroreCase(nameof(EntityTrackingStatistics))}");
            // The three key columns are the same three fields that Equals and GetHashCode compare,
            // so entity identity matches row identity.
            ComposedId(map =>
            {
                map.Property(x => x.ModuleId);
                map.Property(x => x.ScopeType);
                map.Property(x => x.ScopeId);
            });
            Property(x => x.ModuleName);
            Property(x => x.MonitoringEntities);
            Property(x => x.EnabledEntities);
            Property(x => x.DisabledEntities);
            Property(x => x.OnHoldEntities);
            Property(x => x.AllocatedTokens);
            Property(x => x.ConsumedTokens);
            Property(x => x.AvailableTokens);
            Property(x => x.RequiredTokens);
            // ScopeInfoString is mapped even though its setter discards input, so a value loaded
            // from the database is ignored and the stored value is always rebuilt from ScopeType
            // and ScopeId.
            Property(x => x.ScopeInfoString);
        }
    }
    public class EntityTrackingStatistics
    {
        /// <summary>
        /// Full name of the generated per-scope model, built inside DynamicClassesNamespace from
        /// the static import.
        /// </summary>
        public static readonly string PersistentModelName = $"{DynamicClassesNamespace}.{"EntityTrackingStatisticsByScope"}";
        #region Cache

        /// <summary>
        /// _type and _propertyDescriptorCollection are set only when Initialize runs with
        /// scope-level stats enabled; SetValue, Prepare and the scope branch of Compute all read
        /// them.
        /// </summary>
        static Type _type;
        static PropertyDescriptorCollection _propertyDescriptorCollection;
        static bool _isInitialized = false;
        #endregion

        /// <summary>
        /// Returns the dictionary itself, so a reference taken here goes stale once Initialize or
        /// SetAddOn(Dictionary) assigns a new one.
        /// </summary>
        public static Dictionary<string, AddOn> Get() => _addOns;
        static Dictionary<string, AddOn> _addOns = new();

        /// <summary>
        /// Keyed by a property name format such as "Monitoring{0}"; each value reads one count for
        /// a given model name, scope type and scope id.
        /// </summary>
        static Dictionary<string, Func<string, int, int, object>> _getters1 = new();
        /// <summary>
        /// Links a total column to how it is projected and which format supplies its parts, for
        /// example MonitoringEntities maps to Sum over "Monitoring{0}".
        /// </summary>
        static Dictionary<string, KeyValuePair<ProjectionType, string>> _projectedPropertiesOfFormattedProperty = new();
        /// <summary>
        /// For each format, the monitoring entity model names substituted into it to name the
        /// per-entity columns.
        /// </summary>
        static Dictionary<string, List<string>> _formatters1 = new();
        /// <summary>
        /// Column name to CLR type for the generated model, with the key columns kept apart from
        /// the normal ones.
        /// </summary>
        static Dictionary<string, Type> _idProperties = new();
        static Dictionary<string, Type> _properties = new();
        static DataStore _statsStore = DataStore.Initialize(10);

        /// <summary>
        /// Gates every step that touches the generated per-scope model: its creation in Initialize,
        /// the second upsert in Compute and the second delete in Clear.
        /// </summary>
        static bool _doScopelevelStats = false;
        /// <summary>
        /// When true, Compute refreshes an add-on from each profile before writing that profile's
        /// row.
        /// </summary>
        static bool _computeFromDB = true;
        #region Serializable Properties

        public virtual int ModuleId { get; set; }
        public virtual int ScopeType { get; set; }
        public virtual int ScopeId { get; set; }


        public virtual string ModuleName { get; set; }
        public virtual int MonitoringEntities { get; set; } // Active entities

        public virtual int EnabledEntities { get; set; }
        public virtual int DisabledEntities { get; set; }
        public virtual int OnHoldEntities { get; set; }
        public virtual float AllocatedTokens { get; set; }

        public virtual float ConsumedTokens { get; set; }
        public virtual float AvailableTokens { get; set; }
        public virtual float RequiredTokens { get; set; }

        #endregion

        #region Non-Serializable Properties
        public virtual string ScopeInfoString { get => $"{ScopeType}|{ScopeId}"; set { } }
        #endregion
        public override bool Equals(object obj)
        {
            // A null argument casts to null, so the first comparison is false and the && stops
            // before stats is dereferenced again.
            var stats = (EntityTrackingStatistics)(obj);
            return stats?.ModuleId == this.ModuleId && stats.ScopeType == ScopeType && stats.ScopeId == ScopeId;
        }

        public override int GetHashCode()
        {
            // Builds the hash from the joined key, for example ModuleId 3, ScopeType 1, ScopeId 7
            // gives "3|1|7", so equal keys hash alike.
            return string.Join("|", new List<object>() { ModuleId, ScopeType, ScopeId }).GetHashCode();
        }
        /// <summary>
        /// Runs its body once unless forced; any exception is logged rather than thrown, and the
        /// return value reports whether initialization finished.
        /// </summary>
        public static bool Initialize(bool forceInitialize = false)
        {
            try
            {
                if (!_isInitialized || forceInitialize)
                {
                    Log.Info($"Initializing {nameof(EntityTrackingStatistics)}.... (ScopeLevelStats => " + (_doScopelevelStats ? "Enabled" : "Disabled") + ")");
                    // Cleared before the work so a failure part way through leaves the method
                    // returning false.
                    _isInitialized = false;
                    // Replaces the whole dictionary, so add-ons registered earlier through
                    // SetAddOn are dropped.
                    _addOns = CostableEntityLicenser.GetAddOns();
                    if (_doScopelevelStats)
                    {
                        CreateDynamicPersistentModel();
                        _type = CompilerHelper.GetBaseClassType(PersistentModelName);
                        _propertyDescriptorCollection = TypeDescriptor.GetProperties(_type);
                    }
                    _isInitialized = true;
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return _isInitialized;
        }


        /// <summary>
        /// Builds the column name by putting the class name that
        /// GetClassNameFromPersistentModelFullName derives from the model name into the format,
        /// then stores the value the matching getter returns for that model and scope.
        /// </summary>
        private static void SetValue(object stat, string propertyNameFormat, string formatter_0, int scopeType, int scopeId) => ExceptionUtil.Try(() =>
            _propertyDescriptorCollection[propertyNameFormat.FormatWith(GetClassNameFromPersistentModelFullName(formatter_0))].SetValue(stat, _getters1[propertyNameFormat](formatter_0, scopeType, scopeId)));
        public static void SetAddOn(Dictionary<string, AddOn> addOns) => _addOns = addOns;
        /// <summary>
        /// Adds or overwrites a single add-on under its entity type's full name.
        /// </summary>
        public static void SetAddOn(AddOn addOn) => _addOns[addOn.CostableEntityType.FullName] = addOn;
        /// <summary>
        /// Sums on-hold counts across every add-on; yields 0 when none are loaded.
        /// </summary>
        public static int GetTotalOnHoldEntitiesCount() => _addOns.Values.Sum(a => a.TotalOnHoldEntities);
        /// <summary>
        /// Registers the two key columns, then for each of the eight statistics a family of
        /// per-entity columns and one total column. The inner Register returns its format so the
        /// outer one can link the total to it. Entries accumulate in the static dictionaries, and
        /// re-running overwrites the same keys.
        /// </summary>
        private static void GenerateDynamicProperties()
        {
            // The getters index _addOns with these names, so each name needs a loaded add-on by
            // the time Prepare runs.
            var monitoringEntityNames = MonitoringEntity.Types.Keys.ToList();
            Register(nameof(ScopeType), typeof(int), true);
            Register(nameof(ScopeId), typeof(int), true);

            // With entity models A and B this yields columns MonitoringA and MonitoringB, plus
            // MonitoringEntities as their sum.
            Register(nameof(MonitoringEntities), typeof(int), ProjectionType.Sum,
                Register("Monitoring{0}", typeof(int), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].TrackingEntities[scopeType][scopeId])
                );

            Register(nameof(EnabledEntities), typeof(int), ProjectionType.Sum,
                Register("Enabled{0}", typeof(int), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].EnabledEntities[scopeType][scopeId])
                );

            Register(nameof(DisabledEntities), typeof(int), ProjectionType.Sum,
                Register("Disabled{0}", typeof(int), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].DisabledEntities[scopeType][scopeId])
                );

            Register(nameof(OnHoldEntities), typeof(int), ProjectionType.Sum,
                Register("OnHold{0}", typeof(int), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].OnHoldEntities[scopeType][scopeId])
                );

            Register(nameof(AllocatedTokens), typeof(float), ProjectionType.Sum,
                Register("AllocatedTokensFor{0}", typeof(float), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].AllocatedTokens[scopeType][scopeId])
                );

            Register(nameof(ConsumedTokens), typeof(float), ProjectionType.Sum,
                Register("ConsumedTokensBy{0}", typeof(float), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].ConsumedTokens[scopeType][scopeId])
                );

            Register(nameof(AvailableTokens), typeof(float), ProjectionType.Sum,
                Register("AvailableTokensFor{0}", typeof(float), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].AvailableTokens[scopeType][scopeId])
                );


            Register(nameof(RequiredTokens), typeof(float), ProjectionType.Sum,
                Register("RequiredTokensFor{0}", typeof(float), monitoringEntityNames,
                (mEntityModelName, scopeType, scopeId) => _addOns[mEntityModelName].RequiredTokens[scopeType][scopeId])
                );
        }

        /// <summary>
        /// Stores the getter and the name list for a format and registers one column of the given
        /// type per name.
        /// </summary>
        private static string Register(string propertyNameFormat, Type propertyType, List<string> formatters_0, Func<string, int, int, object> getter)
        {
            _getters1[propertyNameFormat] = getter;
            _formatters1[propertyNameFormat] = formatters_0;
            foreach (var formatter in formatters_0)
                _properties[propertyNameFormat.FormatWith(GetClassNameFromPersistentModelFullName(formatter))] = propertyType;
            return propertyNameFormat;
        }

        /// <summary>
        /// Registers a single column, either as part of the key or as a normal property.
        /// </summary>
        private static void Register(string propertyName, Type propertyType, bool isIdProperty = false)
        {
            if (isIdProperty)
                _idProperties[propertyName] = propertyType;
            else
                _properties[propertyName] = propertyType;
        }

        /// <summary>
        /// A total column is registered as a normal property and also recorded with its projection
        /// and source format, which Prepare uses to fill it.
        /// </summary>
        private static void Register(string propertyName, Type propertyType, ProjectionType projectionType, string formattedPropertyName)
        {
            _projectedPropertiesOfFormattedProperty[propertyName] = new KeyValuePair<ProjectionType, string>(projectionType, formattedPropertyName);
            Register(propertyName, propertyType);
        }
        /// <summary>
        /// Builds the view description from the registered columns, passing each type by its CLR
        /// Name such as "Int32" or "Single", and asks for a schema update while generating the
        /// models.
        /// </summary>
        private static bool CreateDynamicPersistentModel()
        {
            GenerateDynamicProperties();
            var viewInfo = new ViewInfo
            {
                persistentModelName = PersistentModelName,
                idPropertiesDetails = _idProperties.ToDictionary(idp => idp.Key, idp => new PropertyDetails(idp.Key, idp.Value.Name)),
                normalPropertiesDetails = _properties.ToDictionary(p => p.Key, p => new PropertyDetails(p.Key, p.Value.Name))
            };
            DynamicPersistentModelManager.GeneratePersistentModels(viewInfo, executeUpdateSchema: true);
            return true;
        }
        /// <summary>
        /// Works in two passes. The first fills per-entity columns: when formatter_0 is given and
        /// listed under a format, only that column is filled, otherwise every column of the format
        /// is. The second sets each total by summing all per-entity columns already on the object.
        /// Totals therefore include columns this call did not refresh, such as values loaded from
        /// the database.
        /// </summary>
        public static object Prepare(object stat, int scopeType, int scopeId, string formatter_0 = null)
        {
            foreach (var propertyNameFormat in _getters1.Keys)
                if (formatter_0 != null && _formatters1[propertyNameFormat].Contains(formatter_0))
                    SetValue(stat, propertyNameFormat, formatter_0, scopeType, scopeId);
                else
                    foreach (var formatter in _formatters1[propertyNameFormat])
                        SetValue(stat, propertyNameFormat, formatter, scopeType, scopeId);

            foreach (var propertyName in _projectedPropertiesOfFormattedProperty.Keys)
            {
                if (_projectedPropertiesOfFormattedProperty[propertyName].Key == ProjectionType.Sum)
                {
                    var pType = _propertyDescriptorCollection[propertyName].PropertyType;
                    // The boxed zero matches the column type, so the int or float unboxing casts
                    // below apply to it.
                    object result = (pType == typeof(int)) ? (object)0 : 0f;
                    var propertyNameFormat = _projectedPropertiesOfFormattedProperty[propertyName].Value;
                    foreach (var formatter in _formatters1[propertyNameFormat])
                        if (pType == typeof(int))
                            result = (int)result + (int)_propertyDescriptorCollection[propertyNameFormat.FormatWith(GetClassNameFromPersistentModelFullName(formatter))].GetValue(stat);
                        else
                            result = (float)result + (float)_propertyDescriptorCollection[propertyNameFormat.FormatWith(GetClassNameFromPersistentModelFullName(formatter))].GetValue(stat);
                    // For example MonitoringA = 2 and MonitoringB = 5 gives MonitoringEntities =
                    // 7.
                    _propertyDescriptorCollection[propertyName].SetValue(stat, result);
                }
            }
            return stat;
        }
        /// <summary>
        /// Returns true after all profiles and the other add-ons are processed, or false after
        /// logging an exception. The per-profile overload catches its own errors, so one bad
        /// profile does not stop the loop.
        /// </summary>
        public static bool Compute(bool isInitialize = false, bool updateClients = false)
        {
            try
            {
                foreach (var profileInfo in DBService.FetchDatabaseItems<EntityTrackingProfileInfo>(null, null, 1000))
                {
                    var mEntityConfig = Monitoring.MonitoringEntityConfig.Get(profileInfo.monitoringEntityConfigId);
                    // The ContainsKey check skips the refresh for models with no loaded add-on.
                    if (_computeFromDB && _addOns.ContainsKey(mEntityConfig.MonitoringEntityModel))
                        _addOns[mEntityConfig.MonitoringEntityModel].UpdateStats(profileInfo);

                    Compute(profileInfo, isInitialize, updateClients);
                }
                // Add-ons whose entity type is not a monitoring entity get no profile pass, so
                // they are refreshed with a null profile here and pushed directly.
                foreach (var addon in _addOns.Values.Where(a => !typeof(Monitoring.IMonitoringEntity).IsAssignableFrom(a.CostableEntityType)))
                {
                    addon.UpdateStats(null);
                    if (updateClients) UpdateClients(addon, isInitialize);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Flags from several requests are OR-ed together, so one run covers them all; any request
        /// asking for Initialize or UpdateClients makes the merged run do it.
        /// </summary>
        [Flags]
        private enum ComputeRequest
        {
            None = 0,
            Pending = 1 << 0,
            Initialize = 1 << 1,
            UpdateClients = 1 << 2
        }
        /// <summary>
        /// 1 while a worker task owns the compute loop, 0 otherwise; only changed through
        /// Interlocked.
        /// </summary>
        private static int _isComputeRunning;
        private static int _pendingComputeRequest;
        /// <summary>
        /// The request is recorded before the worker is claimed, so a worker that is finishing
        /// still sees it in its final check.
        /// </summary>
        public static void RequestCompute(bool isInitialize = false, bool updateClients = false)
        {
            ComputeRequest flags = ComputeRequest.Pending | (isInitialize ? ComputeRequest.Initialize : 0) | (updateClients ? ComputeRequest.UpdateClients : 0);
            Interlocked.Or(ref _pendingComputeRequest, (int)flags);

            // A worker is already running and will pick up the flags just set.
            if (Interlocked.CompareExchange(ref _isComputeRunning, 1, 0) != 0)
                return;

            Task.Factory.StartNew(() =>
            {
                do
                {
                    int pending;
                    // Exchange takes and clears all pending flags at once; for example, one call
                    // with isInitialize and another with updateClients arriving together become a
                    // single Compute(true, true).
                    while ((pending = Interlocked.Exchange(ref _pendingComputeRequest, 0)) != 0)
                    {
                        try
                        {
                            var req = (ComputeRequest)pending;
                            // Compute runs under the application-level delegation context for as
                            // long as the using block lasts.
                            using (DelegationContext.App) // Execute with App Level Permission!
                            {
                                Compute(req.HasFlag(ComputeRequest.Initialize), req.HasFlag(ComputeRequest.UpdateClients));
                            }
                        }
                        catch (Exception ex)
                        {
                            Zalmevan.Common.Utils.Log.Exception(ex);
                        }
                    }

                    // Ownership is released before the pending flags are checked again.
                    Interlocked.Exchange(ref _isComputeRunning, 0);
                    // if another request arrived after compare, it will fire a new request
                }
                // A request that arrived after the last Exchange but before the release had its
                // claim fail, so the worker reclaims and loops again. If that caller won the claim
                // instead, this CompareExchange fails and the loop ends, leaving one worker.
                while (
                    Volatile.Read(ref _pendingComputeRequest) != 0 &&
                    Interlocked.CompareExchange(ref _isComputeRunning, 1, 0) == 0);
            }, TaskCreationOptions.LongRunning);
        }
        /// <summary>
        /// Upserts the row keyed by the profile's module, scope type and scope id, then refreshes
        /// the per-scope row when enabled.
        /// </summary>
        public static void Compute(EntityTrackingProfileInfo profileInfo, bool isInitialize = false, bool updateClients = false)
        {
            try
            {
                // Update tracking stats for all entities
                var ets = DBService.FetchDatabaseFirstItem<EntityTrackingStatistics>(Restrictions.Where<EntityTrackingStatistics>(ets => ets.ModuleId == profileInfo.monitoringEntityConfigId && ets.ScopeType == profileInfo.ScopeType && ets.ScopeId == profileInfo.ScopeId));
                var isNew = ets == null;

                if (isNew)
                {
                    ets = new()
                    {
                        ModuleId = profileInfo.monitoringEntityConfigId,
                        ModuleName = profileInfo.CostableEntityModel,
                        ScopeType = profileInfo.ScopeType,
                        ScopeId = profileInfo.ScopeId
                    };
                }
                // Each value is read from the add-on for ModuleName, indexed by scope type and
                // then scope id; a missing entry throws and is logged by the catch below.
                ets.MonitoringEntities = _addOns[ets.ModuleName].TrackingEntities[ets.ScopeType][ets.ScopeId];
                ets.EnabledEntities = _addOns[ets.ModuleName].EnabledEntities[ets.ScopeType][ets.ScopeId];
                ets.DisabledEntities = _addOns[ets.ModuleName].DisabledEntities[ets.ScopeType][ets.ScopeId];
                ets.OnHoldEntities = _addOns[ets.ModuleName].OnHoldEntities[ets.ScopeType][ets.ScopeId];
                ets.AllocatedTokens = _addOns[ets.ModuleName].AllocatedTokens[ets.ScopeType][ets.ScopeId];
                ets.ConsumedTokens = _addOns[ets.ModuleName].ConsumedTokens[ets.ScopeType][ets.ScopeId];
                ets.AvailableTokens = _addOns[ets.ModuleName].AvailableTokens[ets.ScopeType][ets.ScopeId];
                ets.RequiredTokens = _addOns[ets.ModuleName].RequiredTokens[ets.ScopeType][ets.ScopeId];
                // Inserts a row the lookup did not find and updates an existing one.
                if (isNew)
                    DBService.Insert(ets);
                else
                    DBService.Update(ets, true);
                // The UTC timestamp is written only after the row is saved.
                _addOns[ets.ModuleName].LastStatComputationDateTime = DateTime.UtcNow;

                // update database scope level stats post initialization
                if (_isInitialized && _doScopelevelStats)
                {
                    // The per-scope row has no module in its key, so all modules in a scope share
                    // it, and each call refreshes just this profile's columns before the totals
                    // are recomputed.
                    var stat = DBService.FetchDatabaseItemsForType(_type, Restrictions.And(Restrictions.Eq(nameof(ScopeType), profileInfo.ScopeType), Restrictions.Eq(nameof(ScopeId), profileInfo.ScopeId))).FirstOrDefault();
                    var isScopeStatNew = stat == null;
                    if (isScopeStatNew)
                    {
                        stat ??= Activator.CreateInstance(_type);
                        _propertyDescriptorCollection[nameof(ScopeType)].SetValue(stat, profileInfo.ScopeType);
                        _propertyDescriptorCollection[nameof(ScopeId)].SetValue(stat, profileInfo.ScopeId);
                    }
                    // The profile's model name picks which per-entity columns Prepare refreshes.
                    Prepare(stat, profileInfo.ScopeType, profileInfo.ScopeId, profileInfo.CostableEntityModel);
                    if (isScopeStatNew)
                        DBService.Insert(stat);
                    else
                        DBService.Update(stat, true);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // Runs in finally, so clients are updated even when computing failed, and all
                // add-ons are pushed, not only this profile's.
                if (updateClients) UpdateClients(isInitialize);
            }
        }

        /// <summary>
        /// Held so UpdateForType can call Update&lt;T&gt; with a type known only at runtime.
        /// </summary>
        static readonly MethodInfo UpdateMethodInfo = typeof(EntityTrackingStatistics).GetMethod(nameof(Update));
        public static void UpdateForType(Type entityType, int scopeType, int scopeId, int status, int prevStatus) => GenericUtil.InvokeGenericMethod(UpdateMethodInfo, entityType, null, scopeType, scopeId, status, prevStatus);
        /// <summary>
        /// Forwards one entity's status change for a scope to the add-on registered under T's full
        /// name; when that lookup does not go ahead, an error is logged instead.
        /// </summary>
        public static void Update<T>(int scopeType, int scopeId, int status, int prevStatus) where T : class, ICostableEntity // Will be called by domain projects!
        {
            var type = typeof(T);
            if (!_addOns.NotContainsKey(type.FullName))
                _addOns[type.FullName].UpdateStats(scopeType, scopeId, status, prevStatus);
            else
                Log.Error("Can't update AddOn stats as AddOn not available for " + type.FullName);// usually from a free package enabled
        }

        /// <summary>
        /// An exception from one add-on stops the rest of the loop and is logged.
        /// </summary>
        public static void UpdateClients(bool isInitialize)
        {
            try
            {
                foreach (var addOn in _addOns.Values)
                    UpdateClients(addOn, isInitialize);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Hands the add-on to the shared data store together with the initialize flag.
        /// </summary>
        public static void UpdateClients(AddOn addOn, bool isInitialize) => _statsStore.Push(addOn, isInitialize);
        /// <summary>
        /// addOnId 0 means all add-ons: a full Compute that pushes to clients, or a plain push when
        /// compute is false. Otherwise it returns false when no config has that id and also after a
        /// logged exception.
        /// </summary>
        public static bool Push(int addOnId = 0, bool compute = false)
        {
            try
            {

                if (addOnId == 0)
                {
                    if (compute)
                        Compute(updateClients: true);
                    else
                        UpdateClients(isInitialize: false);
                }
                else
                {
                    var addOnConfig = Monitoring.MonitoringEntityConfig.Get(addOnId);
                    if (addOnConfig is null)
                        return false;
                    if (compute)
                        _addOns[addOnConfig.MonitoringEntityModel].UpdateStats(null);
                    UpdateClients(_addOns[addOnConfig.MonitoringEntityModel], false);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }


        /// <summary>
        /// Clears the licenser state for the scope, deletes that scope's rows for every module and
        /// the per-scope row when enabled, then calls ComputedLicenseDetails.Set(true).
        /// </summary>
        public static void Clear(int scopeType, int scopeId)
        {
            CostableEntityLicenser.Clear(scopeType, scopeId);
            DBService.DeleteDatabaseItems<EntityTrackingStatistics>(Restrictions.Where<EntityTrackingStatistics>(s => s.ScopeType == scopeType && s.ScopeId == scopeId));
            if (_doScopelevelStats)
                DBService.DeleteDatabaseItemsUsingType(
                    _type,
                    Restrictions.And(Restrictions.Eq(nameof(ScopeType), scopeType), Restrictions.Eq(nameof(ScopeId), scopeId))
            );
            ComputedLicenseDetails.Set(true);
        }
    }
}

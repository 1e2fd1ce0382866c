using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using System.Globalization;
using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.AggregationFrameWork;
using NHibernate.Persister.Entity;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    /// <summary>
    /// Both generic arguments must be reference types; when they are the same type, isSameTable is
    /// set and every per-type dictionary holds a single entry keyed by that type.
    /// </summary>
    public abstract class PeriodicDataCruncher<FromTable, ToTable> : IPeriodicDataCruncher where ToTable : class
        where FromTable : class
    {
        #region required for tracking purpose
        /// <summary>
        /// Static on a generic class, so each closed FromTable/ToTable pair gets its own
        /// dictionary.
        /// </summary>
        public static Dictionary<string, PeriodicDataCruncher<FromTable, ToTable>> cache { get; set; }
        /// <summary>
        /// Buffer filled by Store and flushed by Persist; Persist replaces it with a new list, so
        /// each flush writes only the rows stored since the previous flush.
        /// </summary>
        private List<ToTable> bulkObjects = new List<ToTable>();

        #endregion

        #region public_configuration_action_properties
        /// <summary>
        /// Per entity type, the DateTime property that is filtered by the window and grouped by
        /// period; the entry for the target type also receives the truncated period date of every
        /// output row.
        /// </summary>
        public Dictionary<Type, PropertyInfo> DatePropertyInfo;
        /// <summary>
        /// Per entity type, the int property that holds the period type; only the target type's
        /// entry is read by the aggregation paths.
        /// </summary>
        public Dictionary<Type, PropertyInfo> PeriodPropertyInfo;
        /// <summary>
        /// Aggregate projections per entity type, appended by AddProjectionList; their column order
        /// must match the tracker list of the same type.
        /// </summary>
        public Dictionary<Type, ProjectionList> ProjectionList;
        /// <summary>
        /// Per entity type, the target properties that receive each projection column in order; for
        /// the source type these still point at target properties, because the values end up in
        /// target objects.
        /// </summary>
        public Dictionary<Type, List<PropertyInfoTracker>> propertyInfoTrackerForProjection;
        /// <summary>
        /// Order matters: the entry at index 0 is the finest level, and later entries are built
        /// from rows of an earlier level (see GetTargetPeriodTypeForToTable and GetFetchOption).
        /// The constructor defaults it to Daily, DayOfWeek, Monthly.
        /// </summary>
        public List<PeriodType> periodTypes;
        /// <summary>
        /// Watermark per period type: the latest period date already aggregated, used as the next
        /// window start when no explicit start is given.
        /// </summary>
        public Dictionary<PeriodType, DateTime> nextAggregationStartTime;
        public Type fromTableType, toTableType;

        /// <summary>
        /// When false, the main AggregateStats overload logs an error and returns, and UpdateCache
        /// stops after the framework call without persisting.
        /// </summary>
        public bool isSafeToAggregate = true;
        public bool isSameTable = false;
        public bool useSamePeriodTypeAsTarget = false;
        /// <summary>
        /// Period value that rows of the first period type are read from when that first level is
        /// taken from the target table.
        /// </summary>
        public PeriodType defaultTargetPeriodType = PeriodType.None;
        /// <summary>
        /// When true, the smallest period type is bucketed on local time through an interval offset
        /// and its start time is floored to local midnight (see CheckIsUTCStatsForPeriodType).
        /// </summary>
        public bool isUTCTimeStats = false;
        /// <summary>
        /// When true, preAggregationHook always clears the watermarks, so each run starts from
        /// DateTime.MinValue, and UpdateCache persists nothing.
        /// </summary>
        public bool dontSaveCache = false;
        /// <summary>
        /// Per entity type, property name to value equality filters, applied through
        /// Restrictions.AllEq and copied onto every output object by tryAssignScopedValues.
        /// </summary>
        public Dictionary<Type, Dictionary<string, object>> TypeScopeNameValuePair;
        /// <summary>
        /// Maps "SourceTypeName-targetProperty" to the source column name, so a scope condition
        /// given for the target can be mirrored onto the source.
        /// </summary>
        public Dictionary<string, string> propertyNameMap;
        public string customDbkey;
        /// <summary>
        /// Grows with each AddScopeCondition call and becomes part of the persisted cache key, so
        /// each scope keeps its own watermarks.
        /// </summary>
        public string scopeKey = "";
        /// <summary>
        /// Runs on each object just before it is stored in ProcessPeriodicAggregation's in-memory
        /// path; the multiple-source path does not call it.
        /// </summary>
        public Action<ToTable> BeforeInsertHookAction = x => { };
        public bool isLoadedFromcache = false;
        /// <summary>
        /// Only PgSql changes behaviour: the window is then deleted and refilled by one INSERT …
        /// SELECT in the database instead of through objects in memory.
        /// </summary>
        public PeriodicDataCruncherRunTime aggregationRunTime = PeriodicDataCruncherRunTime.NotSelected;

        // Here fromtype will work as Key and list of scoppe Columns will work. Eqguivalent to fromtype.dont add ones already specified in scope key.
        public PeriodType initialTargetPeriodType = PeriodType.None;
        /// <summary>
        /// Keyed by the period type being read from the target table; the listed scope columns are
        /// left out of that read's AllEq filter.
        /// </summary>
        public Dictionary<PeriodType, List<string>> skippableScopeColumnInFetch = new Dictionary<PeriodType, List<string>>();

        #endregion
        /// <summary>
        /// fromTableType, toTableType and isSameTable are set before LoadSettings because
        /// InitializeRequiered reads isSameTable to decide whether the source type gets its own
        /// dictionary entries.
        /// </summary>
        public PeriodicDataCruncher(string customDbkey = null)
        {
            this.customDbkey = customDbkey;
            fromTableType = typeof(FromTable);
            toTableType = typeof(ToTable);
            if (fromTableType == toTableType)
                isSameTable = true;
            LoadSettings();
            // periodTypes is still null here unless the config cache assigned it; a cached config
            // with a null list also falls back to these three defaults.
            if (periodTypes == null)
            {
                periodTypes = new List<PeriodType>();
                periodTypes.Add(PeriodType.Daily);
                periodTypes.Add(PeriodType.DayOfWeek);
                periodTypes.Add(PeriodType.Monthly);
            }
        }

        /// <summary>
        /// Hands the projection setup and the scope column names to the aggregation framework on
        /// every run, then persists the period list and the watermarks under the scoped key. When
        /// isSameTable, both TypeScopeNameValuePair lookups hit the same dictionary.
        /// </summary>
        private void UpdateCache(Dictionary<Type, List<ICriterion>> customRestriction = null)
        {
            PeriodicAggregationSourceMapperProvider.processAggregationFrameWork<FromTable, ToTable>(ProjectionList, propertyInfoTrackerForProjection, TypeScopeNameValuePair[fromTableType].Select(x => x.Key).ToList(), TypeScopeNameValuePair[toTableType].Select(x => x.Key).ToList(), DatePropertyInfo, PeriodPropertyInfo, customRestriction);
            // The early return comes after the framework call, so dontSaveCache or an unsafe state
            // still registers the mapping and only skips persistence.
            if (!isSafeToAggregate || dontSaveCache)
                return;
            string cacheKey = getScopedKey();
            if (!PersistentPeriodicCacheHelper.IsInitialized)
                PersistentPeriodicCacheHelper.Initialize();
            /**First time save to cache. Signify second time usage and mark type properly*/
            var partialCache = PersistentPeriodicCacheHelper.partialCache ?? new Dictionary<string, PersistentPeriodicCacheHelper>();
            bool isfromDecoration = false;
            // isFromDecorations becomes true only when the entry is created here; the |= below
            // keeps it true on later runs and never clears it.
            if (!partialCache.ContainsKey(cacheKey))
            {
                partialCache.Add(cacheKey, new PersistentPeriodicCacheHelper());
                isfromDecoration = true;
            }
            var cachedValue = partialCache[cacheKey];
            cachedValue.nextAggregationStartTime = nextAggregationStartTime;
            cachedValue.PeriodTypes = periodTypes;
            cachedValue.isFromDecorations |= isfromDecoration;
            cachedValue.key = cacheKey;
            cachedValue.Persist<FromTable, ToTable>();
        }
        /// <summary>
        /// Example: after AddScopeCondition("Region", 3), scopeKey is "-Region:3" and this returns
        /// "-Scope--Region:3"; with no conditions it returns "-Scope-".
        /// </summary>
        private string getScopeSuffixKey()
        {
            const string prefix = "-Scope-";
            return (prefix) + scopeKey;
        }

        /// <summary>
        /// Combined with getCacheKey, e.g. "Target-Source-Scope--Region:3"; this is the key under
        /// which watermarks are loaded and saved.
        /// </summary>
        public string getScopedKey()
        {
            return (getCacheKey()) + getScopeSuffixKey();
        }

        private void LoadSettings()
        {
            InitializeRequiered();
            // Called for its side effects of filling the dictionaries; the boolean result is not
            // used, and nothing is loaded when customDbkey is null or empty.
            if (!customDbkey.IsNullOrEmpty() && TryLoadMappingConfigFromDBCache())
            {

            }
        }

        /// <summary>
        /// Rebuilds every per-type dictionary from scratch, so calling it after configuration
        /// discards the projections, trackers and scope conditions; propertyNameMap is kept when
        /// already set.
        /// </summary>
        public void InitializeRequiered()
        {
            ProjectionList = new Dictionary<Type, ProjectionList>();
            ProjectionList.Add(toTableType, Projections.ProjectionList());

            propertyInfoTrackerForProjection = new Dictionary<Type, List<PropertyInfoTracker>>();
            propertyInfoTrackerForProjection.Add(toTableType, new List<PropertyInfoTracker>());

            DatePropertyInfo = new Dictionary<Type, PropertyInfo>();
            DatePropertyInfo.Add(toTableType, null);

            PeriodPropertyInfo = new Dictionary<Type, PropertyInfo>();
            PeriodPropertyInfo.Add(toTableType, null);
            if (!isSameTable)
            {
                ProjectionList.Add(fromTableType, Projections.ProjectionList());
                propertyInfoTrackerForProjection.Add(fromTableType, new List<PropertyInfoTracker>());
                DatePropertyInfo.Add(fromTableType, null);
                PeriodPropertyInfo.Add(fromTableType, null);
            }

            if (propertyNameMap == null)
                propertyNameMap = new Dictionary<string, string>();

            TypeScopeNameValuePair = new Dictionary<Type, Dictionary<string, object>>();
            TypeScopeNameValuePair.Add(toTableType, new Dictionary<string, object>());
            if (!isSameTable)
            {
                TypeScopeNameValuePair.Add(fromTableType, new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// Example: AddScopeCondition("Region", 3) filters the target on Region = 3, appends
        /// "-Region:3" to scopeKey and, for separate tables, sets the source column mapped under
        /// "Source-Region". Repeating a name overwrites the filter value but appends to scopeKey
        /// again, which changes the cache key.
        /// </summary>
        public void AddScopeCondition(string propertyName, object value)
        {
            this.TypeScopeNameValuePair[toTableType][propertyName] = value;
            this.scopeKey = scopeKey + "-" + propertyName + ":" + value?.ToString();
            // The source-side lookup of propertyNameMap runs inside ExceptionUtil.JustTry.
            if (!this.isSameTable)
                Zalmevan.Common.Utils.ExceptionUtil.JustTry(() => this.TypeScopeNameValuePair[fromTableType][propertyNameMap[fromTableType.Name + "-" + propertyName]] = value);
        }

        /// <summary>
        /// Replaces nextAggregationStartTime with the persisted watermarks for the current scoped
        /// key and returns true; returns false and leaves the field unchanged when no entry exists.
        /// </summary>
        private bool LoadNextAggregationTimeFromDB()
        {
            if (!PersistentPeriodicCacheHelper.IsInitialized)
                PersistentPeriodicCacheHelper.Initialize();
            string cachesKey = getScopedKey();
            if (PersistentPeriodicCacheHelper.partialCache != null &&
                PersistentPeriodicCacheHelper.partialCache.ContainsKey(cachesKey))
            {
                PersistentPeriodicCacheHelper cachedValue = PersistentPeriodicCacheHelper.partialCache[cachesKey];
                this.nextAggregationStartTime = cachedValue.nextAggregationStartTime;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Looks up the config cache by customDbkey and delegates to the overload; any exception is
        /// logged and turns into false.
        /// </summary>
        private bool TryLoadMappingConfigFromDBCache()
        {
            try
            {
                if (!PersistentPeriodicCacheHelper.IsInitialized)
                    PersistentPeriodicCacheHelper.Initialize();
                if (!customDbkey.IsNullOrEmpty())
                {
                    var cache = PeriodicDataCrucherConfigs.periodicCruncherConficCache;
                    {
                        if (cache.ContainsKey(customDbkey))
                        {                            
                            var mappingConfigCache = cache[customDbkey];
                            return TryLoadMappingConfigFromDBCache(mappingConfigCache);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public string getCacheKey()
        {
            return toTableType.Name + "-" + fromTableType.Name;
        }
        /// <summary>
        /// Resolves the cached property names into PropertyInfo objects and projections for both
        /// types. The passed configs is replaced by a fresh lookup that prefers
        /// periodicCruncherConficCache over partialCache, and it returns true without loading
        /// anything when the key is in neither.
        /// </summary>
        private bool TryLoadMappingConfigFromDBCache(PersistentPeriodicCacheHelper configs)
        {
            try
            {
                if (!PersistentPeriodicCacheHelper.partialCache.ContainsKey(customDbkey) && !PeriodicDataCrucherConfigs.periodicCruncherConficCache.ContainsKey(customDbkey))
                    return true;

                if (PeriodicDataCrucherConfigs.periodicCruncherConficCache.ContainsKey(customDbkey))
                    configs = PeriodicDataCrucherConfigs.periodicCruncherConficCache[customDbkey];
                else
                    configs = PersistentPeriodicCacheHelper.partialCache[customDbkey];
                // A missing type name in these maps throws KeyNotFoundException, which the catch
                // below logs before returning false.
                DatePropertyInfo[toTableType] = toTableType.GetProperty(configs.TypeNameWithDatePropertyName[toTableType.Name]);
                if (!isSameTable)
                    DatePropertyInfo[fromTableType] = fromTableType.GetProperty(configs.TypeNameWithDatePropertyName[fromTableType.Name]);
                PeriodPropertyInfo[toTableType] = toTableType.GetProperty(configs.TypeNameWithPeriodPropertyName[toTableType.Name]);
                foreach (var projection in configs.TypeNameWithProjectionAndPropertyName[toTableType.Name])
                {
                    PropertyInfo p = toTableType.GetProperty(projection.property);
                    propertyInfoTrackerForProjection[toTableType].Add(new PropertyInfoTracker(p, null));
                    AddProjectionList(projection.projectionType, p, toTableType);
                }
                if (!isSameTable)
                {
                    // Each source projection aggregates a source property, but its tracker points
                    // at the matching target property (totableProperty), so the column value is
                    // written into the target object.
                    foreach (var projection in configs.TypeNameWithProjectionAndPropertyName[fromTableType.Name])
                    {
                        PropertyInfo p = toTableType.GetProperty(projection.totableProperty);
                        propertyInfoTrackerForProjection[fromTableType].Add(new PropertyInfoTracker(p, null));
                        AddProjectionList(projection.projectionType, fromTableType.GetProperty(projection.property), fromTableType);
                    }
                }
                // Pairs target and source scope columns by position, so both lists must have the
                // same order and length. Example: target ["Region","Site"] and source
                // ["RegionId","SiteId"] give propertyNameMap "Source-Region" → "RegionId" and
                // "Source-Site" → "SiteId", with null values until AddScopeCondition fills them.
                int count = 0;
                if (configs.scopePropertyInfo?.ContainsKey(toTableType.Name) ?? false)
                    configs.scopePropertyInfo[toTableType.Name].ForEach((x) => { TypeScopeNameValuePair[toTableType].Add(x, null); if (!isSameTable) { var fromColumnName = configs.scopePropertyInfo[fromTableType.Name][count++]; TypeScopeNameValuePair[fromTableType].Add(fromColumnName, null); this.propertyNameMap.Add(fromTableType.Name + "-" + x, fromColumnName); } });
                // May overwrite the constructor defaults; a null here is replaced with the
                // defaults after LoadSettings returns.
                this.periodTypes = configs.PeriodTypes;
                this.nextAggregationStartTime = configs.nextAggregationStartTime;
                Log.Info(fromTableType.Name + "->" + toTableType.Name + " inside DB cache.........cache");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }


        #region aggregation_executions_methods
        /// <summary>
        /// Runs one grouped query with the scope filter and optional restrictions but no date
        /// window or period bucket, converts each result row into a new target object and writes it
        /// with TryInsertOrUpdate one row at a time. It neither reads nor updates the watermarks,
        /// and any exception is logged and ends the run.
        /// </summary>
        public void AggregationOnly(Dictionary<Type, List<ICriterion>> customRestrictions = null, Action<ToTable> beforeInsertHook1 = null)
        {
            try
            {
                if (beforeInsertHook1 == null)
                    beforeInsertHook1 = x => { };
                Log.Info("AggregationOnly Config:" + toTableType.Name + ";" + fromTableType.Name);
                Type fetchType = null;
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria;
                    if (isSameTable)
                    {
                        fetchType = toTableType;
                        criteria = session.CreateCriteria<ToTable>();
                        criteria.Add(Restrictions.AllEq(TypeScopeNameValuePair[toTableType]));
                        if (customRestrictions != null && customRestrictions.ContainsKey(toTableType))
                            criteria.AddManyICriterionList(customRestrictions[toTableType]);
                        criteria.SetProjection(ProjectionList[toTableType]);
                    }
                    else
                    {
                        fetchType = fromTableType;
                        criteria = session.CreateCriteria<FromTable>();
                        criteria.Add(Restrictions.AllEq(TypeScopeNameValuePair[fromTableType]));
                        if (customRestrictions != null && customRestrictions.ContainsKey(fromTableType))
                            criteria.AddManyICriterionList(customRestrictions[fromTableType]);
                        criteria.SetProjection(ProjectionList[fromTableType]);
                    }
                    var result = criteria.List<object>();
                    // Uses the configured tracker list directly, without the date tracker that
                    // GetPropertyTracker appends, because no date group column is projected here.
                    List<PropertyInfoTracker> propertyTrackerList = propertyInfoTrackerForProjection[fetchType];
                    foreach (object[] outputObj in result)
                    {
                        ToTable objectInstance = (ToTable)Activator.CreateInstance(toTableType);
                        tryAssignScopedValues(objectInstance);
                        int index = 0;
                        foreach (PropertyInfoTracker tracker in propertyTrackerList)
                        {
                            // Trackers past the end of the result row are left unset; extra result
                            // columns beyond the tracker list are ignored.
                            if (index == outputObj.Length)
                            {
                                break;
                            }
                            if (tracker == null)
                                throw new Exception("proerty value is null");
                            object value = Convert.ChangeType(outputObj[index++], tracker.property.PropertyType);
                            tracker.SetValue(objectInstance, value);
                        }
                        beforeInsertHook1(objectInstance);
                        DBService.TryInsertOrUpdate(objectInstance);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public void AggregateStats(DateTime startime, DateTime endTime = default(DateTime))
        {
            // Passes the explicit window and leaves store, persist and full sync at their
            // defaults.
            AggregateStats(null, false, null, null, startime, endTime);
        }

        public void AggregateStats(Action<ToTable> store, Action persist)
        {
            // Custom store and persist callbacks replace the internal buffer, for example to
            // collect the rows elsewhere.
            AggregateStats(null, false, store, persist);
        }
        public void AggregateStats()
        {
            AggregateStats(null, false);
        }

        /// <summary>
        /// Full sync ignores the watermarks and any given window and aggregates everything that
        /// matches the scope.
        /// </summary>
        public void AggregateStats(bool isFullSync)
        {
            AggregateStats(null, false, null, null, default(DateTime), default(DateTime), null, isFullSync);
        }
        public void AggregateStats(Dictionary<Type, List<ICriterion>> customRestrictions = null, bool ByPassToDirectFromTableFetch = false, DateTime startTime = default(DateTime), DateTime endTime = default(DateTime), List<ICriterion> staleStatRestrictions = null)
        {
            AggregateStats(customRestrictions, ByPassToDirectFromTableFetch, null, null, startTime, endTime, staleStatRestrictions);

        }

        /// <summary>
        /// These settings are written to instance fields, so they stay in effect for later calls on
        /// the same object.
        /// </summary>
        public void AggregateStats(bool isUTCTimeStats = false, PeriodType defaultPeriodType = PeriodType.None, List<PeriodType> periodType = null, Dictionary<Type, List<ICriterion>> customRestrictions = null, bool ByPassToDirectFromTableFetch = false, DateTime startTime = default(DateTime), DateTime endTime = default(DateTime), List<ICriterion> staleStatRestrictions = null)
        {
            this.isUTCTimeStats = isUTCTimeStats;
            this.defaultTargetPeriodType = defaultPeriodType;
            if (periodType != null)
                this.periodTypes = periodType;
            AggregateStats(customRestrictions, ByPassToDirectFromTableFetch, null, null, startTime, endTime, staleStatRestrictions);
        }

        public void AggregateStats(Dictionary<Type, List<ICriterion>> customRestrictions, bool isFullSync)
        {
            AggregateStats(customRestrictions, false, null, null, default(DateTime), default(DateTime), null, isFullSync);

        }

        public void AggregateStats(Dictionary<Type, List<ICriterion>> customRestrictions, bool ByPassToDirectFromTableFetch,
            Action<ToTable> store, Action persist, DateTime startTime, DateTime endTime, List<ICriterion> staleStatRestrictions)
        {
            AggregateStats(customRestrictions, ByPassToDirectFromTableFetch, store, persist, startTime, endTime, staleStatRestrictions, false);
        }

        /// <summary>
        /// Loads watermarks, then processes each period type in list order, storing each returned
        /// date as that period's new watermark, and finally persists through UpdateCache. Later
        /// levels read rows written by earlier levels, so the order of periodTypes drives
        /// correctness.
        /// </summary>
        public void AggregateStats(Dictionary<Type, List<ICriterion>> customRestrictions, bool ByPassToDirectFromTableFetch,
            Action<ToTable> store, Action persist, DateTime startTime = default(DateTime), DateTime endTime = default(DateTime), List<ICriterion> staleStatRestrictions = null, bool isFullSync = false)
        {
            preAggregationHook();
            if (!isSafeToAggregate)
            {
                Log.Error("Aggregation was not processed");
                return;
            }

            // A null here means preAggregationHook found no persisted watermarks, so each period
            // starts from DateTime.MinValue.
            if (nextAggregationStartTime == null)
                nextAggregationStartTime = new Dictionary<PeriodType, DateTime>();
            // Clearing both bounds and skipping SetStartTimeAndEndTime makes the query run from
            // DateTime.MinValue with no upper bound, whatever the watermarks hold.
            if (isFullSync)
            {
                startTime = default(DateTime);
                endTime = default(DateTime);
            }
            foreach (PeriodType periodType in periodTypes)
            {
                if (nextAggregationStartTime.NotContainsKey(periodType))
                    nextAggregationStartTime.Add(periodType, DateTime.MinValue);
                // startTime and endTime are passed by ref and reused across iterations: once an
                // iteration has filled startTime, later period types align that same value to
                // their own period start instead of reading their own watermark.
                if (!isFullSync)
                    SetStartTimeAndEndTime(ref startTime, ref endTime, periodType);




                // On failure ProcessPeriodicAggregation returns the start it was given, so the
                // watermark does not move and the window is retried next run.
                nextAggregationStartTime[periodType] = ProcessPeriodicAggregation(customRestrictions, periodType, startTime, endTime, ByPassToDirectFromTableFetch,
                    store, persist, staleStatRestrictions);
            }
            UpdateCache(customRestrictions);
        }

        /// <summary>
        /// Runs before every aggregation: when caching is off or nothing is stored for the scoped
        /// key, the watermarks are cleared.
        /// </summary>
        private void preAggregationHook()
        {
            if (this.dontSaveCache || !LoadNextAggregationTimeFromDB())
            {
                nextAggregationStartTime = null;
                /**Full Aggration triggred if aggregation not found in DB cache;**/
                Log.Info("Full Aggregation Triggered Reason: NextAggregation StartTime not found in DB");
            }
        }

        public void AggregateStats(PeriodType periodtype, Dictionary<Type, List<ICriterion>> customRestrictions, bool BypassToDirectFromTableFetch, DateTime startTime, DateTime endTime)
        {
            AggregateStats(periodtype, customRestrictions, BypassToDirectFromTableFetch, startTime, endTime, false);
        }

        /// <summary>
        /// Single-period form of the main overload; it uses the internal Store and Persist buffer
        /// and calls UpdateCache without the custom restrictions.
        /// </summary>
        public void AggregateStats(PeriodType periodtype, Dictionary<Type, List<ICriterion>> customRestrictions = null, bool BypassToDirectFromTableFetch = false, DateTime startTime = default(DateTime), DateTime endTime = default(DateTime), bool isFullSync = false)
        {
            preAggregationHook();
            if (nextAggregationStartTime == null)
                nextAggregationStartTime = new Dictionary<PeriodType, DateTime>();
            if (nextAggregationStartTime.NotContainsKey(periodtype))
                nextAggregationStartTime.Add(periodtype, DateTime.MinValue);
            if (isFullSync)
            {
                startTime = default(DateTime);
                endTime = default(DateTime);
            }
            if (!isFullSync)
                SetStartTimeAndEndTime(ref startTime, ref endTime, periodtype);
            nextAggregationStartTime[periodtype] = ProcessPeriodicAggregation(customRestrictions, periodtype, startTime, endTime, BypassToDirectFromTableFetch);
            UpdateCache();
        }

        /// <summary>
        /// A default start takes the period's watermark; an explicit start is aligned to the start
        /// of its period, and an explicit end to the end of its period. A default end stays
        /// default, which later means no upper bound.
        /// </summary>
        private void SetStartTimeAndEndTime(ref DateTime startTime, ref DateTime endTime, PeriodType periodType)
        {
            if (startTime == default(DateTime))
                startTime = nextAggregationStartTime[periodType];
            else
                startTime = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.start, startTime, periodType);

            if (endTime != default(DateTime))
            {
                endTime = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.end, endTime, periodType);
            }
        }

      
        /// <summary>
        /// Builds a PostgreSQL date_trunc expression over the grouped date property. With
        /// isUTCTimeStats the local offset is added inside the trunc, e.g. offset +05:45 gives
        /// "date_trunc('day',?1 + interval '5 hours 45 minutes')"; the week and HalfHourly
        /// templates replace it and carry no offset.
        /// </summary>
        public static IProjection getDateTructFilter(string filter, string dateFPropertyName, bool isUTCTimeStats = false)
        {
            var _interval = isUTCTimeStats ? GetLocalTimeInterval() : string.Empty;
            var template = $"date_trunc('{filter}',?1 {_interval})";
            if (filter.Equals("week", StringComparison.OrdinalIgnoreCase))
            {
                // The week start comes from the current culture of the process. With a Saturday
                // start, a Wednesday (dow 3) moves back (3+1)%7 = 4 days to Saturday; with any
                // other start it moves back dow days, so Wednesday goes back 3 days to Sunday.
                DayOfWeek firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                if (firstDayOfWeek == DayOfWeek.Monday)
                {
                    template = $"date_trunc('week', ?1)";
                }
                else if (firstDayOfWeek == DayOfWeek.Saturday)
                {
                    template = "date_trunc('day', ?1) - interval '1 day' * ((extract(dow from ?1)::integer + 1) % 7)";
                }
                else
                {
                    // Assuming any other day (e.g., Sunday) is the first day of the week
                    template = $"date_trunc('day', ?1) - interval '1 day' * extract(dow from ?1)";
                }
            }
            else if (filter == "HalfHourly")
            {
                // Example: 14:47 truncates to 14:00 plus floor(47/30) = 1 times 30 minutes, giving
                // 14:30.
                template = "date_trunc('hour', ?1) + (floor(date_part('minute', ?1) / 30) * interval '30 minutes')";

            }
            SQLFunctionTemplate sqlfuntion = new SQLFunctionTemplate(NHibernateUtil.Timestamp, template);
            // ?1 in the template is replaced by the grouped date property, and the expression is
            // typed as a timestamp.
            return Projections.SqlFunction(sqlfuntion, NHibernateUtil.Timestamp, Projections.GroupProperty(dateFPropertyName));
        }
        /// <summary>
        /// Builds the criteria for one period type, either over the source table or over a finer
        /// period already stored in the target table, then either hands it to PgSQLAggregation or
        /// maps each grouped row into a target object and stores it. Returns the greatest period
        /// date produced, the unchanged start when no rows come back, or the original start on any
        /// exception.
        /// </summary>
        public DateTime ProcessPeriodicAggregation(Dictionary<Type, List<ICriterion>> customRestrictions, PeriodType periodType, DateTime startTime, DateTime endTime = default(DateTime), bool ByPassToDirectFromTableFetch = false, Action<ToTable> store = null, Action persist = null, List<ICriterion> staleStatRestrictons = null)
        {
            Log.Info(typeof(FromTable).Name + "-->" + typeof(ToTable).Name + " => ProcessPeriodicAggregation start time = " + startTime.ToString() + "periodType " + periodType.ToString());

            DateTime initalStartTime = startTime;
            var _store = store;
            if (_store == null)
                _store = Store;
            var _persist = persist;
            if (_persist == null)
                _persist = Persist;
            try
            {
                // True only for the smallest period type when UTC mode is on.
                bool CheckUTCTimeStats = CheckIsUTCStatsForPeriodType(periodType);
                if (CheckUTCTimeStats)
                {
                    // Floors the start to local midnight expressed in UTC; at offset +05:00 a
                    // 03:00 UTC start is 08:00 local, truncated to local 00:00, which is 19:00 UTC
                    // of the previous day.
                    startTime = startTime.ToLocalTime().Date.ToUniversalTime();
                    Log.PuruleInfo($"{toTableType.Name}  halfHourly startTime {startTime}");

                }
                int periodType_int = (int)periodType;
                Type type = null;
                // type becomes the entity whose projections, trackers and date property drive this
                // query: the source type when reading raw rows, otherwise the target type.
                bool BypasstoTableFetch = GetFetchOption(ByPassToDirectFromTableFetch, periodType, out type);

                ProjectionList projections = GetProjections(periodType, type, CheckUTCTimeStats);

                List<PropertyInfoTracker> propertyTrackerList = GetPropertyTracker(type);

                using (ISession session = DBService.GetSession())
                {

                    //creating critera that can fetch based upon the situation

                    ICriteria criteria = null;
                    // Reads raw source rows in the window and scope; the date group and the
                    // projections come from the source-side configuration.
                    if (BypasstoTableFetch || ByPassToDirectFromTableFetch)
                    {
                        criteria = session.CreateCriteria<FromTable>();
                        criteria.Add(Restrictions.Ge(DatePropertyInfo[fromTableType].Name, startTime)).Add(Restrictions.AllEq(TypeScopeNameValuePair[fromTableType]));
                        if (endTime != default(DateTime))
                            criteria.Add(Restrictions.Le(DatePropertyInfo[fromTableType].Name, endTime));
                        if (customRestrictions != null && customRestrictions.ContainsKey(fromTableType))
                            criteria.AddManyICriterionList(customRestrictions[fromTableType]);
                        criteria.SetProjection(projections);
                    }
                    else
                    {
                        // Reads the already aggregated target rows of the finer period chosen by
                        // GetTargetPeriodTypeForToTable, restricted to that period value and to
                        // the scope columns not listed as skippable for it.
                        var targetPeriodType = GetTargetPeriodTypeForToTable(periodType);
                        criteria = session.CreateCriteria<ToTable>();
                        criteria.Add(Restrictions.Ge(DatePropertyInfo[toTableType].Name, startTime)).Add(
                                Restrictions.AllEq(TypeScopeNameValuePair[toTableType].Where(x =>
                                        //avoid columns that is in fetch table but not in destination table(Aggreagted Table)
                                        !skippableScopeColumnInFetch.ContainsKey(targetPeriodType) || !skippableScopeColumnInFetch[targetPeriodType].Contains(x.Key))
                                    .ToDictionary(x => x.Key, x => x.Value)))
                            .Add(Restrictions.Eq(PeriodPropertyInfo[toTableType].Name,
                                (int) targetPeriodType));
                        if (endTime != default(DateTime))
                            criteria.Add(Restrictions.Le(DatePropertyInfo[toTableType].Name, endTime));
                        if (customRestrictions != null && customRestrictions.ContainsKey(toTableType))
                            criteria.AddManyICriterionList(customRestrictions[toTableType]);
                        criteria.SetProjection(projections);
                    }

                    // Deletes the target rows of this period in the window, then lets the database
                    // insert the grouped rows directly. This branch returns before _persist, so
                    // the object buffer is not flushed here. UTC alignment of the delete is
                    // applied only when this is the first entry of periodTypes.
                    if (aggregationRunTime == PeriodicDataCruncherRunTime.PgSql)
                    {
                        RemoveStaleStat<ToTable>(startTime, periodType_int, PeriodPropertyInfo[toTableType].Name, DatePropertyInfo[toTableType].Name, TypeScopeNameValuePair[toTableType], endTime, staleStatRestrictons, isUTCTimeStats: periodTypes.IndexOf(periodType) == 0 ? isUTCTimeStats : false);
                        var maxStartTime = PgSQLAggregation(criteria, periodType, projections, startTime, type, toTableType);
                        return maxStartTime;
                    }
                    else
                    {
                        var result = criteria.List<object>();

                        var sessionFactory = session.SessionFactory;
                        // Collects target properties whose first mapped column is an identifier
                        // column; properties without a column mapping are looked up inside
                        // ExceptionUtil.JustTry.
                        var classMetadata = sessionFactory.GetClassMetadata(typeof(ToTable)) as AbstractEntityPersister;
                        string[] primaryKeyColumnNames = classMetadata.IdentifierColumnNames;
                        var primaryKeyProperties = typeof(ToTable).GetProperties()
                            .Where(x => primaryKeyColumnNames.Contains(Zalmevan.Common.Utils.ExceptionUtil.JustTry(() => classMetadata.GetPropertyColumnNames(x.Name).First())));
                        foreach (object[] outputObj in result)
                        {
                            ToTable objectInstance = (ToTable)Activator.CreateInstance(toTableType);
                            // Result columns follow the projection order with the truncated date
                            // last, and the tracker list has the same order with the target date
                            // property last, so index i of the row goes to tracker i.
                            PeriodPropertyInfo[toTableType].SetValue(objectInstance, periodType_int);
                            int index = 0;
                            tryAssignScopedValues(objectInstance);
                            foreach (PropertyInfoTracker tracker in propertyTrackerList)
                            {
                                if (index == outputObj.Length)
                                {
                                    break;
                                }
                                if (tracker == null)
                                    throw new Exception("property value is null");
                                tracker.SetValue(objectInstance, outputObj[index++]);
                            }
                            // String key parts that the query left null are set to "-" before the
                            // object is stored.
                            foreach (var x in primaryKeyProperties)
                            {
                                var pkValue = x.GetValue(objectInstance);
                                if (pkValue == null && x.PropertyType == typeof(string))
                                    x.SetValue(objectInstance, "-");
                            }

                            BeforeInsertHookAction(objectInstance);
                            _store(objectInstance);
                            // The watermark becomes the greatest period date among the produced
                            // rows; with no rows it stays at the query start.
                            if (startTime < (DateTime)DatePropertyInfo[toTableType].GetValue(objectInstance))
                                startTime = (DateTime)DatePropertyInfo[toTableType].GetValue(
                                    objectInstance);
                        }
                    }

                    // Flushes once per period type, after all rows of that period are stored.
                    _persist();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Rows stored before the failure are still flushed; returning the original start
                // keeps the watermark where it was.
                _persist();
                return initalStartTime;
            }

            return startTime;
        }


        /// <summary>
        /// Turns the criteria's generated SELECT into "with temp1 as (INSERT INTO table (scope
        /// cols, period col, value cols, date col) SELECT :s0.., period, &lt;generated select list
        /// and rest&gt; RETURNING date) select max(date) from temp1", runs it and returns that max.
        /// The insert column order must match the select order: scope values, period literal, then
        /// projection columns with the date group last.
        /// </summary>
        private DateTime PgSQLAggregation(ICriteria criteria, PeriodType periodType, ProjectionList projectionsCopy, DateTime startTime, Type fetchType, Type destinationTableType)
        {
            string destinationTbaleName = "";
            string destinationPropertiesQueryString = "";
            string destinationDatePropery = "";
            string periodQueryPlaceHolder = "";

            var impl = criteria as CriteriaImpl;
            var sess = impl.Session;
            var isession = sess as ISession;
            ISessionFactoryImplementor factory = sess.Factory;
            AbstractEntityPersister metaData = factory.GetClassMetadata(destinationTableType) as AbstractEntityPersister;
            destinationTbaleName = metaData.TableName;
            var propertyInfo = GetPropertyTracker(fetchType);
            destinationDatePropery = metaData.GetPropertyColumnNames(DatePropertyInfo[toTableType].Name)[0];
            periodQueryPlaceHolder = metaData.GetPropertyColumnNames(PeriodPropertyInfo[toTableType].Name)[0];

            //instead of perioProperty that is outside so  that a loop runs make one property with \ given period propertyand scope propert below. mix and match for all
            destinationPropertiesQueryString = propertyInfo.Select(x => metaData.GetPropertyColumnNames(x.property.Name)[0]).Aggregate((x, y) => x + "," + y);
            var columns = TypeScopeNameValuePair[toTableType].Select(x => metaData.GetPropertyColumnNames(x.Key)[0]).Aggregate((x, y) => x + "," + y);
            destinationPropertiesQueryString = $"{columns}, {periodQueryPlaceHolder},{destinationPropertiesQueryString}";
            var impementors = factory.GetImplementors(impl.EntityOrClassName);
            // The loader is built for the first implementor of the criteria's entity to obtain the
            // SQL string and parameters NHibernate would use.
            var criteriaLoader = new CriteriaLoader(factory.GetEntityPersister(impementors[0]) as IOuterJoinLoadable, factory, impl, impementors[0], sess.EnabledFilters);
            // Parameter values are taken in NamedParameters enumeration order and bound by
            // position to :p0, :p1 and so on.
            object[] parameters = criteriaLoader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();

            Regex regex = new Regex(@"\?");
            int count = 0;
            // Every "?" placeholder in the generated SQL is renamed in order, e.g. "a >= ? and b =
            // ?" becomes "a >= :p0 and b = :p1", so named binding can be used below.
            var replaced = regex.Replace(criteriaLoader.SqlString.ToString(), m => ":p" + (count++));
            // Keeps everything after the first occurrence of "SELECT" (case-sensitive), so the
            // generated column list becomes the tail of the new select.
            var queryPath = replaced.Substring(replaced.IndexOf("SELECT") + "SELECT".Length);

#warning harcoded alias here just because loader does not gives us alias for fetching table aka which is best solved by manual looping. We must make them fixed somewhere
            var queryBuilder = new StringBuilder(queryPath);
            var scopeValues = TypeScopeNameValuePair[toTableType].Values.ToList();
            var scopeParameterNames = string.Join(",", scopeValues.Select((x, i) => ":s" + i));
            // Scope values are bound as :s0, :s1 and so on, while the period type is inlined as
            // its integer value.
            queryBuilder.Insert(0, $"SELECT {scopeParameterNames}, {(int)periodType}, ");

            // The RETURNING clause is appended before the INSERT prefix is inserted at position 0,
            // so the prefix ends up ahead of the SELECT added above.
            queryBuilder.Append($" RETURNING {destinationDatePropery}) select max({destinationDatePropery}) from  temp1");
            queryBuilder.Insert(0, $"with temp1 as (INSERT INTO {destinationTbaleName} ({destinationPropertiesQueryString}) ");
            var sqlQuery = isession.CreateSQLQuery(queryBuilder.ToString());
            for (int index = 0; index < parameters.Length; index++)
            {
                var p = parameters[index];
                object v = p;
                // Collections other than strings are bound as parameter lists (for IN
                // restrictions); strings and byte arrays are bound as single values.
                if (!(v is System.Collections.IEnumerable && !(v is string)) || v is byte[])
                {
                    sqlQuery.SetParameter(string.Format("p{0}", index), p);
                }
                else
                {
                    sqlQuery.SetParameterList(string.Format("p{0}", index), ((System.Collections.IEnumerable)v));
                }
            }
            for (int index = 0; index < scopeValues.Count; index++)
            {
                sqlQuery.SetParameter(string.Format("s{0}", index), scopeValues[index]);
            }

            // max() over no inserted rows yields null, in which case the given start is returned
            // unchanged.
            var list = sqlQuery.List<object>();
            if (list != null && list.Any() && list[0] != null)
                return Convert.ToDateTime(list[0]);
            else
                return startTime;
        }
        /// <summary>
        /// Default store callback: only buffers; nothing is written until Persist runs.
        /// </summary>
        private void Store(ToTable objectInstance)
        {
            bulkObjects.Add(objectInstance);
        }

        private void Persist()
        {
            // Writes the whole buffer through BulkForceInsertOrUpdate, passing 50 as its second
            // argument.
            DBService.BulkForceInsertOrUpdate(bulkObjects, 50);
            Log.Info($"Count of objects Inserted/updated : {bulkObjects.Count}");
            bulkObjects = new List<ToTable>();
        }
        #endregion

        #region aggregatio_handlers
        /**Case 1: you can fetch you current records to be fetch and please dont optimize
         Case 2: if to-be-fetch-table is also your source loader.For instance  Hourly-> Hourlyfirtun or daily->dailyyesterday. 
         This code optimizes previous data to fetch and present in aggregated Result using Past fetching Projection prepared for aggragtted table**/
        private PeriodType GetTargetPeriodTypeForToTable(PeriodType periodType)
        {
            // Example with periodTypes [Daily, DayOfWeek, Monthly]: Daily (index 0) reads
            // defaultTargetPeriodType rows, DayOfWeek reads Daily rows, and Monthly, whose
            // predecessor is DayOfWeek at index 1, reads the entry before DayOfWeek, i.e. Daily,
            // instead of weekly rows.
            PeriodType targetPeriodType;
            if (useSamePeriodTypeAsTarget)
                targetPeriodType = periodType;
            else
            {
                int fromIndex = periodTypes.IndexOf(periodType);
                const int minIndex = 0;
                if (fromIndex == minIndex)
                {
                    targetPeriodType = defaultTargetPeriodType;
                }
                else
                {
                    if (periodTypes[fromIndex - 1] == PeriodType.DayOfWeek &&
                        !(periodTypes.IndexOf(PeriodType.DayOfWeek) < 1))
                    { //If parentIndex is not first, parent is presumed to be the immediately prvious index of the current index.
                      //Week always needs a superiod if the fromindex is greater than 0
                        targetPeriodType = periodTypes[periodTypes.IndexOf(PeriodType.DayOfWeek) - 1];
                    }
                    else
                        targetPeriodType = periodTypes[fromIndex - 1];
                }
            }

            return targetPeriodType;
        }

        private bool GetFetchOption(bool ByPassToDirectFromTableFetch, PeriodType periodType, out Type type)
        {
            // && binds tighter than ||: the source table is read when bypass is requested, for the
            // first period type with separate tables, or for the second period type when DayOfWeek
            // is first and the tables differ. Example [DayOfWeek, Daily]: both levels read the
            // source, since weekly rows cannot build daily ones.
            bool BypasstoTableFetch = false;
            if (ByPassToDirectFromTableFetch || periodTypes.IndexOf(periodType) == 0 && !isSameTable || (!isSameTable && periodTypes.IndexOf(PeriodType.DayOfWeek) == 0 && periodTypes.IndexOf(periodType) == 1))
            {
                // second or check and  third and check are there for cases where you need fromtable for weekly calculations
                BypasstoTableFetch = true;
                type = fromTableType;
            }
            else
            {
                type = toTableType;
            }

            return BypasstoTableFetch;
        }
        #endregion

        #region supporting_methods
        /// <summary>
        /// Starts from the configured projections of the fetched type and appends the truncated
        /// date as the last grouped column. HoursOfTheDay and any period type without a branch get
        /// no date column, so their rows carry no period date.
        /// </summary>
        private ProjectionList GetProjections(PeriodType periodType, Type type, bool isUTCTimeStats = false)
        {
            ProjectionList projections = Projections.ProjectionList();
            projections.Add(ProjectionList[type]);
            if (periodType == PeriodType.Hourly)
                projections.Add(Projections.GroupProperty(getDateTructFilter("hour", DatePropertyInfo[type].Name, isUTCTimeStats)));
            else if (periodType == PeriodType.Daily)
                projections.Add(Projections.GroupProperty(getDateTructFilter("day", DatePropertyInfo[type].Name, isUTCTimeStats)));
            else if (periodType == PeriodType.DayOfWeek)
                projections.Add(Projections.GroupProperty(getDateTructFilter("week", DatePropertyInfo[type].Name, isUTCTimeStats)));
            else if (periodType == PeriodType.Monthly)
                projections.Add(Projections.GroupProperty(getDateTructFilter("month", DatePropertyInfo[type].Name, isUTCTimeStats)));
            else if (periodType == PeriodType.Yearly)
                projections.Add(Projections.GroupProperty(getDateTructFilter("year", DatePropertyInfo[type].Name, isUTCTimeStats)));
            else if (periodType == PeriodType.HalfHourly)
            {
                projections.Add(Projections.GroupProperty(getDateTructFilter("HalfHourly", DatePropertyInfo[type].Name, isUTCTimeStats)));
            }
#warning hours of the day is assumen as sum of daily..no way to fetch it for now?
            else if (periodType == PeriodType.HoursOfTheDay)
                return projections;
            return projections;
        }

        /// <summary>
        /// Copies the configured list so appending the date tracker does not change it. The date
        /// tracker always targets the target date property, because the truncated date is written
        /// into the target object even when the source was read.
        /// </summary>
        private List<PropertyInfoTracker> GetPropertyTracker(Type type)
        {
            //this is for ordering of the sums you are doing. This project must by check and ordered correctly...and datepropertim must go to last projection
            List<PropertyInfoTracker> propertyTrackerList = new List<PropertyInfoTracker>(propertyInfoTrackerForProjection[type]);
            propertyTrackerList.Add(new PropertyInfoTracker(DatePropertyInfo[toTableType], null));
            return propertyTrackerList;
        }
        /// <summary>
        /// Writes every target scope value, including nulls, onto the new object so each aggregated
        /// row carries its scope.
        /// </summary>
        private void tryAssignScopedValues(ToTable objectInstance)
        {
            if (TypeScopeNameValuePair == null)
                return;
            foreach (var scopedElement in TypeScopeNameValuePair[toTableType])
                toTableType.GetProperty(scopedElement.Key).SetValue(objectInstance, scopedElement.Value);
        }

        #region projection_managers

        /// <summary>
        /// Appends to the projection list of the given type in call order; that order must match
        /// the tracker list built alongside it. An unsupported projection type throws.
        /// </summary>
        public void AddProjectionList(ProjectionType method, PropertyInfo property, Type type)
        {
            switch (method)
            {
                case ProjectionType.Sum:
                    ProjectionList[type].Add(Projections.Sum(property.Name));
                    break;
                case ProjectionType.Max:
                    ProjectionList[type].Add(Projections.Max(property.Name));
                    break;
                case ProjectionType.Min:
                    ProjectionList[type].Add(Projections.Min(property.Name));
                    break;
                case ProjectionType.Avg:
                    ProjectionList[type].Add(Projections.Avg(property.Name));
                    break;
                case ProjectionType.Count:
                    ProjectionList[type].Add(Projections.Count(property.Name));
                    break;
                case ProjectionType.CountDistinct:
                    ProjectionList[type].Add(Projections.CountDistinct(property.Name));
                    break;
                case ProjectionType.GroupBy:
                    ProjectionList[type].Add(Projections.GroupProperty(property.Name));
                    break;
                case ProjectionType.RowCount:
                    ProjectionList[type].Add(Projections.RowCount());
                    break;
                case ProjectionType.RowCountInt64:
                    ProjectionList[type].Add(Projections.RowCountInt64());
                    break;
                default:
                    throw new Exception($"Hello Dev implement this projection :{method} yourself here");
            }
        }


        /// <summary>
        /// Pairs a target property with an optional chain of parent properties, so a result value
        /// can be written into a nested object of the target.
        /// </summary>
        public class PropertyInfoTracker
        {
            public PropertyInfo property { get; set; }
            public List<PropertyInfo> parentProperties { get; set; }
            public PropertyInfoTracker(PropertyInfo property, List<PropertyInfo> parentProperties)
            {
                this.property = property;
                this.parentProperties = parentProperties;
            }

            /// <summary>
            /// Converts the raw column value to the property type: null stays null for nullable
            /// properties, Guid? values are parsed from their string form, and other values go
            /// through Convert.ChangeType. A null for a non-nullable value type makes
            /// Convert.ChangeType throw, which the calling method's catch handles.
            /// </summary>
            internal void SetValue(ToTable objectInstance, object obj)
            {
                object value;
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Get the underlying type of the nullable property
                    Type underlyingType = Nullable.GetUnderlyingType(property.PropertyType);
                    if (obj == null)
                        value = null;
                    else if (underlyingType == typeof(Guid))
                        value = Guid.Parse(obj.ToString());
                    else
                        value = Convert.ChangeType(obj, underlyingType);
                }
                else
                {
                    value = Convert.ChangeType(obj, this.property.PropertyType);
                }
                // Walks the parent chain and creates any missing intermediate object through its
                // parameterless constructor before the final property is written on the last
                // parent.
                if (parentProperties != null && parentProperties.Count > 0)
                {
                    object parentValue = objectInstance;
                    foreach (var parent in parentProperties)
                    {
                        var tempParentValue = parent.GetValue(parentValue);

                        if (tempParentValue == null)
                        {

                            tempParentValue = Activator.CreateInstance(parent.PropertyType);
                        }
                        parent.SetValue(objectInstance, tempParentValue);
                        parentValue = tempParentValue;
                    }
                    property.SetValue(parentValue, value);
                }
                else
                    property.SetValue(objectInstance, value);
            }
        }

        #endregion projection_managers
        /**There might be stat that are staling since actual table does not remove the stat from 
         * aggregation table Ex. When agent is deleted. Remove or not is updated to semi and 
         * Stats for the deleted agent  gets stalled in table.So We also need to remove them.
         * These come toto db as aggregation stat.But you will need to logic to remove if satisfied**/
        private static void RemoveStaleStat<U>(DateTime startTime, int periodType_int, string nameofperiod, string nameofdate, Dictionary<string, object> scopedValues, DateTime endTime = default(DateTime), List<ICriterion> additionalRestrictions = null, bool isUTCTimeStats = false) where U : class
        {
            // Deletes target rows of one period type whose date is at or after the start (and at
            // or before a given end) within the same scope and any extra restrictions, so a
            // rebuilt window does not leave rows whose source data no longer exists. Errors are
            // logged and the aggregation continues.
            try
            {   //we gotta to check weather the type we are removing is Rated by UTC or local
                //Most of the period is rated by LOCAL. as the Aggreagtion is refreshed Type is decided here
                if (isUTCTimeStats)
                    startTime = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.start, startTime.ToLocalTime(), (PeriodType)periodType_int);
                // With UTC stats the start is re-aligned to its period start on local time before
                // deleting.
                using (var session = DBService.GetSession())
                {
                    ICriteria deleteStaleStatQuery = session.CreateCriteria<U>();
                    deleteStaleStatQuery.Add(Restrictions.And((Restrictions.AllEq(scopedValues)), Restrictions.And(Restrictions.Eq(nameofperiod, periodType_int), Restrictions.Ge(nameofdate, startTime))));
                    if (endTime != default(DateTime))
                        deleteStaleStatQuery.Add(Restrictions.Le(nameofdate, endTime));
                    if (additionalRestrictions != null)
                    {
                        foreach (var restriction in additionalRestrictions)
                            deleteStaleStatQuery.Add(restriction);
                    }
                    // The delete runs in its own session through the Delete extension on the
                    // criteria, before and apart from the insert that follows.
                    var deletedCount = deleteStaleStatQuery.Delete();

                    Log.Info($"{deletedCount} Stale stat removed. Type:{(typeof(U).Name)}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }
        #endregion
        #region for_multiple_Fromtable

        /// <summary>
        /// Variant for several sources feeding one target: it always derives the window from the
        /// watermark or the given bounds (no full sync), filters the source with the passed
        /// scopeCondition instead of the configured source scope, writes every row with period
        /// value 0 and does not call BeforeInsertHookAction.
        /// </summary>
        public DateTime ProcessPeriodicAggregationForMultipleFromTable(Dictionary<Type, List<ICriterion>> customRestrictions, PeriodType periodType, DateTime startTime, DateTime endTime = default(DateTime), bool ByPassToDirectFromTableFetch = false, Action<ToTable> store = null, Action persist = null, List<ICriterion> staleStatRestrictons = null, Dictionary<string, object> scopeCondition = null)
        {
            Log.Info(typeof(FromTable).Name + "-->" + typeof(ToTable).Name + " => ProcessPeriodicAggregation start time = " + startTime.ToString() + "periodType " + periodType.ToString());

            DateTime initalStartTime = startTime;
            var _store = store;
            if (_store == null)
                _store = Store;
            var _persist = persist;
            if (_persist == null)
                _persist = Persist;
            try
            {
                int periodType_int = (int)periodType;
                Type type = null;

                SetStartTimeAndEndTime(ref startTime, ref endTime, periodType);
                // Deletes with period value 0, matching the 0 written onto every row below, so
                // only rows from this path are removed.
                RemoveStaleStat<ToTable>(startTime, 0, PeriodPropertyInfo[toTableType].Name, DatePropertyInfo[toTableType].Name, TypeScopeNameValuePair[toTableType], endTime, staleStatRestrictons, isUTCTimeStats);
                bool bypasstoTableFetch = GetFetchOption(ByPassToDirectFromTableFetch, periodType, out type);
                var CheckUTCTimeStats = CheckIsUTCStatsForPeriodType(periodType);
                ProjectionList projections = GetProjections(periodType, type, CheckUTCTimeStats);
                List<PropertyInfoTracker> propertyTrackerList = GetPropertyTracker(type);
                using (ISession session = DBService.GetSession())
                {
                    //creating critera that can fetch based upon the situation

                    ICriteria criteria = null;
                    if (bypasstoTableFetch || ByPassToDirectFromTableFetch)
                    {
                        criteria = session.CreateCriteria<FromTable>();
                        criteria.Add(Restrictions.Ge(DatePropertyInfo[fromTableType].Name, startTime));
                        if (endTime != default(DateTime))
                            criteria.Add(Restrictions.Le(DatePropertyInfo[fromTableType].Name, endTime));
                        if (customRestrictions != null && customRestrictions.ContainsKey(fromTableType))
                            criteria.AddManyICriterionList(customRestrictions[fromTableType]);
                        criteria.SetProjection(projections);
                        if (scopeCondition != null && scopeCondition.Count > 0)
                            criteria.Add(Restrictions.AllEq(scopeCondition));
                    }
                    else
                    {
                        var targetPeriodType = GetTargetPeriodTypeForToTable(periodType);

                        // When the rows being read are half-hourly UTC ones, the start moves back
                        // by the current local offset, e.g. +05:30 moves it 5 hours 30 minutes
                        // earlier.
                        if (targetPeriodType == PeriodType.HalfHourly && CheckUTCTimeStats)
                        {
                            startTime = startTime - TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                        }
                        criteria = session.CreateCriteria<ToTable>();
                        criteria.Add(Restrictions.Ge(DatePropertyInfo[toTableType].Name, startTime)).Add(
                                Restrictions.AllEq(TypeScopeNameValuePair[toTableType].Where(x =>
                                        //avoid columns that is in fetch table but not in destination table(Aggreagted Table)
                                        !skippableScopeColumnInFetch.ContainsKey(targetPeriodType) || !skippableScopeColumnInFetch[targetPeriodType].Contains(x.Key))
                                    .ToDictionary(x => x.Key, x => x.Value)))
                            .Add(Restrictions.Eq(PeriodPropertyInfo[toTableType].Name,
                                (int)targetPeriodType));
                        if (endTime != default(DateTime))
                            criteria.Add(Restrictions.Le(DatePropertyInfo[toTableType].Name, endTime));
                        if (customRestrictions != null && customRestrictions.ContainsKey(toTableType))
                            criteria.AddManyICriterionList(customRestrictions[toTableType]);
                        criteria.SetProjection(projections);
                    }
                    var result = criteria.List<object>();

                    var sessionFactory = session.SessionFactory;
                    var classMetadata = sessionFactory.GetClassMetadata(typeof(ToTable)) as AbstractEntityPersister;
                    string[] primaryKeyColumnNames = classMetadata.IdentifierColumnNames;
                    var primaryKeyProperties = typeof(ToTable).GetProperties()
                        .Where(x => primaryKeyColumnNames.Contains(Zalmevan.Common.Utils.ExceptionUtil.JustTry(() => classMetadata.GetPropertyColumnNames(x.Name).First())));
                    foreach (object[] outputObj in result)
                    {
                        ToTable objectInstance = (ToTable)Activator.CreateInstance(toTableType);
                        PeriodPropertyInfo[toTableType].SetValue(objectInstance, periodType_int);
                        int index = 0;
                        tryAssignScopedValues(objectInstance);
                        foreach (PropertyInfoTracker tracker in propertyTrackerList)
                        {
                            if (index == outputObj.Length)
                            {
                                break;
                            }
                            if (tracker == null)
                                throw new Exception("property value is null");
                            tracker.SetValue(objectInstance, outputObj[index++]);
                        }
                        foreach (var x in primaryKeyProperties)
                        {
                            var pkValue = x.GetValue(objectInstance);
                            if (pkValue == null && x.PropertyType == typeof(string))
                                x.SetValue(objectInstance, "-");
                        }

                        // Overwrites the period type written above with 0; the stored rows
                        // therefore all carry period 0.
                        PeriodPropertyInfo[toTableType].SetValue(objectInstance, 0);
                        _store(objectInstance);
                        if (startTime < (DateTime)DatePropertyInfo[toTableType].GetValue(objectInstance))
                            startTime = (DateTime)DatePropertyInfo[toTableType].GetValue(
                                objectInstance);
                    }
                    // Flushes the rows of this call; as in ProcessPeriodicAggregation, a failure
                    // flushes what was stored and returns the original start.
                    _persist();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                _persist();
                return initalStartTime;
            }

            return startTime;
        }
        #endregion

        #region extra
        /// <summary>
        /// Builds the SQL interval for the local UTC offset in effect at the current instant,
        /// applied to every row whatever its date. Example: offset -03:30 gives "- interval '3
        /// hours 30 minutes'"; offset 0 gives "+ interval '0 hours 0 minutes'".
        /// </summary>
        public static string GetLocalTimeInterval()
        {
            DateTime now = DateTime.UtcNow;
            TimeZoneInfo timeZone = TimeZoneInfo.Local;
            TimeSpan utcOffset = timeZone.GetUtcOffset(now);

            string sign = utcOffset >= TimeSpan.Zero ? "+" : "-";

            var absoluteOffset = utcOffset.Duration();
            string _interval = $"{sign} interval '{absoluteOffset.Hours} hours {absoluteOffset.Minutes} minutes'";
            Log.PuruleInfo("interval " + _interval);
            return _interval;
        }
        public bool CheckIsUTCStatsForPeriodType(PeriodType periodType)
        {
            // Min() picks the smallest enum value in the list, not the first entry, and throws on
            // an empty list.
            if (this.isUTCTimeStats && periodType == this.periodTypes.Min())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}

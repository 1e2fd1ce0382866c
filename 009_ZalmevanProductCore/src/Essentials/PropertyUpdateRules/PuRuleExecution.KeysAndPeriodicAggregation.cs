/*
 * Finds the primary-key columns of a rule table, collects key values from in-memory rows, and
 * drives periodic trend aggregation by building a generic cruncher type through reflection.
 * ExecutePeriodicAggregation reads the cached periodic configs, orders them by primary-key count,
 * and holds a per-table trend lock while each config runs through ExecutePeriodicDataCruncher. It
 * can then delete raw trend data. The cruncher runs up to two passes over the same config object,
 * changing and restoring its startTime, periodTypes and restriction set between them.
 * TriggerPeriodicAggregation is the entity-level entry point, and UpdateRowIdentifiersValue copies
 * an identifier count between rows for unique counting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Utils;
using NHibernate.Type;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleTableCreator;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using PropertyDescriptor = System.ComponentModel.PropertyDescriptor;
using System.Dynamic;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    using Utils = Zalmevan.Common.Utils;
    public partial class PuRuleExecution
    {
        /// <summary>
        /// Maps each primary-key attribute name of the table to the matching property descriptor on
        /// puTableType. Attributes with no matching property are logged and left out, so the map
        /// can have fewer entries than the table has keys. Any exception, including a failed lookup
        /// of the table name, is logged and gives null.
        /// </summary>
        public static Dictionary<string, PropertyDescriptor>? GetPrimaryKeysReference(string tableName, Type puTableType)
        {
            try
            {
                var primaryColumnAttributes = PuRuleTableCreator.primaryColumns[tableName].Values.ToList();

                if (primaryColumnAttributes == null)
                {
                    Utils.Log.PuruleError("There is no primary key found for " + tableName);
                    return null;
                }
                bool isSnapShotTable = false;

                // This is a case-insensitive substring test, so the snapshot prefix counts
                // wherever it appears in the name, not only at the start.
                if (tableName.Contains(SnapshotConfig.SNAPSHOT_TABLE_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    isSnapShotTable = true;
                }


                var primaryKeysReference = new Dictionary<string, PropertyDescriptor>();
                foreach (var attribute in primaryColumnAttributes)
                {
                    // For snapshot tables the snapshot-time and version-id columns are not added,
                    // so the returned map holds only the remaining key columns.
                    if (isSnapShotTable && (attribute.attributeName.Equals(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, StringComparison.OrdinalIgnoreCase) || attribute.attributeName.Equals(SnapshotConfig.VERSION_ID, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    //key Checking
                    var propertyDescriptor = PropertyDescriptorCollectionCache.Get(puTableType).Find(attribute.attributeName, true);

                    if (propertyDescriptor == null)
                    {
                        Utils.Log.PuruleError($"Primary attributeName:{attribute.attributeName} not found in tableName:{tableName} and puTableType:{puTableType}");
                        continue;
                    }

                    // Add throws on a repeated attribute name, and the catch below then turns the
                    // whole result into null.
                    primaryKeysReference.Add(attribute.attributeName, propertyDescriptor);
                }
                return primaryKeysReference;
            }
            catch (Exception e)
            {
                Utils.Log.PuruleError(e.StackTrace ?? "");
                Utils.Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Copies the concurrent dictionary into a plain Dictionary and delegates to the overload
        /// below. Only the dictionary is new: each List value is the same reference as in
        /// memoryTableRows.
        /// </summary>
        public static Dictionary<string, HashSet<object>>? GetPrimaryKeysValuesDict(string tableName, ConcurrentDictionary<string, List<object>> memoryTableRows, Dictionary<string, PropertyDescriptor> primaryKeysRef)
        {

            var memoryTableRowsCopy = memoryTableRows.ToDictionary(kv => kv.Key, kv => kv.Value);

            return GetPrimaryKeysValuesDict(tableName, memoryTableRowsCopy, primaryKeysRef);

        }


        /// <summary>
        /// Gathers the distinct non-null value of every primary column across all row groups. For
        /// example, groups {"a":[r1], "b":[r2]} where r1.id = 5 and r2.id = 5 give {"id":{5}}. A
        /// column that is null in every row gets no entry at all. An empty input returns null
        /// rather than an empty dictionary.
        /// </summary>
        public static Dictionary<string, HashSet<object>>? GetPrimaryKeysValuesDict(string tableName, Dictionary<string, List<object>> memoryTableRows, Dictionary<string, PropertyDescriptor> primaryKeysRef)
        {
            try
            {
                if (memoryTableRows.Count == 0)
                {
                    Utils.Log.PuruleError("TableName " + tableName + " has zero rows in the processed puRulesCache.");
                    return null;
                }

                Dictionary<string, HashSet<object>> primaryKeysValuesDict = new Dictionary<string, HashSet<object>>();
                foreach (KeyValuePair<string, List<object>> insertRow in memoryTableRows)
                {

                    var key = insertRow.Key;
                    var value = insertRow.Value;
                    // Several rows under one identifier are only logged. Key values are still read
                    // from the first row alone.
                    if (value.Count > 1)
                    {
                        Utils.Log.PuruleError("Verify - Same identifier with multiple row addition is involved");
                    }

                    foreach (var primaryColumn in primaryKeysRef.Keys)
                    {
                        // An empty list here makes value[0] throw, which the catch turns into a
                        // null result for the whole call.
                        var primaryValue = primaryKeysRef[primaryColumn].GetValue(value[0]);
                        if (primaryValue != null)
                        {
                            if (primaryKeysValuesDict.NotContainsKey(primaryColumn))
                            {

                                primaryKeysValuesDict.Add(primaryColumn, new HashSet<object>());
                            }
                            primaryKeysValuesDict[primaryColumn].Add(primaryValue);
                        }
                    }
                }
                return primaryKeysValuesDict;
            }
            catch (Exception e)
            {
                Utils.Log.PuruleError(e.StackTrace ?? "");
                Utils.Log.Exception(e);
            }
            return null;
        }


        /// <summary>
        /// Runs every cached periodic config of the rule table, or, when a context is given, only
        /// the config matching the context's entity under sync. When sync and deleteRaw are both
        /// set, it then deletes raw trend data up to the recorded start instant. Errors are logged
        /// and swallowed, and the lock is still released.
        /// </summary>
        public static void ExecutePeriodicAggregation(string puRuleTableName, AuditDataModule auditDataModule, PuRule? puRule = null, bool sync = false, DataAnalyticsContext? context = null, bool deleteRaw = true)
        {
            try
            {
                Utils.Log.PuruleDebug("Started -" + puRuleTableName);
                DateTime endTime = default;
                List<TrendPeriodicColumnDetails> periodicConfigs = new List<TrendPeriodicColumnDetails>();
                // The list is read under the named cache lock. Later reordering makes a new list,
                // but it holds the same config objects, so changes to startTime and
                // entityStartTime stay in the cache.
                LockUtil.LockStatements(() =>
                {
                    periodicConfigs = PuRulesCache.trendPeriodicColumnDetailsCache[puRuleTableName];
                }, "trendPeriodicColumnDetailsCache");
                // The first config's startTime is captured before reordering and becomes the
                // cutoff for raw-data deletion. An empty config list throws here and only gets
                // logged.
                var countTimeInstant = periodicConfigs[0].startTime;

                // Configs with more primary keys run first. OrderByDescending is stable, so
                // configs with equal counts keep their cached order.
                periodicConfigs = periodicConfigs.OrderByDescending(config => config.primaryKeysCount).ToList();

                // Serialises all trend work for one rule table, both crunching and raw deletion,
                // across threads.
                lock (LockUtil.GetLockObject("Trend" + puRuleTableName))
                {
                    /* perform periodic aggregation */
                    for (int configIndex = 0; configIndex < periodicConfigs.Count; configIndex++)
                    {
                        var periodicConfig = periodicConfigs[configIndex];

                        //if we used to sync for periodic aggregation fro context then we will triggereing periodic for perticular entityId
                        if (sync && context != null && context.trendEntityKey != null && periodicConfig.entityStartTime.ContainsKey(context.trendEntityKey))
                        {
                            periodicConfig.startTime = periodicConfig.entityStartTime[context.trendEntityKey];
                            // The deletion cutoff follows the entity start time. If several
                            // configs match, the last one processed wins.
                            countTimeInstant = periodicConfig.startTime;//to maintain same startTIme for custom entity sync time
                            // An end time is passed on only when the context supplies one.
                            // Otherwise endTime stays default for the cruncher.
                            if (context.endTime != default(DateTime))
                            {
                                endTime = context.endTime;
                                TrendPuRule.trendLog.Info($"sync with end dateTime {context.trendEntityKey}...{context.endTime}");
                            }


                            TrendPuRule.trendLog.Info($"EntityTrend {context.trendEntityKey}  ..startTime {periodicConfig.entityStartTime[context.trendEntityKey]}");
                        }
                        else if (context != null)
                        {
                            continue;
                        }
                        var puTableType = ReportConfigCache.GetPersistentModelType(periodicConfig.tableName);
                        /* instantiate required object */
                        var constructed = typeof(PeriodicDataCruncher<>);

                        Type[] typeParams = {puTableType};
                        List<ICriterion> criteriaList = new List<ICriterion>();
                            // A destination table switches to the two-argument
                            // SubPeriodicDataCruncher, closed over the source type and the
                            // destination type. Otherwise the cruncher is
                            // PeriodicDataCruncher<sourceType>.
                            if(!periodicConfig.toTableName.IsNullOrEmpty()){

                                constructed = typeof(SubPeriodicDataCruncher<,>);
                                Type toTrendTreeCountTableType = ReportConfigCache.GetPersistentModelType(periodicConfig.toTableName);
                                typeParams= new Type[]{puTableType, toTrendTreeCountTableType};
                            }
                            var cruncherType = constructed.MakeGenericType(typeParams);
                            /* there is previous period info re-run for contionous time frame */
                            if (periodicConfig.startTime != default(DateTime))
                            {
                                // Crunching happens only when a start time is pending. A config
                                // whose startTime is default does nothing in this call.
                                var customRestrictions= TrendPuRule.CreateCustomRestrictions(periodicConfig, puRuleTableName, ReportConfigCache.GetPersistentModelType(periodicConfig.tableName),
                                    !periodicConfig.toTableName.IsNullOrEmpty(), auditDataModule, context);
                                // The first restriction for the source type is also passed
                                // separately as a plain criterion.
                                if(customRestrictions!=null && customRestrictions.ContainsKey(puTableType) && customRestrictions[puTableType].Count>0) criteriaList.Add(customRestrictions[puTableType][0]);
                                // Null is swapped for an empty dictionary because
                                // ExecutePeriodicDataCruncher enumerates the restrictions to
                                // deep-clone them.
                                if(customRestrictions==null) {
                            customRestrictions=new Dictionary<Type, List<ICriterion>>();
                        }
                                // The cruncher returns default, so storing its result clears the
                                // pending start time. A later call then skips this config until
                                // something sets startTime again.
                                periodicConfig.startTime = ExecutePeriodicDataCruncher(periodicConfig, puTableType, cruncherType, puRuleTableName,
                                customRestrictions, criteriaList, auditDataModule,endTime);


                            }

                            // The entity start time is consumed once. Removing it stops the next
                            // sync for that entity from re-running from the same point.
                            if (sync && context != null && context.trendEntityKey != null && periodicConfig.entityStartTime.ContainsKey(context.trendEntityKey))
                            {
                                periodicConfig.entityStartTime.Remove(context.trendEntityKey);
                            }
                        }
                    // The single & evaluates both operands, but for two plain bools the result
                    // matches &&.
                    if (sync & deleteRaw)
                    {
                        // cc stays null when there is no context.
                        ICriterion cc = null;

                        if (context != null)
                        {

                            // tableName is needed only to satisfy the ref parameter and is not
                            // read afterwards.
                            string tableName = null;
                            cc = PuRuleUtil.CreateCriteriaForDataAnalyticsContext(
                                ReportConfigCache.GetPersistentModelType(periodicConfigs[0].puRuleTableName), context, ref tableName).Item1;

                        }

                        // Uses the first config after reordering, the one with the most primary
                        // keys, together with the cutoff captured earlier.
                        TrendPuRule.deleteTrendRawData(periodicConfigs[0], countTimeInstant, cc);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.PuruleError(e.StackTrace ?? "");
                Utils.Log.Exception(e);
            }
        }

        /// <summary>
        /// Runs up to two passes on one cruncher config. Pass 0 runs FOLLOWUP_CATCHUP from the
        /// pending startTime. Pass 1 restores the original period types, the start time and a deep
        /// clone of the restrictions. skip = true makes pass 0 do nothing. The multiple-from-table
        /// path breaks after pass 0. Exceptions propagate to the caller.
        /// </summary>
        public static DateTime ExecutePeriodicDataCruncher(TrendPeriodicColumnDetails periodicConfig, Type puTableType, Type constructed, string puRuleTableName,
            Dictionary<Type, List<ICriterion>> customRestriction, List<ICriterion> criteria,
            AuditDataModule auditDataModule, DateTime endTime = default(DateTime), bool skip = false)
        {
            List<PeriodType> periodTypes = new List<PeriodType>();
            // The start time and period types are saved because each pass overwrites periodTypes
            // and resets startTime to default.
            DateTime startTime = periodicConfig.startTime;
            periodTypes = periodicConfig.periodTypes;
            // The clone is taken before pass 0 appends combination criteria, so pass 1 starts from
            // the original restrictions. Pass 0's additions land in the caller's own dictionary
            // and lists.
            var deepClonedCustomRestriction = customRestriction.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(c => c.DeepCopy<ICriterion>()).ToList());
            for (int i = 0; i < 2; i++)
            {
                if (skip)
                {
                    skip = false;

                }
                else
                {
                    if (i == 0)
                    {
                        //Adding definite limit search for on-going calculating time line (current yearly) iteration
                        periodicConfig.periodTypes = new List<PeriodType>() { PeriodType.FOLLOWUP_CATCHUP };
                        if (!periodicConfig.toTableName.IsNullOrEmpty())
                        {
                            // With a destination table, a combination criterion is added under the
                            // source type, creating that list if it is missing.
                            var criterion = TrendPuRule.CreateCustomRestrictionsForCombinations(periodicConfig, puRuleTableName, true, auditDataModule);
                            if (customRestriction.ContainsKey(puTableType))
                            {
                                customRestriction[puTableType].Add(criterion);
                            }
                            else
                            {
                                customRestriction[puTableType] = new List<ICriterion>() { criterion };
                            }

                        }
                    }
                    else
                    {
                        // Pass 1 puts back the saved period types and start time, then swaps in
                        // the untouched restriction clone.
                        periodicConfig.periodTypes = periodTypes;
                        TimeSpan timeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                        periodicConfig.startTime = startTime;
                        Utils.Log.PuruleInfo($"startTime dev {periodicConfig.startTime}");
                        customRestriction = deepClonedCustomRestriction;
                        if (!periodicConfig.toTableName.IsNullOrEmpty())
                        {
                            var criterion = TrendPuRule.CreateCustomRestrictionsForCombinations(periodicConfig, puRuleTableName, true, auditDataModule);
                            if (customRestriction.ContainsKey(puTableType))
                            {
                                customRestriction[puTableType].Add(criterion);
                            }
                            else
                            {
                                customRestriction[puTableType] = new List<ICriterion>() { criterion };
                            }

                        }
                    }
                    // The indexer lookup throws if the rule table has no config, and the exception
                    // goes to the caller's catch.
                    var puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRuleTableName];
                    // The cruncher is constructed with the config's key name as its only
                    // constructor argument.
                    object periodic = Activator.CreateInstance(constructed, periodicConfig.keyName);
                    #region PuRule Multiple FromTable TrendCombination
                    // When the destination table is fed by more than one rule table, a single
                    // combined aggregation runs on pass 0 and the loop then breaks. With skip set,
                    // pass 1 reaches this branch, invokes nothing, resets startTime and breaks.
                    if (CheckMultipleFromTableTrendCombination(periodicConfig, puRuleTableName, auditDataModule))
                    {
                        var addConditions = new Dictionary<string, object>();
                        // The scope condition is added only when the source differs from the rule
                        // table. For example, rule table "orders" with source "items" gives the
                        // value "orders-items".
                        if (!periodicConfig.tableName.Equals(puRuleTableName))
                        {
                            addConditions.Add(PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME, puRuleTableName + '-' + periodicConfig.tableName);
                        }
                        // The reflected member names must match public members of the cruncher
                        // type. A missing one gives null, and using it throws.
                        var addScopeConditionMethod = periodic.GetType().GetMethod("AddScopeCondition");

                        foreach (var scopeColumn in periodicConfig.scopeColumn)
                        {
                            addScopeConditionMethod.Invoke(periodic, new object[] { scopeColumn, periodicConfig.keyName });
                        }

                        Dictionary<PeriodType, List<string>> skippableScopeColumnInFetch = new Dictionary<PeriodType, List<string>>();
                        periodic.GetType().GetField("useSamePeriodTypeAsTarget").SetValue(periodic, true);
                        // The scope-combinations column is left out of fetches for every period
                        // type.
                        skippableScopeColumnInFetch.Add(PeriodType.ALL, new List<string>() { "scopeCombinationsColumn" });
                        periodic.GetType().GetField("skippableScopeColumnInFetch").SetValue(periodic, skippableScopeColumnInFetch);
                        MethodInfo multipleFromTable = periodic.GetType().GetMethod("ProcessPeriodicAggregationForMultipleFromTable");
                        if (i == 0)
                        {
                           // On pass 0 periodTypes is exactly [FOLLOWUP_CATCHUP], so Min() passes
                           // FOLLOWUP_CATCHUP.
                           multipleFromTable.Invoke(periodic, new object[] {customRestriction, periodicConfig.periodTypes.Min(), periodicConfig.startTime, endTime, true, null, null, criteria, addConditions });
                        }
                        // Clearing startTime marks the combined run as consumed.
                        periodicConfig.startTime = default(DateTime);
                        break;
                    }
                    #endregion
                    #region Addscope and shifting refrence time for follouwp and catchup periodTypes
                    else
                    {
                        var addScopeConditionMethod = periodic.GetType().GetMethod("AddScopeCondition");

                        foreach (var scopeColumn in periodicConfig.scopeColumn)
                        {
                            addScopeConditionMethod.Invoke(periodic, new object[] { scopeColumn, periodicConfig.keyName });
                        }
                        Dictionary<PeriodType, List<string>> skippableScopeColumnInFetch = new Dictionary<PeriodType, List<string>>();
                        skippableScopeColumnInFetch.Add(PeriodType.ALL, new List<string>() { "scopeCombinationsColumn" });
                        periodic.GetType().GetField("skippableScopeColumnInFetch").SetValue(periodic, skippableScopeColumnInFetch);
                        MethodInfo aggregateStats = null;
                        if (i == 0)
                        {
                            // The overload is picked by its full parameter list. Pass 0 sends
                            // false and PeriodType.ALL with the FOLLOWUP_CATCHUP-only list.
                            aggregateStats = periodic.GetType().GetMethod("AggregateStats", new Type[] { typeof(bool), typeof(PeriodType), typeof(List<PeriodType>), typeof(Dictionary<Type, List<ICriterion>>), typeof(bool), typeof(DateTime), typeof(DateTime), typeof(List<ICriterion>) });
                            aggregateStats.Invoke(periodic, new object[] { false, PeriodType.ALL, periodicConfig.periodTypes, customRestriction, false, periodicConfig.startTime, endTime, criteria });
                        }
                        else
                        {
                            aggregateStats = periodic.GetType().GetMethod("AggregateStats", new Type[] { typeof(bool), typeof(PeriodType), typeof(List<PeriodType>), typeof(Dictionary<Type, List<ICriterion>>), typeof(bool), typeof(DateTime), typeof(DateTime), typeof(List<ICriterion>) });
                            // Pass 1 sends true and FOLLOWUP_CATCHUP with the restored period
                            // types and the cloned restrictions.
                            aggregateStats.Invoke(periodic, new object[] { true, PeriodType.FOLLOWUP_CATCHUP, periodicConfig.periodTypes, customRestriction, false, periodicConfig.startTime, endTime, criteria });
                        }
                        // Row-expanding rule tables also have their dimensions processed after
                        // each pass.
                        if (puRuleTableConfig.rowExpand) TrendCombinations.processPuRuleDimensions(puRuleTableConfig, periodicConfig);
                        // Resetting startTime here matters because pass 1 relies on the saved copy
                        // being written back.
                        periodicConfig.startTime = default(DateTime);
                    }


                }

                #endregion
            }
            // This is the only return, so callers always receive default(DateTime).
            return default(DateTime);
        }


        /// <summary>
        /// Returns true only when the module appears in both combination maps, the rule table has
        /// trend tables, and a destination table is set that differs from the rule table. That
        /// destination must also be fed by more than one rule table. For example, destination "T"
        /// mapped to ["A","B"] gives a count of 2, so the result is true.
        /// </summary>
        public static bool CheckMultipleFromTableTrendCombination(TrendPeriodicColumnDetails periodicConfig,string puRuleTableName,AuditDataModule auditDataModule)
        {
            //check if we have fromTable multiple for the current pRule and check toTable condition why we need that if pRule is only rtable

            if (TrendCombinations.trendTablesByPuTable.ContainsKey(auditDataModule) && TrendCombinations.puTablesByTrendTable.ContainsKey(auditDataModule))
            {
                if (TrendCombinations.trendTablesByPuTable[auditDataModule].ContainsKey(puRuleTableName) && periodicConfig.toTableName != null && !periodicConfig.toTableName.Equals(puRuleTableName))
                {
                    if (TrendCombinations.puTablesByTrendTable[auditDataModule].ContainsKey(periodicConfig.toTableName) && TrendCombinations.puTablesByTrendTable[auditDataModule][periodicConfig.toTableName].Count > 1)
                    {
                        return true;
                    }
                }

            }
            return false;
        }


        #region Entity Level Followups/catchUps

        /// <summary>
        /// Entity-level entry point that crunches one config for a context's entity. With a context
        /// but no non-default entity start time, it returns default without crunching. Exceptions
        /// are logged with the config serialised, and the current startTime is returned.
        /// </summary>
        public static DateTime TriggerPeriodicAggregation(TrendPeriodicColumnDetails periodicConfig, Type puTableType, Type constructed, string puRuleTableName, AuditDataModule auditDataModule, bool isEntityLevelTrendAnalysis = false, DataAnalyticsContext? context = null)
        {
            try
            {
                List<ICriterion> criteria = new List<ICriterion>();
                Dictionary<Type, List<ICriterion>> customRestriction = new Dictionary<Type, List<ICriterion>>();
                if (isEntityLevelTrendAnalysis)
                {
                    customRestriction = TrendPuRule.CreateCustomRestrictions(periodicConfig, puRuleTableName, puTableType,
                                    !periodicConfig.toTableName.IsNullOrEmpty(), auditDataModule, context);
                    // Throws if no restriction was built for the source type. The catch then logs
                    // and returns startTime unchanged.
                    criteria.Add(customRestriction[puTableType][0]);
                }
                if (context != null && periodicConfig.entityStartTime.ContainsKey(context.trendEntityKey) && periodicConfig.entityStartTime[context.trendEntityKey] != default(DateTime))
                {
                    periodicConfig.startTime = periodicConfig.entityStartTime[context.trendEntityKey];
                }
                else if (context != null)
                {
                    return default(DateTime);
                }

                // No end time and no skip flag are passed, so both passes use default bounds.
                periodicConfig.startTime = ExecutePeriodicDataCruncher(periodicConfig, puTableType, constructed, puRuleTableName,
                                customRestriction, criteria, auditDataModule);

                if (context != null && periodicConfig.entityStartTime.ContainsKey(context.trendEntityKey) && periodicConfig.entityStartTime[context.trendEntityKey] != default(DateTime))
                {
                    // The cruncher's result is default, so this clears the entity's pending start
                    // time.
                    periodicConfig.entityStartTime[context.trendEntityKey] = periodicConfig.startTime;
                }
            }
            catch (Exception e)
            {
                Utils.Log.PuruleError($"EntityLevel periodic DataCrunching failed for {periodicConfig.ToJsonString()}..due to{e.ToJsonString()} ");
            }
            return periodicConfig.startTime;
        }
        #endregion


        /// <summary>
        /// Throws if the id is unknown. Only the table and module are passed, so sync is off, every
        /// config runs and no raw data is deleted.
        /// </summary>
        public static void ExecutePeriodicAggregation(int puRuleId)
        {
            var puRule = PuRulesCache.puRules[puRuleId];
            ExecutePeriodicAggregation(puRule.puRuleTableName, puRule.module);
        }

        /// <summary>
        /// For unique count or unique aggregation columns, copies the row-identifier count from
        /// newRow onto the existing row. It does this only when the column's aggregation has a
        /// "Possess" entry whose attribute name is a known row identifier. Other recording types
        /// return at once, and failures are logged with the rule id.
        /// </summary>
        public static void UpdateRowIdentifiersValue(PuRule puRule, PuRuleTableAttributes puRuleTableAttributes, PropertyDescriptorCollection propertyDescriptorCollection, object memoryOrTableExistingRow, object newRow, PURecordingTypes puRecordingTypes)
        {
            try
            {
                if (puRecordingTypes != PURecordingTypes.UniqueCount && puRecordingTypes != PURecordingTypes.UniqueAggregation) return;

                if (PuRuleTableCreator.AggregationOperationConfiguration.ContainsKey(puRuleTableAttributes.aggregation) && PuRuleTableCreator.AggregationOperationConfiguration[puRuleTableAttributes.aggregation].ContainsKey("Possess"))
                {

                    // If the column is counting distinct aggregation then will will add when firstAssociation occurance ovccured and will subtract existing value on subsequent value update
                    // because we are using previous value for count and that will be valid if we add the previous value after subtraction of the same value
                    // for identifying first assocation we use possess aggregation for creating and identifier int tthe same rtable
                    // for this case we need to update the identifer value for counter purpose

                    var aggregationString = (AggregationOperation)PuRuleTableCreator.AggregationOperationConfiguration[puRuleTableAttributes.aggregation]["Possess"];
                    // This finds the attribute that holds the identifier count for this column
                    // within the same rule table.
                    var associationCountAttributesInfo = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableAttributes.puRuleTableName][puRuleTableAttributes.rowIdentifierAttributeName];
                    var existingCountAttributeName = associationCountAttributesInfo.attributeName;

                    var existingCountPropertyInfo = propertyDescriptorCollection.Find(existingCountAttributeName, true);
                    if (existingCountPropertyInfo == null)
                    {
                        Utils.Log.PuruleError("Existing count property not found for attributeName:" + existingCountAttributeName);
                        return;
                    }
                    if (PuRuleTableCreator.AggregationOperationConfiguration.ContainsKey(aggregationString) && ROW_IDENTIFIERS_NAMES_LIST.Contains(PuRuleTableCreator.AggregationOperationConfiguration[aggregationString]["AttributeName"].ToString()))
                    {
                        // The value is read from the new row with null given as the fallback
                        // value, and then written onto the existing memory or table row.
                        var count = ExceptionUtil.Try(() => existingCountPropertyInfo.GetValue(newRow), null);
                        existingCountPropertyInfo.SetValue(memoryOrTableExistingRow, count);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.PuruleError($"UpdateRowIdentifier value failed for attribute :{puRuleTableAttributes.attributeName} in puRule {puRule.id} .. {e.ToJsonString()}");
            }
        }
    }
}

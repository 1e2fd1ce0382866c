/*
 * Builds and caches, for each pair of base entity type and aggregation entity type, a map from
 * base-table columns to aggregation-table columns tagged with their aggregation function. It also
 * caches filter rules and a row-count column for the pair, all in the shared static structures of
 * AggregationTableMapperInitialMetaDataCollection. processAggregationFrameWork is the entry point:
 * it turns the custom NHibernate criteria into ReportRule objects, then pairs each projection with
 * the aggregation property tracked at the same index. The finished map is checked against what is
 * already cached and, when not covered, written by addToCache under a static lock, which tags
 * every column with a new group id. Many failures end in a silent return, so a pair whose
 * restrictions or projections cannot be converted is left out of the cache.
 */
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine;

/// <summary>
/// Stateless apart from the two static fields below, so every member is called statically.
/// </summary>
public class AggregationFrameWorkMetaDataCollection
{
    /// <summary>
    /// Guards addToCache, and through it every read and write of currentGroupIdForKey.
    /// </summary>
    private static object lockObject = new object();
    /// <summary>
    /// Next group id to hand out per "Base:Aggregation" key; it lives only for the process and is
    /// rebuilt from the cached group ids the first time a key is seen after start-up.
    /// </summary>
    private static Dictionary<string, int> currentGroupIdForKey = new Dictionary<string, int>();

    /// <summary>
    /// Simple class names of the NHibernate criterion types that gerReportRuleFromICriterion
    /// compares against the runtime type's Name; a subclass with a different name matches none of
    /// them.
    /// </summary>
    public static class HandledRestriction
    {
        public static string InsensitiveLikeRestriction = typeof(InsensitiveLikeExpression).Name;
        public static string SimpleExpression = typeof(SimpleExpression).Name;
        public static string InExpression = typeof(InExpression).Name;
        public static string NullExpression = typeof(NullExpression).Name;
        public static string NotNullExpression = typeof(NotNullExpression).Name;
        public static string NotExpression = typeof(NotExpression).Name;
    }

    /// <summary>
    ///     ***************************************************
    ///     Please Do note that If any projectionDetails' PropertyName
    ///     have more than one column mapping (Association Properties )
    ///     Then, You are fucked up. Sry :)
    /// </summary>
    /// <param name="projectionList">  key - baseClass  Value - NHibernate Projection list</param>
    /// <param name="propertyInfoTrackerForProjection">key - baseClass  Value - PropertyInfoTracker of NHibernate Projection list</param>
    /// <param name="customRestrictions">key - baseClass  Value - Restrictions used in NHibernate</param>
    public static void processAggregationFrameWork<BaseTable, AggregationTable>(
        Dictionary<Type, ProjectionList> projectionList,
        Dictionary<Type, List<PeriodicDataCruncher<BaseTable, AggregationTable>.PropertyInfoTracker>>
            propertyInfoTrackerForProjection, List<string> fromScopes, List<string> toScopes,
        Dictionary<Type, List<ICriterion>> customRestrictions = null)
        where BaseTable : class
        where AggregationTable : class
    {
        // Every exception, including a missing projectionList or tracker entry for the types, is
        // swallowed by the outer catch, and nothing is cached for the pair.
        try
        {
            // A table aggregated into itself needs no mapping.
            if (typeof(BaseTable) == typeof(AggregationTable)) return;
            var reportRules = new List<ReportRule>();
            var baseToAggregationColumnsConfig = new Dictionary<string, List<string>>();
            var rowInt64EligibleColumn = "";

            var baseClassType = typeof(BaseTable);
            var aggregationClassType = typeof(AggregationTable);

            // If any custom restriction for the base type cannot be expressed as report rules, the
            // whole pair is skipped rather than cached without its filters.
            if (!convertCustomRestrictionToReportRules(customRestrictions, baseClassType, reportRules)) return;

            // Cache key, e.g. base class Domains and aggregation class ReportDomains give
            // "Domains:ReportDomains"; addToCache later splits it back on ':'.
            var key = baseClassType.Name + ":" + aggregationClassType.Name;

            //scope Update
            for (var scopes = 0; scopes < fromScopes.Count() && scopes < toScopes.Count(); scopes++)
            {
                // Scopes are paired by index up to the shorter list; e.g. fromScopes ["A","B"] and
                // toScopes ["X"] give only A -> "X:Scope".
                if (baseToAggregationColumnsConfig.NotContainsKey(fromScopes[scopes]))
                    baseToAggregationColumnsConfig[fromScopes[scopes]] = new List<string>();
                baseToAggregationColumnsConfig[fromScopes[scopes]].Add(toScopes[scopes] + ":Scope");
            }

            // The tracker list for the aggregation type must be in the same order as this
            // projection list, because entry i of one names the aggregation column for projection
            // i of the other.
            for (var i = 0; i < projectionList[baseClassType].Length; i++)
            {
                var projection = projectionList[baseClassType][i];
                var projectionName = projection.GetType();
                string? fieldOrPropertyName = null;
                string? fieldOrPropertyAggregationFunction = null;
                try
                {
                    // A row count has no base column, so its aggregation property is remembered as
                    // the column that sums to the row count and no mapping entry is added.
                    if (projection.GetType().Equals(typeof(RowCountInt64Projection))
                        || projection.GetType().Equals(typeof(RowCountProjection)))
                    {
                        rowInt64EligibleColumn = propertyInfoTrackerForProjection[aggregationClassType][i].property
                                                     .Name +
                                                 ":sum";
                        continue;
                    }

                    // Only the first projection detail is used; a projection mapped to several
                    // columns contributes just its first property.
                    var fieldDetailsList = ICriteriaTransFormer.getProjectionDetails(projection, baseClassType);
                    fieldOrPropertyName = fieldDetailsList != null && fieldDetailsList.Count() > 0
                        ? fieldDetailsList[0].propertyName
                        : "";
                    fieldOrPropertyAggregationFunction = fieldDetailsList != null && fieldDetailsList.Count() > 0
                        ? fieldDetailsList[0].aggregationType.ToString()
                        : "";
                }
                catch (Exception)
                {
                    fieldOrPropertyName = null;
                    return;
                }

                // An empty name, from a projection with no details, adds nothing to the map.
                if (!string.IsNullOrEmpty(fieldOrPropertyName))
                {
                    if (baseToAggregationColumnsConfig.NotContainsKey(fieldOrPropertyName))
                        baseToAggregationColumnsConfig[fieldOrPropertyName] = new List<string>();
                    // The value stored is "AggregationProperty:Function", e.g. "TotalBytes:"
                    // followed by the aggregation type's name.
                    var aggregationColumnName = propertyInfoTrackerForProjection[aggregationClassType][i].property
                                                    .Name + ":" +
                                                fieldOrPropertyAggregationFunction;
                    baseToAggregationColumnsConfig[fieldOrPropertyName].Add(aggregationColumnName);
                }
            }

            // Without an explicit row-count projection, a single integer-typed column may still
            // serve as the count; see getRowInt64EligibleColumn.
            if (rowInt64EligibleColumn.IsNullOrEmpty())
                rowInt64EligibleColumn = getRowInt64EligibleColumn(baseToAggregationColumnsConfig, typeof(BaseTable));
            // When the cached mapping for the key is already covered by this config, no new group
            // id is created.
            if (!verifyBaseToAggregationConfigAlreadyExists(baseToAggregationColumnsConfig, key, reportRules))
                addToCache(baseToAggregationColumnsConfig, key, reportRules, rowInt64EligibleColumn);
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Returns the report rules for one criterion; an empty list means it could not be converted,
    /// which callers treat as failure.
    /// </summary>
    public static List<ReportRule> convertCriterionToReportRule(ICriterion criterion, string className)
    {
        try
        {
            var criterions = new List<ICriterion>();
            var result = new List<ReportRule>();
            // Non-public members are read because the operands of NHibernate's AND/OR expressions
            // and the fields of several criteria are read by reflection.
            var bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                               BindingFlags.Public | BindingFlags.NonPublic;
            // Only one level of AND/OR is handled: a nested AND/OR side converts to null, so the
            // whole criterion yields no rules.
            if (criterion.GetType().Equals(typeof(OrExpression)) || criterion.GetType().Equals(typeof(AndExpression)))
            {
                var leftHandSide = (ICriterion)criterion.GetType().GetProperty("LeftHandSide", bindingFlags)
                    .GetValue(criterion);
                var rightHandSide = (ICriterion)criterion.GetType().GetProperty("RightHandSide", bindingFlags)
                    .GetValue(criterion);
                var leftReportRule = gerReportRuleFromICriterion(leftHandSide, className);
                var rightReportRule = gerReportRuleFromICriterion(rightHandSide, className);
                if (leftReportRule != null && rightReportRule != null)
                {
                    if (criterion.GetType().Equals(typeof(OrExpression)))
                    {
                        // An OR survives only as two equality tests on the same property; e.g.
                        // Status = "A" OR Status = "B" becomes one IN rule. Any other OR returns
                        // an empty list.
                        if (leftReportRule.propertyName == rightReportRule.propertyName &&
                            leftReportRule.condition == rightReportRule.condition &&
                            leftReportRule.condition == (int)ComparisonOperator.Equal)
                        {
                            // The two compared values are serialized together with ToJsonString,
                            // and the id is taken from the left rule.
                            var values = new object[] { leftReportRule.value, rightReportRule.value };
                            result.Add(new ReportRule
                            {
                                id = leftReportRule.id,
                                propertyName = leftReportRule.propertyName,
                                condition = (int)ComparisonOperator.IN,
                                value = values.ToJsonString()
                            });
                        }
                    }
                    else
                    {
                        // An AND is expressed as two separate rules, both of which apply.
                        result.Add(leftReportRule);
                        result.Add(rightReportRule);
                    }
                }
            }
            else
            {
                // A non-compound criterion maps to at most one rule.
                var reportRule = gerReportRuleFromICriterion(criterion, className);
                if (reportRule != null)
                    result.Add(reportRule);
            }

            return result;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return new List<ReportRule>();
    }

    /// <summary>
    /// Dispatches on the criterion's simple type name; any unhandled type, or any exception while
    /// reading it, gives null.
    /// </summary>
    public static ReportRule gerReportRuleFromICriterion(ICriterion criterion, string className)
    {
        try
        {
            var bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                               BindingFlags.Public | BindingFlags.NonPublic;
            var restriction = criterion.GetType().Name;
            if (restriction.Equals(HandledRestriction.SimpleExpression))
            {
                var simpleExpression = (SimpleExpression)criterion;
                return getReportRuleFromSimpleExpression(simpleExpression, className);
            }
            else if (restriction.Equals(HandledRestriction.InExpression))
            {
                var inExpression = (InExpression)criterion;
                // InExpression's property name and values are read from its private fields, so
                // this depends on those field names.
                var propertyName = inExpression.GetType().GetField("_propertyName", bindingFlags)
                    .GetValue(inExpression).ToString();
                var propertyValues = inExpression.GetType().GetField("_values", bindingFlags).GetValue(inExpression);
                // The IN rule carries the attribute id and the values serialized as JSON, but its
                // propertyName is left unset.
                var reportRule = new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    condition = (int)ComparisonOperator.IN,
                    value = propertyValues.ToJsonString()
                };
                return reportRule;
            }
            else if (restriction.Equals(HandledRestriction.NotExpression))
            {
                var notExpression = (NotExpression)criterion;
                // Returns null when the inner condition has no inverse.
                var reportRule = getReportRuleFromNotExpression(notExpression, className);
                if (reportRule == null) return null;
                return reportRule;
            }
            else if (restriction.Equals(HandledRestriction.NullExpression))
            {
                // Null and not-null rules carry no value; only the attribute id and the condition
                // matter.
                var propertyName = criterion.GetType().GetField("_propertyName", bindingFlags).GetValue(criterion).ToString();
                var reportRule = new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    condition = (int)ComparisonOperator.IsNull,
                    value = null
                };
                return reportRule;
            }
            else if (restriction.Equals(HandledRestriction.NotNullExpression))
            {
                var propertyName = criterion.GetType().GetField("_propertyName", bindingFlags).GetValue(criterion).ToString();
                var reportRule = new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    condition = (int)ComparisonOperator.IsNotNull,
                    value = null
                };
                return reportRule;
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }



    //Adding EligibleAggregationColumn that can be used as a count in aggregation
    //Count Conundrum
    //Restrictions cannot be applied on count distinct queries 
    public static string getRowInt64EligibleColumn(Dictionary<string, List<string>> baseToAggregationColumnsConfig,
        Type baseClassType)
    {
        // Empty string means no column qualifies; the caller then stores nothing.
        var rowInt64EligibleColumn = "";
        // A column is chosen only when exactly one base column maps to exactly one aggregation
        // column and every other entry's list is empty; e.g. {"Bytes": ["TotalBytes:Sum"]} can
        // yield "TotalBytes:Sum".
        foreach (var entry in baseToAggregationColumnsConfig)
        {
            var baseColumnName = entry.Key;
            var aggregationColumnNames = entry.Value;
            IEnumerable<string> countAggregationFieldNames = aggregationColumnNames
                .Where(x => x.Split(':').Count() > 1 && x.Split(':')[1].Equals("Count", StringComparison.OrdinalIgnoreCase));
            // Two aggregations of one base column leave no single column to pick.
            if (aggregationColumnNames.Count() > 1)
            {
                return "";
            }
            else if (!rowInt64EligibleColumn.IsNullOrEmpty() && aggregationColumnNames.Count() > 0)
            {
                // A second base column with an aggregation makes the choice ambiguous.
                return "";
            }
            else if (aggregationColumnNames.Count() > 0)
            {
                // The property is looked up on the base class by the base column name; scope
                // entries or unknown names give a null type, which is passed on as is.
                var propertyType = baseClassType.GetProperty(baseColumnName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.PropertyType;
                // The candidate is rejected whenever CommonUtils.checkNotIntergerType returns
                // false for its type.
                if (!CommonUtils.checkNotIntergerType(propertyType)) return "";
                rowInt64EligibleColumn = (aggregationColumnNames[0]);
            }
        }

        return rowInt64EligibleColumn;
    }

    /// <summary>
    ///     //Find whether to metadata already exists in AggregationTableMapperInitialMetaDataCollection
    /// </summary>
    /// <param name="key">
    ///     baseClassType.Name + ":" + aggregationClassType.Name;     =>  e.g: "Domains":"ReportDomains" -->
    ///     baseTable:AggregationTable
    /// </param>
    public static bool verifyBaseToAggregationConfigAlreadyExists(
        Dictionary<string, List<string>> baseToAggregationColumnsConfig, string key,
        List<ReportRule>? reportRules = null)
    {
        try
        {
            // A key never cached cannot be covered.
            if (AggregationTableMapperInitialMetaDataCollection.baseToAggregationColumnNamesWithGroupIds
                .NotContainsKey(key)) return false;
            var combinationsToGroupIds =
                new Dictionary<int, List<string>>();
            var map = new Dictionary<int, List<string>>();
            // The check passes only if every cached base column, and every aggregation column
            // cached under it, also appears in the new config; extra columns in the new config do
            // not change the result, and a key with an empty cached map passes.
            foreach (var groupIdEntry in AggregationTableMapperInitialMetaDataCollection
                         .baseToAggregationColumnNamesWithGroupIds[key])
            {
                var baseColumnName = groupIdEntry.Key;
                List<string> aggregationColumnNames = groupIdEntry.Value.Keys.ToList();
                if (baseToAggregationColumnsConfig.NotContainsKey(baseColumnName)) return false;
                var commonAggregationColumNames =
                    aggregationColumnNames.Where(x => baseToAggregationColumnsConfig[baseColumnName].Contains(x));
                // Any cached aggregation column missing from the new config makes this a new
                // combination needing its own group id.
                if (commonAggregationColumNames.Count() != aggregationColumnNames.Count()) 
                    return false;
            }

            // Any exception is treated as not found, so the caller adds a new group.
            return true;
        }
        catch (Exception e)
        {
        }

        return false;
    }

    /// <summary>
    ///     //Add New metadata in AggregationTableMapperInitialMetaDataCollection's adt=ta structures
    /// </summary>
    /// <param name="key">
    ///     baseClassType.Name + ":" + aggregationClassType.Name;     =>  e.g: "Domains":"ReportDomains" -->
    ///     baseTable:AggregationTable
    /// </param>
    private static void addToCache(Dictionary<string, List<string>> baseToAggregationColumnsConfig, string key,
        List<ReportRule>? reportRules = null, string? rowInt64EligibleColumn = null)
    {
        // The lock serialises group-id allocation and the updates to the shared cache
        // dictionaries.
        lock (lockObject)
        {
            // Assumes neither class name contains ':'.
            var baseClassName = key.Split(':')[0];
            var aggregationClassName = key.Split(':')[1];
            // The id must be taken before the key's map is created below, because a missing key is
            // what makes the allocator start again at 0.
            var groupId = getNextGroupIdForBaseTableToAggregateTable(key);
            if (!AggregationTableMapperInitialMetaDataCollection.baseToAggregationColumnNamesWithGroupIds
                    .ContainsKey(key))
            {
                // First sight of the pair also registers the aggregation table name and the views
                // that may use it.
                addAggregationTableName(baseClassName, aggregationClassName);
                addEligibleAggregationViewForBaseClassView(baseClassName, aggregationClassName);
                AggregationTableMapperInitialMetaDataCollection.baseToAggregationColumnNamesWithGroupIds[key] =
                    new Dictionary<string, Dictionary<string, List<int>>>();
            }

            // Each aggregation column keeps a list of every group id it belongs to, so one column
            // can be shared by several mappings of the same pair.
            foreach (var column in baseToAggregationColumnsConfig)
            {
                var baseColumnName = column.Key;
 
                if (AggregationTableMapperInitialMetaDataCollection
                        .baseToAggregationColumnNamesWithGroupIds[key]
                        .NotContainsKey(baseColumnName))
                    AggregationTableMapperInitialMetaDataCollection
                            .baseToAggregationColumnNamesWithGroupIds[key][baseColumnName] =
                        new Dictionary<string, List<int>>();
                foreach (var aggregationColumnName in column.Value)
                {
                    if (AggregationTableMapperInitialMetaDataCollection
                            .baseToAggregationColumnNamesWithGroupIds[key][baseColumnName]
                            .NotContainsKey(aggregationColumnName))
                    {
                        AggregationTableMapperInitialMetaDataCollection
                                .baseToAggregationColumnNamesWithGroupIds[key][baseColumnName]
                                [aggregationColumnName] =
                            new List<int>();
                    }

                    AggregationTableMapperInitialMetaDataCollection
                            .baseToAggregationColumnNamesWithGroupIds[key][baseColumnName][
                                aggregationColumnName]
                            .Add(groupId);
                }
            }

            // Rules are filed under this group id only, so they apply to this combination of
            // columns and not to earlier groups of the same key.
            if (reportRules != null && reportRules.Count > 0)
            {
                if (AggregationTableMapperInitialMetaDataCollection
                        .mandatoryFilterCondition
                        .NotContainsKey(key))
                    AggregationTableMapperInitialMetaDataCollection.mandatoryFilterCondition[key] =
                        new Dictionary<int, List<ReportRule>>();
                
                AggregationTableMapperInitialMetaDataCollection.mandatoryFilterCondition[key][
                        groupId] =
                    reportRules;
            }
            
            // The key holds one row-count column; a later group with a column replaces the earlier
            // one, and a group without one leaves it unchanged.
            if (!rowInt64EligibleColumn.IsNullOrEmpty())
            {
                AggregationTableMapperInitialMetaDataCollection.rowInt64EligibleColumns[key] = rowInt64EligibleColumn;
            }

            // Called after all in-memory updates so the persisted copy reflects the new group.
            AggregationTableMapperInitialMetaDataCollection.updatetPeristanceCache();
        }
    }

    /// <summary>
    /// Records that the base class has this aggregation table; the HashSet ignores repeated names.
    /// </summary>
    public static void addAggregationTableName(string baseClassName, string aggregationClassName)
    {
        if (AggregationTableMapperInitialMetaDataCollection.aggregationTablesName.NotContainsKey(baseClassName))
            AggregationTableMapperInitialMetaDataCollection.aggregationTablesName[baseClassName] =
                new HashSet<string>();
        AggregationTableMapperInitialMetaDataCollection.aggregationTablesName[baseClassName].Add(
            aggregationClassName);
    }

    /// <summary>
    ///     Gets the nextGroupId for each set of base Table to aggregate table mapping. This helps to index columns
    ///     of relavent mapping
    /// </summary>
    /// <param name="key">
    ///     baseClassType.Name + ":" + aggregationClassType.Name;     =>  e.g: "Domains":"ReportDomains" -->
    ///     baseTable:AggregationTable
    /// </param>
    private static int getNextGroupIdForBaseTableToAggregateTable(string key)
    {
        try
        {
            // First group for a key: returns 0 and leaves 1 as the next id.
            if (AggregationTableMapperInitialMetaDataCollection.baseToAggregationColumnNamesWithGroupIds
                .NotContainsKey(key))
            {
                currentGroupIdForKey[key] = 1;
                return 0;
            }
            else if (!currentGroupIdForKey.ContainsKey(key))
            {
                // Key cached but unknown to this process: continue after the highest id in the
                // cache; e.g. lists {0}, {0,1} and {2} give max 2, so 3 is returned and 4 stored.
                var combinations =
                    AggregationTableMapperInitialMetaDataCollection.baseToAggregationColumnNamesWithGroupIds[key].Values;
                // With no lists at all the max stays -1, so 0 is returned and 1 stored.
                var maxGroup = -1;
                foreach (var comb in combinations)
                {
                    foreach (var groups in comb.Values)
                    {
                        // Max throws on an empty list, and the catch then returns -1.
                        var maxInGroup = groups.Max();
                        if (maxInGroup > maxGroup) maxGroup = maxInGroup;
                    }

                    
                }
                currentGroupIdForKey[key] = maxGroup + 2;
                return maxGroup + 1;
            }
            else
            {
                var currentGroupId = currentGroupIdForKey[key];
                // The prefix increment already writes the new value, so the counter goes up by
                // exactly one per call.
                currentGroupIdForKey[key] = ++currentGroupIdForKey[key];
                return currentGroupId;
            }

        }
        catch (Exception e)
        {
        }

        return -1;
    }

    /// <summary>
    /// Add entries of derived classes of the base class as a unit of view registeration
    /// </summary>
    public static void  addEligibleAggregationViewForBaseClassView(string baseClassName, string aggregationClassName)
    {
        // Each view built on the base class's table is checked for whether it can be served by
        // this aggregation table.
        if (CommonUtils.getViewsUsingTableFromClassName(baseClassName) != null)
        {
            var viewNames = CommonUtils.getViewsUsingTableFromClassName(baseClassName);
            foreach (var viewName in viewNames)
            {
                AggregationTableMapperInitialMetaDataCollection.checkViewEligiblity(viewName
                    , new HashSet<string>{aggregationClassName}, baseClassName);
            }
        }
    }
    
    private static bool convertCustomRestrictionToReportRules(Dictionary<Type, List<ICriterion>> customRestrictions,
        Type baseType, List<ReportRule> resultReportRules)
    {
        try
        {
            // No restrictions for the base type is success with no rules added.
            if (customRestrictions != null && customRestrictions.Count() > 0 && customRestrictions.ContainsKey(baseType))
            {
                foreach (var criterion in customRestrictions[baseType])
                {
                    var REportRules = convertCriterionToReportRule(criterion, baseType.Name);
                    // One criterion yielding no rules fails the whole set; rules from earlier
                    // criteria stay in the caller's list, but processAggregationFrameWork returns
                    // without caching.
                    if (REportRules.Count() == 0) return false;
                    resultReportRules.AddRange(REportRules);
                }
            }

            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return false;
    }

    private static ReportRule getReportRuleFromNotExpression(NotExpression notExpression, string className)
    {
        try
        {
            var bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                               BindingFlags.Public | BindingFlags.NonPublic;
            // The negated criterion is read from NotExpression's private field.
            var innerCriterion =
                (ICriterion)notExpression.GetType().GetField("_criterion", bindingFlags).GetValue(notExpression);
            var reportRule = gerReportRuleFromICriterion(innerCriterion, className);
            if (reportRule == null) return null;
            // Only conditions with a negated counterpart are inverted; e.g. NOT (Status = "A")
            // becomes Status NotEqual "A", and NOT applied to a LIKE rule becomes NotContains.
            switch (reportRule.condition)
            {
                case (int)ComparisonOperator.Equal: return new ReportRule
                {
                    id = reportRule.id,
                    propertyName = reportRule.propertyName,
                    condition = (int)ComparisonOperator.NotEqual,
                    value = reportRule.value
                };
                case (int)ComparisonOperator.Like: return new ReportRule
                {
                    id = reportRule.id,
                    propertyName = reportRule.propertyName,
                    condition = (int)ComparisonOperator.NotContains,
                    value = reportRule.value
                };
                case (int)ComparisonOperator.ContainsInSensitive: return new ReportRule
                {
                    id = reportRule.id,
                    propertyName = reportRule.propertyName,
                    condition = (int)ComparisonOperator.NotContainsInSensitive,
                    value = reportRule.value
                };
                case (int)ComparisonOperator.EqualInSensitive: return new ReportRule
                {
                    id = reportRule.id,
                    propertyName = reportRule.propertyName,
                    condition = (int)ComparisonOperator.NotEqualInSensitive,
                    value = reportRule.value
                };
                case (int)ComparisonOperator.IN: return new ReportRule
                {
                    id = reportRule.id,
                    propertyName = reportRule.propertyName,
                    condition = (int)ComparisonOperator.IN,
                    value = reportRule.value
                };
                // Null here also fails the whole restriction set upstream, since an empty rule
                // list ends processing.
                default: return null; //No invert is allowed for these columns
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return null;
    }
    private static ReportRule getReportRuleFromSimpleExpression(SimpleExpression simpleExpression, string className)
    {
        var bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                           BindingFlags.Public | BindingFlags.NonPublic;
        // Value is converted with ToString; a null value throws, and gerReportRuleFromICriterion
        // turns that into a null rule.
        var propertyName = simpleExpression.PropertyName;
        var propertyValue = simpleExpression.Value.ToString();
        // The operator text is normalised by removing spaces and lower-casing, e.g. " > " becomes
        // ">" and " like " becomes "like".
        var opertorName = simpleExpression.GetType().GetProperty("Op", bindingFlags).GetValue(simpleExpression)
            .ToString().Replace(" ", "").ToLower();
        switch (opertorName)
        {
            case "=":
                return new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    propertyName = propertyName,
                    condition = (int)ComparisonOperator.Equal,
                    value = propertyValue
                };
            case ">":
                return new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    propertyName = propertyName,
                    condition = (int)ComparisonOperator.GreaterThan,
                    value = propertyValue
                };
            case "<":
                return new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    propertyName = propertyName,
                    condition = (int)ComparisonOperator.LessThan,
                    value = propertyValue
                };
            case "<=":
                return new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    propertyName = propertyName,
                    condition = (int)ComparisonOperator.LessThanEqual,
                    value = propertyValue
                };
            case ">=":
                return new ReportRule
                {
                    id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                    propertyName = propertyName,
                    condition = (int)ComparisonOperator.GreaterThanEqual,
                    value = propertyValue
                };
            // The pattern's '%' wildcards decide the rule and are kept in the value: "%abc%" gives
            // Like, "%abc" EndsWith, "abc%" StartsWith, and a pattern with no '%' gives null.
            case "like":
                var patterNValue = propertyValue.ToString();
                if (patterNValue.StartsWith("%") && patterNValue.EndsWith("%"))
                    return new ReportRule
                    {
                        id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                        propertyName = propertyName,
                        condition = (int)ComparisonOperator.Like,
                        value = patterNValue
                    };
                else if (patterNValue.StartsWith("%"))
                    return new ReportRule
                    {
                        id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                        propertyName = propertyName,
                        condition = (int)ComparisonOperator.EndsWith,
                        value = patterNValue
                    };
                else if (patterNValue.EndsWith("%"))
                    return new ReportRule
                    {
                        id = AttributesCache.GetAttributeInfo(className, propertyName).attributeId,
                        propertyName = propertyName,
                        condition = (int)ComparisonOperator.StartsWith,
                        value = patterNValue
                    };
                else return null;
            // Other operators are logged and dropped, which makes the restriction set fail.
            default:
                Log.Error("Unhandled Restriction in simple restriciton  ");
                return null;
        }
    }
}

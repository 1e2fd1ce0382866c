/*
 * Decides whether a column requested against a base table or view can be answered from a periodic
 * aggregation table, and which column and aggregation to use there. getALternativeColumn
 * dispatches on isView to the view path or the table path. Both paths look up summary columns in
 * the provider's base-to-aggregation map and accept a column only when checkAggregation finds the
 * requested aggregation compatible; "*" is answered by summing a row-count column. Each column
 * accepted through the summary-column map narrows eligibleGroupsIds, the per-instance set of
 * aggregation groups that still fit every accepted column, by intersection. checkIntegrity
 * requires each key to end with exactly one group, getFiltersShouldBePresent returns the filters
 * recorded for that group, and getFilersToBeAdded pins the period column and adds a retention
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;

using NHibernate.Criterion;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.AggregationFrameWork
{
    public class PeriodicAggregationSourceMapper : AbstractSourceMapper
    {
        /// <summary>
        /// Value that getFilersToBeAdded requires the period column to equal.
        /// </summary>
        public const int DEFAULT_PERIOD = 2;

        /// <summary>
        /// Keyed by the provider's base-plus-aggregation class key, then by base column name, then
        /// by "summaryColumn:aggregation" entries whose value lists the group ids holding that
        /// summary column. It starts as the provider's own reference and is reassigned from
        /// getMappingCache on each non-"*" lookup, so every instance shares it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> baseToAggregationColumnNamesWithGroupIds = PeriodicAggregationSourceMapperProvider.baseToAggregationColumnNamesWithGroupIds;

        /// <summary>
        /// Maps a base table name to the names of its aggregation tables; the view path reads it
        /// through getAggregationTables to keep only view tables that aggregate the column's base
        /// table.
        /// </summary>
        public static Dictionary<string, HashSet<string>> aggregationTablesName = PeriodicAggregationSourceMapperProvider.aggregationTablesName;


        /// <summary>
        /// Key, then group id, to the filters recorded for that group; read by
        /// getFiltersShouldBePresent.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<Filter>>> filtersUsedDuringAggregation = PeriodicAggregationSourceMapperProvider.filtersUsedDuringAggregation;

        /// <summary>
        /// Maps a "source:target" key to the column whose sum gives the row count, used to answer
        /// "*".
        /// </summary>
        public static Dictionary<string, string> rowIntEligibleColumns = PeriodicAggregationSourceMapperProvider.rowInt64EligibleColumns;

        /// <summary>
        /// Per key, the group ids still compatible with every column accepted so far: the first
        /// match seeds it and later matches intersect it, so groups [1,2,3] and then [2,5] leave
        /// [2].
        /// </summary>
        private Dictionary<string, List<int>> eligibleGroupsIds = new Dictionary<string, List<int>>();

        /// <summary>
        /// Keyed by the lowercase name of the summary column's aggregation type, such as "group" or
        /// "count", then by the requested type, giving the type to apply to the summary column.
        /// Static and shared, and changed through addAggregationAlternatives and
        /// removeAggregationAlternatives.
        /// </summary>
        public static Dictionary<string, Dictionary<AggregationType, AggregationType>> aggregationAlernatives = new Dictionary<string, Dictionary<AggregationType, AggregationType>>();

        private static object lockObject = new object();
        /// <summary>
        /// Fixed in the constructor from DBService.checkIsView and used only to choose the view or
        /// table path.
        /// </summary>
        private bool isView { get; set; }

        /// <summary>
        /// Seeds the alternatives: a group column serves CountDistinct, Group, Filter and SqlFunc
        /// unchanged, and a count column serves a requested Count as Sum.
        /// </summary>
        static PeriodicAggregationSourceMapper()
        {
            aggregationAlernatives["group"] = new Dictionary<AggregationType, AggregationType>() { { AggregationType.CountDistinct, AggregationType.CountDistinct }, { AggregationType.Group, AggregationType.Group }, { AggregationType.Filter, AggregationType.Filter }, { AggregationType.SqlFunc, AggregationType.SqlFunc } };
            aggregationAlernatives["count"] = new Dictionary<AggregationType, AggregationType>() { { AggregationType.Count, AggregationType.Sum } };
            aggregationAlernatives["scope"] = new Dictionary<AggregationType, AggregationType>() { { AggregationType.CountDistinct, AggregationType.CountDistinct }, { AggregationType.Group, AggregationType.Group }, { AggregationType.Filter, AggregationType.Filter } };

        }

        public PeriodicAggregationSourceMapper(Type sourceType, Type targetType) : base(sourceType, targetType) { this.isView = DBService.checkIsView(sourceType); }

        /// <summary>
        /// Example: "rowcount" converts to Count, the "count" entry maps a requested Count to Sum,
        /// so the result is true with Sum. "sum" against a requested Sum finds no "sum" entry in
        /// the seeded table and passes the equality test with Sum; against a requested Avg it
        /// returns false with the out value left at Sum, so callers must ignore the out value on
        /// false.
        /// </summary>
        public bool checkAggregation(string aggregation, AggregationType aggregationType, out AggregationType alternativeAggregationType)
        {
            alternativeAggregationType = AggregationType.None;
            try
            {


                // A null aggregation throws in ToLower before this assignment; the exception is
                // logged and false is returned with the out value still None.
                alternativeAggregationType = convertToAggregationType(aggregation);
                // The enum name is lowercased, so Group is looked up as "group", matching the
                // lowercase keys in aggregationAlernatives.
                if (aggregationAlernatives.ContainsKey(alternativeAggregationType.ToString().ToLower()) && aggregationAlernatives[alternativeAggregationType.ToString().ToLower()].ContainsKey(aggregationType))
                {
                    alternativeAggregationType = aggregationAlernatives[alternativeAggregationType.ToString().ToLower()][aggregationType];
                    return true;
                }
                else if (alternativeAggregationType == aggregationType)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Matching is case-insensitive. "groupby", "group", "date" and "scope" all give Group, and
        /// "count", "rowcount" and "rowcountint64" all give Count; any unlisted string gives None.
        /// </summary>
        public AggregationType convertToAggregationType(string aggregation)
        {
            aggregation = aggregation.ToLower();
            switch (aggregation)
            {
                case "sum":
                    return AggregationType.Sum;
                case "avg":
                    return AggregationType.Avg;
                case "max":
                    return AggregationType.Max;
                case "min":
                    return AggregationType.Min;
                case "count":
                    return AggregationType.Count;
                case "countdistinct":
                    return AggregationType.CountDistinct;
                case "groupby":
                    return AggregationType.Group;
                case "group":
                    return AggregationType.Group;
                case "rowcount":
                    return AggregationType.Count;
                case "rowcountint64":
                    return AggregationType.Count;
                case "date":
                    return AggregationType.Group;
                case "scope":
                    return AggregationType.Group;
            }
            return AggregationType.None;
        }

        /// <summary>
        /// True only when every key has exactly one group id left, and also when no key has been
        /// recorded yet; a key with zero or several ids gives false.
        /// </summary>
        public bool checkGroupIsFinalized()
        {
            try
            {
                foreach (List<int> x in this.eligibleGroupsIds.Values)
                {
                    if (x.Count != 1) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Tries three routes in order: a view alias for the column's own base table, an alias
        /// keyed by table name plus column name, and then summary columns in aggregation tables
        /// that belong to the target view. It returns null when nothing matches, and also on any
        /// exception, including KeyNotFoundException from the metadata indexers.
        /// </summary>
        public IAlterntiveColumn? getAlterntiveColumnForView(IAlternativeColumnInput alternativeColumnInput)
        {
            try
            {
                if (alternativeColumnInput.getColumnName() != "*")
                {
                    // This reassigns the shared static map, so a subclass overriding
                    // getMappingCache changes it for every instance.
                    baseToAggregationColumnNamesWithGroupIds = getMappingCache();
                    string sourceColumnName = "";
                    Attributes? attribute = getEquivalentAttribute(alternativeColumnInput.getColumnName(), sourceType);
                    if (attribute != null)
                    {
                        Type attributeClassType = ReportConfigCache.GetPersistentModelType(AttributesCache.GetAttributeObj(attribute.attributeId).persistentModel, true);
                        AlterntiveColumnOutput? cmd = new AlterntiveColumnOutput()
                        {
                            baseClassType = attributeClassType,
                            sourceColumnName = alternativeColumnInput.getColumnName(),
                            alternativeAggregationType = alternativeColumnInput.getAggregationType(),
                            targetColumnName = attribute.attributeName
                        };
                    }
                    // The result is split on ':' into a base table name and a real column name; an
                    // empty result cannot be traced and gives null.
                    string columnNameWithTableName = CommonUtils.GetTableColumnNameFromViewWithTableName(sourceType, alternativeColumnInput.getColumnName());
                    if (columnNameWithTableName.IsNullOrEmpty()) return null;
                    string actualBaseTableName = columnNameWithTableName.Split(':')[0];
                    string realSourceColumnName = columnNameWithTableName.Split(':')[1];
                    Type sourceClassType = ReportConfigCache.GetPersistentModelType(actualBaseTableName, true);
                    Type targetClassType = targetType;
                    string tableColumnName = "";
                    string targetTableName = PersistentManager.NHibernatePersistentManager.GetTableName(targetType).ToLower();

                    // Target view aliases: a snake-case column name maps to a list whose [0] is a
                    // table name and [1] a real column name. The indexer throws when the target
                    // view is not present, which ends in the catch.
                    Dictionary<string, List<string>> viewToRealColumnNames = MetadataCollector.viewsAliasColumnNamesWithTableNameAndRealColumnName[PersistentManager.NHibernatePersistentManager.GetTableName(targetType).ToLower()];
                    string sourceTableName = PersistentManager.NHibernatePersistentManager.GetTableName(sourceClassType).ToLower();

                    string sourceColumnNameInSnake = LocalUtil.GetActualColumnName(sourceClassType.FullName, realSourceColumnName);
                    // First route: the view exposes this column from the same base table, so it is
                    // read from the view with the unchanged aggregation, and no group ids are
                    // recorded.
                    if (viewToRealColumnNames.ContainsKey(sourceColumnNameInSnake) && viewToRealColumnNames[sourceColumnNameInSnake][0].Equals(sourceTableName))
                    {
                        sourceColumnName = viewToRealColumnNames[sourceColumnNameInSnake][1];
                        string? targetColumnName1 = CommonUtils.getFieldNameFromColumnName(sourceColumnName, targetClassType);
                        if (targetColumnName1 == null) return null;
                        return new AlterntiveColumnOutput() { baseClassType = sourceClassType, targetColumnName = targetColumnName1, alternativeAggregationType = alternativeColumnInput.getAggregationType() };
                    }

                    // Second route: aliases are keyed by the table name followed directly by the
                    // column name, so table "t" and column "c_1" give "tc_1".
                    string sourceColumnNameInSnakeAliasName = sourceTableName + sourceColumnNameInSnake;
                    if (MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName.ContainsKey(targetTableName))
                    {
                        if (MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName[targetTableName].ContainsKey(sourceColumnNameInSnakeAliasName))
                        {
                            sourceColumnName = MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName[targetTableName][sourceColumnNameInSnakeAliasName];
                            string? targetColumnName = CommonUtils.getFieldNameFromColumnName(sourceColumnName, targetClassType);
                            if (targetColumnName == null) return null;
                            return new AlterntiveColumnOutput() { baseClassType = sourceClassType, targetColumnName = targetColumnName, alternativeAggregationType = alternativeColumnInput.getAggregationType() };
                        }
                    }
                    // Third route: only target view tables that are aggregation tables of the
                    // column's base table are searched.
                    List<string> viewsTableNames = MetadataCollector.viewNameToTablesName[targetType.FullName].Where(x => getAggregationTables()[actualBaseTableName].Contains(x)).ToList();
                    foreach (string? aggregationClassName in viewsTableNames)
                    {
                        Type aggregationClassType = ReportConfigCache.GetPersistentModelType(aggregationClassName, true);
                        string aggregationTableName = PersistentManager.NHibernatePersistentManager.GetTableName(aggregationClassType).ToLower();
                        // This key indexes both baseToAggregationColumnNamesWithGroupIds and
                        // eligibleGroupsIds on this path; the indexer below throws if the pair has
                        // no mapping.
                        string tempAggregationColumnKey = PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceClassType, aggregationClassType);
                        string viewTableName = PersistentManager.NHibernatePersistentManager.GetTableName(targetType).ToLower();
                        IAlterntiveColumn? alterntiveColumn = null;
                        AggregationType alternativeAggregationType = AggregationType.None;
                        if (baseToAggregationColumnNamesWithGroupIds[tempAggregationColumnKey].ContainsKey(realSourceColumnName))
                        {
                            Dictionary<string, List<int>> aggregationColumns = baseToAggregationColumnNamesWithGroupIds[tempAggregationColumnKey][realSourceColumnName];
                            // Summary column entries are examined in turn until one matches with a
                            // non-empty set of group ids.
                            List<int> restrictedGroupsIds = new List<int>();
                            // Summary column entries are examined in turn until one matches with
                            // a non-empty set of group ids.
                            foreach (KeyValuePair<string, List<int>> pair in aggregationColumns)
                            {
                                sourceColumnName = pair.Key;
                                // Each entry key is "summaryColumn:aggregation": [1] goes to
                                // checkAggregation and [0] is the summary column.
                                tableColumnName = sourceColumnName.Split(':')[1];
                                sourceColumnName = sourceColumnName.Split(':')[0];
                                // The name goes to camel case and back to underscore form, so it
                                // can be looked up among the underscore keys of
                                // viewToRealColumnNames.
                                sourceColumnName = sourceColumnName.UnderscoreToCamelCase().CamelCaseToUnderscroreCase();
                                // First match: an attribute of the aggregation class that has an
                                // equivalent target attribute; the output names that target
                                // attribute.
                                Attributes? targetColumn = getEquivalentAttribute(pair.Key.Split(':')[0], aggregationClassType);
                                if (targetColumn != null && checkAggregation(tableColumnName, alternativeColumnInput.getAggregationType(), out alternativeAggregationType))
                                {
                                    // The first column accepted for a key seeds the group set with
                                    // its own groups, so the intersection on the next line keeps
                                    // all of them.
                                    if (eligibleGroupsIds.NotContainsKey(tempAggregationColumnKey)) eligibleGroupsIds[tempAggregationColumnKey] = pair.Value;
                                    restrictedGroupsIds = pair.Value.Where(x => eligibleGroupsIds[tempAggregationColumnKey].Contains(x)).ToList();
                                    alterntiveColumn = new AlterntiveColumnOutput() { alternativeAggregationType = alternativeAggregationType, baseClassType = aggregationClassType, sourceAggregationType = alternativeColumnInput.getAggregationType(), sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = targetColumn.attributeName };
                                }
                                else if (viewToRealColumnNames.ContainsKey(sourceColumnName) && viewToRealColumnNames[sourceColumnName][0].Equals(aggregationTableName) && CommonUtils.getFieldNameFromColumnName(viewToRealColumnNames[sourceColumnName][1], targetClassType) != null && checkAggregation(tableColumnName, alternativeColumnInput.getAggregationType(), out alternativeAggregationType))
                                {
                                    // Second match: the view exposes the summary column from this
                                    // aggregation table under an alias that the target type maps
                                    // to a field.
                                    sourceColumnName = CommonUtils.getFieldNameFromColumnName(viewToRealColumnNames[sourceColumnName][1], targetClassType);
                                    if (eligibleGroupsIds.NotContainsKey(tempAggregationColumnKey)) eligibleGroupsIds[tempAggregationColumnKey] = pair.Value;
                                    restrictedGroupsIds = pair.Value.Where(x => eligibleGroupsIds[tempAggregationColumnKey].Contains(x)).ToList();
                                    alterntiveColumn = new AlterntiveColumnOutput() { alternativeAggregationType = alternativeAggregationType, baseClassType = aggregationClassType, sourceAggregationType = alternativeColumnInput.getAggregationType(), sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = sourceColumnName };
                                }
                                else if (MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName.ContainsKey(viewTableName))
                                {
                                    // Third match: an alias keyed by the aggregation class name
                                    // followed by the summary column name.
                                    string columnNameWithTableName1 = aggregationClassName + sourceColumnName;
                                    if (MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName[viewTableName].ContainsKey(columnNameWithTableName1) && CommonUtils.getFieldNameFromColumnName(MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName[viewTableName][columnNameWithTableName1], targetClassType) != null && checkAggregation(tableColumnName, alternativeColumnInput.getAggregationType(), out alternativeAggregationType))
                                    {
                                        sourceColumnName = CommonUtils.getFieldNameFromColumnName(MetadataCollector.viewRealColumnNamesWithTheirAliasColumnName[viewTableName][columnNameWithTableName1], targetClassType);
                                        if (eligibleGroupsIds.NotContainsKey(tempAggregationColumnKey)) eligibleGroupsIds[tempAggregationColumnKey] = pair.Value;
                                        restrictedGroupsIds = pair.Value.Where(x => eligibleGroupsIds[tempAggregationColumnKey].Contains(x)).ToList();
                                        alterntiveColumn = new AlterntiveColumnOutput() { alternativeAggregationType = alternativeAggregationType, baseClassType = aggregationClassType, sourceAggregationType = alternativeColumnInput.getAggregationType(), sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = sourceColumnName };
                                    }
                                }
                                // Also reached when none of the three branches matched, so an
                                // unmatched column moves on to the next entry rather than a partial result.
                                if (restrictedGroupsIds.Count == 0)
                                {
                                    continue;
                                }
                                // The narrowed set is stored only on success, so an entry whose
                                // groups share none with the current set leaves it unchanged.
                                eligibleGroupsIds[tempAggregationColumnKey] = restrictedGroupsIds;
                                return alterntiveColumn;
                            }
                        }
                    }

                }
                else
                {
                    // For "*", every pair of a target view table and a source view table is
                    // checked. A second hit makes the choice ambiguous and gives null, and exactly
                    // one hit gives Sum over that row-count column.
                    HashSet<string> targetTables = MetadataCollector.viewNameToTablesName[targetType.FullName];
                    HashSet<string> sourceTables = MetadataCollector.viewNameToTablesName[sourceType.FullName];
                    string found = "";
                    foreach (string? targetTable in targetTables)
                    {
                        foreach (string? sourceTable in sourceTables)
                        {
                            if (rowIntEligibleColumns.ContainsKey(sourceTable + ":" + targetTable))
                            {
                                if (!found.IsNullOrEmpty()) return null;
                                found = rowIntEligibleColumns[sourceTable + ":" + targetTable];
                            }
                        }
                    }
                    if (!found.IsNullOrEmpty())
                    {
                        return new AlterntiveColumnOutput() { alternativeAggregationType = AggregationType.Sum, baseClassType = sourceType, sourceAggregationType = alternativeColumnInput.getAggregationType(), sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = found };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Takes the first summary entry whose aggregation is compatible. If the group intersection
        /// is then empty, the result is null and later entries are not tried.
        /// </summary>
        public IAlterntiveColumn? getAlternativeColumnForTable(IAlternativeColumnInput alternativeColumnInput)
        {
            try
            {
                if (alternativeColumnInput.getColumnName() != "*")
                {
                    baseToAggregationColumnNamesWithGroupIds = getMappingCache();
                    if (baseToAggregationColumnNamesWithGroupIds.ContainsKey(PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceType, targetType)) && baseToAggregationColumnNamesWithGroupIds[PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceType, targetType)].ContainsKey(alternativeColumnInput.getColumnName()))
                    {
                        Dictionary<string, List<int>> aggregationColumns = baseToAggregationColumnNamesWithGroupIds[PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceType, targetType)][alternativeColumnInput.getColumnName()];
                        foreach (KeyValuePair<string, List<int>> pair in aggregationColumns)
                        {
                            string sourceColumnName = pair.Key;
                            string tableColumnName = sourceColumnName.Split(':')[1];
                            AggregationType sourceAggregationType = alternativeColumnInput.getAggregationType();
                            // On this path group ids are keyed by the two simple type names joined
                            // by ':'.
                            string key = sourceType.Name + ":" + targetType.Name;
                            sourceColumnName = sourceColumnName.Split(':')[0];
                            if (checkAggregation(tableColumnName, sourceAggregationType, out AggregationType alternativeAggregationType))
                            {
                                if (eligibleGroupsIds.NotContainsKey(key)) eligibleGroupsIds[key] = pair.Value;
                                // Unlike the view path, the narrowed set is stored even when
                                // empty, which makes checkGroupIsFinalized return false
                                // afterwards.
                                eligibleGroupsIds[key] = pair.Value.Where(x => eligibleGroupsIds[key].Contains(x)).ToList();
                                if (eligibleGroupsIds[key].Count == 0) return null;
                                return new AlterntiveColumnOutput() { alternativeAggregationType = alternativeAggregationType, sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = sourceColumnName };
                            }
                        }
                    }
                }
                else
                {


                    // "*" is answered by summing the row-count column recorded for this
                    // source-target pair; no group ids are recorded.
                    if (rowIntEligibleColumns.ContainsKey(PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceType, targetType)))
                    {
                        return new AlterntiveColumnOutput() { alternativeAggregationType = AggregationType.Sum, baseClassType = sourceType, sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = rowIntEligibleColumns[PeriodicAggregationSourceMapperProvider.getKeyFromBaseAndAggregationClassType(sourceType, targetType)] };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Finds the attribute of columnName on entityType, then returns the target type's
        /// attribute with the same attribute id. The result is null when the column has no
        /// attribute or the target lacks that id.
        /// </summary>
        public Attributes? getEquivalentAttribute(string columnName, Type entityType)
        {
            Attributes? attribute = AttributesCache.GetAttributeInfo(entityType.FullName, columnName, false);
            if (attribute != null && AttributesCache.GetAttributesesByIdMap(targetType.FullName).ContainsKey(attribute.attributeId))
            {
                return AttributesCache.GetAttributesesByIdMap(targetType.FullName)[attribute.attributeId];
            }
            return null;
        }

        /// <summary>
        /// Both the view and table paths call this before each non-"*" lookup, so an override
        /// replaces the map they read.
        /// </summary>
        public virtual Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> getMappingCache()
        {
            return PeriodicAggregationSourceMapperProvider.baseToAggregationColumnNamesWithGroupIds;
        }

        public virtual Dictionary<string, HashSet<string>> getAggregationTables()
        {
            return PeriodicAggregationSourceMapperProvider.aggregationTablesName;
        }

        /// <summary>
        /// Short-circuits: haveDataForTenant runs only when every key has exactly one group left.
        /// </summary>
        public override bool checkIntegrity()
        {
            return checkGroupIsFinalized() && haveDataForTenant();
        }

        public override IAlterntiveColumn? getALternativeColumn(IAlternativeColumnInput alternaiveColumnInput)
        {
            if (isView)
            {
                return getAlterntiveColumnForView(alternaiveColumnInput);
            }
            else
            {
                return getAlternativeColumnForTable(alternaiveColumnInput);
            }
        }

        /// <summary>
        /// For each target attribute, the original attribute is found by id together with its
        /// persistent model type. When the provider's periodCache names this attribute for that
        /// type, the filter attributeName = DEFAULT_PERIOD (2) is added. A failure for one
        /// attribute is logged and that attribute is skipped.
        /// </summary>
        public override List<ICriterion> getFilersToBeAdded()
        {
            List<ICriterion> filters = new List<ICriterion>();
            Dictionary<string, Attributes> keyIsAttributeName = AttributesCache.GetAttributesesByNameMap(targetType.FullName);
            foreach (KeyValuePair<string, Attributes> pair in keyIsAttributeName)
            {
                try
                {
                    Attributes attribute = AttributesCache.GetAttributesesIdMap()[pair.Value.attributeId];
                    Type classType = ReportConfigCache.GetPersistentModelType(attribute.persistentModel, true);
                    if (PeriodicAggregationSourceMapperProvider.periodCache.ContainsKey(classType.FullName) && PeriodicAggregationSourceMapperProvider.periodCache[classType.FullName].Equals(pair.Value.attributeName))
                    {
                        filters.Add(Restrictions.Eq(pair.Value.attributeName, DEFAULT_PERIOD));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            // The retention filter comes from the base class and is added only when non-null.
            ICriterion? retentionPeriodFilter = getRetentionFilter();
            if (retentionPeriodFilter != null) filters.Add(retentionPeriodFilter);
            return filters;

        }

        /// <summary>
        /// This mapper never asks for filters to be removed.
        /// </summary>
        public override List<ICriterion> getFilersTobeRemoved()
        {
            return new List<ICriterion>();
        }

        /// <summary>
        /// Uses the first group id of each key, which is its only one once checkIntegrity has
        /// passed. An empty list throws ArgumentOutOfRangeException here, and it is not caught.
        /// </summary>
        public override List<ICriterion> getFiltersShouldBePresent()
        {
            List<string> classesNames = eligibleGroupsIds.Keys.ToList();
            List<ICriterion> filters = new List<ICriterion>();
            foreach (string? className in classesNames)
            {
                int groupId = eligibleGroupsIds[className][0];
                // One specific key contributes no filters. Other keys add the filters recorded for
                // their group; a key or group with no record adds nothing.
                if (className.Equals("Zalmevan.Office365.Operations.Activity.Schema.AuditRecord:Zalmevan.Office365.Operations.Activity.Schema.AggregatedAuditOperationOfUser", StringComparison.OrdinalIgnoreCase) || className.Equals("Zalmevan.Office365.Operations.Activity.Schema.AuditRecord:Zalmevan.Office365.Operations.Activity.Schema.AggregatedAuditOperationOfUser", StringComparison.OrdinalIgnoreCase))
                {

                }
                else if (filtersUsedDuringAggregation.ContainsKey(className) && filtersUsedDuringAggregation[className].ContainsKey(groupId))
                {
                    filters.AddRange(filtersUsedDuringAggregation[className][groupId]);
                }
            }
            return filters;
        }

        /// <summary>
        /// The key must be the lowercase type name that checkAggregation looks up, such as "count".
        /// Dictionary.Add throws ArgumentException when sourceAggregationType is already mapped
        /// under the key.
        /// </summary>
        public static void addAggregationAlternatives(string key, AggregationType sourceAggregationType, AggregationType alternativeAggregationType)
        {
            if (aggregationAlernatives.NotContainsKey(key)) aggregationAlernatives[key] = new Dictionary<AggregationType, AggregationType>();
            aggregationAlernatives[key].Add(sourceAggregationType, alternativeAggregationType);
        }

        /// <summary>
        /// With no type given, every alternative for the key is removed; otherwise only that one
        /// entry is removed. Missing entries are ignored.
        /// </summary>
        public static void removeAggregationAlternatives(string key, AggregationType? sourceAggregationType = null)
        {
            if (sourceAggregationType == null)
            {
                if (aggregationAlernatives.ContainsKey(key)) aggregationAlernatives.Remove(key);
            }
            else
            {
                if (aggregationAlernatives.ContainsKey(key) && aggregationAlernatives[key].ContainsKey(sourceAggregationType.Value)) aggregationAlernatives[key].Remove(sourceAggregationType.Value);
            }
        }
    }
}

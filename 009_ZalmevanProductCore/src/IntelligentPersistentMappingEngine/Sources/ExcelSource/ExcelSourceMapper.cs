/*
 * Decides whether a query on a source persistent type can be answered from one target type, using
 * the static caches that ExcelSourceMapperProvider fills under a "source:target" type-name key.
 * Each requested column goes through getALternativeColumn. It uses checkAggregation to find a
 * target column whose configured aggregation fits, and narrows eligibleGroupsIds to the
 * configuration groups that can map every column seen so far. checkIntegrity then drops groups
 * whose required filters are not all in filtersUsedInQuery, and accepts the mapper only when
 * exactly one group is left. The filter getters read the caches for that group, taken as the first
 * entry of eligibleGroupsIds.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource
{
    public class ExcelSourceMapper : AbstractSourceMapper
    {

        /// <summary>
        /// Keyed by the lowercased aggregation text stored after the colon in a column-map key.
        /// Each inner map sends the aggregation type the query asks for to the type to apply on the
        /// target column. Under "count" and "rowintcount", a requested Count becomes Sum over the
        /// target column. Under "group" and "scope", the listed types pass unchanged. The map is
        /// shared by all instances and filled once by the static constructor.
        /// </summary>
        public static Dictionary<string, Dictionary<AggregationType, AggregationType>> aggregationAlernatives = new Dictionary<string, Dictionary<AggregationType, AggregationType>>();

        /// <summary>
        /// Filters of the incoming query. checkFiltersUsedInGroups compares them by Contains, so
        /// they must be set before checkIntegrity runs.
        /// </summary>
        public List<Filter> filtersUsedInQuery = new List<Filter>();

        /// <summary>
        /// Group ids that can still serve every column mapped so far. The field is null until
        /// getALternativeColumn first finds a match, and after that it is only narrowed. The filter
        /// getters read its first entry.
        /// </summary>
        public List<int> eligibleGroupsIds;

        static ExcelSourceMapper()
        {
            aggregationAlernatives["group"] = new Dictionary<AggregationType, AggregationType>
            {
                {AggregationType.CountDistinct, AggregationType.CountDistinct},
                {AggregationType.Group, AggregationType.Group},
                {AggregationType.Filter, AggregationType.Filter},
                {AggregationType.SqlFunc, AggregationType.SqlFunc }

            };
 
            aggregationAlernatives["count"] = new Dictionary<AggregationType, AggregationType>
            {
                {AggregationType.Count, AggregationType.Sum}
            };
            aggregationAlernatives["scope"] = new Dictionary<AggregationType, AggregationType>
            {
                {AggregationType.CountDistinct, AggregationType.CountDistinct},
                {AggregationType.Group, AggregationType.Group},
                {AggregationType.Filter, AggregationType.Filter},
            };

            aggregationAlernatives["rowintcount"] = new Dictionary<AggregationType, AggregationType>
            {
                {AggregationType.Count, AggregationType.Sum}
            };
        }

        public ExcelSourceMapper(Type sourceClass, Type targetClass) : base(sourceClass, targetClass)
        {
        }

        /// <summary>
        /// Virtual so a subclass can supply other caches than the provider's static ones.
        /// </summary>
        public virtual Dictionary<string, Dictionary<int, List<ICriterion>>> getFilterCache()
        {
            return ExcelSourceMapperProvider.filtersShouldBePresent;
        }

        public virtual Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> getSourceToTargetPairs()
        {
            return ExcelSourceMapperProvider.sourceToTargerColumnsMap;
        }

        public virtual Dictionary<string, string> getRowIntEligibleColumn()
        {
            return ExcelSourceMapperProvider.rowIntEligibleColumns;
        }


        /// <summary>
        /// Removes from eligibleGroupsIds each group that has required filters for this pair unless
        /// all of them appear in filtersUsedInQuery; groups without entries stay. Cached criteria
        /// are converted to Filter objects on the source type so Contains can compare them. Returns
        /// false whatever happens. Callers use the pruned list instead, and any exception, such as
        /// one from a null eligibleGroupsIds, is swallowed.
        /// </summary>
        public bool checkFiltersUsedInGroups()
        {
            try
            {
                var filterCache = getFilterCache();
                var groupsToBeRemoved = new List<int>();
                foreach (var groupId in eligibleGroupsIds)
                {
                    // Tries the key made of full type names first, then the one made of short
                    // names. The result is null when neither key is cached.
                    string combinationKey = filterCache.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                        filterCache.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;

                    if (!combinationKey.IsNullOrEmpty() && filterCache[combinationKey].ContainsKey(groupId))
                    {
                        var filtersShouldBePresent = CommonUtils.convertICriterionToFilter(filterCache[combinationKey][groupId], sourceType);
                        // Counts the query filters that are among the required ones. For example,
                        // required {A,B} and query {A,C} give 1, not 2, so the group is dropped.
                        if (!(filtersUsedInQuery.Where(x => filtersShouldBePresent.Contains(x)).Count() == filtersShouldBePresent.Count()))
                            groupsToBeRemoved.Add(groupId);
                    }

                }
                // Removal waits until after the loop because a List cannot be changed while it is
                // being enumerated.
                foreach (var groupId in groupsToBeRemoved)
                {
                    eligibleGroupsIds.Remove(groupId);
                }

            }
            catch (Exception ex)
            {

            }
            return false;
        }


        /// <summary>
        /// Tells whether a target column configured with the aggregation text can serve a request
        /// of aggregationType, and outputs the type to use. "all" accepts anything unchanged.
        /// Otherwise the alternatives table is tried, and failing that the converted text must
        /// equal the request. For example, "count" with Count gives true and Sum; "count" with Sum
        /// gives false and leaves the out value at Count.
        /// </summary>
        public bool checkAggregation(string aggregation, AggregationType aggregationType, out AggregationType alternativeAggregationType)
        {
            alternativeAggregationType = AggregationType.None;
            try
            {
                aggregation = aggregation.ToLower();
                alternativeAggregationType = convertToAggregationType(aggregation);
                if (alternativeAggregationType == AggregationType.All)
                {
                    alternativeAggregationType = aggregationType;
                    return true;
                }
                else if (aggregationAlernatives.ContainsKey(aggregation) && aggregationAlernatives[aggregation].ContainsKey(aggregationType))
                {
                    alternativeAggregationType = aggregationAlernatives[aggregation][aggregationType];
                    return true;
                }
                else if (alternativeAggregationType == aggregationType)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Unknown text, such as "scope", gives None. "rowintcount" gives Count, as "count" does.
        /// </summary>
        public AggregationType convertToAggregationType(string aggregation)
        {
            aggregation = aggregation.ToLower();
            switch (aggregation)
            {
                case "group": return AggregationType.Group;
                case "count": return AggregationType.Count;
                case "countdistinct": return AggregationType.CountDistinct;
                case "sum": return AggregationType.Sum;
                case "avg": return AggregationType.Avg;
                case "max": return AggregationType.Max;
                case "min": return AggregationType.Min;
                case "rowintcount": return AggregationType.Count;
                case "all": return AggregationType.All;
            }
            return AggregationType.None;
        }

        /// <summary>
        /// Filter pruning runs first so the single-group test sees only groups whose required
        /// filters are in the query. A null list, an empty list or more than one group fails.
        /// </summary>
        public override bool checkIntegrity()
        {
            checkFiltersUsedInGroups();
            return eligibleGroupsIds != null && eligibleGroupsIds.Count == 1 && haveDataForTenant();
        }

        /// <summary>
        /// For a named column, returns the first "target:aggregation" entry that checkAggregation
        /// accepts, after intersecting eligibleGroupsIds with that entry's groups. An empty
        /// intersection returns null and leaves the list empty, so no later column can match. The
        /// "*" column is served by summing the pair's RowIntCount target column, and the groups are
        /// left as they are. On no match or on any exception, the result is null.
        /// </summary>
        public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternativeColumnInput)
        {
            try
            {
                if (alternativeColumnInput.getColumnName() != "*")
                {
                    var sourceToTargetPairs = getSourceToTargetPairs();
                    string combinationKey = sourceToTargetPairs.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                        sourceToTargetPairs.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
                    if (!combinationKey.IsNullOrEmpty() && sourceToTargetPairs[combinationKey].ContainsKey(alternativeColumnInput.getColumnName()))
                    {
                        var columnsMappingAndGroupIds = sourceToTargetPairs[combinationKey][alternativeColumnInput.getColumnName()];
                        foreach (var eachColumnMappingAndGroupIds in columnsMappingAndGroupIds)
                        {
                            var columnMapping = eachColumnMappingAndGroupIds.Key;
                            // Keys come from ExcelSourceMapperProvider.processExcelConfig. For
                            // example, "Total:Count" gives the target column "Total" and the
                            // aggregation text "Count".
                            var strAggreagationType = columnMapping.Split(':')[1];
                            var fromAggregationType = alternativeColumnInput.getAggregationType();
                            var targetColumnName = columnMapping.Split(':')[0];

                            if (this.checkAggregation(strAggreagationType, fromAggregationType, out AggregationType toAggregationType))
                            {
                                if (this.eligibleGroupsIds == null)
                                    this.eligibleGroupsIds = new List<int>(eachColumnMappingAndGroupIds.Value);
                                // Keeps the entry's groups that are still eligible, in the entry's
                                // order. For example, eligible [1,2,3] and entry groups [2,3,5]
                                // give [2,3].
                                this.eligibleGroupsIds = eachColumnMappingAndGroupIds.Value.Where(x => this.eligibleGroupsIds.Contains(x)).ToList();
                                if (this.eligibleGroupsIds.Count() == 0)
                                    return null;
                                return new AlterntiveColumnOutput() { alternativeAggregationType = toAggregationType, sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = targetColumnName };
                            }
                        }
                    }
                }
                else
                {
                    var rowIntCacheColumns = getRowIntEligibleColumn();
                    string combinationKey = rowIntCacheColumns.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                       rowIntCacheColumns.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
                    // The output also carries the requested aggregation type and the source type.
                    if (!combinationKey.IsNullOrEmpty())
                        return new AlterntiveColumnOutput() { alternativeAggregationType = AggregationType.Sum, sourceColumnName = alternativeColumnInput.getColumnName(), targetColumnName = rowIntCacheColumns[combinationKey], sourceAggregationType = alternativeColumnInput.getAggregationType(), baseClassType = sourceType};
                }

            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// Adds the FilterToBeAdded criteria of the first eligible group, built on the target type,
        /// then the base class's retention filter when there is one. A null or empty
        /// eligibleGroupsIds throws at the index, and an empty list is returned.
        /// </summary>
        public override List<ICriterion> getFilersToBeAdded()
        {
            try
            {
                var toBeAddedFilters = new List<ICriterion>();
                string combinationKey = ExcelSourceMapperProvider.filtersToBeAdded.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                    ExcelSourceMapperProvider.filtersToBeAdded.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
                if (!combinationKey.IsNullOrEmpty() && ExcelSourceMapperProvider.filtersToBeAdded[combinationKey].ContainsKey(this.eligibleGroupsIds[0]))
                    toBeAddedFilters.AddRange(ExcelSourceMapperProvider.filtersToBeAdded[combinationKey][eligibleGroupsIds[0]]);

                var retentionFilter = getRetentionFilter();
                if (retentionFilter != null)
                    toBeAddedFilters.Add(retentionFilter);

                return toBeAddedFilters;
            }
            catch (Exception ex)
            {

            }
            return new List<ICriterion>();

        }


        /// <summary>
        /// Returns the same required-filter list as getFiltersShouldBePresent, with null replaced
        /// by an empty list.
        /// </summary>
        public override List<ICriterion> getFilersTobeRemoved()
        {
            try
            {
                string combinationKey = ExcelSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                ExcelSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
                if (!combinationKey.IsNullOrEmpty() && ExcelSourceMapperProvider.filtersShouldBePresent[combinationKey].ContainsKey(this.eligibleGroupsIds[0]))
                    return ExcelSourceMapperProvider.filtersShouldBePresent[combinationKey][this.eligibleGroupsIds[0]] ?? new List<ICriterion>();
            }
            catch (Exception ex)
            {
            }
            return new List<ICriterion>();
        }

        public override List<ICriterion> getFiltersShouldBePresent()
        {
            try
            {
                string combinationKey = ExcelSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
                    ExcelSourceMapperProvider.filtersShouldBePresent.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
                // Returns the cached list object itself, so a caller that changes it changes the
                // shared static cache.
                if (!combinationKey.IsNullOrEmpty() && ExcelSourceMapperProvider.filtersShouldBePresent[combinationKey].ContainsKey(this.eligibleGroupsIds[0]))
                    return ExcelSourceMapperProvider.filtersShouldBePresent[combinationKey][this.eligibleGroupsIds[0]];
            }
            catch (Exception ex)
            {

            }
            return new List<ICriterion>();

        }


        /// <summary>
        /// True only when a UsageMode row for this pair chose WithAndWithoutProjection; a pair with
        /// no such row gives false. Exceptions here are not caught.
        /// </summary>
        public override bool canUseWithoutProjection()
        {
            string combinationKey = ExcelSourceMapperProvider.canUseWithoutGroupConditionCache.ContainsKey(sourceType.FullName + ":" + targetType.FullName) ? sourceType.FullName + ":" + targetType.FullName :
              ExcelSourceMapperProvider.canUseWithoutGroupConditionCache.ContainsKey(sourceType.Name + ":" + targetType.Name) ? sourceType.Name + ":" + targetType.Name : null;
            if (!combinationKey.IsNullOrEmpty())
                return ExcelSourceMapperProvider.canUseWithoutGroupConditionCache[combinationKey];
            return false;
        }
    }


}

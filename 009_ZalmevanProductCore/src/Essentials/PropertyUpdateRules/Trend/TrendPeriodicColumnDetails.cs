/*
 * Builds trend configurations that say which columns of a rule table are grouped, summed or
 * reduced to a min or max, which column holds the date, and which periods to compute over. Each
 * configuration is registered in PuRulesCache.trendPeriodicColumnDetailsCache, in a list keyed by
 * rule table name. Column attributes arrive one at a time through UpdateSettingsFromIdentifier and
 * UpdateSettingsFromOtherColumns, which fill projectionProperties.
 * UpdateSettingsForMultipleColumns then sets the table, key, periods and key count, and caches
 * this instance plus derived copies for parent tables and same-table combinations. Initialize
 * instead appends configurations saved in the database to the same cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    public class TrendPeriodicColumnDetails
    {
        /**
         * This class creates and collects trend column parameters from one or more attributes and their settings that are 
         * configured under trend.  Later, the details of the trend parameters are utilized for computing and persisting 
         * trend computed data.
         */
        public static Dictionary<String, List<TrendPeriodicColumnDetails>> loadedfromDBTrendConfigs = new Dictionary<string, List<TrendPeriodicColumnDetails>>();

        public virtual string puRuleTableName { get; set; } = null;

        public virtual string tableName { get; set; } = null;

        /// <summary>
        /// Mapped as the persisted identifier, so each saved configuration needs a distinct value;
        /// it is assigned by SetOtherProperties and by both UpdateSettingsFor methods.
        /// </summary>
        public virtual string keyName { get; set; } = null;

        public virtual string dateColumn { get; set; }

        public virtual string periodColumn { get; set; }

        public virtual Dictionary<string, ProjectionType> projectionProperties { get; set; }

        public virtual List<string> scopeColumn { get; set; }
        
        public virtual List<PeriodType> periodTypes { get; set; }

        public virtual DateTime startTime { get; set; }
        
        public virtual string toTableName { get; set; }

        /// <summary>
        /// Counts ScopeCombinations projections; UpdateSettingsForMultipleColumns adds two to that
        /// count for the table's own configuration, while dependent and same-table copies do not.
        /// </summary>
        public virtual int primaryKeysCount { get; set; }

        private Dictionary<String, DateTime> _entityStartTime;

        /// <summary>
        /// The getter replaces a missing dictionary with an empty one, so readers never get null,
        /// even after null is assigned.
        /// </summary>
        public virtual Dictionary<String, DateTime> entityStartTime
        {
            get => _entityStartTime ??= new Dictionary<string, DateTime>();
            set => _entityStartTime = value;
        }

        /// <summary>
        /// An empty dateColumn lets UpdateSettingsFromIdentifier detect a second date column, and
        /// periodColumn falls back to the count column until a units column is seen.
        /// </summary>
        public TrendPeriodicColumnDetails()
        {
            keyName  = null;
            dateColumn = "";
            periodColumn = PuRuleTableCreator.COUNT_COLUMN_NAME;
            projectionProperties = new Dictionary<string, ProjectionType>();
            scopeColumn = new List<string>();
            startTime = new DateTime();
        }

        /// <summary>
        /// Returns the projection keys whose type equals projectionType, in dictionary enumeration
        /// order; the result is empty, never null, when nothing matches.
        /// </summary>
        public virtual List<string> GetSumAttributeName(ProjectionType projectionType)
        {
            List<string> sumColumns = new List<string>();
            foreach (KeyValuePair<string, ProjectionType> projectionProperty in projectionProperties)
            {
                if (projectionProperty.Value == projectionType) 
                {
                    sumColumns.Add(projectionProperty.Key); 
                }
            }

            return sumColumns;
        }

        /// <summary>
        /// Fetches the rows whose puRuleTableName is in the list and appends each one to that
        /// table's cache list, creating the list on first sight. Existing entries are not cleared,
        /// so a second call adds the same rows again. The result is always true.
        /// </summary>
        public static bool Initialize(List<string> puRuleTables)
        {
            IEnumerable<TrendPeriodicColumnDetails> trendPeriodicColumnsDetailsList =
                DBService.FetchDatabaseItems<TrendPeriodicColumnDetails>(Restrictions.In("puRuleTableName",puRuleTables));

            foreach(TrendPeriodicColumnDetails trendConfig in trendPeriodicColumnsDetailsList)
            {
                if (PuRulesCache.trendPeriodicColumnDetailsCache.NotContainsKey(trendConfig.puRuleTableName))
                {
                    PuRulesCache.trendPeriodicColumnDetailsCache[trendConfig.puRuleTableName] = new()
                    {trendConfig};
                }
                else
                {
                    PuRulesCache.trendPeriodicColumnDetailsCache[trendConfig.puRuleTableName].Add(trendConfig);
                }
            }

            return true;
        }

        public virtual void SetOtherProperties(PuRuleTableConfig puRuleTableConfig)
        {
            // Appends every grouping column to the key, e.g. tableName "sales" with projections
            // {region: ScopeCombinations, amount: Sum, store: ScopeCombinations} gives
            // "PuRule-sales-region-store".
            String trendKeyName = "PuRule-"+tableName;
            foreach (KeyValuePair<string, ProjectionType> projectionProperty in projectionProperties)
            {
                if (projectionProperty.Value.Equals(ProjectionType.ScopeCombinations))
                {
                    trendKeyName += "-"+projectionProperty.Key;
                }
            }
            // Without sameTableTrend, keyName keeps whatever value it had; callers overwrite it
            // after this call.
            if (puRuleTableConfig.sameTableTrend) keyName = trendKeyName;

            if (puRuleTableConfig.trendComputedDurationOptions != null)
            {
                // Takes the configured duration units, sorts them by enum order and keeps
                // duplicates.
                var trendPeriodsFromConfig = puRuleTableConfig.trendComputedDurationOptions.Select(item => item.unit).ToList();
                trendPeriodsFromConfig = trendPeriodsFromConfig.OrderBy(period => period).ToList();
                periodTypes = trendPeriodsFromConfig;
            }
            else
            {
                // With no configured durations, trends default to weekly and monthly periods.
                periodTypes = new List<PeriodType>
                {
                    PeriodType.Weeks, PeriodType.Months
                };
            }
        }

        public virtual void UpdateSettingsFromIdentifier(Essentials.Configurations.Attributes.Attributes attribute)
        {
            // The dataType check ignores case; the attribute passed in is modified so that its
            // dataType becomes "datetime-local".
            if (ReportRule.IsDateTimeInput(attribute.inputType) || attribute.dataType.ToLower().Equals("DateTime".ToLower()))
            {
                // A second date column is only logged, and the assignment below still runs, so the
                // last date attribute wins.
                if(!dateColumn.IsNullOrEmpty()) Log.PuruleError("Trend column should contain only one DateTime column supported, but this contains more than one. Upcoming:"+attribute.attributeName+" and existing one:"+dateColumn);
                dateColumn = attribute.attributeName;
                attribute.dataType = "datetime-local";
            }
            else if (attribute.attributeName == PuRuleTableCreator.UNITS_COLUMN_NAME)
            {
                // The units column replaces the default count column as the period column.
                periodColumn = attribute.attributeName;
            }
            else if (attribute.attributeName == PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME)
            {
                // The number-of-units, scope-combinations and unique-id columns are skipped and
                // never become projections.
                return;
            }
            else if (attribute.attributeName == PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME || 
                     attribute.attributeName == PuRuleTableCreator.UNIQUE_ID)
            {
                return;
            }
            else
            {
                // Any other identifier becomes a grouping column; Dictionary.Add throws if the
                // same attribute name arrives twice.
                projectionProperties.Add(attribute.attributeName, ProjectionType.ScopeCombinations); 
            }
        }

        public virtual void UpdateSettingsFromOtherColumns(Essentials.Configurations.Attributes.Attributes attribute,
            PuRuleTableAttributes puRuleAttributes)
        {
            // Sum is chosen when the source is the common count column (identifier compared
            // case-insensitively, attribute name exactly) or when the aggregation is Sum.
            if ((puRuleAttributes.mappedSourceDataModelIdentifier.Equals(PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, StringComparison.OrdinalIgnoreCase) &&
                  puRuleAttributes.sourceAttributeName.Equals(PuRuleTableCreator.COUNT_COLUMN_NAME)) || puRuleAttributes.aggregation.Equals(AggregationOperation.Sum))
            {
                projectionProperties.Add(attribute.attributeName, ProjectionType.Sum);
            }
            else
            {
                // Same is treated as Min; aggregations other than Min, Same and Max add no
                // projection.
                if(puRuleAttributes.aggregation == AggregationOperation.Min || puRuleAttributes.aggregation == AggregationOperation.Same)
                    projectionProperties.Add(attribute.attributeName, ProjectionType.Min);
                else if(puRuleAttributes.aggregation == AggregationOperation.Max)
                    projectionProperties.Add(attribute.attributeName, ProjectionType.Max);
            }
        }

        /// <summary>
        /// For each parent table, registers a copy of this configuration that reads from the parent
        /// (or one of its combination tables) and writes into this table.
        /// </summary>
        public virtual void UpdateSettingsForDependentTables(PuRuleTableConfig puTableConfig)
        {
            foreach (string parentPuRuleTable in puTableConfig.parentPuRuleTable)
            {
                // Each parent gets its own JSON copy, so the changes below never touch this
                // instance or the other copies.
                TrendPeriodicColumnDetails trendWithDepdentTable = this.CloneByJson();
                if (PuRulesCache.trendPeriodicColumnDetailsCache.NotContainsKey(parentPuRuleTable))
                {
                    PuRulesCache.trendPeriodicColumnDetailsCache[parentPuRuleTable] = new List<TrendPeriodicColumnDetails>();
                }
                
                trendWithDepdentTable.tableName = parentPuRuleTable;
                trendWithDepdentTable.toTableName = puTableConfig.puRuleTableName;
                
                trendWithDepdentTable.SetOtherProperties(puTableConfig);
                // Set after SetOtherProperties so that the parent-to-table key replaces any
                // same-table key, e.g. "orders-sales".
                trendWithDepdentTable.keyName = parentPuRuleTable + "-" + puTableConfig.puRuleTableName;
                // Counted on the full copy, before the multi-parent filtering below removes
                // projections.
                trendWithDepdentTable.primaryKeysCount =
                    trendWithDepdentTable.projectionProperties.Count(attr =>
                        attr.Value == ProjectionType.ScopeCombinations);

                if (!puTableConfig.columnExpand)
                {
                    PuRuleTableConfig fromPurule = PuRulesCache.puRuleTableConfigs[parentPuRuleTable];
                    PrimaryKeyCombinationTableConfig matchingCombination =
                        fromPurule.primaryKeyCombinationsTableConfig.FirstOrDefault(config =>
                            config.tableName.Equals(puTableConfig.puRuleTableName));
                    if (!matchingCombination.fromTable.IsNullOrEmpty())
                    {
                        trendWithDepdentTable.tableName = matchingCombination.fromTable;
                    }
                    else
                    {
                        // Picks, among the parent's other combination tables, the one whose key
                        // holds every identifier of this table and has the fewest key columns.
                        // E.g. with identifiers [a,b] and keys {a,b,c}, {a,b} and {a}, the table
                        // keyed {a,b} wins and {a} fails the match. If nothing matches, the parent
                        // table stays as the source.
                        int minPkDepth = Int32.MaxValue;
                        foreach (var puRuleTableCombinationConfig in fromPurule.primaryKeyCombinationsTableConfig)
                        {
                            if (puRuleTableCombinationConfig.tableName.Equals(puTableConfig.puRuleTableName))
                                continue;
                            List<String> pk = PuRuleTableCreator.primaryColumns[puRuleTableCombinationConfig.tableName].Keys
                                .ToList();
                            int matchingCount = puTableConfig.identifiers.Count(key => pk.Contains(key));

                            if (matchingCount == puTableConfig.identifiers.Count && pk.Count < minPkDepth)
                            {
                                trendWithDepdentTable.tableName = puRuleTableCombinationConfig.tableName;
                                minPkDepth = pk.Count;
                            }
                        }
                    }
                }
               
                // With several parents, each copy keeps only the projections whose column belongs
                // to its parent and groups by the single scope-combinations column.
                if (puTableConfig.parentPuRuleTable.Count > 1)
                {
                    Dictionary<String, ProjectionType> projections = new Dictionary<string, ProjectionType>();
                    foreach (var projectionProperty in trendWithDepdentTable.projectionProperties)
                    {
                        if (PuRulesCache.puRuleTableNameByRuleAttributes[parentPuRuleTable].ContainsKey(projectionProperty.Key))
                        {
                            projections.Add(projectionProperty.Key, projectionProperty.Value);
                        }
                    }
                    trendWithDepdentTable.scopeColumn = new List<string> { PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME };
                    trendWithDepdentTable.projectionProperties = projections;
                }
                    
                PuRulesCache.trendPeriodicColumnDetailsCache[parentPuRuleTable].Add(trendWithDepdentTable);
            }
        }

        /// <summary>
        /// Must run after all attributes are added, since the key, period types and key counts are
        /// derived from projectionProperties.
        /// </summary>
        public virtual void UpdateSettingsForMultipleColumns(PuRuleTableConfig puTableConfig)
        {
            try
            {
                if (puTableConfig.parentPuRuleTable != null && puTableConfig.parentPuRuleTable.Count > 0)
                {
                    UpdateSettingsForDependentTables(puTableConfig);
                    // With exactly one parent, only the dependent copy is cached and this instance
                    // is not; with several, this instance is cached as well.
                    if (puTableConfig.parentPuRuleTable.Count == 1) return;
                }

                if (PuRulesCache.trendPeriodicColumnDetailsCache.NotContainsKey(puTableConfig.puRuleTableName))
                {
                    PuRulesCache.trendPeriodicColumnDetailsCache[puTableConfig.puRuleTableName] = new();
                }
                this.tableName = puTableConfig.puRuleTableName;
                SetOtherProperties(puTableConfig);
                keyName = puTableConfig.puRuleTableName ?? "";
                primaryKeysCount = projectionProperties.Count(attr =>
                    attr.Value == ProjectionType.ScopeCombinations) + 2;

                PuRulesCache.trendPeriodicColumnDetailsCache[puTableConfig.puRuleTableName].Add(this);

                if (puTableConfig.sameTableTrend && puTableConfig.sameTableTrendCombinations != null &&
                    puTableConfig.sameTableTrendCombinations.Count > 0)
                {
                    // Each same-table combination becomes a new configuration over this table,
                    // grouped by that combination and carrying the same date and period columns
                    // and Sum columns. Min and Max projections are not carried over.
                    foreach (List<string> scopeCombination in puTableConfig.sameTableTrendCombinations)
                    {
                        TrendPeriodicColumnDetails otherTrend = new TrendPeriodicColumnDetails();
                        otherTrend.tableName = puTableConfig.puRuleTableName;
                        otherTrend.dateColumn = dateColumn;
                        otherTrend.periodColumn = periodColumn;
                        otherTrend.scopeColumn = new List<string>() { PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME };
                        var sumColumns = GetSumAttributeName(ProjectionType.Sum);
                        if (sumColumns != null && sumColumns.Count > 0)
                        {
                            sumColumns.ForEach(attrName =>
                            {
                                otherTrend.projectionProperties.Add(attrName, ProjectionType.Sum);
                            });
                        }

                        foreach (string key in scopeCombination)
                        {
                            otherTrend.projectionProperties.Add(key, ProjectionType.ScopeCombinations);
                        }

                        // Because sameTableTrend is true here, this builds the key from the
                        // combination, e.g. "PuRule-sales-region".
                        otherTrend.SetOtherProperties(puTableConfig);
                        bool shouldAdd = true;
                        if (shouldAdd)
                        {
                            otherTrend.primaryKeysCount =
                                otherTrend.projectionProperties.Count(prob =>
                                    prob.Value == ProjectionType.ScopeCombinations);
                            PuRulesCache.trendPeriodicColumnDetailsCache[puTableConfig.puRuleTableName].Add(otherTrend);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so entries cached before the failure stay
                // in PuRulesCache.
                Log.PuruleError("TrendConfig Preparation failed for " + puRuleTableName + " reason : " +
                                ex.ToJsonString());
            }
        }
    }
}

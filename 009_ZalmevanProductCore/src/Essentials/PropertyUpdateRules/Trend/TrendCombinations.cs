/*
 * Keeps module-scoped links between property-update rule tables and the trend combination tables
 * fed from them, and uses those links to refresh trend data. AddTrendTableName fills two mirrored
 * maps from each table configuration. ExecuteTrendCombination reads them after a rule run and
 * triggers periodic aggregation once per combination table that has more than one source.
 * UpdateTrendPeriodicSettings copies expanded columns from combination tables onto their source
 * tables in the shared caches. processPuRuleDimensions rebuilds row-expanded combination tables by
 * deleting recent stats and reinserting rows from the source table.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AttributeClone = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    /// <summary>
    /// Settings for one trend combination table: its name, primary attributes, source table and
    /// expand flags.
    /// </summary>
    public class TrendCombinationsConfig
    {
        public string TrendTableName { get; set; }
        public List<string> PrimaryAttributes { get; set; }
        public bool RowExpand { get; set; }
        public bool ColumnExpand { get; set; }    
        public string FromTable { get; set; }
        public bool EnumExpand { get; set; }
    }
    public class TrendCombinations
    {
        public static string TREND_TABLE_NAME = "TrendTableName";
        public static string PRIMARY_ATTRIBUTES = "PrimaryAttributes";
        public static string IS_SAME_TABLE_TREND = "IsSameTableTrend";
        public static string IS_DIMENSION = "IsDimension";
        /// <summary>
        /// Maps module → source rule table → combination tables fed by it; AddTrendTableName fills
        /// it.
        /// </summary>
        public static Dictionary<AuditDataModule, Dictionary<string, List<string>>> trendTablesByPuTable = new Dictionary<AuditDataModule, Dictionary<string, List<string>>>();
        /// <summary>
        /// Inverse of trendTablesByPuTable: maps module → combination table → the source rule
        /// tables feeding it.
        /// </summary>
        public static Dictionary<AuditDataModule, Dictionary<string, List<string>>> puTablesByTrendTable = new Dictionary<AuditDataModule, Dictionary<string, List<string>>>();
        /// <summary>
        /// Called with a combination table's configuration, and links each entry in
        /// parentPuRuleTable in both directions. Duplicate links are skipped, so repeated calls
        /// leave the lists unchanged. Example: config C with parents A and B gives A→[C], B→[C] and
        /// C→[A,B].
        /// </summary>
        public static void AddTrendTableName(PuRuleTableConfig puRuleTableConfig)
        {
            // if trend combinations setting is defined
            foreach (string parentPuRuleTableName in puRuleTableConfig.parentPuRuleTable)
            {
                // Module buckets are created on first use in each map.
                if (trendTablesByPuTable.NotContainsKey(puRuleTableConfig.module))
                    trendTablesByPuTable.Add(puRuleTableConfig.module, new Dictionary<string, List<string>>());
                if (trendTablesByPuTable[puRuleTableConfig.module].ContainsKey(parentPuRuleTableName))
                {
                    if (!trendTablesByPuTable[puRuleTableConfig.module][parentPuRuleTableName].Contains(puRuleTableConfig.puRuleTableName))
                    {
                        trendTablesByPuTable[puRuleTableConfig.module][parentPuRuleTableName].Add(puRuleTableConfig.puRuleTableName);
                    }
                }
                else
                {
                    trendTablesByPuTable[puRuleTableConfig.module][parentPuRuleTableName] = new List<string> { puRuleTableConfig.puRuleTableName };
                }
                if (puTablesByTrendTable.NotContainsKey(puRuleTableConfig.module))
                    puTablesByTrendTable.Add(puRuleTableConfig.module, new Dictionary<string, List<string>>());
                if (puTablesByTrendTable[puRuleTableConfig.module].ContainsKey(puRuleTableConfig.puRuleTableName))
                {
                    if (!puTablesByTrendTable[puRuleTableConfig.module][puRuleTableConfig.puRuleTableName].Contains(parentPuRuleTableName))
                    {
                        puTablesByTrendTable[puRuleTableConfig.module][puRuleTableConfig.puRuleTableName].Add(parentPuRuleTableName);
                    }
                }
                else
                {
                    puTablesByTrendTable[puRuleTableConfig.module][puRuleTableConfig.puRuleTableName] = new List<string> { parentPuRuleTableName };
                }
            }
        }


        /// <summary>
        /// call this to execute trend combinations stats of
        /// all rows that could have been affected by the current pu run
        /// </summary>
        /// <param name="puRules"></param>
        public static void ExecuteTrendCombination(HashSet<PuRule> puRules)
        {
            // Tracks combination tables already aggregated in this call, so a table fed by several
            // rules in the set runs once.
            List<string> executedTrendCombinationsPuTables = new List<string>();
            foreach (PuRule puRule in puRules)
            {
                if (trendTablesByPuTable.ContainsKey(puRule.module))
                {
                    if (trendTablesByPuTable[puRule.module].ContainsKey(puRule.puRuleTableName))
                    {
                        foreach (string trendTable in trendTablesByPuTable[puRule.module][puRule.puRuleTableName])
                        {
                            // Only tables with more than one source rule table are aggregated
                            // here. The inverse lookup cannot miss, because AddTrendTableName
                            // writes the inverse entry whenever it writes the forward link.
                            if (puTablesByTrendTable[puRule.module][trendTable].Count > 1 && !executedTrendCombinationsPuTables.Contains(trendTable))
                            {
                                Type combinationsModelType = ReportConfigCache.GetPersistentModelType(trendTable);
                                Conjunction c = new Conjunction();
                                c.Add(Restrictions.Eq(PuRuleTableCreator.UNITS_COLUMN_NAME, 2));
                                Type periodicAggregator = typeof(PeriodicDataCruncher<>).MakeGenericType(combinationsModelType);
                                // Uses the first cached column-details entry for the combination
                                // table.
                                TrendPeriodicColumnDetails trendPeriodicColumnDetails = PuRulesCache.trendPeriodicColumnDetailsCache[trendTable][0];
                                PuRuleExecution.TriggerPeriodicAggregation(trendPeriodicColumnDetails ,combinationsModelType, periodicAggregator, trendTable, puRule.module);
                                // startTime is reset on the shared cached object after triggering,
                                // so later runs do not reuse this value.
                                trendPeriodicColumnDetails.startTime = default(DateTime);
                                executedTrendCombinationsPuTables.Add(trendTable);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each source table in the module and each of its combination tables with columnExpand
        /// set, registers the combination's underscore-named columns on the source table. If the
        /// source was modified, new attribute clones with fresh ids are created and added as Sum
        /// projections. Otherwise ids already stored for the source table are reused. Any exception
        /// is logged and swallowed, which can leave the caches partly updated.
        /// </summary>
        public static void UpdateTrendPeriodicSettings(AuditDataModule auditDataModule, List<string> modifiedTables)
        {
            try
            {
                if (trendTablesByPuTable.ContainsKey(auditDataModule))
                {
                    // for each source puTable  and its corresponding trend tables
                    foreach (KeyValuePair<string, List<string>> puRuleTableToTrend in trendTablesByPuTable[auditDataModule])
                    {
                        string puTable = puRuleTableToTrend.Key;
                        var source = PuRulesCache.puRules.FirstOrDefault(x => x.Value.puRuleTableName.Equals(puTable)).Value;
                        // This projection map is the cached one, so the Sum entries added below
                        // change the shared cache entry whose keyName equals the source table.
                        Dictionary<string, ProjectionType> projections = PuRulesCache.trendPeriodicColumnDetailsCache[puTable]
                            .FirstOrDefault(x => x.keyName.Equals(puTable)).projectionProperties;
                        // add source columns to trend against its include columns
                        foreach (string trendTable in puRuleTableToTrend.Value)
                        {
                            // Finds the combination entry for this trend table in the source
                            // configuration; with no entry, nothing is copied.
                            PuRuleTableConfig puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRuleTableToTrend.Key];
                            var periodConfig = puRuleTableConfig.primaryKeyCombinationsTableConfig.FirstOrDefault(config => config.tableName.Equals(trendTable));
                            if (periodConfig != null && periodConfig.columnExpand)
                            {
                                if (modifiedTables.Contains(puTable))
                                {
                                    foreach (AttributeClone col in PuRuleTableCreator.columns?[trendTable].Values)
                                    {
                                        // Only columns whose names contain an underscore are
                                        // copied to the source table.
                                        if (col.attributeName.Contains('_'))
                                        {
                                            AttributeClone attributeClone = col.DeepCopy();
                                            // The clone is moved onto the source table with
                                            // showOrder 0 and a newly issued custom id, which
                                            // leaves the combination table's own attribute
                                            // unchanged.
                                            attributeClone.showOrder = 0;
                                            attributeClone.persistentModel = puTable;
                                            var clonePuRuleAttribute = (PuRulesCache.puRuleTableNameByRuleAttributes[trendTable][col.attributeName]).DeepCopy();
                                            attributeClone.attributeId = PuRuleTableCreator.GetNextCustomAttributeId();
                                            PuRuleTableCreator.columns[puTable].Add(attributeClone.attributeName, attributeClone);
                                            AttributesCache.AddAttribute(puTable, attributeClone);

                                            // The copied rule attribute takes the clone's id so
                                            // both cache entries refer to the same attribute.
                                            // Dictionary.Add throws if the source table already
                                            // has this name, and the outer catch logs that.
                                            clonePuRuleAttribute.attributeId = attributeClone.attributeId;
                                            PuRulesCache.puRuleTableNameByRuleAttributes[puTable].Add(clonePuRuleAttribute.attributeName, clonePuRuleAttribute);

                                            projections.Add(attributeClone.attributeName, ProjectionType.Sum);
                                        }
                                    }
                                }
                                else
                                {
                                    // update inserted or overridden rows which have not been created from this (source)run
                                    List<AttributeClone> columns = DBService.FetchDatabaseItems<AttributeClone>(Restrictions.Eq("persistentModel", puTable))?.ToList();
                                    // Stored attributes keep their persisted ids, and only those
                                    // also defined on the combination table get a rule attribute
                                    // copy.
                                    foreach (AttributeClone attributeClone in columns)
                                    {

                                        if (attributeClone.attributeName.Contains('_') && PuRulesCache.puRuleTableNameByRuleAttributes[trendTable].ContainsKey(attributeClone.attributeName))
                                        {
                                            var clonePuRuleAttribute = (PuRulesCache.puRuleTableNameByRuleAttributes[trendTable][attributeClone.attributeName]).DeepCopy();
                                            clonePuRuleAttribute.attributeId = attributeClone.attributeId;
                                            PuRulesCache.puRuleTableNameByRuleAttributes[puTable].Add(clonePuRuleAttribute.attributeName, clonePuRuleAttribute);
                                        }

                                    }
                                }
                            }                            
                        }

                    }
                }
                else
                {
                    // A module with no registered links is logged at dev level and skipped.
                    Log.PuruleDev($"Audit data module {auditDataModule} is not found in trendTablesByPuTable");
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("TrendPeriodic settings Updation failed for trendCombinations " + ex.ToJsonString());
            }
        }

        /// <summary>
        /// Rebuilds each rowExpand combination table of tableConfig for the periods in
        /// trendPeriodicColumnDetails. For each table it first deletes stats from each period's
        /// start onward, then copies matching source rows back with INSERT ... SELECT, all in one
        /// session.
        /// </summary>
        public static void processPuRuleDimensions(PuRuleTableConfig tableConfig, TrendPeriodicColumnDetails trendPeriodicColumnDetails)
        {
            // dimension split : get all rowExpand = true
            var priKeyCombiConfigs = tableConfig.primaryKeyCombinationsTableConfig;
            priKeyCombiConfigs = priKeyCombiConfigs.Where(config => config.rowExpand).ToList();
            // The private generic helper is found by name, so renaming DeleteStatsForDimensions
            // leaves method null and makes MakeGenericMethod throw.
            var method = typeof(TrendCombinations).GetMethod("DeleteStatsForDimensions", BindingFlags.Static | BindingFlags.NonPublic);
            using (ISession session = DBService.GetSession())
            using (ITransaction transaction=session.BeginTransaction())
            {
                foreach (var priKeyComboConfig in priKeyCombiConfigs)
                {

                    Type puRuleType = ReportConfigCache.GetPersistentModelType(priKeyComboConfig.tableName);
                    string trendTableName = PersistentManager.NHibernatePersistentManager.GetTableName(puRuleType);
                    // puTable to persistentModel name 
                    string puTableName = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(tableConfig.puRuleTableName));
                    // get method 
                    var methodReference = method.MakeGenericMethod(puRuleType);
                    // Parameters
                    methodReference.Invoke(null, new object[] { session, trendPeriodicColumnDetails });

                    // Deletion for this table has already run in the same session, so reinserted
                    // rows replace the removed ones. This column list comes from the combination
                    // table's rule attributes and serves both INSERT and SELECT, so the source
                    // table needs columns with the same names.
                    List<string> columns = PuRulesCache.puRuleTableNameByRuleAttributes[priKeyComboConfig.tableName].Keys.ToList();
                    columns = columns.Select(col => col.CamelCaseToUnderscroreCase()).ToList();
                    string attributes = string.Join(",", columns);
                    // period*scope table source pu table
                    foreach (PeriodType periodType in trendPeriodicColumnDetails.periodTypes)
                    {
                        // Copies from the start of the period containing startTime, the same
                        // boundary DeleteStatsForDimensions computes for this period type.
                        DateTime dateTime = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.StartingTime, trendPeriodicColumnDetails.startTime, periodType);
                        // The timestamp is written into the SQL as a literal, while the scope
                        // value is bound as a parameter.
                        string timestamp = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        string query = $"INSERT INTO {trendTableName} ({attributes}) " +
                                            $"SELECT {attributes} " +
                                            $"FROM {puTableName} " +
                                            $"WHERE {trendPeriodicColumnDetails.periodColumn.CamelCaseToUnderscroreCase()} = {(int)periodType} " +
                                            $"AND {trendPeriodicColumnDetails.dateColumn.CamelCaseToUnderscroreCase()} >= '{timestamp}' " +
                                            $"AND {PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME.CamelCaseToUnderscroreCase()}=:scopeCombination";
                        // Only source rows tagged with scope "<rule table>-<combination table>",
                        // e.g. "A-C", are copied into this combination.
                        session.CreateSQLQuery(query)
                            .SetParameter("scopeCombination", $"{tableConfig.puRuleTableName}-{priKeyComboConfig.tableName}")
                            .ExecuteUpdate();
                    }
                }
                // A single commit covers all combination tables, so a failure leaves none of their
                // deletes or inserts applied.
                transaction.Commit();
            }
        }
        /// <summary>
        /// For each period type, deletes rows of U dated at or after that period's start whose
        /// period column is at or above the type's integer value. It uses the caller's session, so
        /// the delete runs inside the caller's transaction.
        /// </summary>
        private static void DeleteStatsForDimensions<U>(ISession session, TrendPeriodicColumnDetails trendSettings) where U : class
        {
            foreach (PeriodType periodType in trendSettings.periodTypes)
            {
                DateTime dateTime = DateTimeExtension.GetStartingOrEndingTimeOfPeriodType(DateTimeExtension.TimeType.StartingTime,
                trendSettings.startTime,
                periodType);

                ICriteria criteria = session.CreateCriteria<U>()
                .Add(Restrictions.And(Restrictions.Ge(trendSettings.dateColumn, dateTime),
                Restrictions.Ge(trendSettings.periodColumn, (int)periodType)));
                int count = criteria.Delete();
            }
        }

    }
}

/*
 * Loads the mapping sheet of an Excel configuration file into static caches that ExcelSourceMapper
 * reads. ExcelLoader passes each row, as an ExcelSourceMappingConfig, to processExcelConfig, which
 * resolves the source and target persistent types and registers the pair. Depending on the row's
 * condition, it then records a column mapping, per-group filter criteria or a usage flag under the
 * key "SourceFullName:TargetFullName". getSourceMappers later creates one ExcelSourceMapper for
 * each target registered for a source type, so intialize must run before mappers are requested.
 * Nothing here clears the caches.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource
{
    /// <summary>
    /// One row of the mapping sheet. processExcelConfig reads its properties and writes through its
    /// virtual getters.
    /// </summary>
    public class ExcelSourceMappingConfig
    {
        public int groupId { get; set; }
        public string sourceClassName { get; set; }
        public string targetClassName { get; set; }
        public string sourceColumnName { get; set; }
        public string targetColumnName { get; set; }
        /// <summary>
        /// Compared ignoring case against AGG, Scope, FilterToBeAdded, Filter, AdvanceFilter and
        /// UsageMode. A row with any other value only registers the type pair.
        /// </summary>
        public string condition { get; set; }
        /// <summary>
        /// Its meaning depends on condition: an aggregation name or RowIntCount, a JSON filter
        /// object, or a usage mode.
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Maps a trimmed, lowercased class name to a full type name, so that such a class is
        /// resolved by full name rather than by short name.
        /// </summary>
        public static Dictionary<string, string> tempSameClassNamesInAssemblyFix = new Dictionary<string, string>() {
            { "mailbox", "Zalmevan.Office365.Exchange.PersistentObjects.Mailbox" }
        };


        /// <summary>
        /// Each getter returns one of the provider's static caches. Because they are virtual, a
        /// subclass can send processExcelConfig's writes elsewhere.
        /// </summary>
        public virtual Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> getColumnMapCache()
        {
            return ExcelSourceMapperProvider.sourceToTargerColumnsMap;
        }

        public virtual Dictionary<string, Dictionary<int, List<ICriterion>>> getFilerSholdBePresentCache()
        {
            return ExcelSourceMapperProvider.filtersShouldBePresent;
        }

        public virtual Dictionary<string, Dictionary<int, List<ICriterion>>> getFilterShouldAddedCache()
        {
            return ExcelSourceMapperProvider.filtersToBeAdded;
        }

        public virtual Dictionary<Type, HashSet<Type>> getSourceToTagetParisCache()
        {
            return ExcelSourceMapperProvider.sourceToTargetPairs;
        }
        public virtual Dictionary<string, string> getRowIntEligibleCache()
        {
            return ExcelSourceMapperProvider.rowIntEligibleColumns;
        }

        public virtual Dictionary<string, bool> getCanUseWithoutGroupByCache()
        {
            return ExcelSourceMapperProvider.canUseWithoutGroupConditionCache;
        }

    }

    public class ExcelSourceMapperProvider : SourceMapperProvider
    {
        /// <summary>
        /// Pair key to a flag that is true only when the UsageMode value was
        /// WithAndWithoutProjection.
        /// </summary>
        public static Dictionary<string, bool> canUseWithoutGroupConditionCache = new Dictionary<string, bool>();

        /// <summary>
        /// Source type to the set of target types it maps to, matched by exact Type in
        /// getSourceMappers.
        /// </summary>
        public static Dictionary<Type, HashSet<Type>> sourceToTargetPairs = new Dictionary<Type, HashSet<Type>>();

        /// <summary>
        /// Pair key, then source column name, then "targetColumn:aggregation", leading to the group
        /// ids that use that mapping.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> sourceToTargerColumnsMap = new Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>();

        /// <summary>
        /// Pair key to group id to criteria built on the source type from Filter and AdvanceFilter
        /// rows.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<ICriterion>>> filtersShouldBePresent = new Dictionary<string, Dictionary<int, List<ICriterion>>>();

        /// <summary>
        /// Pair key to group id to criteria built on the target type from FilterToBeAdded rows.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<ICriterion>>> filtersToBeAdded = new Dictionary<string, Dictionary<int, List<ICriterion>>>();

        public static Dictionary<string, Dictionary<string, List<ICriterion>>> columnConditions = new Dictionary<string, Dictionary<string, List<ICriterion>>>();

        /// <summary>
        /// Pair key to the target column named by a RowIntCount row. The last such row for the pair
        /// wins.
        /// </summary>
        public static Dictionary<string, string> rowIntEligibleColumns = new Dictionary<string, string>();

        private static string excelSheetName { get; set; } = "ExcelSourceMappingConfig";

        /// <summary>
        /// Calling this again processes every row again, appending group ids and criteria a second
        /// time to existing lists.
        /// </summary>
        public static void intialize(string configFilePath)
        {
           
            loadExcelConfiguration(configFilePath, excelSheetName);

        }

        public static void loadExcelConfiguration(string configFilePath, string excelSheetName)
        {
            ExcelLoader.LoadExcelSheet1<ExcelSourceMappingConfig>(configFilePath, excelSheetName, processExcelConfig);

        }




        /// <summary>
        /// Creates one mapper per target registered for sourceType. A type with no registered
        /// targets gives an empty list.
        /// </summary>
        public List<AbstractSourceMapper> getSourceMappers(Type sourceType)
        {
            var sourceMappers = new List<AbstractSourceMapper>();
            try
            {
                if (sourceToTargetPairs.ContainsKey(sourceType))
                {
                    var values = sourceToTargetPairs[sourceType];
                    foreach (var value in values)
                    {
                        sourceMappers.Add(new ExcelSourceMapper(sourceType, value));
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return sourceMappers;
        }

        /// <summary>
        /// Handles one sheet row. A single row can feed the pair set and then one of the
        /// column-map, filter or usage-flag caches. It returns false on every path.
        /// </summary>
        public static bool processExcelConfig(ExcelSourceMappingConfig excelSourceMappingConfig)
        {

			try
			{
                // Names are trimmed. A name listed in the fixed map is resolved by full name; any
                // other name is resolved by short name through ReportConfigCache.
                var sourceType = ExcelSourceMappingConfig.tempSameClassNamesInAssemblyFix.ContainsKey(excelSourceMappingConfig.sourceClassName.Trim().ToLower()) ? ReportConfigCache.GetPersistentModelTypeForFullName(ExcelSourceMappingConfig.tempSameClassNamesInAssemblyFix[excelSourceMappingConfig.sourceClassName.Trim().ToLower()]) :
                ReportConfigCache.GetPersistentModelType(excelSourceMappingConfig.sourceClassName.Trim());
                var targetType = ExcelSourceMappingConfig.tempSameClassNamesInAssemblyFix.ContainsKey(excelSourceMappingConfig.targetClassName.Trim().ToLower()) ? ReportConfigCache.GetPersistentModelTypeForFullName(ExcelSourceMappingConfig.tempSameClassNamesInAssemblyFix[excelSourceMappingConfig.targetClassName.Trim().ToLower()]) :
                ReportConfigCache.GetPersistentModelType(excelSourceMappingConfig.targetClassName.Trim());

                var sourceToTargetPairs = excelSourceMappingConfig.getSourceToTagetParisCache();
                var rowIntEligibleColumns = excelSourceMappingConfig.getRowIntEligibleCache();
                var filtersToBeAdded = excelSourceMappingConfig.getFilterShouldAddedCache();
                var filtersShouldBePresent = excelSourceMappingConfig.getFilerSholdBePresentCache();
                var sourceToTargerColumnsMap = excelSourceMappingConfig.getColumnMapCache();
                var canUseWithoutGroupConditionCache = excelSourceMappingConfig.getCanUseWithoutGroupByCache();

                // The pair is registered before the condition is examined, so even a row with an
                // unknown condition adds it.
                if (sourceToTargetPairs.NotContainsKey(sourceType))
                {
                    sourceToTargetPairs[sourceType] = new HashSet<Type>();
          
                }
                sourceToTargetPairs[sourceType].Add(targetType);
                // Built from full names, the form ExcelSourceMapper tries first.
                var combinationString = sourceType.FullName + ":" + targetType.FullName;


                if (excelSourceMappingConfig.condition.Equals("AGG", StringComparison.OrdinalIgnoreCase) || excelSourceMappingConfig.condition.Equals("Scope", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, AGG with RowIntCount, source "UserId" and target "Total"
                    // records "Total" as the pair's row-count column. It then stores "Total:Count"
                    // for "UserId". When the source column is "*", only the row-count column is
                    // recorded.
                    if (excelSourceMappingConfig.value.Equals("RowIntCount", StringComparison.OrdinalIgnoreCase))
                    {
                        rowIntEligibleColumns[combinationString] = excelSourceMappingConfig.targetColumnName;
                        if (excelSourceMappingConfig.sourceColumnName.Equals("*"))
                            return false;
                        excelSourceMappingConfig.value = "Count";
                    }
                    // Scope rows always store the text "Scope", which checkAggregation finds in
                    // its alternatives table.
                    string conditionType = excelSourceMappingConfig.condition.Equals("AGG", StringComparison.OrdinalIgnoreCase) ? excelSourceMappingConfig.value : "Scope";
                    if (!sourceToTargerColumnsMap.ContainsKey(combinationString))
                    {
                        sourceToTargerColumnsMap[combinationString] = new Dictionary<string, Dictionary<string, List<int>>>();
                    }
                    if (!sourceToTargerColumnsMap[combinationString].ContainsKey(excelSourceMappingConfig.sourceColumnName))
                    {
                        sourceToTargerColumnsMap[combinationString][excelSourceMappingConfig.sourceColumnName] = new Dictionary<string, List<int>>();
                    }
                    if (!sourceToTargerColumnsMap[combinationString][excelSourceMappingConfig.sourceColumnName].ContainsKey(excelSourceMappingConfig.targetColumnName + ":" + conditionType))
                    {
                        sourceToTargerColumnsMap[combinationString][excelSourceMappingConfig.sourceColumnName][excelSourceMappingConfig.targetColumnName + ":" + conditionType] = new List<int>();
                    }

                    // Repeating a row appends its group id again, so a list can hold duplicates.
                    sourceToTargerColumnsMap[combinationString][excelSourceMappingConfig.sourceColumnName][excelSourceMappingConfig.targetColumnName + ":" + conditionType].Add(excelSourceMappingConfig.groupId);
                }
            
                if (excelSourceMappingConfig.condition.Equals("FilterToBeAdded", StringComparison.OrdinalIgnoreCase) ||
                       excelSourceMappingConfig.condition.Equals("Filter", StringComparison.OrdinalIgnoreCase) ||
                       excelSourceMappingConfig.condition.Equals("AdvanceFilter", StringComparison.OrdinalIgnoreCase))
                {
                    // FilterToBeAdded criteria are built on the target type and go to
                    // filtersToBeAdded. Filter and AdvanceFilter criteria are built on the source
                    // type and go to filtersShouldBePresent.
                    var cache = (excelSourceMappingConfig.condition.Equals("FilterToBeAdded", StringComparison.OrdinalIgnoreCase) ? filtersToBeAdded : filtersShouldBePresent);
                    var classType = excelSourceMappingConfig.condition.Equals("FilterToBeAdded", StringComparison.OrdinalIgnoreCase) ? targetType : sourceType;
                    List<ReportRule> rules = null;
                    // The value must be a JSON object whose properties hold lists. Malformed JSON
                    // ends up in the catch below.
                    var filterJson = (Dictionary<string, List<object>>)excelSourceMappingConfig.value.ToString().DeserializeFromJsonUsingType(typeof(Dictionary<string, List<object>>), true, false);
                    rules = CommonUtils.ConvertFitlersToReportRule(filterJson, classType.FullName);
                    // When no rules come back, nothing is stored, so the group has no filter
                    // entry.
                    if (rules != null && rules.Count > 0)
                    {
                        if (cache.NotContainsKey(combinationString)) cache[combinationString] = new Dictionary<int, List<ICriterion>>();
                        // Rows sharing a group id add their criteria to the same list.
                        if (cache[combinationString].NotContainsKey(excelSourceMappingConfig.groupId)) cache[combinationString][excelSourceMappingConfig.groupId] = new List<ICriterion>();
                        cache[combinationString][excelSourceMappingConfig.groupId].AddRange(CommonUtils.convertReportRuleToICriterion(rules, classType));
                    }
                }

                // Any value other than WithAndWithoutProjection sets false, and the last UsageMode
                // row for a pair wins.
                if (excelSourceMappingConfig.condition.Equals("UsageMode", StringComparison.OrdinalIgnoreCase))
                {
                    if (excelSourceMappingConfig.value.Equals("WithAndWithoutProjection", StringComparison.OrdinalIgnoreCase))
                        canUseWithoutGroupConditionCache[combinationString] = true;
                    else
                        canUseWithoutGroupConditionCache[combinationString] = false;
                }



            }
			catch (Exception ex)
			{
                // A row that fails, for example on an unknown class name or bad JSON, is logged
                // and skipped. Whatever it registered before the failure, such as the type pair,
                // stays in the caches.
                Log.Exception(ex);

            }
			

            return false;
        }

    }
}

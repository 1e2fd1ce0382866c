/*
 * Loads crunched-stat mapping rows from an Excel sheet and indexes them in static dictionaries
 * that other code queries later. Each row reaches processCrunchedStatsConfig, which stores it by
 * uniqueId and then files its uniqueId under source class, target class and groupId in different
 * indexes, depending on its condition text, isPrimaryIdentifier flag and grouping fields. Rows
 * with the "AggWithCondition" condition also have their column conditions turned into NHibernate
 * criteria and filters, keyed by source/target pair, column triple and groupId. The lookup methods
 * only return useful results after intialize or loadExcelSheet has run, and several of them index
 * straight into the dictionaries without checking keys first.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource
{
    /// <summary>
    /// Its instances hand out one CrunchedStatSourceMapper for each target type registered against
    /// a source type, while all configuration state lives in static members shared across every
    /// instance.
    /// </summary>
    public class CrunchedStatSourceMapperProvider : SourceMapperProvider
    {

        /// <summary>
        /// Filled by addAggregationWithCondition and keyed by source/target key, then
        /// "sourceColumn:targetColumn:value", then groupId; columnFiltersAsFilter below is always
        /// extended at the same keys, so the two hold the same conditions in two forms.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<int, List<ICriterion>>>> columnFiltersAsICriterion = new Dictionary<string, Dictionary<string, Dictionary<int, List<ICriterion>>>>();
        public static Dictionary<string, Dictionary<string, Dictionary<int, List<Filter>>>> columnFiltersAsFilter = new Dictionary<string, Dictionary<string, Dictionary<int, List<Filter>>>>();
        public static Dictionary<string, string> sourceDelegationTypes = new Dictionary<string, string>();

        public static Dictionary<string, bool> canUseWithoutGroupConditionCache = new Dictionary<string, bool>();
        public static Dictionary<Type, HashSet<Type>> sourceToTargetPairs = new Dictionary<Type, HashSet<Type>>();
        public static Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> sourceToTargerColumnsMap = new Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>>();
        public static Dictionary<string, Dictionary<int, List<ICriterion>>> filtersShouldBePresent = new Dictionary<string, Dictionary<int, List<ICriterion>>>();
        /// <summary>
        /// Configs grouped by a nonzero groupById, in the order their rows were processed.
        /// </summary>
        public static Dictionary<int, List<CrunchedStatSouceMappingConfig>> groupByColumns = new Dictionary<int, List<CrunchedStatSouceMappingConfig>>();
        /// <summary>
        /// Name of the worksheet loadExcelSheet reads; it can be reassigned before loading to read
        /// another sheet.
        /// </summary>
        public static string sheetName { get; set; } = "CrunchedStatSouceMappingConfig";
        public static Dictionary<string, string> rowIntEligibleColumns = new Dictionary<string, string>();
        public static Dictionary<string, Dictionary<int, List<ICriterion>>> filtersToBeAdded = new Dictionary<string, Dictionary<int, List<ICriterion>>>();

        //To store config by Unique id
        private static Dictionary<int, CrunchedStatSouceMappingConfig> aggInfoByUniqueId = new Dictionary<int, CrunchedStatSouceMappingConfig>();

        //To store unique ids by source class name and attribute name.
        private static Dictionary<string, Dictionary<string, List<int>>> aggInfoWithAttributeInfo = new Dictionary<string, Dictionary<string, List<int>>>();

        // Store Required Infos By Target
        private static Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>> requiredParamsByTarget = new Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>>();

        // Store Required Infos By Source
        private static Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>> requiredParamsBySource = new Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>>();

        /// <summary>
        /// Source class name, then target class name, then groupId, mapping to the uniqueIds of
        /// non-primary rows that take part in that group's aggregation.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>> ParamsInfo = new Dictionary<string, Dictionary<string, Dictionary<int, List<int>>>>();
        /// <summary>
        /// Returns an empty list, not null, when the source type has no registered targets or when
        /// the lookup throws.
        /// </summary>
        public List<AbstractSourceMapper> getSourceMappers(Type sourceType)
        {
            List<AbstractSourceMapper> sourceMapper = new List<AbstractSourceMapper>();
            try
            {
                if (sourceToTargetPairs.ContainsKey(sourceType))
                {

                    HashSet<Type> targetTypes = sourceToTargetPairs[sourceType];

                    foreach (Type targetType in targetTypes)
                    {
                        // One mapper per distinct target type, since the targets are held in a
                        // HashSet.
                        sourceMapper.Add(new CrunchedStatSourceMapper(sourceType, targetType));

                    }

                }

            }
            catch (Exception)
            {
            }
            return sourceMapper;
        }

        

        /// <summary>
        /// Entry point for loading; it only forwards to loadExcelSheet.
        /// </summary>
        public static void intialize(string configFilePath)
        {
            loadExcelSheet(configFilePath);
        }

        /// <summary>
        /// Crunched-stat rows are processed before PostCollectionConfig reads the same file, so
        /// that step runs after the indexes here have been filled.
        /// </summary>
        public static void loadExcelSheet(string configFilePath)
        {
            // processCrunchedStatsConfig is handed over as the routine that takes each config row
            // and reports success as a bool.
            ExcelLoader.LoadExcelSheet1<CrunchedStatSouceMappingConfig>(configFilePath, sheetName, processCrunchedStatsConfig);
            PostCollectionConfig.Initialize(configFilePath);
        }


        /// <summary>
        /// Registers one config row; it returns true when all steps finish and false when any step
        /// throws, in which case indexes updated before the failure keep their entries.
        /// </summary>
        public static bool processCrunchedStatsConfig(CrunchedStatSouceMappingConfig crunchedStatsMappingConfig)
        {
            try
            {
                bool canSkip = false;
                // A duplicate uniqueId is only logged; the assignment below runs either way, so
                // the later row replaces the earlier one while any index lists still carry both
                // occurrences of the id.
                if (aggInfoByUniqueId.ContainsKey(crunchedStatsMappingConfig.uniqueId))
                    Log.Error($"Unique Id : {crunchedStatsMappingConfig.uniqueId} is already added");
                    aggInfoByUniqueId[crunchedStatsMappingConfig.uniqueId] = crunchedStatsMappingConfig;

                // If either class name does not resolve to a type, the FullName access below
                // throws and the catch logs it and returns false, so the row never reaches any
                // index.
                Type sourceType = ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.sourceClassName);
                Type targetType = ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.targetClassName);
                string sourceTargetKey = sourceType.FullName + ":" + targetType.FullName;
                string sourceTargetGroupKey = sourceTargetKey + ":" + crunchedStatsMappingConfig.groupId;

                List<string> CheckGroupCondition = new List<string>()
                {"agg"};

                // Column conditions are turned into report rules against the view type when
                // sourceView is set, otherwise against the source class.
                if(crunchedStatsMappingConfig.columnCondition != null)
                {
                    Type sourceTypeConfig = String.IsNullOrEmpty(crunchedStatsMappingConfig.sourceView) ? ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.sourceClassName) : ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.sourceView);
                    crunchedStatsMappingConfig.reportRules = CommonUtils.ConvertFitlersToReportRule(crunchedStatsMappingConfig.columnCondition, sourceTypeConfig.FullName);
                }

                //to store unique id based on group id
                if (crunchedStatsMappingConfig.groupById != 0)
                {
                    if (groupByColumns.NotContainsKey(crunchedStatsMappingConfig.groupById))
                        groupByColumns.Add(crunchedStatsMappingConfig.groupById,new List<CrunchedStatSouceMappingConfig>());

                    groupByColumns[crunchedStatsMappingConfig.groupById].Add(crunchedStatsMappingConfig);

                }

                // The condition must be exactly "agg" after lowercasing, so "AggWithCondition"
                // does not match here; primary-identifier rows are routed to the next branch
                // instead.
                if (crunchedStatsMappingConfig.condition != null && CheckGroupCondition.Contains(crunchedStatsMappingConfig.condition.ToLower()) && !crunchedStatsMappingConfig.isPrimaryIdentifier)
                {
                    if (ParamsInfo.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, Dictionary<int, List<int>>>();
                    if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(crunchedStatsMappingConfig.targetClassName))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName] = new Dictionary<int, List<int>>();
                    if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].NotContainsKey(crunchedStatsMappingConfig.groupId))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].Add(crunchedStatsMappingConfig.groupId, new List<int>());
                    ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.groupId].Add(crunchedStatsMappingConfig.uniqueId);
                }
                else if (crunchedStatsMappingConfig.isPrimaryIdentifier)
                {
                    //For filling ids to parent
                    if (requiredParamsByTarget.NotContainsKey(crunchedStatsMappingConfig.targetClassName))
                    {
                        requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName] = new Dictionary<string, Dictionary<int, List<int>>>();
                    }

                    if (requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName].NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                    {
                        requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.sourceClassName] = new Dictionary<int, List<int>>();
                    }

                    if (requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.sourceClassName].NotContainsKey(crunchedStatsMappingConfig.groupId))
                    {
                        requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.groupId] = new List<int>();
                    }
                    requiredParamsByTarget[crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.groupId].Add(crunchedStatsMappingConfig.uniqueId);


                    if (requiredParamsBySource.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                    {
                        requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, Dictionary<int, List<int>>>();
                    }

                    if (requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(crunchedStatsMappingConfig.targetClassName))
                    {
                        requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName] = new Dictionary<int, List<int>>();
                    }

                    if (requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].NotContainsKey(crunchedStatsMappingConfig.groupId))
                    {
                        requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.groupId] = new List<int>();
                    }
                    requiredParamsBySource[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.groupId].Add(crunchedStatsMappingConfig.uniqueId);
                }


                // This chain runs independently of the one above, so a non-primary "agg" row with
                // a groupByColumnName has its uniqueId added to the same ParamsInfo list a second
                // time.
                if (crunchedStatsMappingConfig.groupByColumnName != null && !crunchedStatsMappingConfig.isPrimaryIdentifier)
                {
                    var rules = crunchedStatsMappingConfig.columnCondition;
                    if (ParamsInfo.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, Dictionary<int, List<int>>>();
                    if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(crunchedStatsMappingConfig.targetClassName))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName] = new Dictionary<int, List<int>>();
                    if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].NotContainsKey(crunchedStatsMappingConfig.groupId))
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].Add(crunchedStatsMappingConfig.groupId, new List<int>());
                    ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.groupId].Add(crunchedStatsMappingConfig.uniqueId);

                    // Each key of columnCondition is treated as an attribute name, and the row's
                    // uniqueId is listed under it so IsAttributeHasCrunchedStat and
                    // GetAggInfoForAttribute can find it.
                    if (!rules.IsNullOrEmpty())
                    {
                        foreach (var rule in rules)
                        {
                            if (aggInfoWithAttributeInfo.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                            {
                                aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, List<int>>();
                            }
                            if (aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(rule.Key))
                            {
                                aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName][rule.Key] = new List<int>();
                            }
                            aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName][rule.Key].Add(crunchedStatsMappingConfig.uniqueId);
                        }
                    }
                }
                else if (String.Equals(crunchedStatsMappingConfig.condition, "AggWithCondition", StringComparison.OrdinalIgnoreCase) && crunchedStatsMappingConfig.groupById == 0)
                {
                    var rules = crunchedStatsMappingConfig.columnCondition;
                    if(!crunchedStatsMappingConfig.isPrimaryIdentifier)
                    {
                        if (ParamsInfo.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                            ParamsInfo[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, Dictionary<int, List<int>>>();
                        if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(crunchedStatsMappingConfig.targetClassName))
                            ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName] = new Dictionary<int, List<int>>();
                        if (ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].NotContainsKey(crunchedStatsMappingConfig.groupId))
                            ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName].Add(crunchedStatsMappingConfig.groupId, new List<int>());
                        ParamsInfo[crunchedStatsMappingConfig.sourceClassName][crunchedStatsMappingConfig.targetClassName][crunchedStatsMappingConfig.groupId].Add(crunchedStatsMappingConfig.uniqueId);
                    }
                    if (!rules.IsNullOrEmpty())
                    {
                        foreach (var rule in rules)
                        {

                            string key = crunchedStatsMappingConfig.sourceClassName + "-" + rule.Key;
                            key = key.ToLower();

                            if (aggInfoWithAttributeInfo.NotContainsKey(crunchedStatsMappingConfig.sourceClassName))
                            {
                                aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName] = new Dictionary<string, List<int>>();
                            }
                            if (aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName].NotContainsKey(rule.Key))
                            {
                                aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName][rule.Key] = new List<int>();
                            }
                            aggInfoWithAttributeInfo[crunchedStatsMappingConfig.sourceClassName][rule.Key].Add(crunchedStatsMappingConfig.uniqueId);
                        }
                    }
                    // canSkip marks that the criteria were already built, so the check after the
                    // chain does not build them twice.
                    addAggregationWithCondition(crunchedStatsMappingConfig);
                    canSkip = true;
                }
                else
                {
                    ExcelSourceMapperProvider.processExcelConfig(crunchedStatsMappingConfig);
                }

                // Catches "AggWithCondition" rows that went through another branch; for example
                // condition "AggWithCondition", groupById 3 and no groupByColumnName misses both
                // branches above, is handed to processExcelConfig, and then gets its criteria
                // built here.
                if (String.Equals(crunchedStatsMappingConfig.condition, "AggWithCondition", StringComparison.OrdinalIgnoreCase) && !canSkip)
                {
                    addAggregationWithCondition(crunchedStatsMappingConfig);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the row's column conditions as NHibernate criteria and as Filter objects and
        /// stores both under the same three keys; a later row with the same keys and groupId
        /// overwrites the earlier entry.
        /// </summary>
        public static void addAggregationWithCondition(CrunchedStatSouceMappingConfig crunchedStatsMappingConfig)
        {
            Type sourceType = ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.sourceClassName);
            Type targetType = ReportConfigCache.GetPersistentModelTypeForFullName(crunchedStatsMappingConfig.targetClassName);
            // Without a view the key uses full type names, for example "A.B.Order:A.B.OrderStat".
            string sourceTargetKey = sourceType.FullName + ":" + targetType.FullName;

            var rules = crunchedStatsMappingConfig.columnCondition;

                // With a view the source type becomes the view type and the key switches to short
                // type names, for example "OrderView:OrderStat", so callers must build the key in
                // the same form to find these entries.
                if (!String.IsNullOrEmpty(crunchedStatsMappingConfig.sourceView))
                {
                sourceType = ReportConfigCache.GetPersistentModelType(crunchedStatsMappingConfig.sourceView);
                sourceTargetKey = sourceType.Name + ":" + targetType.Name;
            }

            // Conditions go through report rules first so that not-equal tests on bool properties
            // can be rewritten before they become criteria.
            var rulesAsFilters = CommonUtils.convertReportRuleToICriterion(modifyNotEqualToEqual( CommonUtils.ConvertFitlersToReportRule(rules, sourceType.FullName), sourceType), sourceType);

            // Rows mapping the same source column to the same target column with the same value
            // share a column key and are told apart by groupId.
            string columnKey = crunchedStatsMappingConfig.sourceColumnName + ":" + crunchedStatsMappingConfig.targetColumnName + ":" + crunchedStatsMappingConfig.value;

            

            // Both dictionaries are created under the same key at the same time, so a key in
            // columnFiltersAsICriterion is always present in columnFiltersAsFilter.
            if (columnFiltersAsICriterion.NotContainsKey(sourceTargetKey))
            {
                columnFiltersAsICriterion[sourceTargetKey] = new Dictionary<string, Dictionary<int, List<ICriterion>>>();
                columnFiltersAsFilter[sourceTargetKey] = new Dictionary<string, Dictionary<int, List<Filter>>>();
            }
            if (columnFiltersAsICriterion[sourceTargetKey].NotContainsKey(columnKey))
            {

                columnFiltersAsICriterion[sourceTargetKey][columnKey] = new Dictionary<int, List<ICriterion>>();
                columnFiltersAsFilter[sourceTargetKey][columnKey] = new Dictionary<int, List<Filter>>();


            }
            columnFiltersAsICriterion[sourceTargetKey][columnKey][crunchedStatsMappingConfig.groupId] = rulesAsFilters;
            columnFiltersAsFilter[sourceTargetKey][columnKey][crunchedStatsMappingConfig.groupId] = CommonUtils.convertICriterionToFilter(rulesAsFilters, sourceType);
        }

        /// <summary>
        /// Rewrites each not-equal rule on a public instance bool property into an equal rule on
        /// the negated value, for example isActive not equal "true" becomes isActive equal "False";
        /// the list is changed in place and the same list is returned.
        /// </summary>
        public static List<ReportRule> modifyNotEqualToEqual(List<ReportRule> reportRules, Type classType)
        {
            try
            { 
                if (reportRules != null)
                {
                    for (int i = 0; i < reportRules.Count; i++)
                    {
                        ReportRule z = reportRules[i];
                        // Rules with other operators, on non-bool or unknown properties, or with a
                        // value that bool.TryParse rejects are left unchanged.
                        if (z.condition == (int)Zalmevan.Common.Constants.ComparisonOperator.NotEqual)
                        {
                            string propertyName = z.propertyName;

                            PropertyInfo propertyInfo = classType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

                            if (propertyInfo != null && propertyInfo.PropertyType == typeof(bool))
                            {
                                bool isTrue;
                                if (bool.TryParse(z.value, out isTrue))
                                {
                                    // A new ReportRule replaces the old one and copies its other
                                    // fields, so only condition and value differ.
                                    reportRules[i] = new ReportRule
                                    {
                                        id = z.id,
                                        propertyName = z.propertyName,
                                        condition = (int)Zalmevan.Common.Constants.ComparisonOperator.Equal,
                                        value = (!isTrue).ToString(),
                                        displayValue = z.displayValue,
                                        objectName = z.objectName,
                                        valueMask = z.valueMask,
                                        valuePropertyName = z.valuePropertyName
                                    };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception the list is returned with whatever rules were rewritten before
                // the failure.
                Log.Exception(e);
            }
            return reportRules;
        }

        /// <summary>
        /// True when any grouped or "AggWithCondition" row listed this attribute among its
        /// column-condition keys for the given source class.
        /// </summary>
        public static bool IsAttributeHasCrunchedStat(string attributeName, string sourceClassName)
        {
            if (aggInfoWithAttributeInfo.ContainsKey(sourceClassName) && aggInfoWithAttributeInfo[sourceClassName].ContainsKey(attributeName))
                return true;
            return false;
        }

        /// <summary>
        /// Checks all three levels of requiredParamsByTarget; call it before GetRequiredInfo, which
        /// indexes without checks.
        /// </summary>
        public static bool IsRequiredInfoHasKey(string targetClassName, string sourceClassName, int groupId)
        {
            if (requiredParamsByTarget.ContainsKey(targetClassName) && requiredParamsByTarget[targetClassName].ContainsKey(sourceClassName) && requiredParamsByTarget[targetClassName][sourceClassName].ContainsKey(groupId))
                return true;
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the class or attribute is absent, so
        /// IsAttributeHasCrunchedStat should be checked first.
        /// </summary>
        public static List<CrunchedStatSouceMappingConfig> GetAggInfoForAttribute(string attribute, string sourceClassName)
        {
            return GetAggInfoFromUniqueId(aggInfoWithAttributeInfo[sourceClassName][attribute]);
        }

        public static List<CrunchedStatSouceMappingConfig> GetRequiredInfo(string targetClassName, string sourceClassName, int groupId)
        {
            return GetAggInfoFromUniqueId(requiredParamsByTarget[targetClassName][sourceClassName][groupId]);
        }

        /// <summary>
        /// True only for source classes that have at least one primary-identifier row.
        /// </summary>
        public static bool CheckForCrunchedStat(string sourceClassName)
        {
            if(requiredParamsBySource.ContainsKey(sourceClassName))
                return true;
            return false;
        }

        /// <summary>
        /// Resolves ids in order through aggInfoByUniqueId; an unknown id stops the loop, so the
        /// result holds only the configs found before it, and a null sequence yields an empty list.
        /// </summary>
        public static List<CrunchedStatSouceMappingConfig> GetAggInfoFromUniqueId(IEnumerable<int> uniqueIds)
        {
            List<CrunchedStatSouceMappingConfig> resultant = new List<CrunchedStatSouceMappingConfig>();
            try
            {
                foreach (int uniqueId in uniqueIds)
                {
                    resultant.Add(aggInfoByUniqueId[uniqueId]);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return resultant;
        }

        /// <summary>
        /// Single-id lookup that returns null rather than throwing when the id is unknown.
        /// </summary>
        public static CrunchedStatSouceMappingConfig GetAggInfoFromUniqueId(int uniqueId)
        {
            if (aggInfoByUniqueId.ContainsKey(uniqueId))
                return aggInfoByUniqueId[uniqueId];
            return null;
        }

        /// <summary>
        /// Returns a copy so callers can change the list without touching ParamsInfo; any missing
        /// key is logged and gives an empty list.
        /// </summary>
        public static List<int> GetParamsInfoUniqueId(string sourceClassName, string targetClassName, int groupId)
        {
            try
            {
                return ParamsInfo[sourceClassName][targetClassName][groupId].DeepCopy();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new List<int>();
            }
        }

        /// <summary>
        /// Unlike GetParamsInfoUniqueId, a missing source, target or groupId throws
        /// KeyNotFoundException to the caller.
        /// </summary>
        public static List<CrunchedStatSouceMappingConfig> GetParamsInfo(string sourceClassName, string targetClassName, int groupId)
        {
            return GetAggInfoFromUniqueId(ParamsInfo[sourceClassName][targetClassName][groupId]);
        }

        /// <summary>
        /// Looks up requiredParamsByTarget by target class name and returns the stored dictionary
        /// itself, so changes by the caller alter the index; a missing name is logged and gives a
        /// new empty dictionary.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<int>>> GetReqInfoByStatName(string statName)
        {
            try
            {
                return requiredParamsByTarget[statName];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new Dictionary<string, Dictionary<int, List<int>>>();
            }
        }

        /// <summary>
        /// Same as GetReqInfoByStatName but keyed by source class name in requiredParamsBySource.
        /// </summary>
        public static Dictionary<string, Dictionary<int, List<int>>> GetReqInfoByPersistentName(string persistent)
        {
            try
            {
                return requiredParamsBySource[persistent];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new Dictionary<string, Dictionary<int, List<int>>>();
            }
        }

        /// <summary>
        /// Returns the live uniqueId-to-config dictionary, so caller changes show up in every
        /// lookup above.
        /// </summary>
        public static Dictionary<int, CrunchedStatSouceMappingConfig> Get()
        {
            return aggInfoByUniqueId;
        }
    }
}

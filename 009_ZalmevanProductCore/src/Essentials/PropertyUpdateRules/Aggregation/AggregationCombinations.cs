/*
 * Turns each row of a property-update-rule table into one new instance per configured aggregation
 * table, using reflection. The primary-key columns are copied from the row first. They give a key
 * string, and a key already seen for that table is skipped. The remaining properties with the same
 * name are then copied, and the instance is handed to PuRulesCache.AddToProcessedData. The
 * seen-key set lives only for one call, so the same combination passed in a later call is not
 * filtered here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation
{
    public class AggregationCombinations
    {
        #region AggregationCombination

        public static string AGG_TABLE_NAME = "AggTableName";
        public static string PRIMARY_ATTRIBUTES = "PrimaryAttributes";
        public static Dictionary<string, List<string>> aggregationCombinationsTablesByPuTable = new Dictionary<string, List<string>>();
        /// <summary>
        /// Holds one aggregation table name and the names of its primary attributes.
        /// </summary>
        public class AggregationCombinationConfig
        {
            public string AggTableName { get; set; }
            public List<string> PrimaryAttributes { get; set; }
        }
        /// <summary>
        /// Every aggregation table name must be a key in PuRuleTableCreator.primaryColumns and
        /// resolve to a type with a parameterless constructor. Otherwise an exception ends
        /// processing for all remaining rows and tables, and it is only logged.
        /// </summary>
        public static void PrepareAggregationCombinationsData(PuRule puRule, Type puTableType, List<object> puTableRows, List<PrimaryKeyCombinationTableConfig> aggregationCombinations)
        {
            try
            {
                // Shared across all rows and all aggregation tables; keys are tracked per table,
                // so an identical key string for two different tables is kept for each.
                var primaryKeys = new HashSet<Tuple<string, string>>();
                foreach (var objInstance in puTableRows)
                {
                    foreach (var config in aggregationCombinations)
                    {
                        string aggTableName = config.tableName;
                        // If the lookup yields null, GetProperties on the next line throws, and
                        // the outer catch abandons the rest of the loop.
                        var aggTableType = ExceptionUtil.Try(() => ReportConfigCache.GetPersistentModelTypeForFullName(aggTableName, true), null);
                        var properties = aggTableType.GetProperties();
                        // A fresh instance is built for every row and table pair, so unset
                        // properties keep their type defaults.
                        var aggModelInstance = Activator.CreateInstance(aggTableType);
                        var primaryKeyReference = PuRuleExecution.GetPrimaryKeysReference(aggTableName, aggTableType);
                        foreach (var rule in PuRuleTableCreator.primaryColumns[aggTableName].Values)
                        {
                            // Despite the names, the value flows from the rule-table row to the
                            // aggregation instance. A key attribute missing on either type is left
                            // at its default and still takes part in the key string.
                            var sourceProperty = aggTableType.GetProperty(rule.attributeName);
                            var targetProperty = puTableType.GetProperty(rule.attributeName);
                            if (sourceProperty != null && targetProperty != null)
                            {
                                var auditValue = targetProperty.GetValue(objInstance, null);
                                sourceProperty.SetValue(aggModelInstance, auditValue, null);
                            }
                        }
                        // The key is computed from the key properties just set, so it must come
                        // after the copy loop above.
                        string primaryData = PuRuleExecution.GetIdentifiersValue(primaryKeyReference, aggModelInstance, "_");
                        // Example: two rows with equal key values for table T. The first is
                        // recorded at the end of this loop, and the second is skipped here before
                        // any further copying.
                        if (primaryKeys.Contains(Tuple.Create(aggTableName, primaryData))) continue;

                        foreach (PropertyInfo property in properties)
                        {
                            // Key columns are excluded because they were already filled above.
                            // Only properties present on both types by name are copied.
                            if (primaryKeyReference.NotContainsKey(property.Name))
                            {
                                var sourceProperty = puTableType.GetProperty(property.Name);
                                if (property != null && sourceProperty != null)
                                {
                                    var audiValue = sourceProperty.GetValue(objInstance, null);
                                    property.SetValue(aggModelInstance, audiValue, null);
                                }
                            }
                        }
                        PuRulesCache.AddToProcessedData(aggModelInstance, puRule, PURecordingTypes.Aggregation, primaryData, aggTableName);
                        // The key is recorded only after AddToProcessedData returns. A throw there
                        // leaves it unrecorded, but the outer catch ends the loop anyway.
                        primaryKeys.Add(Tuple.Create(aggTableName, primaryData));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.PuruleError("Exception Occured while Preparing Aggregation Combination Data " + ex.ToJsonString());
            }
        }
        #endregion
    }
}

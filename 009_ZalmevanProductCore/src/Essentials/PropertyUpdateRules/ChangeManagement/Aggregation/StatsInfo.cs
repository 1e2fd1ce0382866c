/*
 * Reads a "Meta" sheet from an Excel workbook, records each row as a persistent model description
 * and loads that model's own sheet of attributes, splitting them into primary and common
 * attributes and keeping per-attribute meta properties. Initialize then names and creates a table
 * for each model that has primary attributes. AddAttributesToCache is meant to run after
 * Initialize: per table it resolves the model type, replaces the model's stored attribute records,
 * persists its attribute cache and notes extra key properties, then discards the table and
 * meta-prop state. CheckIsDPM, IsSpecialCase and GetSubIds read the state left behind.
 */
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

using NHibernate.Criterion;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation
{

    /// <summary>
    /// All state is static, so every call shares one set of dictionaries for the whole process.
    /// </summary>
    public class StatsInfo
    {
        /// <summary>
        /// Attribute metaProps
        /// </summary>
        public static Dictionary<long, Dictionary<string, object>> attributesMetaProps = new Dictionary<long, Dictionary<string, object>>();

        /// <summary>
        /// Keyed by persistent model name; LoadAttributeInfo only adds models with at least one
        /// primary attribute.
        /// </summary>
        public static Dictionary<string, Essentials.DynamicTable.DynamicTable> tableInfo = new Dictionary<string, Essentials.DynamicTable.DynamicTable>();

        /// <summary>
        /// Keyed by type full name. An entry exists only for models with more than three primary
        /// attributes, and it lists those primary attribute names that are not properties of
        /// CrunchedStat, sorted. It is never cleared.
        /// </summary>
        private static Dictionary<string, List<string>> AdditionalPrimaryKeys = new Dictionary<string, List<string>>();


        /// <summary>
        /// PersistentModel Info
        /// </summary>
        public static Dictionary<string, PersistentModelInfo> persistentModelInfo = new Dictionary<string, PersistentModelInfo>();

        /// <summary>
        /// Loads Meta sheet from Excel file and initializes static variables
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <param name="productName"></param>
        public static void Initialize(string fileLocation, string productName)
        {
            // Passed to CreateTable as the base type of each generated table.
            Type baseType = typeof(CrunchedStat);

            ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(fileLocation, "Meta", null,
            (metaInfo, extraProps) =>
            {
                // A later Meta row with the same name overwrites the earlier one here.
                persistentModelInfo[metaInfo.name] = metaInfo;

                // Loads the sheet named after the class part of the model name, which may add an
                // entry to tableInfo.
                LoadAttributeInfo(fileLocation, metaInfo, extraProps);

                if (extraProps.ContainsKey("DependentStatsOnDelegation") && extraProps["DependentStatsOnDelegation"] != null)
                {
                    // The cell holds a JSON array of strings; for ["A","B"], both A and B are
                    // registered as dependent on this model.
                    List<string> dependantStats = JsonConvert.DeserializeObject<List<string>>(extraProps["DependentStatsOnDelegation"].ToString());
                    foreach (string stat in dependantStats)
                    {
                        DashboardConfig.AddDependentStatsOnDelegation(metaInfo.name, stat);
                    }
                }

                return true;
            });

            //DynamicTable
            foreach (KeyValuePair<string, Essentials.DynamicTable.DynamicTable> table in tableInfo)
            {
                try
                {
                    // With productName "P" and class name "X" the table is named "P_stats_X".
                    table.Value.TableName = productName + "_stats_" + PersistentModelInfo.GetClassNameFromPersistentModelFullName(table.Value.PersistentModel);
                    CreateDPMFromXLS.CreateTable(table.Value, baseType);

                }
                catch (Exception e)
                {
                    // A failing table is logged and skipped; it stays in tableInfo, so
                    // AddAttributesToCache still visits it.
                    Log.Exception(e);
                    continue;
                }
            }
        }

        /// <summary>
        /// Prepare dynamic statistics based on Attributes
        /// </summary>
        public static void AddAttributesToCache()
        {
            Type baseType = typeof(CrunchedStat);

            foreach (KeyValuePair<string, Essentials.DynamicTable.DynamicTable> table in tableInfo)
            {
                try
                {
                    Type tableType = CompilerHelper.GetBaseClassType(table.Value.PersistentModel);
                    // Looks the model up by the type's full name; if that differs from the Meta
                    // sheet name, the lookup throws and this table is logged and skipped.
                    persistentModelInfo[tableType.FullName].PersistentTypeAsType = tableType;
                    PersistentModelInfo.Add(persistentModelInfo[tableType.FullName]);
                    AttributesCache attributeCollector = AttributesCache.Load(tableType, table.Value.PersistentModel);
                    // The threshold is strict: four or more primary attributes create an entry,
                    // three do not.
                    if (table.Value.primaryTableAttribute.Count > 3 && AdditionalPrimaryKeys.NotContainsKey(tableType.FullName))
                        AdditionalPrimaryKeys.Add(tableType.FullName, new List<string>());

                    // Deletes stored attribute records under both the sheet name and the type full
                    // name, so the persisted set comes only from the current sheet.
                    DBService.DeleteDatabaseItems<Essentials.Configurations.Attributes.Attributes>(Restrictions.In("persistentModel", new string[] { table.Value.PersistentModel, tableType.FullName }));
                    foreach (Essentials.Configurations.Attributes.Attributes attribute in table.Value.primaryTableAttribute)
                    {
                        // Primary attributes that CrunchedStat already has as properties are not
                        // treated as extra keys.
                        if (baseType.GetProperty(attribute.attributeName) == null && AdditionalPrimaryKeys.ContainsKey(tableType.FullName))
                            AdditionalPrimaryKeys[tableType.FullName].Add(attribute.attributeName);
                        // Attributes without sheet meta props get an empty dictionary.
                        attributeCollector.prepareAttributesCacheProps<Essentials.Configurations.Attributes.Attributes>(attribute, attributesMetaProps.ContainsKey(attribute.attributeId) ? attributesMetaProps[attribute.attributeId] : new Dictionary<string, object>());
                    }

                    foreach (Essentials.Configurations.Attributes.Attributes attribute in table.Value.commonTableAttribute)
                    {
                        attributeCollector.prepareAttributesCacheProps<Essentials.Configurations.Attributes.Attributes>(attribute, attributesMetaProps.ContainsKey(attribute.attributeId) ? attributesMetaProps[attribute.attributeId] : new Dictionary<string, object>());
                    }

                    attributeCollector.Persist();
                    if (AdditionalPrimaryKeys.ContainsKey(tableType.FullName))
                        AdditionalPrimaryKeys[tableType.FullName].Sort();

                    AttributesCache.LoadAttributeFromDb(tableType.FullName, tableType);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    continue;
                }
            }

            //clear used attributes
            tableInfo = new Dictionary<string, Essentials.DynamicTable.DynamicTable>();
            // Tables and meta props are dropped after use; persistentModelInfo and
            // AdditionalPrimaryKeys remain for later lookups.
            attributesMetaProps.Clear();
        }

        /// <summary>
        /// Loads Attributes
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <param name="metaInfo"></param>
        /// <param name="extraProps"></param>
        public static bool LoadAttributeInfo(string fileLocation, PersistentModelInfo metaInfo, Dictionary<string, object> extraProps)
        {
            // A fresh table collects this model's attributes; it is kept only if it ends up with a
            // primary attribute.
            Essentials.DynamicTable.DynamicTable dynamicTable = new Essentials.DynamicTable.DynamicTable();
            ExcelLoader.LoadExcelSheet1<Essentials.Configurations.Attributes.Attributes>(
                fileLocation,
                PersistentModelInfo.GetClassNameFromPersistentModelFullName(metaInfo.name),
                null,
                (attributes, metaProps) =>
                {
                    // Any attributeInfo containing "Primary:" in any letter case marks a primary
                    // attribute; null goes to common.
                    if (attributes.attributeInfo != null && attributes.attributeInfo.IndexOf("Primary:", StringComparison.OrdinalIgnoreCase) != -1)
                        dynamicTable.primaryTableAttribute.Add(attributes);
                    else
                        dynamicTable.commonTableAttribute.Add(attributes);
                    if (metaProps != null && metaProps.Count > 0)
                    {
                        // The first meta props seen for an attributeId are kept; later ones for
                        // the same id are ignored.
                        if (attributesMetaProps.NotContainsKey(attributes.attributeId))
                            attributesMetaProps.Add(attributes.attributeId, metaProps);
                    }

                    return true;
                }
            );
            if (dynamicTable.primaryTableAttribute.Count > 0)
            {
                dynamicTable.PersistentModel = metaInfo.name;
                // Add throws if the same model name reaches here twice.
                tableInfo.Add(dynamicTable.PersistentModel, dynamicTable);
            }

            return true;
        }

        /// <summary>
        /// function to check that model is DPM model or not 
        /// </summary>
        /// <param name="statType"></param>
        public static bool CheckIsDPM(string statType)
        {
            // True for any model named in the Meta sheet, even one without a table.
            if (persistentModelInfo.ContainsKey(statType))
                return true;
            return false;
        }

        /// <summary>
        /// Check stat type is special case
        /// </summary>
        /// <param name="type"></param>
        public static bool IsSpecialCase(Type type)
        {
            // True only for types registered with more than three primary attributes.
            if (AdditionalPrimaryKeys.ContainsKey(type.FullName))
                return true;
            return false;
        }

        /// <summary>
        /// getting SubIds for DPM
        /// </summary>
        /// <param name="stat"></param>
        public static string GetSubIds(ICrunchedStat stat)
        {
            Type statType = stat.GetType();
            System.Text.StringBuilder subIds = new System.Text.StringBuilder();
            // Other types, or types with no extra keys, get an empty string.
            if (AdditionalPrimaryKeys.ContainsKey(statType.FullName) && AdditionalPrimaryKeys[statType.FullName].Count > 0)
            {
                foreach (string subId in AdditionalPrimaryKeys[statType.FullName])
                {
                    // A null property value appends nothing, so keys Dept and Region with values
                    // "HR" and null give "HR:".
                    string value = statType.GetProperty(subId).GetValue(stat)?.ToString();
                    subIds.Append(value);
                    subIds.Append(':');
                }
                // Drops the trailing colon left by the loop.
                subIds.Remove(subIds.Length - 1, 1);
            }
            return subIds.ToString();
        }
    }
}

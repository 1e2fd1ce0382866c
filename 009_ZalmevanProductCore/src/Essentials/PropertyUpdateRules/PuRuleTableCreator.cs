/*
 * Builds and maintains the column definitions of PuRule tables, and the interlink settings that
 * let a table cell open a filtered source report. PreparePuRuleTable drives the main flow. For
 * each table config whose model version changed, or when all attributes must be loaded, or when
 * change tracking is on, it merges table attributes with their source attributes into the shared
 * static columns and primaryColumns maps. The interlinks it attaches come from
 * PrepareInterLinksForPuRule, GetInterLinksForPuRuleAttribute and addAllfiltersForInterLinks. It
 * then queues dynamic persistent models, generates them in one bulk assembly, and syncs the
 * attributes cache and database, reloading unchanged tables from stored rows instead. Other static
 * methods rewrite stored interlinks for another persistent model or for one report's filters, and
 * hand out decreasing custom ids under named locks.
 */
using Zalmevan.Configurations;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.AppEnvironment;
using Extensions = Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Common.Extensions;
using Microsoft.Kiota.Abstractions.Extensions;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Quartz.Impl;
using Quartz;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleTableCreator
    {

        /// <summary>
        /// Names of the shared columns a PuRule table can carry. COMMON_ATTRIBUTES_NAMES_LIST
        /// groups most of them. GetMergedAttributesForPuRule compares a source attribute name
        /// against COUNT_COLUMN_NAME when deciding whether to build an interlink.
        /// </summary>
        public static string COUNT_COLUMN_NAME = "Count";
        public static string DECOUNT_COLUMN_NAME = "DeCount";
        public static string UNITS_COLUMN_NAME = "Unit";
        public static string NO_OF_UNITS_COLUMN_NAME = "NoOfUnit";
        public static string YES_OR_NO_COLUMN_NAME = "YesOrNo";
        public static string SCOPE_COMBINATIONS_COLUMN_NAME = "scopeCombinationsColumn";
        public static string TABLE_INSERTION_TIME = "TableInsertionTime";
        /// <summary>
        /// These row identifier names match the AttributeName entries that the static constructor
        /// gives to the three row-identifier aggregation operations. A generated row-identifier
        /// column therefore refers to one of these common attributes by name.
        /// </summary>
        public static string SUM_ROW_IDENTIFIER = "SumRowIdentifier";
        public static string MIN_ROW_IDENTIFIER = "MinRowIdentifier";
        public static string MAX_ROW_IDENTIFIER = "MaxRowIdentifier";
        public static string MIN_IDENTIFIER = "Min";
        public static string UNIQUE_ID = "UniqueId";
        public static string MAX_IDENTIFIER = "Max";
        public static string ENTITY_LEVEL_TREND_ANALYSIS = "EntityLevelTrendAnalysis";
        public static string COLUMN_EXPAND = "ColumnExpand";
        public static string ROW_EXPAND = "RowExpand";
        public static string UNIQUE_STAT = "UniqueStat";
        public static string UA_UNIT = "UAUnit";
        public static string UA_COMBINATIONS = "UACombinations";
        /// <summary>
        /// Serves both as the key of a table's data scope config in its other settings and as the
        /// attribute name of the table column that stores each row's scope.
        /// PrepareInterLinksForDataScopeAttribute reads both, so a table with a data scope setting
        /// also needs a column of this name.
        /// </summary>
        public static string DATA_SCOPE = "dataScope";
        public static string PURULE_TABLE_ATTRIBUTES = "PuRuleTableAttributes";
        /// <summary>
        /// GetIdentifierValueColumn sets this as the mappedSourceDataModelIdentifier of the
        /// row-identifier columns it generates.
        /// </summary>
        public static string PURULE_COMMON_ATTRIBUTES = "PuRuleCommonAttributes";
        public static string PURULE = "PuRule";
        public static String OTHER_SETTINGS_TREND_COMBINATIONS = "TrendCombinations";
        public static String OTHER_SETTINGS_AGGREGATION_COMBINATIONS = "AggregationCombinations";
        public static List<string> developingPuRuleModules = new List<string>(); 
        /// <summary>
        /// Holds, per PuRule table name, the non-primary columns keyed by attribute name.
        /// PreparePuRuleTable and UpdateAttributesCacheForPuRuleTableAttributes fill it with
        /// Dictionary.Add. The inner dictionary for a table must already exist and must not hold
        /// the name yet; otherwise the call throws and the surrounding catch logs it and skips the
        /// rest of that table.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Attributes>> columns { get; set; }
        /// <summary>
        /// Holds, per PuRule table name, the identifier columns keyed by attribute name, filled the
        /// same way as columns. For trend date columns, PrepareInterLinksForPuRule reads the Unit
        /// column's attribute id from here.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Attributes>> primaryColumns { get; set; }
        /// <summary>
        /// Rules grouped by their puRuleTableName. AddToDependantRules creates the list on first
        /// use for a table and appends to it afterwards.
        /// </summary>
        public static Dictionary<string, List<PuRule>> dependentRules { get; set; }
        /// <summary>
        /// Counter for generated attribute ids. It holds -1 until Initialize replaces it with the
        /// value cached under CustomAttributeId.
        /// </summary>
        public static int CUSTOM_ATTRIBUTE_ID = -1;

        /// <summary>
        /// Counter for generated rule ids, decremented by GetNextPuRuleId. Unlike the attribute
        /// counter, it is not read from or written to the cache here, so each process starts it
        /// again at -1.
        /// </summary>
        public static int CUSTOM_ATTRIBUTE_PURULE_ID = -1;
        /// <summary>
        /// Maps each aggregation operation to a settings map. Prefix goes before a generated column
        /// name, AttributeName names the common attribute a generated column maps to, and
        /// DependsOnOthers flags the three row-identifier operations. Possess exists only for Min
        /// and Max and names the row-identifier operation whose column GetIdentifierValueColumn
        /// creates.
        /// </summary>
        public static Dictionary<AggregationOperation, Dictionary<String, Object>> AggregationOperationConfiguration { get; set; }
        /// <summary>
        /// Column names shared by PuRule tables, including the snapshot time column name from
        /// ChangeTrack.SnapshotConfig. Static field initializers run in textual order, so this list
        /// must stay below the fields it reads; otherwise it would hold nulls.
        /// </summary>
        public static List<string> COMMON_ATTRIBUTES_NAMES_LIST = new List<string>() { COUNT_COLUMN_NAME, DECOUNT_COLUMN_NAME, UNITS_COLUMN_NAME, NO_OF_UNITS_COLUMN_NAME, TABLE_INSERTION_TIME, ChangeTrack.SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, SCOPE_COMBINATIONS_COLUMN_NAME };
        public static List<string> ROW_IDENTIFIERS_NAMES_LIST = new List<string>() { SUM_ROW_IDENTIFIER, MIN_ROW_IDENTIFIER, MAX_ROW_IDENTIFIER };
        public static List<string> MIN_MAX_NAMES_LIST = new List<string>() { MIN_IDENTIFIER, MAX_IDENTIFIER };
        /// <summary>
        /// Operation lists that parallel the name lists above. GetMergedAttributesForPuRule and
        /// GetInterLinksForPuRuleAttribute use MIN_MAX_AGGREGATION_LIST to decide whether a column
        /// aggregates with Min or Max.
        /// </summary>
        public static List<AggregationOperation> ROW_IDENTIFIERS_AGGREGATION_LIST = new List<AggregationOperation> { AggregationOperation.SumRowIdentifier, AggregationOperation.MinRowIdentifier, AggregationOperation.MaxRowIdentifier };
        public static List<AggregationOperation> MIN_MAX_AGGREGATION_LIST = new List<AggregationOperation> { AggregationOperation.Min, AggregationOperation.Max };
        /// <summary>
        /// Sticky flag. Once IsPuRuleXlsModified sets it true, every later call returns true
        /// without checking files, because nothing in this class resets it.
        /// </summary>
        public static bool puRuleXLSModified = false;
        /// <summary>
        /// Names of the tables PreparePuRuleTable rebuilt, gathered across calls and modules. A
        /// name is appended again each time its table is rebuilt, and nothing in this class removes
        /// entries.
        /// </summary>
        public static List<String> modifiedPuRuleTables = new List<string>();
        /// <summary>
        /// Runs once before the class is first used. It creates the empty shared maps and fills
        /// AggregationOperationConfiguration; Add would throw on a repeated operation, so each
        /// operation appears here once.
        /// </summary>
        static PuRuleTableCreator()
        {
            columns = new Dictionary<string, Dictionary<string, Attributes>>();
            primaryColumns = new Dictionary<string, Dictionary<string, Attributes>>();
            dependentRules = new Dictionary<string, List<PuRule>>();
            /* Initializaing default Aggregation*/
            AggregationOperationConfiguration = new Dictionary<AggregationOperation, Dictionary<string, Object>>();
            AggregationOperationConfiguration.Add(AggregationOperation.None, new Dictionary<string, Object> { { "Prefix", "None" }, { "AttributeName", "None" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.Sum, new Dictionary<string, Object> { { "Prefix", "Count" }, { "AttributeName", "Count" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.Min, new Dictionary<string, Object> { { "Prefix", "First" }, { "AttributeName", "First" }, { "DependsOnOthers", false }, { "Possess", AggregationOperation.MinRowIdentifier } });
            // Example: a column aggregated with Max gets the Recent prefix. Its Possess entry,
            // MaxRowIdentifier, leads GetIdentifierValueColumn to a companion column prefixed
            // RecentRowPrimaryKey_ that maps to the MaxRowIdentifier common attribute.
            AggregationOperationConfiguration.Add(AggregationOperation.Max, new Dictionary<string, Object> { { "Prefix", "Recent" }, { "AttributeName", "Recent" }, { "DependsOnOthers", false }, { "Possess", AggregationOperation.MaxRowIdentifier } });
            AggregationOperationConfiguration.Add(AggregationOperation.ValueChange, new Dictionary<string, Object> { { "Prefix", "Change" }, { "AttributeName", "Change" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.Same, new Dictionary<string, Object> { { "Prefix", "Same" }, { "AttributeName", "Same" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.FirstValue, new Dictionary<string, Object> { { "Prefix", "FirstValue" }, { "AttributeName", "FirstValue" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.BitwiseOR, new Dictionary<string, Object> { { "Prefix", "BitwiseOR" }, { "AttributeName", "BitwiseOR" }, { "DependsOnOthers", false } });
            AggregationOperationConfiguration.Add(AggregationOperation.SumRowIdentifier, new Dictionary<string, Object> { { "Prefix", "CountRowPrimaryKey" }, { "AttributeName", "SumRowIdentifier" }, { "DependsOnOthers", true } });
            AggregationOperationConfiguration.Add(AggregationOperation.MinRowIdentifier, new Dictionary<string, Object> { { "Prefix", "FirstRowPrimaryKey" }, { "AttributeName", "MinRowIdentifier" }, { "DependsOnOthers", true } });
            AggregationOperationConfiguration.Add(AggregationOperation.MaxRowIdentifier, new Dictionary<string, Object> { { "Prefix", "RecentRowPrimaryKey" }, { "AttributeName", "MaxRowIdentifier" }, { "DependsOnOthers", true } });
        }

        /// <summary>
        /// Loads persisted counters and tuning values. Both config keys are optional; when one is
        /// absent, PuRuleOrganizer keeps its current worker or queue limit. The PuRule cache backup
        /// directory is created if missing.
        /// </summary>
        public static void Initialize()
        {
            // Must run before GetNextCustomAttributeId is used. Otherwise ids restart from -1 and
            // can repeat ids issued before a restart.
            CUSTOM_ATTRIBUTE_ID = CacheManager.Get<int>("CustomAttributeId");
            TrendPuRule.TREND_UNIQUE_KEY = CacheManager.Get<long>("TrendUniqueKey");
            
            if (AppConfig.HasConfig("PuRuleExecutionThreadCount"))
            {
                PuRuleOrganizer.MaxWorkersCount = AppConfig.ReadConfig<int>("PuRuleExecutionThreadCount");
                Log.PuruleInfo($"PuRuleExecutionThreadCount: {PuRuleOrganizer.MaxWorkersCount}");
            }

            if (AppConfig.HasConfig("maxPuRuleQueueCount"))
            {
                PuRuleOrganizer.maxQueueCount = AppConfig.ReadConfig<int>("maxPuRuleQueueCount");
                Log.PuruleInfo($"maxPuRuleQueueCount: {PuRuleOrganizer.maxQueueCount}");
            }


            string cachePath = AutomatedDataCollection.Constants.PuRuleCacheBackupPath;
            if (!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }


            Log.PuruleDebug($"Default CustomAttribute Id range is initialized to {CUSTOM_ATTRIBUTE_ID}");
            Log.PuruleDebug($"Default CUSTOM_ATTRIBUTE_PURULE_ID Id range is initialized to {CUSTOM_ATTRIBUTE_PURULE_ID}");

        }

        /// <summary>
        /// Rebuilds the columns of one module's tables in two passes. The first pass merges
        /// attributes for each table that needs rebuilding, records its name, and registers trend
        /// tables that have parents. The second pass queues a dynamic persistent model for each
        /// rebuilt table, generates them all in one bulk assembly named after the module, and then
        /// syncs cache and database. An error in one table is logged and the loop moves on; an
        /// error outside the loop is logged and ends the call.
        /// </summary>
        public static void PreparePuRuleTable(List<PuRuleTableConfig> puRuleTableConfigs, AuditDataModule module, bool changeTrack = false)
        {
            try
            {
                List<String> puRuleTablesToModify = new List<string>();
                List<string> toBeUpdateinDBPersistentModels = new List<string>();
                foreach (var puRuleTableConfig in puRuleTableConfigs)
                {
                    try
                    {
                        // A table is rebuilt when its persistent model info reports a version
                        // change, when all PuRule attributes must be loaded, or when change
                        // tracking is on. Otherwise it is only reloaded from stored attribute rows
                        // in the second pass.
                        if (((Reporting.Configuration.PersistentModelInfo.Items.ContainsKey(puRuleTableConfig.puRuleTableName) && Reporting.Configuration.PersistentModelInfo.Items[puRuleTableConfig.puRuleTableName].IsVersionChanged) || PuRule.loadAllPuRuleAttributes) || changeTrack)
                        {
                            // The name is recorded before any column is built, so a table whose
                            // preparation throws part way is still handled as modified in the
                            // second pass.
                            puRuleTablesToModify.Add(puRuleTableConfig.puRuleTableName);
                            modifiedPuRuleTables.Add(puRuleTableConfig.puRuleTableName);
                            String curPersistentModelName = puRuleTableConfig.puRuleTableName;
                            int curColumnIndex = 1;
                            // Collects trend settings: identifiers are fed in first, then the
                            // other columns, then the whole config. The date column it finds is
                            // passed to the interlink builders below.
                            TrendPeriodicColumnDetails trendColumn = new TrendPeriodicColumnDetails();

                            foreach (var identifier in puRuleTableConfig.identifiers)
                            {
                                PuRuleTableAttributes puRuleTableAttributes = PuRulesCache.puRuleTableNameByRuleAttributes[curPersistentModelName][identifier];
                                Attributes mergedAttributes = GetMergedAttributesForPuRule(puRuleTableAttributes);
                                // Tags each identifier with its 1-based position among the
                                // identifiers, appended to any info the merge kept. For
                                // identifiers [Host, User], User gets Primary:2, or
                                // Sortable,Primary:2 when its kept info was Sortable. A merged
                                // name missing from the list makes IndexOf return -1, giving
                                // Primary:0.
                                mergedAttributes.attributeInfo = String.IsNullOrEmpty(mergedAttributes.attributeInfo) ? $"Primary:{(puRuleTableConfig.identifiers.IndexOf(mergedAttributes.attributeName) + 1)}" : String.Join(',', new string[] { mergedAttributes.attributeInfo, $"Primary:{(puRuleTableConfig.identifiers.IndexOf(mergedAttributes.attributeName) + 1)}" });
                                primaryColumns[curPersistentModelName].Add(mergedAttributes.attributeName, mergedAttributes);
                                if (puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend)
                                {
                                    trendColumn.UpdateSettingsFromIdentifier(mergedAttributes);
                                }


                                AttributesCache.AddAttribute(curPersistentModelName, mergedAttributes);
                            }

                            Dictionary<int, List<Dictionary<string, object>>> queryRuleFiltersByRuleId = new Dictionary<int, List<Dictionary<string, object>>>();
                            // The table-level group-by map sends each source attribute id to the
                            // table column that holds its value. It is null when change tracking
                            // is on or preparation failed, and then no column receives a generated
                            // interlink.
                            Dictionary<string, Object> groupBy = PrepareInterLinksForPuRule(puRuleTableConfig, ref queryRuleFiltersByRuleId, trendColumn.dateColumn, changeTrack, null, null);
                            foreach (KeyValuePair<string, PuRuleTableAttributes> pair in PuRulesCache.puRuleTableNameByRuleAttributes[curPersistentModelName])
                            {
                                Dictionary<string, Object> interLink = null;
                                // Each column gets its own shallow copy, because
                                // GetInterLinksForPuRuleAttribute adds keys such as title and
                                // queryRule to the map it receives. Nested config dictionaries
                                // stay shared between the copies.
                                if (groupBy != null)
                                    interLink = new Dictionary<string, Object>(groupBy);
                                // Identifiers were merged in the loop above, so only the remaining
                                // columns are merged here, with interlinks, and marked as
                                // Analytics columns.
                                if (primaryColumns[curPersistentModelName].NotContainsKey(pair.Key))
                                {
                                    PuRuleTableAttributes puRuleTableAttributes = PuRulesCache.puRuleTableNameByRuleAttributes[curPersistentModelName][pair.Key];
                                    Attributes attributes = GetMergedAttributesForPuRule(puRuleTableAttributes, interLink, trendColumn.dateColumn);
                                    attributes.columnType = AttributeType.Analytics;
                                    columns[curPersistentModelName].Add(attributes.attributeName, attributes);
                                    if (puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend)
                                    {
                                        trendColumn.UpdateSettingsFromOtherColumns(attributes, puRuleTableAttributes);
                                    }

                                    AttributesCache.AddAttribute(curPersistentModelName, attributes);
                                }
                            }
                            if (puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend)
                            {
                                trendColumn.UpdateSettingsForMultipleColumns(puRuleTableConfig);
                            }

                        }
                        // Runs for each trend table that has parent tables, whether or not it was
                        // rebuilt above.
                        if (puRuleTableConfig.parentPuRuleTable != null && puRuleTableConfig.parentPuRuleTable.Count > 0 && puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend)
                        {
                            TrendCombinations.AddTrendTableName(puRuleTableConfig);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.PuruleError("PuRule table attribute preparation failed for " + puRuleTableConfig.puRuleTableName + " . reason : " + e.ToJsonString());
                    }
                }
                // Splits this call's table names into the rebuilt subset and the rest. Trend
                // periodic settings are initialized here only for tables that were not rebuilt,
                // since the rebuilt ones were fed to TrendPeriodicColumnDetails column by column
                // above.
                List<string> toBeUpdatedInPersistentModels = puRuleTableConfigs.Select(config => config.puRuleTableName).ToList();
                List<string> toBeLoadedPersistentModels = toBeUpdatedInPersistentModels.Intersect(puRuleTablesToModify).ToList<string>();
                List<string> toBeUpdateinMemoryPersistentModels = toBeUpdatedInPersistentModels.Except(toBeLoadedPersistentModels).ToList();
                TrendPeriodicColumnDetails.Initialize(toBeUpdateinMemoryPersistentModels);
                TrendCombinations.UpdateTrendPeriodicSettings(module, puRuleTablesToModify);
                foreach (var puRuleTableConfig in puRuleTableConfigs)
                {
                    String puRuleTableName = puRuleTableConfig.puRuleTableName;
                    if (puRuleTablesToModify.Contains(puRuleTableName) || PuRule.loadAllPuRuleAttributes || changeTrack)
                    {
                        // Describes the table's view from its merged primary and other columns and
                        // its source persistent model. The table name also serves as the
                        // persistent model name.
                        ViewInfo viewInfo = new ViewInfo();
                        viewInfo.persistentModelName = puRuleTableName;
                        viewInfo.tableName = puRuleTableName;
                        TableInfo.ComputeFromAttributes(columns[puRuleTableName].Values.ToList(), primaryColumns[puRuleTableName].Values.ToList(), viewInfo, puRuleTableConfig.sourcePersistentModel);
                        List<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetName().Name == viewInfo.persistentModelName).ToList();
                        // Models are only queued here. BulkGeneratePersistentModels below
                        // generates all queued models at once, and
                        // UpdateAttributesCacheForPuRuleTableAttributes runs after it and looks up
                        // the persistent model types by name.
                        DynamicPersistentModelManager.queueDpm(viewInfo, true);
                    }
                }
                var toBeUpdateInPersistentModels = DynamicPersistentModelManager.BulkGeneratePersistentModels("BulkAssembly" + module.ToString(), true, true);
                // All names go in as models to load, and the rebuilt names as models to write to
                // the database.
                UpdateAttributesCacheForPuRuleTableAttributes(toBeUpdatedInPersistentModels, puRuleTablesToModify, changeTrack);
                TrendPuRule.PrepareTrendConfig(puRuleTablesToModify);

            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.PuruleError(e.ToJsonString());
            }

        }

        /// <summary>
        /// Creates the companion row-identifier column for a Min or Max column and links the
        /// original to it through rowIdentifierAttributeName, which changes the passed attribute.
        /// For Max on Status, Possess gives MaxRowIdentifier, whose Prefix yields
        /// RecentRowPrimaryKey_Status mapped to the MaxRowIdentifier common attribute. Only Min and
        /// Max have a Possess entry, so any other aggregation makes the lookup throw
        /// KeyNotFoundException. Each call takes a fresh id from GetNextCustomAttributeId and sets
        /// showOrder to -1.
        /// </summary>
        public static PuRuleTableAttributes GetIdentifierValueColumn(PuRuleTableAttributes puRuleTableAttributes)
        {
            AggregationOperation operation = (AggregationOperation)AggregationOperationConfiguration[puRuleTableAttributes.aggregation]["Possess"];
            PuRuleTableAttributes newPuRuleAttribute = new PuRuleTableAttributes();
            newPuRuleAttribute.applicablePuRules = puRuleTableAttributes.applicablePuRules;
            newPuRuleAttribute.subPuRuleId = puRuleTableAttributes.subPuRuleId;
            newPuRuleAttribute.puRuleTableName = puRuleTableAttributes.puRuleTableName;
            newPuRuleAttribute.attributeId = GetNextCustomAttributeId();

            String attributePrefix = AggregationOperationConfiguration[operation]["Prefix"]?.ToString() + "_";
            newPuRuleAttribute.attributeName = attributePrefix + puRuleTableAttributes.attributeName;
            newPuRuleAttribute.attributeDisplayName = attributePrefix + puRuleTableAttributes.attributeName;
            newPuRuleAttribute.mappedSourceDataModelIdentifier = PURULE_COMMON_ATTRIBUTES;
            newPuRuleAttribute.sourceAttributeName = AggregationOperationConfiguration[operation]["AttributeName"].ToString();
            newPuRuleAttribute.aggregation = operation;
            puRuleTableAttributes.rowIdentifierAttributeName = newPuRuleAttribute.attributeName;
            newPuRuleAttribute.showOrder = -1;
            return newPuRuleAttribute;

        }

        /// <summary>
        /// Applies VerifyAndReturnPropertyTypes to each entry, keeping order and length.
        /// </summary>
        private static List<string> VerifyAndUpdatePropertyTypes(List<string> allPropertiesTypes)
        {
            List<string> updatedAllPropertiesTypes = new List<string>();
            foreach (string propType in allPropertiesTypes)
            {
                updatedAllPropertiesTypes.Add(VerifyAndReturnPropertyTypes(propType));
            }
            return updatedAllPropertiesTypes;
        }



        /// <summary>
        /// Turns exactly datetime and guid into DateTime and Guid and returns any other name as
        /// given. Matching is case-sensitive, so Datetime passes through unchanged. A null type is
        /// logged and treated as string.
        /// </summary>
        public static string VerifyAndReturnPropertyTypes(String dataTypeFromAttributes)
        {
            if (dataTypeFromAttributes == null)
            {
                Log.PuruleError("ConfigERROR dataType is NULL. Investigare this property. Returning default as string ");
                return "string";
            }
            if (dataTypeFromAttributes.Equals("datetime"))
            {
                return "DateTime";
            }
            else if (dataTypeFromAttributes.Equals("guid"))
            {
                return "Guid";
            }
            else
            {
                return dataTypeFromAttributes;
            }
        }

        /// <summary>
        /// Maps a type name to a Type by exact, case-sensitive match against the listed keyword or
        /// framework spellings. Unlisted names, for example Int32 without its namespace, return
        /// null instead of throwing, so callers must handle null.
        /// </summary>
        public static Type GetTypeFromName(string typeName)
        {
            switch (typeName)
            {
                case "System.String":
                case "string":
                    return typeof(string);
                case "System.Int32":
                case "int":
                    return typeof(int);
                case "System.Guid":
                case "guid":
                    return typeof(Guid);
                case "System.DateTime":
                case "DateTime":
                    return typeof(DateTime);
                case "long":
                case "System.Int64":
                    return typeof(long);
                case "Double":
                case "double":
                    return typeof(double);
                case "bool":
                case "Boolean":
                    return typeof(bool);
                default:
                    return null;
            }
        }


        /// <summary>
        /// Logs each table's primary column names from the argument. The argument hides the static
        /// primaryColumns field and has a different shape; the other columns still come from the
        /// static columns map.
        /// </summary>
        public static void Print(Dictionary<string, List<Attributes>> primaryColumns)
        {

            foreach (var item in primaryColumns)
            {
                Log.PuruleInfo("TableName: " + item.Key);
                Log.PuruleInfo("Primary: " + item.Value.Select(row => row.attributeName).ToJsonString());
                Log.PuruleInfo("Other columns:");
                if (columns.ContainsKey(item.Key))
                    Log.PuruleInfo(columns[item.Key].Keys.ToJsonString() ?? "");
                else
                    Log.PuruleInfo(" empty other columns");
            }


        }

        /// <summary>
        /// Resolves the data source name through the delegation control registered for the
        /// identifier, and returns null when there is none.
        /// </summary>
        public static String GetBaseTableNameForIdentifier(String persistentModelIdentifier)
        {
            DelegationControl dc = DelegationManager.GetDelegationControl(persistentModelIdentifier);

            if (dc == null)
                return null;
            Log.PuruleDev(" Table Name identified for the persistentModelIdentifier:" + persistentModelIdentifier + " " + dc.dataSource.Name);

            return dc.dataSource.Name;
        }

        /// <summary>
        /// Builds the Attributes for a PuRule column in layers: a base copied from the source
        /// attribute, or minimal fields when none is found; then generated interlinks when none are
        /// configured; then the PuRule attribute's own values, which override the source. Global
        /// identifiers from the rules' execution attributes are merged in. Inherited Primary tags
        /// are stripped unless the PuRule attribute supplies its own info. interLink is the table
        /// group-by map, and dateColumn marks the trend date column.
        /// </summary>
        public static Attributes GetMergedAttributesForPuRule(PuRuleTableAttributes puRuleTableAttributes, Dictionary<string, Object> interLink = null, string dateColumn = null)
        {

            string mappedSourceDataModelIdentifier = puRuleTableAttributes.mappedSourceDataModelIdentifier;
            string sourceAttributeName = puRuleTableAttributes.sourceAttributeName;
            Attributes sourceAttributes = null;
            // A source lookup needs both the mapped model and the source attribute name.
            // GetAttributes resolves a dotted name through global attribute references.
            if (!puRuleTableAttributes.mappedSourceDataModelIdentifier.IsNullOrEmpty() && !puRuleTableAttributes.sourceAttributeName.IsNullOrEmpty())
            {
                mappedSourceDataModelIdentifier = puRuleTableAttributes.mappedSourceDataModelIdentifier;
                sourceAttributes = GetAttributes(mappedSourceDataModelIdentifier, sourceAttributeName);
            }
            Attributes resultantAttributes = new Attributes();
            if (sourceAttributes == null || sourceAttributes == null)
            {
                // Without a source attribute, the column keeps only its own id and names, and a
                // missing dataType falls back to string after being logged.
                if (puRuleTableAttributes.dataType.IsNullOrEmpty())
                {
                    Log.PuruleError("ConfigERROR You need to define dataType else we will assume it as string and proceed.");
                    resultantAttributes.dataType = "string";
                }
                else
                    resultantAttributes.dataType = puRuleTableAttributes.dataType;

                resultantAttributes.attributeId = puRuleTableAttributes.attributeId;
                resultantAttributes.attributeName = puRuleTableAttributes.attributeName;
                resultantAttributes.attributeDisplayName = puRuleTableAttributes.attributeDisplayName;
            }
            else
            {
                // Values come from the source attribute through CopyPropertiesIfNotNullAndDefault.
                // An explicit dataType on the PuRule attribute then overrides the copied one.
                sourceAttributes.CopyPropertiesIfNotNullAndDefault(resultantAttributes);
                if (!puRuleTableAttributes.dataType.IsNullOrEmpty())
                {
                    resultantAttributes.dataType = puRuleTableAttributes.dataType;
                }
            }
            resultantAttributes.interLinks = puRuleTableAttributes.interLinks;
            // Interlinks are generated only when none are configured, a table group-by map was
            // passed, and the column has a source report. Count-sourced, Sum, Min and Max columns
            // qualify. For example, a Sum column with sourceReportId 305 gets a list holding one
            // entry keyed 305.
            if (resultantAttributes.interLinks == null || resultantAttributes.interLinks.Count == 0)
            {
                if ((puRuleTableAttributes.sourceAttributeName == COUNT_COLUMN_NAME || puRuleTableAttributes.aggregation == AggregationOperation.Sum || MIN_MAX_AGGREGATION_LIST.Contains(puRuleTableAttributes.aggregation)) && interLink != null && puRuleTableAttributes.sourceReportId != 0)
                {
                    resultantAttributes.interLinks = GetInterLinksForPuRuleAttribute(puRuleTableAttributes, interLink, dateColumn);
                }
                else if (MIN_MAX_AGGREGATION_LIST.Contains(puRuleTableAttributes.aggregation) && interLink != null && puRuleTableAttributes.sourceReportId != 0 && !puRuleTableAttributes.rowIdentifierAttributeName.IsNullOrEmpty())
                {
                    Dictionary<int, int> linkedAttributes = new Dictionary<int, int>() { { puRuleTableAttributes.attributeId, PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableAttributes.puRuleTableName][puRuleTableAttributes.rowIdentifierAttributeName].attributeId } };
                    resultantAttributes.interLinks = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object> {
                            { $"{puRuleTableAttributes.sourceReportId}", new Dictionary<string, object> { { "linkedAttribute", linkedAttributes }, { "openDetailedView", true } } }
                        }
                    };
                }
            }

            // The PuRule attribute's own values are applied over the merged result after the
            // interlinks are set. The explicit assignments below then settle fields where it must
            // win whenever set: a non-zero id, transformer, input type and show order.
            puRuleTableAttributes.CopyPropertiesIfNotNullAndDefault(resultantAttributes);
            updateGlobalIdentifierForExecutionAttributes(puRuleTableAttributes, resultantAttributes);
            if (puRuleTableAttributes.attributeId != 0)
            {
                resultantAttributes.attributeId = puRuleTableAttributes.attributeId;
            }

            if (!puRuleTableAttributes.clientTransformer.IsNullOrEmpty())
            {
                resultantAttributes.clientTransformer = puRuleTableAttributes.clientTransformer;
            }

            if (!puRuleTableAttributes.inputType.IsNullOrEmpty())
            {
                resultantAttributes.inputType = puRuleTableAttributes.inputType;
            }
            // For dotted names, which GetAttributes resolves through global references, the name,
            // display name and persistent model keep the values already merged.
            if (!puRuleTableAttributes.attributeName.Contains("."))
            {
                resultantAttributes.attributeName = puRuleTableAttributes.attributeName;
                resultantAttributes.attributeDisplayName = puRuleTableAttributes.attributeDisplayName;
                resultantAttributes.persistentModel = puRuleTableAttributes.puRuleTableName;
            }

            if (puRuleTableAttributes.showOrder.HasValue)
            {
                resultantAttributes.showOrder = puRuleTableAttributes.showOrder;
            }
            // An explicit attributeInfo wins. Otherwise inherited entries starting with Primary:
            // are dropped, so Sortable,Primary:1 from the source becomes Sortable.
            // PreparePuRuleTable then appends this table's own position for identifier columns.
            if (!puRuleTableAttributes.attributeInfo.IsNullOrEmpty())
            {
                resultantAttributes.attributeInfo = puRuleTableAttributes.attributeInfo;
            }
            else
            {
                if (!resultantAttributes.attributeInfo.IsNullOrEmpty())
                {
                    string[] attributeInfo = resultantAttributes.attributeInfo.Split(',').Where(value => !value.StartsWith("Primary:")).ToArray();
                    resultantAttributes.attributeInfo = String.Join(",", attributeInfo);
                }

            }


            return resultantAttributes;
        }

        /// <summary>
        /// Adds to the attribute's globalIdentifier list the global identifiers of the source
        /// attributes behind this column's execution attributes, one source per applicable rule
        /// that defines an execution attribute of the same name. The list is created on first need
        /// and duplicates are skipped, so a repeated call adds nothing new. The rules come from the
        /// first parent table holding the base name when the table has parents, else from the
        /// PuRule attribute; a null rule list ends the call.
        /// </summary>
        public static void updateGlobalIdentifierForExecutionAttributes(PuRuleTableAttributes puRuleAttribute, Attributes attribute)
        {
            List<int> applicablePuRules = new List<int>();
            PuRuleTableConfig puRuleTableConfig = PuRulesCache.puRuleTableConfigs[puRuleAttribute.puRuleTableName];

            if (puRuleTableConfig.parentPuRuleTable != null && puRuleTableConfig.parentPuRuleTable.Count > 0)
            {
                string curAttributeName = puRuleAttribute.attributeName;
                // The base name is the second underscore-separated part, so Recent_Status looks up
                // Status in the parent tables. A parent table missing from the cache makes the
                // indexer throw.
                if (puRuleAttribute.attributeName.Contains('_'))
                {
                    curAttributeName = puRuleAttribute.attributeName.Split('_')[1];
                }
                foreach (var puRuleTableName in puRuleTableConfig.parentPuRuleTable)
                {
                    if (PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName].ContainsKey(curAttributeName))
                    {
                        applicablePuRules = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName][curAttributeName].applicablePuRules;
                        break; // Dataset grouping gives only one combination for an entity. That is why We break here.
                    }

                }
            }
            else
            {
                applicablePuRules = puRuleAttribute.applicablePuRules;
            }


            if (applicablePuRules == null)
                return;
            foreach (var ruleId in applicablePuRules)
            {
                if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(ruleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId].ContainsKey(puRuleAttribute.attributeName))
                {
                    PuRuleExecutionAttributes curExecutionAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId][puRuleAttribute.attributeName];
                    Attributes sourceAttributes = null;
                    if (!curExecutionAttribute.mappedSourceDataModelIdentifier.IsNullOrEmpty() && !curExecutionAttribute.sourceAttributeName.IsNullOrEmpty())
                    {
                        string mappedSourceDataModelIdentifier = curExecutionAttribute.mappedSourceDataModelIdentifier;
                        sourceAttributes = GetAttributes(mappedSourceDataModelIdentifier, curExecutionAttribute.sourceAttributeName);
                    }

                    if (sourceAttributes != null && sourceAttributes.globalIdentifier != null && sourceAttributes.globalIdentifier.Count > 0)
                    {
                        if (attribute.globalIdentifier == null)
                        {
                            attribute.globalIdentifier = new List<string>();
                        }
                        foreach (string identifier in sourceAttributes.globalIdentifier)
                        {
                            if (!attribute.globalIdentifier.Contains(identifier))
                                attribute.globalIdentifier.Add(identifier);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the source attribute for a model and name. A dotted name goes through global
        /// attribute references and is used only when exactly one matches. Zero matches log an
        /// empty-reference error; two or more log both errors, because the count check falls to the
        /// else branch, and return null. A plain name tries the attributes cache for the model
        /// first, then PuRule common attributes by name alone.
        /// </summary>
        private static Attributes GetAttributes(string persistentModelName, string attributeName)
        {
            Attributes sourceAttributes = null;
            if (attributeName.Contains("."))
            {
                var selected = Reporting.Configuration.GlobalAttributeReference.Get(persistentModelName, attributeName).ToList();
                if (selected.Count > 1)
                    Log.PuruleError("Need to analyze as Global Reference has more attributes as we will not have entry in table for that.");
                if (selected.Count == 1)
                    sourceAttributes = selected[0];
                else
                    Log.PuruleError("Global attribute reference is empty for the refPerSistentModelName:" + persistentModelName + " and refAttributeName:" + attributeName);
            }
            else
            {
                if (AttributesCache.GetAttributesesByNameMap().ContainsKey(persistentModelName) && AttributesCache.GetAttributeInfo(persistentModelName, attributeName, false) != null)
                {
                    sourceAttributes = AttributesCache.GetAttributeInfo(persistentModelName, attributeName, false);
                }
                else if (PuRulesCache.puRuleTableCommonAttributesByName.ContainsKey(attributeName))
                {
                    sourceAttributes = PuRulesCache.puRuleTableCommonAttributesByName[attributeName];
                    // The default int is written into the shared common attribute object itself,
                    // so every later lookup of that column also sees int.
                    if (sourceAttributes.dataType.IsNullOrEmpty())
                    {
                        Log.PuruleInfo("PuRuleCommonAttributes table for column-" + sourceAttributes.attributeName + " and type is empty so setting int as data type.");
                        sourceAttributes.dataType = "int";
                    }
                    else { }
                }
            }

            return sourceAttributes;
        }

        private static void AddToDependantRules(PuRule puRule)
        {
            // Groups the rule under its table name, creating the list the first time a table is
            // seen.
            if (dependentRules.ContainsKey(puRule.puRuleTableName))
            {
                dependentRules[puRule.puRuleTableName].Add(puRule);

            }
            else
            {
                dependentRules.Add(puRule.puRuleTableName, new List<PuRule> { puRule });
            }
        }

        private static void AddTrendSpecificColumns(ViewInfo viewInfo)
        {
            var unitAttribute = new PropertyDetails { propertyName = UNITS_COLUMN_NAME, propertyType = "int" };
        }

        /// <summary>
        /// Reports whether the PuRule attribute's name matches a primary or other column name,
        /// ignoring case through ToLower, so Host and HOST count as duplicates. Primary columns are
        /// always checked and must not be null. The normal list is checked only when no primary
        /// match was found and the list is not null.
        /// </summary>
        private static bool DuplicateExists(PuRule puRule, PuRuleTableAttributes puRuleTableAttributes, List<Attributes> normalAttributeList, List<Attributes> primaryAttributesList)
        {

            bool duplicateExists = _DuplicateExists(puRule, puRuleTableAttributes, primaryAttributesList);

            if (!duplicateExists)
            {
                if (normalAttributeList != null)
                {
                    duplicateExists = _DuplicateExists(puRule, puRuleTableAttributes, normalAttributeList);
                }
            }

            return duplicateExists;
        }

        /// <summary>
        /// Linear scan that stops at the first case-insensitive match; an empty list yields false.
        /// </summary>
        private static bool _DuplicateExists(PuRule puRule, PuRuleTableAttributes puRuleTableAttributes, List<Attributes> attributesList)
        {
            bool duplicateExists = false;
            foreach (var name in attributesList)
            {
                if (name.attributeName.ToLower().Equals(puRuleTableAttributes.attributeName.ToLower()))
                {
                    duplicateExists = true;
                    break;
                }
            }

            return duplicateExists;
        }

        public static void VerifyConfigurationEntries(Dictionary<int, PuRule> puRuleDict, Dictionary<string, List<Attributes>> primaryColumns)
        {



        }

        /// <summary>
        /// Decrements the shared custom id under a lock and stores it in the cache, so ids stay
        /// unique after a restart. The new value is captured while the lock is held.
        /// </summary>
        public static int GetNextCustomAttributeId()
        {
            int nextId;
            // Example: with the counter at -5, a call stores -6 in the field and in the cache and
            // returns -6.
            lock (LockUtil.GetLockObject("PuTableCreator-GetNextCustomAtributeId"))
            {
                CUSTOM_ATTRIBUTE_ID--;
                CacheManager.Put("CustomAttributeId", CUSTOM_ATTRIBUTE_ID, true);
                nextId = CUSTOM_ATTRIBUTE_ID;
            }
            return nextId;
        }

        public static int GetNextPuRuleId()
        {
            // Decrements the rule id counter under its own named lock; with the counter at -1, the
            // first call returns -2.
            lock (LockUtil.GetLockObject("PuTableCreator-GetNextPuRuleId"))
            {
                CUSTOM_ATTRIBUTE_PURULE_ID--;
            }
            return CUSTOM_ATTRIBUTE_PURULE_ID;
        }

        /// <summary>
        /// Syncs attribute storage for PuRule tables in two passes, each table inside its own try
        /// so one failure does not stop the rest. Tables in toBeUpdateinDBPersistentModels have
        /// their stored rows deleted and are rebuilt from primaryColumns and columns. Then each
        /// table in toBeLoadedPersistentModels that was not just written gets its stored rows read
        /// back into those maps. Every table in toBeLoadedPersistentModels gets a
        /// PersistentModelInfo entry and a cache reload from the database. PreparePuRuleTable
        /// passes all names as the first list and the rebuilt names as the second.
        /// </summary>
        public static void UpdateAttributesCacheForPuRuleTableAttributes(List<string> toBeLoadedPersistentModels, List<string> toBeUpdateinDBPersistentModels, bool changeTrack = false)
        {
            try
            {
                
                foreach (string persistentModel in toBeUpdateinDBPersistentModels)
                {
                    try
                    {
                        Type PersistentModelType = Reporting.Configuration.ReportConfigCache.GetPersistentModelType(persistentModel);

                        AttributesCache attributesCacheByReport = AttributesCache.Load(PersistentModelType, PersistentModelType.FullName);
                        // Stored rows for the table are removed by the type's full name before the
                        // fresh set is prepared and Persist is called, so columns no longer
                        // configured do not remain in the database.
                        DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", PersistentModelType.FullName));
                        foreach (Attributes attributes in primaryColumns[persistentModel].Values)
                        {
                            //datetime-local is special case only used in calendar , all other occurence datetime must be treated as normal datetime attribute
                            if (attributes.dataType is not null && attributes.dataType.ToLower().Contains("datetime")) //to handle DASHK-195771 all types with contains datetime eg: DateTime,DateTimeUtc
                            {
                                // The exclusion compares exactly, so only lower-case
                                // datetime-local is kept. DateTime-Local would still be rewritten
                                // to dateTime.
                                if (!attributes.dataType.Equals("datetime-local"))
                                {
                                    attributes.dataType = "dateTime";

                                }
                            }
                            attributesCacheByReport.prepareAttributesCacheProps(attributes, new Dictionary<string, Object>());
                        }
                        foreach (Attributes attributes in columns[persistentModel].Values)
                        {
                            //datetime-local is special case only used in calendar , all other occurence datetime must be treated as normal datetime attribute
                            if (attributes.dataType is not null && attributes.dataType.ToLower().Contains("datetime")) //to handle DASHK-195771 all types with contains datetime eg: DateTime,DateTimeUtc
                            {
                                // Same rule for the other columns, so both sets store one spelling
                                // for date-time types.
                                if (!attributes.dataType.Equals("datetime-local"))
                                {
                                    attributes.dataType = "dateTime";

                                }
                            }
                            attributesCacheByReport.prepareAttributesCacheProps(attributes, new Dictionary<string, Object>());
                        }
                        attributesCacheByReport.Persist();
                    }
                    catch (Exception e)
                    {
                        Log.PuruleError(e.ToJsonString());
                    }

                }
                foreach (string persistentModel in toBeLoadedPersistentModels)
                {
                    try
                    {
                        Type PersistentModelType = Reporting.Configuration.ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel);
                        // Tables just written already have their maps filled; the others are
                        // filled from stored rows. A row counts as primary when its name is one of
                        // the table config's identifiers. Adding a name already present in a map
                        // throws, and the catch logs it for that table.
                        if (!toBeUpdateinDBPersistentModels.Contains(persistentModel))
                        {
                            AttributesCache.Load(PersistentModelType, persistentModel);
                            IEnumerable<Attributes> attributes = DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", persistentModel));
                            PuRuleTableConfig puRuleTableConfig = PuRulesCache.puRuleTableConfigs[persistentModel];
                            foreach (Attributes attribute in attributes)
                            {
                                if (puRuleTableConfig.identifiers.Contains(attribute.attributeName))
                                {
                                    primaryColumns[persistentModel].Add(attribute.attributeName, attribute);
                                }
                                else
                                {
                                    columns[persistentModel].Add(attribute.attributeName, attribute);
                                }
                            }
                        }
                        
                        // Registers display info, without persisting it, for each table in the
                        // list. The display name is derived from the class name by
                        // CamelCaseToSpaceSeparated.
                        PersistentModelInfo.Add(new PersistentModelInfo { name = persistentModel, displayName = StringUtil.CamelCaseToSpaceSeparated(PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentModel)) }, persist: false);
                        AttributesCache.LoadAttributeFromDb(PersistentModelType.FullName, Reporting.Configuration.ReportConfigCache.GetPersistentModelType(persistentModel));
                    }
                    catch (Exception e)
                    {
                        Log.PuruleError(e.ToJsonString());
                    }

                }
            }
            catch (Exception e)
            {
                Log.PuruleError("update ClientTranformer for PuRuleTableAttributes failed : " + e.ToJsonString());
            }
        }

        /// <summary>
        /// (expected to perform only when long living apis execute)
        /// </summary>
        public static bool IsPuRuleXlsModified()
        {
            if (puRuleXLSModified)
                return true;

            // Stops at the first changed file. Afterwards the stored modified time of every path
            // is refreshed, unchanged files included, so the next check compares against the
            // current times.
            foreach (var puRuleXlsPath in PuRulesCache.puRuleXlsPaths)
            {
                puRuleXLSModified = LocalUtil.hasFileChanged(puRuleXlsPath); // only modified file will be updated in this function
                if (puRuleXLSModified)
                {
                    break;
                }
            }

            if (puRuleXLSModified)
            {
                foreach (var puRuleXlsPath in PuRulesCache.puRuleXlsPaths)
                {
                    LocalUtil.updateFileModifiedTime(puRuleXlsPath);
                }

            }

            return puRuleXLSModified;
        }

        /// <summary>
        /// Builds the group-by map that links a PuRule table row back to its source report. Keys
        /// are source attribute ids, or first global identifiers; values are the table column id or
        /// a small config. For identifier Host whose source attribute has id 42 and whose column id
        /// is -7, the result maps 42 to -7. With applicablePuRules, sources resolve through the
        /// rules' execution attributes, and per-rule filters may be recorded instead. With
        /// dataScopeAttributes, only identifiers in that scope are kept. Returns null when change
        /// tracking is on or anything throws.
        /// </summary>
        public static Dictionary<string, Object> PrepareInterLinksForPuRule(PuRuleTableConfig puRuleTableConfig, ref Dictionary<int, List<Dictionary<string, object>>> queryRuleFiltersByRuleId, string dateColumn = null, bool changeTrack = false, List<int> applicablePuRules = null, List<string> dataScopeAttributes = null)
        {
            try
            {
                if (changeTrack) return null;
                Type persistentModelType = ReportConfigCache.GetPersistentModelType(puRuleTableConfig.sourcePersistentModel);
                List<ReportRule> reportRules = new List<ReportRule>();
                Dictionary<string, Object> interLinkAttributes = new Dictionary<string, Object>();
                foreach (string identifier in puRuleTableConfig.identifiers)
                {
                    bool skipRow = false;
                    // The type is fetched once before the loop, so when it is missing the first
                    // iteration breaks and an empty map, not null, is returned.
                    if (persistentModelType == null)
                    {
                        Log.PuruleError("Type is not present Investigate this : " + puRuleTableConfig.sourcePersistentModel);
                        break;
                    }
                    PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableConfig.puRuleTableName][identifier];
                    int id = puRuleTableAttribute.attributeId;
                    // In data scope mode, the first rule's own table attribute replaces the shared
                    // one for this identifier when the rule defines it. id keeps the shared
                    // column's attribute id.
                    if (dataScopeAttributes != null && applicablePuRules != null)
                    {
                        if (PuRulesCache.puRuleIdByRuleTableAttribute[applicablePuRules[0]].ContainsKey(identifier))
                            puRuleTableAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[applicablePuRules[0]][identifier];
                    };

                    if (applicablePuRules != null)
                    {
                        foreach (var puRuleId in applicablePuRules)
                        {
                            PuRule puRule = PuRulesCache.puRules[puRuleId];
                            if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(puRuleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[puRuleId].ContainsKey(puRuleTableAttribute.attributeName))
                            {
                                // An identifier outside the current data scope is skipped entirely
                                // for this group-by.
                                if (dataScopeAttributes != null && !dataScopeAttributes.Contains(identifier))
                                {
                                    skipRow = true;
                                    break;
                                }

                                PuRuleExecutionAttributes curExecutionAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[puRuleId][puRuleTableAttribute.attributeName];
                                // When rules read this column from different source attributes,
                                // one group-by key cannot serve them all. The identifier is left
                                // out, and each applicable rule instead gets a filter on its own
                                // source attribute, with valueMaskId set to this column's id. The
                                // outer loop ends after the first such mismatch, because the inner
                                // loop has already covered every applicable rule.
                                if (!curExecutionAttribute.sourceAttributeName.Equals(puRuleTableAttribute.sourceAttributeName) && applicablePuRules.Count > 1)
                                {
                                    foreach (int appPuRuleId in applicablePuRules)
                                    {
                                        PuRuleTableAttributes conditionAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableConfig.puRuleTableName][identifier];
                                        if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(appPuRuleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[appPuRuleId].ContainsKey(puRuleTableAttribute.attributeName))
                                        {
                                            conditionAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[appPuRuleId][puRuleTableAttribute.attributeName];
                                        }

                                        // if same process results in different source attributes between multiple puRules then we need to filter the report by puRule condition
                                        // to get correct set of data
                                        Dictionary<string, object> query = new Dictionary<string, object>();
                                        Attributes actualSourceAttribute = AttributesCache.GetAttributeInfoByName(puRule.sourceDataModelIdentifier[0], conditionAttribute.sourceAttributeName);
                                        if (actualSourceAttribute != null && actualSourceAttribute.attributeId != 0)
                                        {
                                            // The condition starts from code 0, remapped for the
                                            // input type. Multi-valued attributes switch to
                                            // ArrayContains so that a single value
                                            // matches inside the stored set.
                                            int conditionKey = GetMappedConditionForInputType(actualSourceAttribute, 0);
                                            if (actualSourceAttribute.valueInfo == ValueInfo.UniqueMultiple)
                                            {
                                                conditionKey = (int)ComparisonOperator.ArrayContains;
                                                conditionKey = GetMappedConditionForInputType(actualSourceAttribute, (int)ComparisonOperator.ArrayContains);
                                            }
                                            if (actualSourceAttribute.globalIdentifier != null && actualSourceAttribute.globalIdentifier.Count > 0)
                                            {
                                                // A global identifier, when present, is used as the
                                                // filter id instead of the numeric attribute id, the
                                                // same way as the group-by keys below.
                                                query.Add("id", actualSourceAttribute.globalIdentifier[0]);
                                            }
                                            else
                                            {
                                                query.Add("id", (actualSourceAttribute.attributeId));
                                            }
                                            query.Add("condition", conditionKey);
                                            query.Add("propertyName", actualSourceAttribute.attributeName ?? "");
                                            query.Add("objectName", puRule.sourceDataModelIdentifier[0] ?? "");
                                            query.Add("valueMaskId", puRuleTableAttribute.attributeId);

                                            // Filters accumulate per rule id in the map passed by
                                            // reference; addAllfiltersForInterLinks later ANDs
                                            // them into that rule's query.
                                            if (queryRuleFiltersByRuleId.NotContainsKey(appPuRuleId))
                                                queryRuleFiltersByRuleId[appPuRuleId] = new List<Dictionary<string, object>> { query };
                                            else
                                                queryRuleFiltersByRuleId[appPuRuleId].Add(query);



                                            skipRow = true;

                                        }

                                    }
                                    break;
                                }

                            }
                        }
                        // After the checks, the first rule's execution attribute for the
                        // identifier, if any, decides the source attribute name used below.
                        if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(applicablePuRules[0]) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[applicablePuRules[0]].ContainsKey(identifier))
                        {
                            puRuleTableAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[applicablePuRules[0]][identifier];
                        }
                    }
                    if (skipRow)
                        continue;
                    if (!puRuleTableAttribute.sourceAttributeName.IsNullOrEmpty())
                    {
                        // With rules, the source model comes from the first rule's data model
                        // instead of the table config.
                        String mappedSourceDataModelIdentifier = puRuleTableConfig.sourcePersistentModel;
                        if (applicablePuRules != null)
                        {
                            mappedSourceDataModelIdentifier = PuRulesCache.puRules[applicablePuRules[0]].sourceDataModelIdentifier[0];
                        }
                        Attributes sourceAttributes = AttributesCache.GetAttributeInfoByName(mappedSourceDataModelIdentifier, puRuleTableAttribute.sourceAttributeName);
                        // Only a resolved attribute with a non-zero id becomes a key; an
                        // unresolved source leaves the identifier out.
                        if (sourceAttributes != null && sourceAttributes.attributeId != 0)
                        {
                            // For the trend date column, the value is a config carrying the column
                            // id and the Unit primary column's id as periodType. The table must
                            // have a Unit column in primaryColumns; otherwise the lookup throws
                            // and the catch returns null for the whole map.
                            if (puRuleTableConfig.dataRecordingType == PURecordingTypes.Trend && identifier.Equals(dateColumn))
                            {
                                Dictionary<string, Object> attrConfig = new Dictionary<string, Object>();
                                string destinationId = sourceAttributes.attributeId.ToString();
                                attrConfig["id"] = id;
                                attrConfig["periodType"] = primaryColumns[puRuleTableAttribute.puRuleTableName][UNITS_COLUMN_NAME].attributeId;
                                // With global identifiers, the key is the first one, and TryAdd
                                // ignores repeats of that key.
                                if (sourceAttributes.globalIdentifier != null && sourceAttributes.globalIdentifier.Count > 0)
                                {
                                    destinationId = sourceAttributes.globalIdentifier[0];
                                    sourceAttributes.globalIdentifier.ForEach(gId =>
                                    {
                                        attrConfig["id"] = gId;
                                        interLinkAttributes.TryAdd(destinationId, attrConfig);
                                    });
                                }
                                else
                                {
                                    // Add throws if two identifiers resolve to the same source id,
                                    // and the catch then returns null for the table.
                                    interLinkAttributes.Add(destinationId, attrConfig);
                                }
                            }
                            else if (sourceAttributes.valueInfo == ValueInfo.UniqueMultiple)
                            {
                                // For a multi-valued source, the config adds a condition next to
                                // the column id: ArrayContains after input type remapping.
                                Dictionary<string, Object> attrConfig = new Dictionary<string, Object>();
                                string destinationId = sourceAttributes.attributeId.ToString();
                                attrConfig["id"] = id;
                                attrConfig["condition"] = GetMappedConditionForInputType(sourceAttributes, (int)ComparisonOperator.ArrayContains);
                                if (sourceAttributes.globalIdentifier != null && sourceAttributes.globalIdentifier.Count > 0)
                                {
                                    destinationId = sourceAttributes.globalIdentifier[0];
                                    sourceAttributes.globalIdentifier.ForEach(gId =>
                                    {
                                        attrConfig["id"] = gId;
                                        interLinkAttributes.TryAdd(destinationId, attrConfig);

                                    });
                                }
                                else
                                {
                                    interLinkAttributes.Add(destinationId, attrConfig);
                                }
                            }
                            else
                            {
                                // Only the first identifier that maps to a given source id is
                                // kept, so later ones cannot overwrite it.
                                if (interLinkAttributes.NotContainsKey(sourceAttributes.attributeId.ToString()))
                                {
                                    string destinationId = sourceAttributes.attributeId.ToString();
                                    if (sourceAttributes.globalIdentifier != null && sourceAttributes.globalIdentifier.Count > 0)
                                    {
                                        destinationId = sourceAttributes.globalIdentifier[0];
                                        sourceAttributes.globalIdentifier.ForEach(gId => interLinkAttributes.TryAdd(destinationId, gId));
                                    }
                                    else
                                    {
                                        interLinkAttributes.Add(destinationId, (id));
                                    }
                                }
                            }
                        }
                    }

                }
                return interLinkAttributes;
            }
            catch (Exception e)
            {
                Log.PuruleError("interlink preparation failed for table " + puRuleTableConfig.puRuleTableName + " - " + e.ToJsonString());
            }
            return null;

        }

        /// <summary>
        /// Returns the rule ids for a column. For tables with parents, the base name after the
        /// first underscore (Recent_Status gives Status) is looked up in each parent in order, and
        /// the first parent holding it supplies the list. When none does, an error is logged and
        /// the column's own list is used. Without parents, the column's own list is returned. The
        /// result may be null.
        /// </summary>
        public static List<int> GetApplicablePuRules(PuRuleTableConfig puRuleTableConfig, PuRuleTableAttributes puRuleAttribute)
        {
            if (puRuleTableConfig.parentPuRuleTable != null && puRuleTableConfig.parentPuRuleTable.Count > 0)
            {
                string curAttributeName = puRuleAttribute.attributeName;
                if (puRuleAttribute.attributeName.Contains('_'))
                {
                    curAttributeName = puRuleAttribute.attributeName.Split('_')[1];
                }
                foreach (var puRuleTableName in puRuleTableConfig.parentPuRuleTable)
                {
                    if (PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName].ContainsKey(curAttributeName))
                    {
                        return PuRulesCache.puRuleTableNameByRuleAttributes[puRuleTableName][curAttributeName].applicablePuRules;
                        // Dataset grouping gives only one combination for an entity. That is why We break here.
                    }

                }
                Log.PuruleError($"Attribute {puRuleAttribute.attributeId} does not have applicable puRules");
                return puRuleAttribute.applicablePuRules;
            }
            else
            {
                return puRuleAttribute.applicablePuRules;
            }
        }

        /// <summary>
        /// Builds the interlink list for one column, or null when none should be shown. Data scope
        /// tables get one entry per scope. Otherwise the rules must share one source model and have
        /// no complex condition. The group-by map is rebuilt from the rules when needed, and Min
        /// and Max columns add a time-aware link for their source attribute. With a source report,
        /// the map gets a title, includeDefaultFilter false and the combined rule query, and is
        /// returned as one entry keyed by the report id. Errors are logged and yield null.
        /// </summary>
        public static List<Dictionary<string, object>> GetInterLinksForPuRuleAttribute(PuRuleTableAttributes puRuleAttribute, Dictionary<string, Object> groupBy, string dateColumn)
        {
            try
            {
                QueryRule queryRule = null;
                Dictionary<int, List<Dictionary<string, object>>> queryRuleFiltersByRuleId = new Dictionary<int, List<Dictionary<string, object>>>();
                bool maskedValueNotFound = true;

                PuRuleTableConfig puTableConfig = PuRulesCache.puRuleTableConfigs[puRuleAttribute.puRuleTableName];
                Dictionary<string, List<string>> dataScopeConfig = puTableConfig.GetOtherSettings<Dictionary<string, List<string>>>(DATA_SCOPE);
                List<int> applicablePuRules = new List<int>();
                applicablePuRules = GetApplicablePuRules(puTableConfig, puRuleAttribute);
                if (applicablePuRules == null)
                {
                    Log.PuruleError("check what happen to this attribtue " + puRuleAttribute.attributeName + ".." + puRuleAttribute.puRuleTableName);
                    return null;
                }
                if (dataScopeConfig != null && dataScopeConfig.Count > 0)
                {
                    return PrepareInterLinksForDataScopeAttribute(dataScopeConfig, puRuleAttribute, groupBy, dateColumn, puTableConfig, applicablePuRules);
                }
                else
                {
                    String persistentModel = PuRulesCache.puRules[applicablePuRules[0]].sourceDataModelIdentifier[0];
                    // If any rule reads a model other than the first rule's, or any rule has a
                    // complex condition, no interlink is built.
                    bool puRulesDependsOnDifferentSource = applicablePuRules.Any((id) => !PuRulesCache.puRules[id].sourceDataModelIdentifier[0].Equals(persistentModel));

                    if (puRulesDependsOnDifferentSource || CheckForComplexCondition(applicablePuRules))
                    {
                        return null;
                    }

                    // && binds tighter than ||, so the map is rebuilt when some rule has execution
                    // attributes, or when the first rule's source model differs from the table's.
                    // Otherwise the table-level copy passed in is used as is. Rebuilding also
                    // fills queryRuleFiltersByRuleId for addAllfiltersForInterLinks.
                    if (applicablePuRules.Count > 0 && applicablePuRules.Any(id => PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(id)) || !puTableConfig.sourcePersistentModel.Equals(PuRulesCache.puRules[applicablePuRules[0]].sourceDataModelIdentifier[0])) // send only if puRuleAttribute has some execution attributes   
                    {
                        groupBy = PrepareInterLinksForPuRule(puTableConfig, ref queryRuleFiltersByRuleId, dateColumn: dateColumn, applicablePuRules: applicablePuRules);
                    }
                    // For Min and Max, the source attribute's entry becomes a query with the
                    // column id and considerTime true. AddOrReplace overwrites the plain id added
                    // just before it. Add throws when the source id is already a key, and the
                    // catch then returns null.
                    if (MIN_MAX_AGGREGATION_LIST.Contains(puRuleAttribute.aggregation))
                    {
                        Attributes sourceAttributes = AttributesCache.GetAttributeInfoByName(persistentModel, puRuleAttribute.sourceAttributeName);
                        if (sourceAttributes.attributeId != 0)
                        {
                            groupBy.Add(sourceAttributes.attributeId.ToString(), puRuleAttribute.attributeId);
                            Dictionary<string, object> query = new Dictionary<string, object>();
                            query["id"] = puRuleAttribute.attributeId;
                            query["considerTime"] = true;
                            groupBy.AddOrReplace(sourceAttributes.attributeId.ToString(), query);
                        }
                    }

                    if (groupBy == null)
                    {
                        return null;
                    }
                    // Only columns tied to a source report get an interlink. The list holds one
                    // entry whose key is the report id as text, for example 305 mapped to the map.
                    if (puRuleAttribute.sourceReportId != 0)
                    {
                        List<ReportRule> filters = new List<ReportRule>();
                        Attributes primaryAttributes = primaryColumns[puRuleAttribute.puRuleTableName].Values.OrderByDescending(x => x.attributeId).FirstOrDefault();
                        groupBy.AddOrReplace("title", puRuleAttribute.attributeDisplayName ?? "");
                        groupBy.AddOrReplace("includeDefaultFilter", false);
                        addAllfiltersForInterLinks(puRuleAttribute, applicablePuRules, groupBy, puTableConfig, queryRuleFiltersByRuleId);

                        return new List<Dictionary<string, object>> { new Dictionary<string, object> { { $"{puRuleAttribute.sourceReportId}", groupBy } } };
                    }
                    else
                    {
                        return null;
                    }
                }

            }
            catch (Exception e)
            {
                Log.PuruleError($"Interlink preparation failed for attribute {puRuleAttribute.attributeName} tableName : {puRuleAttribute.puRuleTableName} .. reason : {e.ToJsonString()}");
            }
            return null;

        }

        /// <summary>
        /// Combines the conditions of the applicable rules into one query and stores it in the link
        /// under queryRule. Within a rule, its high-level condition, sub-rule conditions, first
        /// matching condition and any per-rule filters are ANDed; the rules are then ORed with each
        /// other. Rules that contribute no condition are left out, and if none contributes,
        /// queryRule is stored as null. The filter map defaults to null but is read without a null
        /// check, so callers must pass one.
        /// </summary>
        public static void addAllfiltersForInterLinks(PuRuleTableAttributes puRuleAttribute, List<int> applicablePuRules, Dictionary<string, Object> interLink, PuRuleTableConfig puTableConfig, Dictionary<int, List<Dictionary<string, object>>> queryRuleFiltersByRuleId = null)
        {
            QueryRule? queryRule = null;
            List<ReportRule> filters = new List<ReportRule> { };
            foreach (var puRuleId in applicablePuRules)
            {
                List<ReportRule> value = new List<ReportRule>();
                List<QueryRule> queryRules = new List<QueryRule>();
                PuRule puRule = PuRulesCache.puRules[puRuleId];
                // A key equal to ALL_OPERATION_STRING adds no high-level filter.
                if (puRule.highLevelConditionKey != PuRulesCache.ALL_OPERATION_STRING)
                {
                    Attributes sourceAttributes = AttributesCache.GetAttributeInfoByName(puRule.sourceDataModelIdentifier[0], puRule.highLevelConditionKey);
                    int conditionKey = GetMappedConditionForInputType(sourceAttributes, (int)puRule.highLevelCondition);
                    Object value2 = puRule.highLevelConditionValue;
                    // After the condition is remapped for the input type, bool values become [1]
                    // or [0]. For IN, a bare value is wrapped, so 5 becomes [5], while an already
                    // bracketed value is left alone.
                    if (sourceAttributes.dataType.ToLower().Equals("bool"))
                    {
                        value2 = ConvertBoolToInt(value2);
                    }
                    else if (conditionKey == (int)ComparisonOperator.IN && !value2.ToString().Contains('['))
                    {
                        value2 = $"[{value2}]";
                    }

                    ReportRule columnFilter = new ReportRule
                    {
                        id = sourceAttributes.attributeId,
                        condition = conditionKey,
                        objectName = puRule.sourceDataModelIdentifier[0] ?? "",
                        propertyName = puRule.highLevelConditionKey ?? "",
                        value = value2.ToString()
                    };

                    value.Add(columnFilter);

                }
                if (puRule.matchingConditions != null && puRule.matchingConditions.Count > 0)
                {
                    // Only the rule's first matching condition is used.
                    queryRules.Add(puRule.matchingConditions[0]);
                }
                // The column's own sub-rule is used only when the rule has no execution attribute
                // of this name. An execution attribute with sub-rule 0 means no sub-rule filter at
                // all.
                if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(puRuleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[puRuleId].ContainsKey(puRuleAttribute.attributeName))
                {
                    PuRuleExecutionAttributes puRuleExecutionAttributes = PuRulesCache.puRuleExecutionAttributesByPuRuleId[puRuleId][puRuleAttribute.attributeName];
                    _ = puRuleExecutionAttributes.subPuRuleId;
                    if (puRuleExecutionAttributes.subPuRuleId != 0)
                    {
                        AddSubPuRuleFilterForInterLinks(SubPuRule.Get(puRuleId, puRuleExecutionAttributes.subPuRuleId), puRule, puTableConfig, filters, ref queryRules, ref value);
                    }
                    
                }
                else if (puRuleAttribute.subPuRuleId != 0)
                {
                    AddSubPuRuleFilterForInterLinks(SubPuRule.Get(puRuleId, puRuleAttribute.subPuRuleId), puRule, puTableConfig, filters, ref queryRules, ref value);
                }

                // ANDs the high-level filters into one rule, which is used below only when at
                // least one filter was added.
                QueryRule baseQueryRule = QueryGenerator.CreateQueryRuleFromReportRulesList(value, CriteriaType.AND, not: false);

                // Per-rule filters from the group-by stage are ANDed with the rule's matching
                // condition, or stand alone when there is none. Example: filters F and matching
                // condition M give F AND M; with a high-level filter H, the rule's query becomes H
                // AND (F AND M).
                if (queryRuleFiltersByRuleId.ContainsKey(puRuleId))
                {
                    var finalQueryRule = QueryGenerator.CreateQueryRuleFromReportRuleDictionaryList(queryRuleFiltersByRuleId[puRuleId], CriteriaType.AND, not: false);
                    if (queryRules.Count > 0)
                        queryRules[0] = QueryGenerator.CombineQueryRulesListToSingleQueryRule(new List<QueryRule> { finalQueryRule, queryRules[0] }, CriteriaType.AND, not: false);
                    else
                        queryRules.Add(finalQueryRule);

                }
                if (queryRules.Count > 0 && value.Count > 0)
                {
                    queryRules[0] = QueryGenerator.CombineQueryRulesListToSingleQueryRule(new List<QueryRule> { baseQueryRule, queryRules[0] }, CriteriaType.AND, not: false);
                }
                else if (value.Count > 0)
                {
                    queryRules.Add(baseQueryRule);
                }
                if (queryRule != null && queryRules.Count > 0)
                {
                    // The running rule is ORed with this rule's combined condition, so each
                    // applicable rule adds one alternative branch. This line indexes
                    // queryRules[0], so it runs only when the current rule has added at least one
                    // entry.
                    queryRule = QueryGenerator.CombineQueryRulesListToSingleQueryRule(new List<QueryRule> { queryRule, queryRules[0] }, CriteriaType.OR, not: false);
                }
                else if (queryRules.Count > 0)
                {
                    queryRule = queryRules[0];
                }
            }
            if (filters.Count > 0)
            {

                interLink.AddOrReplace("filters", filters);
            }
            // queryRule is written even when null, replacing any value already in the map.
            interLink.AddOrReplace("queryRule", queryRule);
        }

        /// <summary>
        /// Translates a condition code through the input-type mapping in PuRulesCache. If the
        /// mapping for the input type sends 0 to 12, passing 0 returns 12. With no input type, or
        /// no entry for the code, the code is returned unchanged. A null attribute throws.
        /// </summary>
        public static int GetMappedConditionForInputType(Attributes attribute, int condition)
        {
            if (attribute.inputType != null && PuRulesCache.ConditionMapperForInputType.ContainsKey(attribute.inputType) && PuRulesCache.ConditionMapperForInputType[attribute.inputType].ContainsKey(condition))
            {
                return PuRulesCache.ConditionMapperForInputType[attribute.inputType][condition];
            }
            return condition;
        }

        /// <summary>
        /// Matches true and false ignoring case, so TRUE gives [1]; any other value is logged and
        /// treated as [0]. The result is bracketed text, the same shape IN values are wrapped into.
        /// </summary>
        public static string ConvertBoolToInt(Object value)
        {
            if (value.ToString().ToLower().Equals("true")) return "[1]";
            else if (value.ToString().ToLower().Equals("false")) return "[0]";
            else
            {
                Log.PuruleError("invalid boolean value in highLevelConditionFilter");
                return "[0]";
            }
        }

        /// <summary>
        /// Adds a sub-rule's conditions to the current rule's lists. Its high-level condition
        /// becomes a ReportRule in highLevelFilters, shaped like the rule's own filter. Its first
        /// matching condition is ANDed with whatever queryRules already holds, and the list is
        /// replaced by a single combined entry, which is why queryRules is passed by ref. A null
        /// sub-rule adds nothing.
        /// </summary>
        public static void AddSubPuRuleFilterForInterLinks(SubPuRule subPuRule, PuRule puRule, PuRuleTableConfig puTableConfig, List<ReportRule> filters, ref List<QueryRule> queryRules, ref List<ReportRule> highLevelFilters)
        {

            if (subPuRule != null && subPuRule.highLevelConditionKey != PuRulesCache.ALL_OPERATION_STRING)
            {
                Attributes sourceAttributes = AttributesCache.GetAttributeInfoByName(puRule.sourceDataModelIdentifier[0], subPuRule.highLevelConditionKey);
                int conditionKey = GetMappedConditionForInputType(sourceAttributes, (int)subPuRule.highLevelCondition);

                Object value = subPuRule.highLevelConditionValue;
                if (sourceAttributes.dataType.ToLower().Equals("bool"))
                {
                    value = ConvertBoolToInt(value);
                }
                else if (conditionKey == (int)ComparisonOperator.IN && !value.ToString().Contains('['))
                {
                    value = $"[{value}]";
                }
                ReportRule columnFilter = new ReportRule
                {
                    id = sourceAttributes.attributeId,
                    condition = conditionKey,
                    objectName = puRule.sourceDataModelIdentifier[0] ?? "",
                    propertyName = subPuRule.highLevelConditionKey ?? "",
                    value = value.ToString()
                };
                highLevelFilters.Add(columnFilter);
            }

            if (subPuRule != null && subPuRule.matchingConditions != null && subPuRule.matchingConditions.Count > 0)
            {
                if (queryRules.Count > 0)
                {
                    queryRules.Add(subPuRule.matchingConditions[0]);
                    queryRules = new List<QueryRule> { QueryGenerator.CombineQueryRulesListToSingleQueryRule(queryRules, CriteriaType.AND, not: false) };
                }
                else
                {
                    queryRules.Add(subPuRule.matchingConditions[0]);
                }
            }
        }

        /// <summary>
        /// Builds one interlink per data scope. Rules are grouped by the default value of their
        /// data scope column, with a rule's own execution attribute overriding the table column;
        /// rules without a default are dropped. For each configured scope that has rules, a
        /// group-by map is built from those rules, limited to the scope's attributes. It gets a
        /// rule filtering the table's dataScope column with IN on the scope name, plus the combined
        /// rule query. Example: rules 1 and 2 defaulting to Internal and rule 3 to External give
        /// two entries under the same report id. Returns null when no entry was built.
        /// </summary>
        public static List<Dictionary<string, object>> PrepareInterLinksForDataScopeAttribute(Dictionary<string, List<string>> dataScopeConfig, PuRuleTableAttributes puRuleAttribute, Dictionary<string, Object> groupBy, string dateColumn, PuRuleTableConfig tableConfig, List<int> applicablePuRules)
        {
            // One filter map is shared across scopes. Each scope passes only its own rule group,
            // so the filters recorded for a rule come from its own scope's call.
            Dictionary<int, List<Dictionary<string, object>>> queryRuleFiltersByRuleId = new Dictionary<int, List<Dictionary<string, object>>>();
            List<Dictionary<string, object>> interLinkList = new List<Dictionary<string, object>>();
            Dictionary<string, List<int>> applicablePuRuleByDefaultValue = new Dictionary<string, List<int>>();
            // The table must have a column named dataScope; otherwise this lookup throws and the
            // caller's catch returns null.
            PuRuleTableAttributes dataScopePurule = PuRulesCache.puRuleTableNameByRuleAttributes[tableConfig.puRuleTableName][DATA_SCOPE];
            foreach (int ruleId in applicablePuRules)
            {
                PuRuleTableAttributes dataScopeAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[tableConfig.puRuleTableName][DATA_SCOPE];
                if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.ContainsKey(ruleId) && PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId].ContainsKey(dataScopeAttribute.attributeName))
                {
                    dataScopeAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[ruleId][dataScopeAttribute.attributeName];
                }
                if (!dataScopeAttribute.defaultValue.IsNullOrEmpty())
                {
                    if (applicablePuRuleByDefaultValue.NotContainsKey(dataScopeAttribute.defaultValue))
                    {
                        applicablePuRuleByDefaultValue[dataScopeAttribute.defaultValue] = new List<int>()
                        {
                            ruleId,
                        };
                    }
                    else
                    {
                        applicablePuRuleByDefaultValue[dataScopeAttribute.defaultValue].Add(ruleId);
                    }
                }
            }
            foreach (var scopeValue in dataScopeConfig)
            {
                String curDataScopeName = scopeValue.Key;
                if (applicablePuRuleByDefaultValue.ContainsKey(curDataScopeName))
                {

                    // The groupBy argument is replaced for each scope, so every entry gets its own
                    // map.
                    groupBy = PrepareInterLinksForPuRule(tableConfig, ref queryRuleFiltersByRuleId, dateColumn: dateColumn, applicablePuRules: applicablePuRuleByDefaultValue[curDataScopeName], dataScopeAttributes: scopeValue.Value);
                    if (groupBy != null && puRuleAttribute.sourceReportId != 0)
                    {
                        List<string> curDataScope = new List<string> { curDataScopeName };
                        // The scope name is sent as a one-element JSON array, for example
                        // ["Internal"], to match the IN condition.
                        ReportRule columnFilter = new ReportRule
                        {
                            id = dataScopePurule.attributeId,
                            condition = (int)ComparisonOperator.IN,
                            objectName = tableConfig.puRuleTableName ?? "",
                            propertyName = dataScopePurule.attributeName ?? "",
                            value = curDataScope.ToJsonString()
                        };
                        QueryRule queryRule = QueryGenerator.CreateQueryRuleFromReportRulesList(new List<ReportRule> { columnFilter });
                        Attributes primaryAttributes = primaryColumns[puRuleAttribute.puRuleTableName].Values.OrderByDescending(x => x.attributeId).FirstOrDefault();
                        groupBy.AddOrReplace("title", puRuleAttribute.attributeDisplayName ?? "");
                        groupBy.AddOrReplace("includeDefaultFilter", false);
                        groupBy.AddOrReplace("rule", queryRule);           
                        addAllfiltersForInterLinks(puRuleAttribute, applicablePuRuleByDefaultValue[curDataScopeName], groupBy, tableConfig, queryRuleFiltersByRuleId);
                        interLinkList.Add(new Dictionary<string, object> { { $"{puRuleAttribute.sourceReportId}", groupBy } });
                    }
                }

            }
            if (interLinkList.Count > 0)
                return interLinkList;
            else
                return null;
        }

        /// <summary>
        /// Returns true as soon as any rule names both a complex condition class and method; one of
        /// the two alone does not count. An empty list gives false, and a rule id missing from the
        /// cache throws.
        /// </summary>
        public static bool CheckForComplexCondition(List<int> applicablePuRules)
        {
            foreach (int ruleId in applicablePuRules)
            {
                PuRule puRule = PuRulesCache.puRules[ruleId];

                if (!puRule.complexConditionClass.IsNullOrEmpty() && !puRule.complexConditionMethod.IsNullOrEmpty())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rewrites stored interlinks of the given models so each link's queryRule points at the
        /// persistent model of its target report. For each model, rows are read, and the model's
        /// caches and each attribute id's cache entry are cleared. Each link is rebuilt with
        /// ChangeObjectNameInQueryRule, then all rows are deleted and bulk inserted again before
        /// the cache is reloaded. One try covers all models, so an error stops the remaining ones.
        /// </summary>
        public static void updateInterLinkConfigPersistentModel(List<string> persistentModels)
        {
            try
            {
                foreach (String persistentModel in persistentModels)
                {
                    var attributes = DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", persistentModel)).ToList();
                    AttributesCache.RemoveCachesForDynamicPersistentModel(persistentModel);
                    foreach (Attributes attribute in attributes)
                    {
                        AttributesCache.RemoveAttributesFromCache(attribute.attributeId);
                        if (attribute.interLinks != null)
                        {
                            List<Dictionary<String, Object>> updatedInterLinkList = new List<Dictionary<string, object>>();
                            foreach (Dictionary<String, Object> interLink in attribute.interLinks)
                            {
                                Dictionary<string, Object> updatedInterLink = new Dictionary<string, Object>();
                                // The single key of each link is the target report id and must be
                                // numeric text, or int.Parse throws. The value must be a JObject,
                                // as links read back from stored JSON are, or the cast throws.
                                int reportId = int.Parse(interLink.Keys.FirstOrDefault() as String);
                                string interLinkFor = ReportConfigCache.GetPersistentModel(reportId);
                                JObject queryObject = (JObject)interLink.Values.FirstOrDefault();
                                Dictionary<string, Object> queryRuleObj = queryObject.ToObject<Dictionary<string, object>>();
                                if (queryRuleObj.ContainsKey("queryRule"))
                                {
                                    JObject queryRule = (JObject)queryRuleObj["queryRule"];
                                    JObject newQueryRule = new JObject();

                                    Type persistentModelType = ReportConfigCache.GetPersistentModelType(interLinkFor);

                                    // The rule is rebuilt into an empty object. Conditions on
                                    // attributes missing from the target model are dropped, and a
                                    // rule with nothing left stays empty.
                                    newQueryRule = ChangeObjectNameInQueryRule(newQueryRule, queryRule, persistentModelType);
                                    queryRuleObj["queryRule"] = newQueryRule;
                                }
                                updatedInterLink.Add(reportId.ToString(), queryRuleObj);
                                updatedInterLinkList.Add(updatedInterLink);
                            }
                            attribute.interLinks = updatedInterLinkList;
                        }
                    }
                    // All rows read are written back, with or without interlinks, so the stored
                    // set is what was read plus the rewritten links.
                    DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", persistentModel));
                    DBService.BulkInsert<Attributes>(attributes, true);
                    Type persistentModelType1 = ReportConfigCache.GetPersistentModelType(persistentModel);
                    AttributesCache attributesCacheByReport = AttributesCache.Load(persistentModelType1, persistentModelType1.FullName);
                    AttributesCache.LoadAttributeFromDb(persistentModel,
                        ReportConfigCache.GetPersistentModelType(persistentModel));
                }

            }
            catch (Exception e)
            {
                Log.PuruleError(e.ToJsonString());
            }
        }

        /// <summary>
        /// Applies report-based interlink updates for each report config queued for the module,
        /// resolving the report's PuRule table name first. The indexer throws when the module has
        /// no queued list. Clear then empties the whole interlinkUpdateReportConfigs collection,
        /// not only this module's list.
        /// </summary>
        public static void updateReportSpecificInterlinks(AuditDataModule module)
        {
            List<int> reportConfigIds = PuRulesCache.interlinkUpdateReportConfigs[module];

            foreach (int reportConfigId in reportConfigIds)
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportConfigId);
                String persistentModel = PuRule.CheckIsPuRulePersitentModel(reportConfig.persistentModel);
                UpdateReportBasedInterlinkForPuRule(reportConfig, persistentModel);
            }
            PuRulesCache.interlinkUpdateReportConfigs.Clear();
        }

        /// <summary>
        /// Updates PuRule table attribute specific configuration for Report based interlinks.
        /// </summary>
        /// <param name="reportConfig"> Report config </param>
        /// <param name="persistentModel"> PuRule table name </param>
        public static void UpdateReportBasedInterlinkForPuRule(ReportConfig reportConfig, string persistentModel)
        {
            try
            {
                foreach (KeyValuePair<long, Attributes> row in AttributesCache.GetAttributesesByIdMap(persistentModel))
                {
                    List<Dictionary<String, Object>> interLinkConfig = row.Value.interLinks;

                    if (interLinkConfig != null)
                    {
                        // FromObject turns the stored list into a JSON array; empty or non-array
                        // results are skipped.
                        JArray jArray = JToken.FromObject(interLinkConfig) as JArray;
                        if (jArray != null && jArray.HasValues)
                        {
                            // Works on a deep copy, so the attribute's own interLinks in the cache
                            // stay unchanged and the result is stored only as this report's
                            // override.
                            JArray updatedAttributeInterlink = (JArray)jArray.DeepClone();

                            foreach (JObject attribute in updatedAttributeInterlink.Children<JObject>())
                            {
                                JProperty interLinkProperty = attribute.Properties().First();

                                Dictionary<String, List<Object>> filters = reportConfig.filters;
                                List<ReportRule> highLevelConditionFilter = new List<ReportRule>();
                                // Each link's first property is keyed by the report id. Its
                                // settings get includeAppliedFilters true, and removing it first
                                // places the property last in the object.
                                if (interLinkProperty.Value is JObject jObject)
                                {
                                    jObject.Remove("includeAppliedFilters");
                                    jObject["includeAppliedFilters"] = true;

                                    if (highLevelConditionFilter.Count > 0)
                                    {
                                        jObject["filters"] = JToken.FromObject(highLevelConditionFilter);
                                    }

                                }
                                // An entry is expected to hold a single report id; extra
                                // properties are only logged and left in place.
                                if (attribute.Properties().Count() > 1)
                                {
                                    Log.PuruleDebug($"Investicate this attribute {row.Key}");
                                }

                            }

                            string updatedAttributeInterlinkConfig = updatedAttributeInterlink.ToString(Formatting.None);


                            // Stored as compact JSON per report type, report id and attribute id.
                            // The last argument is false here, while the rule-based update passes
                            // true.
                            ReportsAttributesCache.AddReportBasedAttributesConfig((int)reportConfig.reportType, reportConfig.reportId, (int)row.Key, "interLinks", updatedAttributeInterlinkConfig, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError("ReportBased Interlink Updation failed : " + e.ToJsonString());
            }

        }

        /// <summary>
        /// Recursively copies a query rule, keeping only conditions whose attributes exist on the
        /// target persistent model type. A rule holds a type and an expression array. A child with
        /// type 0 is a single condition whose expression holds id and objectName; any other type is
        /// a nested group, handled by recursion and kept only if something survives. Kept
        /// conditions get the target's full name as objectName, and ids may be rewritten in place,
        /// so the input tokens change too. A rule without an expression array, or an error, returns
        /// newQueryRule as received.
        /// </summary>
        public static JObject ChangeObjectNameInQueryRule(JObject newQueryRule, JToken queryRule, Type persistentModelType)
        {
            try
            {
                JArray queryRuleExpression = queryRule["expression"] as JArray;

                if (queryRuleExpression == null)
                    return newQueryRule;

                int type = (int)queryRule["type"];
                JArray newQueryRuleExpression = new JArray();
                foreach (var child in queryRuleExpression)
                {

                    CriteriaType cType = (CriteriaType)(int)child["type"];
                    JToken childExpression = child["expression"];
                    JToken notOperator = child["not"];
                    bool notOp = notOperator == null ? false : notOperator.Value<bool>();

                    if (cType != 0)
                    {

                        JObject childNewQueryRule = ChangeObjectNameInQueryRule(new JObject(), child, persistentModelType);

                        if (childNewQueryRule["expression"] is JArray childNewQueryRuleExpression && childNewQueryRuleExpression.Count > 0)
                        {
                            child["expression"] = childNewQueryRuleExpression;
                            newQueryRuleExpression.Add(child);
                        }
                    }
                    else
                    {
                        // A numeric id is looked up on the target model first. Failing that, it is
                        // looked up on the condition's own objectName and mapped to the target
                        // through global identifiers, which rewrites the id. An attribute the
                        // target type has no property for is dropped.
                        bool exist = true;
                        var id = childExpression["id"];
                        if (int.TryParse(id.ToString(), out int attributeId))
                        {
                            Attributes? attribute1 = AttributesCache.GetAttributeInfo(persistentModelType.FullName, attributeId);
                            if (attribute1 == null)
                            {
                                attribute1 = AttributesCache.GetAttributeInfo((string)childExpression["objectName"], attributeId);
                                if (attribute1 != null && attribute1.globalIdentifier != null && attribute1.globalIdentifier.Count > 0)
                                {
                                    Attributes? globalAttributeReference1 = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(attribute1.globalIdentifier, persistentModelType.FullName);
                                    if (globalAttributeReference1 != null) childExpression["id"] = globalAttributeReference1.attributeId;
                                    else attribute1 = null;
                                }
                                else
                                {
                                    exist = false;
                                }
                            }
                            if (attribute1 == null || attribute1.attributeId == 0)
                            {
                                exist = false;
                            }
                            else if (persistentModelType.GetProperty(attribute1.attributeName) == null)
                            {
                                exist = false;
                            }

                        }
                        else
                        {
                            // A non-numeric id is treated as a global identifier. It is kept,
                            // unchanged, only when it maps to an attribute that is also a property
                            // of the target type.
                            Attributes? globalAttributeReference = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { id.ToString() }, persistentModelType.FullName);
                            if (globalAttributeReference == null || persistentModelType.GetProperty(globalAttributeReference.attributeName) == null) exist = false;
                        }
                        if (exist)
                        {
                            childExpression["objectName"] = persistentModelType.FullName;
                            newQueryRuleExpression.Add(child);
                        }
                    }
                }

                // The type is copied from the input rule only when some child survived; if every
                // child was dropped, newQueryRule is returned unchanged.
                if (newQueryRuleExpression.Count > 0)
                {

                    if (newQueryRule["expression"] == null || newQueryRule["expression"].Type != JTokenType.Array)
                        newQueryRule["expression"] = new JArray();
                    JArray expressionArray = (JArray)newQueryRule["expression"];
                    newQueryRule["type"] = type;

                    foreach (JToken child in newQueryRuleExpression)
                    {
                        expressionArray.Add(child);
                    }
                }
            }
            catch (Exception e)
            {
                Log.PuruleError(e.ToJsonString());
            }

            return newQueryRule;
        }

        /// <summary>
        /// Finds the target report id whose configured interlink filter equals one of the report's
        /// filters. Each report filter, stored as [condition, value], is resolved to an attribute
        /// on the report's model, retrying with the first letter's case flipped (hostName and
        /// HostName) when the id is 0. It is then mapped to the PuRule table attribute through
        /// global identifiers. A setting under the source model matches when its id is that
        /// attribute's id or one of the global identifiers, and its condition and value equal the
        /// filter's. The first match wins; no filters or no match gives null.
        /// </summary>
        public static string? FindInterlinkReportIdByReportFilter(ReportConfig reportConfig, String persistentModel, Dictionary<String, Dictionary<string, object>> otherSettings, string mappedSourcePersistentModel)
        {
            string? reportId = null;

            if (reportConfig.filters == null) return null;
            Dictionary<String, List<Object>> configFilters = reportConfig.filters;

            foreach (KeyValuePair<string, List<object>> filter in configFilters)
            {
                Attributes attribute = AttributesCache.GetAttributeInfoByName(reportConfig.persistentModel, filter.Key);
                if (attribute.attributeId == 0)
                {
                    string convertedFilterKey = char.IsUpper(filter.Key[0]) ? char.ToLower(filter.Key[0]) + filter.Key.Substring(1) : char.ToUpper(filter.Key[0]) + filter.Key.Substring(1);
                    attribute = AttributesCache.GetAttributeInfoByName(reportConfig.persistentModel, convertedFilterKey);
                }
                // Filters on attributes without global identifiers cannot be mapped and are
                // skipped.
                if (attribute.globalIdentifier == null) continue;
                Attributes attributeForPersistentModel = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(attribute.globalIdentifier, persistentModel);
                if (otherSettings.ContainsKey(mappedSourcePersistentModel))
                {
                    foreach (var setting in otherSettings[mappedSourcePersistentModel])
                    {
                        // Each setting value is parsed as JSON holding id, condition and value,
                        // and the setting's key is the report id returned on a match. Example:
                        // filter status [3, Open] matches a setting 1201 with condition 3 and
                        // value Open, returning 1201.
                        JObject jObject = JObject.Parse(setting.Value.ToString());


                        int number = 0;
                        // number stays 0 when id is not numeric, and a missing mapped attribute
                        // compares as null, so neither matches by number; the global identifier
                        // check can still match.
                        bool globalIdMatched = int.TryParse(jObject["id"].ToString(), out number) && number == attributeForPersistentModel?.attributeId;

                        if (globalIdMatched || attribute.globalIdentifier.Contains(jObject["id"].ToString()))
                        {
                            if (Convert.ToInt32(filter.Value[0]) == Convert.ToInt32(jObject["condition"]) &&
                                jObject["value"].ToString().Equals(filter.Value[1].ToString()))
                            {
                                reportId = setting.Key;
                                break;
                            }
                        }
                    }
                }
                if (reportId != null) return reportId;
            }
            return null;

        }

        /// <summary>
        /// Retargets each column's interlink to the report chosen by the report's filters, using
        /// the table's interLinks other settings. For a column whose rules read a different source
        /// model, the search runs again under that model, and the column is skipped when nothing
        /// matches. The link settings come from the column's first interlink, or from the report's
        /// cached override when one exists. They are stored under the new report id as this
        /// report's override, so a link keyed 305 becomes one keyed 1201.
        /// </summary>
        public static void updateRuleBasedReportInterlinksForPuRule(ReportConfig reportConfig, String persistentModel)
        {
            try
            {


                PuRuleTableConfig puRuleTableConfig = PuRulesCache.puRuleTableConfigs[persistentModel];
                // Maps each source model name to settings keyed by report id, the shape
                // FindInterlinkReportIdByReportFilter reads.
                Dictionary<string, Dictionary<string, Object>> otherSettings = puRuleTableConfig.GetOtherSettings<Dictionary<string, Dictionary<string, Object>>>("interLinks");


                if (otherSettings != null && otherSettings.Count > 0)
                {
                    string reportId = FindInterlinkReportIdByReportFilter(reportConfig, persistentModel, otherSettings, puRuleTableConfig.sourcePersistentModel);
                    if (reportId == null) return;
                    foreach (KeyValuePair<long, Attributes> row in AttributesCache.GetAttributesesByIdMap(persistentModel))
                    {
                        String changedReportId = reportId;
                        List<Dictionary<String, Object>> interLinkConfig = row.Value.interLinks;
                        if (interLinkConfig != null && interLinkConfig.Count > 0)
                        {
                            // The indexer throws if a cached attribute has no PuRule table
                            // attribute of the same name, and the catch then ends the whole
                            // update.
                            PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleTableNameByRuleAttributes[persistentModel][row.Value.attributeName];
                            List<int> applicablePuRules = GetApplicablePuRules(puRuleTableConfig, puRuleTableAttribute);

                            if (applicablePuRules != null && applicablePuRules.Count > 0 && !PuRulesCache.puRules[applicablePuRules[0]].sourceDataModelIdentifier[0].Equals(puRuleTableConfig.sourcePersistentModel))
                            {
                                changedReportId = FindInterlinkReportIdByReportFilter(reportConfig, persistentModel, otherSettings, PuRulesCache.puRules[applicablePuRules[0]].sourceDataModelIdentifier[0]);
                                if (changedReportId == null) continue;
                            }

                            // Beware !!! If we are adding more keys in interlink config, above approach wont withstand , we need to delete the explicitly created interlinks 
                            KeyValuePair<string, object> interlinkPair = interLinkConfig[0].FirstOrDefault();
                            // A stored override for this report and attribute supplies the link
                            // settings instead of the column's own, so repeated calls build on the
                            // last override.
                            Dictionary<string, Object> cachedInterlink = ReportsAttributesCache.GetReportBasedAttributeConfig((int)reportConfig.reportType, reportConfig.reportId, (int)row.Key);
                            if (cachedInterlink != null && cachedInterlink.ContainsKey("interLinks"))
                            {
                                JArray interlinksObjArr = JArray.Parse(cachedInterlink["interLinks"].ToString());
                                JObject interLinksObj = (JObject)interlinksObjArr[0];
                                interlinkPair = interLinksObj.ToObject<Dictionary<string, Object>>().FirstOrDefault();
                            }
                            // Only the settings of the first pair are kept, placed under the new
                            // report id in a one-entry array.
                            JArray updatedAttributeInterlink = new JArray { new JObject { { changedReportId, JToken.FromObject(interlinkPair.Value) } } };

                            string updatedAttributeInterlinkConfig = updatedAttributeInterlink.ToString(Formatting.None);


                            ReportsAttributesCache.AddReportBasedAttributesConfig((int)reportConfig.reportType, reportConfig.reportId, (int)row.Key, "interLinks", updatedAttributeInterlinkConfig, true);


                        }
                    }

                }
            }
            catch (Exception e)
            {
                Log.Error("Exception while prepare PuRule Report Based Interlinks " + e.ToJsonString());
                Log.PuruleError("Exception while prepare PuRule Report Based Interlinks " + e.ToJsonString());

            }
        }
    }
}

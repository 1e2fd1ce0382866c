/*
 * Turns rule-table rows into cached processed data, splits a multi-valued property into one row
 * per value, and flushes the in-memory caches to the database. Rows have extra columns filled by
 * reflection, copying from the property named after an underscore. Each row is then handed to
 * PuRulesCache.AddToProcessedData under a key made by joining its primary-key values with "_".
 * CheckAndDump decides from counters and timestamps which caches to flush and starts the flushes.
 * CheckAndDumpCommon matches cached rows to stored rows by that same key and writes updates and
 * inserts in bulk, so the key must be built the same way everywhere.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Persistence;
using CsvHelper.Configuration;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AtttributeType = Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributeType;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        /// <summary>
        /// ColumnExpand added combinations row will multiply by enumType count
        /// </summary>
        /// <param name="puTableRows"></param>
        public static void PreparePuTableRowsForStatsColumns(List<object> puTableRows, PuRule puRule, PuRuleTableConfig tableConfig,  PURecordingTypes puRuleDataRecordingType, Type puTableType, Dictionary<string, PropertyDescriptor> primaryKeyRefference, List<PrimaryKeyCombinationTableConfig> aggregationCombinations,string trendEnityKey = null)
        {
            // Any exception is logged and not rethrown, and the rows after the failing one are not
            // processed. Examples are a combination attribute missing from primaryKeyRefference, a
            // table absent from PuRuleTableCreator.columns, or a missing source property.
            try
            {
                // If primaryKeyCombinationsTableConfig is null, both PkCombinations and
                // enumExpandKeys stay null and only the null-tolerant checks below run.
                var PKCFullList = tableConfig.primaryKeyCombinationsTableConfig;
                // Keeps only the combinations that are column-expanded but not enum-expanded,
                // keyed by table name. A repeated tableName makes ToDictionary throw, which ends
                // in the catch below.
                var PkCombinations = PKCFullList?.Where(item => item.columnExpand == true && item.enumExpand == false).ToDictionary(item => item.tableName, item => item.primaryAttributes);
                // Enum-expanded combinations go to a separate path, which fills its own columns
                // and caches each row itself.
                var enumExpandKeys = PKCFullList?.Where(item => item.enumExpand == true).ToList();
                if (enumExpandKeys?.Count > 0)
                {
                    // Runs before the column-expand loop, so a row covered by both kinds of
                    // combination reaches AddToProcessedData from both paths.
                    PreparePuTableRowsForEnumStatsColumns(enumExpandKeys, puTableRows, puRule, tableConfig, puRuleDataRecordingType, puTableType, primaryKeyRefference, aggregationCombinations, trendEnityKey);
                }
                
                // Holds the identifiers already expanded, built from each combination's own key
                // subset. One list is shared across all rows and all combinations.
                List<string> columnExpandProcessedRows = new();
                // With no column-expand combinations, nothing below runs and this method caches no
                // rows beyond what the enum path did.
                if (PkCombinations != null && PkCombinations.Count > 0)
                {
                    // For each row, every combination is tried before the row itself is cached.
                    foreach (var puTableRow in puTableRows)
                    {
                        foreach (var tableObj in PkCombinations)
                        {
                            // pKReff follows the order of the combination's attribute list, so the
                            // identifier's value order matches that list.
                            var pKReff = new Dictionary<string, PropertyDescriptor>();
                            // The indexer throws if a combination attribute is not a key in
                            // primaryKeyRefference.
                            tableObj.Value.ForEach((key) => pKReff.Add(key, primaryKeyRefference[key]));
                            // Example: combination keys [Region] on a row with Region = North give
                            // the identifier "North".
                            string rowIdentifier = GetIdentifiersValue(pKReff, puTableRow, "_");
                            // Only the first row with a given subset identifier has its expanded
                            // columns filled; later matching rows skip to the next combination but
                            // are still cached below.
                            if (columnExpandProcessedRows.Contains(rowIdentifier)) continue;
                            // The column names of the combination's table are used directly as
                            // property names on puTableType.
                            var newPKCsColumns = PuRuleTableCreator.columns[tableObj.Key].Keys.ToList();
                            // replace added column value with actual value
                            newPKCsColumns.ForEach((string column) =>
                            {
                                // Only underscore columns are filled; the part after the first
                                // underscore names the source property.
                                if (column.Contains('_'))
                                {
                                    // Example: column "North_Count" reads property "Count". Split
                                    // keeps only the second segment, so "A_B_C" reads "B". A
                                    // missing source property gives null here and GetValue then
                                    // throws into the catch.
                                    PropertyInfo tableRowColumnPropInfo = puTableType.GetProperty(column.Split('_')[1]);
                                    // The value is read from the same row it is written back to.
                                    var value = tableRowColumnPropInfo.GetValue(puTableRow);
                                    //update value in the added column
                                    var newColumnPropInfo = puTableType.GetProperty(column);
                                    // A target column with no matching property on the row type is
                                    // skipped.
                                    if (newColumnPropInfo != null)
                                    {
                                        // The row is changed in place, so the caller's list holds
                                        // the expanded values.
                                        newColumnPropInfo.SetValue(puTableRow, value);
                                    }
                                }
                            });
                            // Marks this subset identifier as done for every later row and
                            // combination.
                            columnExpandProcessedRows.Add(rowIdentifier);
                        }
                        // The cache key uses every primary key, not the combination subset.
                        string identifiersValue = GetIdentifiersValue(primaryKeyRefference, puTableRow, "_");
                        // Each row is cached once per pass, whether or not its columns were
                        // expanded.
                        PuRulesCache.AddToProcessedData(puTableRow, puRule, puRuleDataRecordingType, identifiersValue, puRule.puRuleTableName,trendEnityKey);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged with the rule id and the serialized exception; the caller
                // continues normally.
                Log.PuruleError($"ColumnExpand feature failed for puRule {puRule.id} . due to {e.ToJsonString()}");
            }
        }

        /// <summary>
        /// For enum expand 
        /// </summary>
        /// <param name="enumCombinations"></param>
        /// <param name="puTableRows"></param>
        /// <param name="puRule"></param>
        /// <param name="tableConfig"></param>
        /// <param name="puRuleDataRecordingType"></param>
        /// <param name="puTableType"></param>
        /// <param name="primaryKeyRefference"></param>
        /// <param name="aggregationCombinations"></param>
        public static void PreparePuTableRowsForEnumStatsColumns(List<PrimaryKeyCombinationTableConfig> enumCombinations, List<object> puTableRows, PuRule puRule, PuRuleTableConfig tableConfig, PURecordingTypes puRuleDataRecordingType, Type puTableType, Dictionary<string, PropertyDescriptor> primaryKeyRefference, List<PrimaryKeyCombinationTableConfig> aggregationCombinations, string trendEnityKey = null)
        {
            // As above, any exception is logged and stops the remaining rows and combinations.
            try
            {
                // The "EnumProperty" setting names the row property that holds the enum value.
                string enumSourcePropertyName = tableConfig.GetOtherSettings("EnumProperty")?.ToString();
                // pkCTable is not read in the body, so each entry repeats the same fill and
                // caching on every row.
                foreach (var pkCTable in enumCombinations)
                {
                    foreach (var puTableRow in puTableRows)
                    {
                        // The property and the enum type are looked up again for each row, though
                        // both depend only on settings.
                        var enumProperty = puTableType.GetProperty(enumSourcePropertyName);
                        var enumValue = enumProperty.GetValue(puTableRow);
                        // The "EnumSource" setting names the enum type used to turn the stored
                        // value into a member name.
                        var enumType = ExcelLoader.GetBaseTypeFromClassName(tableConfig.GetOtherSettings("EnumSource")?.ToString());
                        // The member name selects which expanded columns this row fills.
                        string enumName = Enum.GetName(enumType, enumValue);
                        // Columns come from the rule's own table, not from the combination's
                        // table.
                        var newPKCsColumns = PuRuleTableCreator.columns[puRule.puRuleTableName].Keys.ToList();

                        // replace added column value with actual value
                        newPKCsColumns.ForEach((string column) =>
                        {
                            // Contains matches anywhere in the name. Example: enumName "Open"
                            // matches "Open_Count" and fills it from property "Count".
                            if (column.Contains(enumName + "_"))
                            {
                                // The source property is again the second underscore segment.
                                PropertyInfo tableRowColumnPropInfo = puTableType.GetProperty(column.Split('_')[1]);
                                var value = tableRowColumnPropInfo.GetValue(puTableRow);
                                //update value in the added column
                                var newColumnPropInfo = puTableType.GetProperty(column);
                                // Missing target properties are skipped, as in the column-expand
                                // path.
                                if (newColumnPropInfo != null)
                                {
                                    newColumnPropInfo.SetValue(puTableRow, value);
                                }
                            }
                        });

                        // The full primary-key identifier becomes the cache key.
                        string identifiersValue = GetIdentifiersValue(primaryKeyRefference, puTableRow, "_");
                        // Caching happens once per row for each enum combination entry.
                        PuRulesCache.AddToProcessedData(puTableRow, puRule, puRuleDataRecordingType, identifiersValue, puRule.puRuleTableName,trendEnityKey);
                    }

                }
            }
            catch (Exception e)
            {
                // The error is logged with the rule id, and no exception reaches the caller.
                Log.PuruleError($"EnumExpand feature failed for puRule {puRule.id} due to " + e.ToJsonString());
            }
        }

        /// <summary>
        /// Handling of set other setting with splitvaluestoRows config
        /// </summary>
        /// <param name="puTableRow"></param>
        /// <param name="puRule"></param>
        /// <param name="tableConfig"></param>
        /// <param name="auditObj"></param>
        /// <param name="splitValuesToRowPi"></param>
        /// <param name="puRuleDataRecordingType"></param>
        /// <param name="Params"></param>
        public static void PrepareSplitValuesPuTableRows(object puTableRow, PuRule puRule, 
            PuRuleTableConfig tableConfig, PropertyInfo splitValuesToRowsPropInfo, 
            PURecordingTypes puRuleDataRecordingType, 
            PuRuleTriggerParams Params, Dictionary<string, PropertyDescriptor> primaryKeyDescriptor, Type puTableType, 
            List<PrimaryKeyCombinationTableConfig> aggregationCombinations
            , List<PeriodType> UATrendUnits, string puRuleTableName)
        {
            // Errors, including a null split value or text that is not a JSON array, are logged
            // and end the whole split.
            try
            {
                // The source property holds several values, and each value becomes its own row.
                var splitValue = splitValuesToRowsPropInfo.GetValue(puTableRow);
                var splitValuesToRowList = new List<object>();
                // chek inside any type of Ienumerable
                if (splitValue is IEnumerable && splitValue.GetType().IsGenericType)
                {
                    // The elements of any generic collection are copied into a list of objects.
                    splitValuesToRowList = ((IEnumerable)splitValue).Cast<object>().ToList();
                }
                else
                {
                    // Non-generic values, including a string, are parsed as a JSON array. Example:
                    // the text ["a","b"] gives two elements and so two rows.
                    splitValuesToRowList = JsonConvert.DeserializeObject<List<object>>(splitValue.ToString());
                }
                // Collects copies only when uniqueStat is set. Otherwise each copy is cached or
                // passed on right away and this list stays empty.
                var splitValuesTableRows = new List<object>();
                // The three settings are read once and drive the branches below.
                bool uniqueStat = tableConfig.uniqueStat;
                bool columnExpand = tableConfig.columnExpand;
                bool isRowExpand = tableConfig.rowExpand;
                // An empty or null list produces no rows, and the original row is not cached here.
                if (splitValuesToRowList != null && splitValuesToRowList.Count > 0)
                {
                    // Each element gets its own deep copy of the original row, so the copies share
                    // no mutable state with it or with each other.
                    foreach (var splitValue1 in splitValuesToRowList)
                    {
                        //DeepClone
                        var newTableRow = puTableRow.DeepCopy();
                        // The split property on the copy now holds a single element instead of the
                        // whole collection.
                        splitValuesToRowsPropInfo.SetValue(newTableRow, splitValue1);

                        //preparing value transfomers 
                        foreach (var attribute in PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values)
                        {
                            // Value transformers run after the single element is set, so they see
                            // the split value. Only attributes with a transformer are rewritten.
                            if (!attribute.valueTransformer.IsNullOrEmpty())
                            {
                                // A transformer attribute with no matching property makes GetValue
                                // throw, which ends in the catch.
                                PropertyInfo puTableColumnPropInfo = puTableType.GetProperty(attribute.attributeName);
                                var value = puTableColumnPropInfo.GetValue(newTableRow);
                                // The copy, the audit row and the record type are passed so the
                                // transformer can use context beyond the raw value.
                                var transformedValue = InvokeValueTransformer(value, newTableRow, attribute, Params.AuditRowObject, puRule, Params.AuditLogRecordType);
                                // The transformed value replaces the column on the copy only.
                                puTableColumnPropInfo.SetValue(newTableRow, transformedValue);
                            }
                        }

                        //prepare Columnexpands for newTableRows
                        if (uniqueStat)
                        {
                            // Unique-stat copies wait until all elements are split, then go
                            // through expansion and caching together below.
                            splitValuesTableRows.Add(newTableRow);
                        }
                        else
                        {
                            // The key comes from all primary keys of the transformed copy.
                            string identifiersValue = GetIdentifiersValue(primaryKeyDescriptor, newTableRow, "_");
                            // Unique aggregation builds trend data first when trend units exist.
                            // Then it either builds the configured combinations or caches the copy
                            // directly.
                            if(puRuleDataRecordingType == PURecordingTypes.UniqueAggregation)
                            {
                                // This setting is read again for each element.
                                var UACombinations = tableConfig.GetOtherSettings<JArray>("UACombinations");
                                // Trend data is built from the copy before combinations or
                                // caching.
                                if (UATrendUnits.Count > 0)
                                {
                                    // Trend data and unique-aggregation combinations are built
                                    // from the split copy.
                                    PrepareUATrendData(puRule, tableConfig, newTableRow, puTableType, UATrendUnits, primaryKeyDescriptor, puRuleTableName);
                                }
                                // With combinations configured, the copy is passed to
                                // PrepareUACombinations and is not cached directly here.
                                if(UACombinations?.Count > 0)
                                {
                                    // The trend entity key from the trigger parameters is passed
                                    // on unchanged.
                                    PrepareUACombinations(UACombinations,UATrendUnits,newTableRow,puRule,tableConfig, puRuleDataRecordingType,puTableType,primaryKeyDescriptor,puRuleTableName, Params.trendEntityKey);
                                }
                                else
                                {
                                    // Without combinations, the copy is cached under its own
                                    // identifier.
                                    PuRulesCache.AddToProcessedData(newTableRow, puRule, puRuleDataRecordingType, identifiersValue, puRuleTableName, Params.trendEntityKey);
                                }
                            }
                            else if (puRuleDataRecordingType == PURecordingTypes.AggregateStats && aggregationCombinations?.Count  > 0)
                            {
                                // The copy is cached, and the aggregation combinations are built
                                // from the copy.
                                PuRulesCache.AddToProcessedData(newTableRow, puRule, puRuleDataRecordingType, identifiersValue, puRuleTableName, Params.trendEntityKey);
                                // The combinations are built from a one-row list, so each element
                                // is aggregated separately.
                                AggregationCombinations.PrepareAggregationCombinationsData(puRule, puTableType, new List<object>() { newTableRow }, aggregationCombinations);
                            }
                            else PuRulesCache.AddToProcessedData(newTableRow, puRule, puRuleDataRecordingType, identifiersValue, puRuleTableName, Params.trendEntityKey);
                            
                        }
                    }

                    // These expansions receive splitValuesTableRows, which is empty unless
                    // uniqueStat is set. Column expand takes priority over row expand.
                    if(columnExpand)
                        PreparePuTableRowsForStatsColumns(splitValuesTableRows, puRule, tableConfig, puRuleDataRecordingType, puTableType, primaryKeyDescriptor, aggregationCombinations,Params.trendEntityKey);
                    else if(isRowExpand)
                        PreparePuTableRowsForRowExpand(splitValuesTableRows, puRule, tableConfig, puRuleDataRecordingType, puTableType, primaryKeyDescriptor, Params.trendEntityKey);
                    //Aggregations combination preparation 
                    if (puRuleDataRecordingType == PURecordingTypes.AggregateStats && aggregationCombinations?.Count > 0 && uniqueStat)
                        AggregationCombinations.PrepareAggregationCombinationsData(puRule, puTableType, splitValuesTableRows, aggregationCombinations);

                    // if unique stat preparing processed table rows 
                    if (uniqueStat)
                    {
                        // Unique-stat copies are cached only after the expansions above have
                        // modified them in place.
                        splitValuesTableRows.ForEach(obj => {
                            // Trend copies are cached here only with row expand. Example:
                            // recording type Trend without rowExpand caches nothing at this step.
                            if ((puRuleDataRecordingType != PURecordingTypes.Trend) || isRowExpand)
                            {
                                // The identifier is built after expansion, so any primary-key
                                // changes made during expansion are included.
                                string identifiersValue = GetIdentifiersValue(primaryKeyDescriptor, obj, "_");
                                // Each remaining copy is cached under its full primary-key
                                // identifier.
                                PuRulesCache.AddToProcessedData(obj, puRule, puRuleDataRecordingType, identifiersValue, puRuleTableName, Params.trendEntityKey);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // The serialized exception is logged with the rule id.
                Log.PuruleError($"SplitValuesToRow through error for PuRule {puRule.id} . reason :{e.ToJsonString()}");                
            }
        }
        /// <summary>
        /// Checks five stores in fixed order: change track, trend, aggregation, unique aggregation
        /// and searchable audit data. A store is flushed when forceDump is set, its count passes a
        /// limit, or its last run is older than an interval. Change track runs on this thread; the
        /// others run on Task.Run and are registered with the organizer by name.
        /// </summary>
        public static void CheckAndDump(bool forceDump = false)
        {
            // When the engine is off, no store is checked or flushed.
            if (PuRuleOrganizer.engineOff) return;
            //For ChangeTrack prepare
            if (!(!forceDump && PuRulesCache.changeTrackIdentifierCount <= CHANGE_TRACK_MAX) || PuRulesCache.changeTrackExecutedTime.AddSeconds(30) < DateTime.UtcNow)
            {
                // The condition above equals forceDump, or a count above CHANGE_TRACK_MAX, or 30
                // seconds since the last run. Example: no force, count 0 and last run 45 s ago
                // pass only through the timer. With count 0, only the timestamp is refreshed,
                // under a named lock.
                if (PuRulesCache.changeTrackIdentifierCount <= 0)
                {
                    LockUtil.LockStatements(() =>
                    {
                        PuRulesCache.changeTrackExecutedTime = DateTime.UtcNow;
                    }, "changeTrackExecutedTime");
                }
                else
                {
                    // The log records the row count, identifier count and last-run time before the
                    // flush starts.
                    Log.PuruleInfo($"ChangeTrack Start - ProcessedRowCount:{PuRulesCache.changeTrackRowCount} and identifiersCount {PuRulesCache.changeTrackIdentifierCount} and lastProcessedDateTime:{PuRulesCache.changeTrackExecutedTime.ToLocalTime()}");
                    // A change-track failure is logged and the later stores are still checked.
                    try
                    {
                        // This runs on the calling thread and receives forceDump; the other stores
                        // below always run on a new task.
                        ChangeTrackPuRule.CheckAndDump(forceDump);
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    // Logged after the synchronous flush finishes, whether or not it threw.
                    Log.PuruleInfo("ChangeTrack End");
                }
            }

            //For Trend prepare
            if ((forceDump || PuRulesCache.trendRowCount > MAX_MEMORY_ROW_COUNT || PuRulesCache.trendExecutedTime.AddSeconds(30) < DateTime.UtcNow) && !TrendPuRule.dumpOnProgress)
            {
                // Trend also requires dumpOnProgress to be false, so no new trend task starts
                // while one is flagged as running. The count must be strictly above
                // MAX_MEMORY_ROW_COUNT.
                if (PuRulesCache.trendRowCount <= 0)
                {
                    LockUtil.LockStatements(() =>
                    {
                        PuRulesCache.trendExecutedTime = DateTime.UtcNow;
                    }, "trendExecutedTime");
                }
                else
                {
                    // The log records the row count and the last-run time before the trend task
                    // starts.
                    Log.PuruleInfo($"Trend Start - ProcessedRowCount:{PuRulesCache.trendRowCount} and lastProcessedDateTime:{PuRulesCache.trendExecutedTime.ToLocalTime()}");
                    try
                    {
                        // Exceptions thrown inside the task are held by the task, so this catch
                        // covers only starting it.
                        Task task = Task.Run(() => TrendPuRule.CheckAndDump(false,true));
                        // A new trend task replaces any task stored under the same name.
                        PuRuleOrganizer.AddOrReplaceTask(nameof(TrendPuRule), task);
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    // Logged as soon as the task is started, not when it finishes.
                    Log.PuruleInfo("Trend End");
                }
            }

            //For Aggregation puRule prepare
            if (!(!forceDump && PuRulesCache.aggregationRowCount <= 2000) || PuRulesCache.aggregationExecutedTime.AddSeconds(15) < DateTime.UtcNow)
            {
                // Aggregation uses a fixed limit of 2000 rows and a 15-second interval. Example:
                // 2001 rows flush at once; 2000 rows and a run 10 s ago do not.
                if (PuRulesCache.aggregationRowCount <= 0)
                {
                    LockUtil.LockStatements(() =>
                    {
                        PuRulesCache.aggregationExecutedTime = DateTime.UtcNow;
                    }, "aggregationExecutedTime");
                }
                else
                {
                    // The log records the cached row count and the last-run time.
                    Log.PuruleInfo($"Aggregation Start - ProcessedRowCount:{PuRulesCache.aggregationRowCount} and lastProcessedDateTime:{PuRulesCache.aggregationExecutedTime.ToLocalTime()}");
                    try
                    {
                        // The flush runs in the background; the organizer keeps the latest task
                        // under the aggregation name.
                        Task task = Task.Run(() => AggregationPuRule.CheckAndDump());
                        PuRuleOrganizer.AddOrReplaceTask(nameof(AggregationPuRule), task);
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    // Logged right after the task starts.
                    Log.PuruleInfo("Aggregation End");
                }
            }

            //For UniqueAggregation puRule prepare
            if (!(!forceDump && PuRulesCache.UARowCount <= MAX_MEMORY_ROW_COUNT) || PuRulesCache.UAExecutedTime.AddSeconds(30) < DateTime.UtcNow)
            {
                // Unique aggregation follows the trend limit and interval but does not check
                // whether a dump is in progress.
                if (PuRulesCache.UARowCount <= 0)
                {
                    LockUtil.LockStatements(() =>
                    {
                        PuRulesCache.UAExecutedTime = DateTime.UtcNow;
                    }, "UAExecutedTime");
                }
                else
                {
                    // The log uses the same "Aggregation" labels as the block above, with the
                    // unique-aggregation counts.
                    Log.PuruleInfo($"Aggregation Start - ProcessedRowCount:{PuRulesCache.UARowCount} and lastProcessedDateTime:{PuRulesCache.UAExecutedTime.ToLocalTime()}");
                    try
                    {
                        // The background task is registered under the unique-aggregation name and
                        // replaces any earlier one.
                        Task task = Task.Run(() => UniqueAggregationPuRule.CheckAndDump());
                        PuRuleOrganizer.AddOrReplaceTask(nameof(UniqueAggregationPuRule), task);
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    // Logged right after the task starts.
                    Log.PuruleInfo("Aggregation End");
                }
            }
            //For searchable attribute
            if (!(!forceDump && DroidAuditDataProcess.advanceDroidAuditDataCache.Count <= MAX_MEMORY_ROW_COUNT && DroidAuditDataProcess.forInsertionAdvancedZalmeVanAuditData.Count <= MAX_MEMORY_ROW_COUNT) || DroidAuditDataProcess.executedTime.AddSeconds(30) < DateTime.UtcNow)
            {
                // Either collection above the limit triggers a flush. The timestamp is refreshed
                // only when both are empty.
                if (DroidAuditDataProcess.advanceDroidAuditDataCache.Count <= 0 && !(DroidAuditDataProcess.forInsertionAdvancedZalmeVanAuditData.Count > 0))
                {
                    LockUtil.LockStatements(() =>
                    {
                        DroidAuditDataProcess.executedTime = DateTime.UtcNow;
                    }, "executedTime");
                }
                else
                {
                    // The logged count covers only the cache collection, not the insertion
                    // collection.
                    Log.PuruleInfo($"DroidAuditDataProcess Start - ProcessedRowCount:{DroidAuditDataProcess.advanceDroidAuditDataCache.Count} and lastProcessedDateTime:{DroidAuditDataProcess.executedTime.ToLocalTime()}");
                    try
                    {
                        // The audit-data flush runs in the background under its own task name.
                        Task task = Task.Run(() => DroidAuditDataProcess.CheckAndDump());
                        PuRuleOrganizer.AddOrReplaceTask(nameof(DroidAuditDataProcess), task);
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    // Logged right after the task starts.
                    Log.PuruleInfo("DroidAuditDataProcess End");
                }
            }

        }
        /// <summary>
        /// tempProcessed maps table to identifier to cached rows. For each table, stored rows
        /// matching the cached key values are fetched. Single cached rows are merged into matches
        /// with CompareAndModify, changed rows are bulk-updated, and keys with no stored row are
        /// bulk-inserted. insertList and updateList are reassigned for each table, so after return
        /// they hold the last table's lists.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>> CheckAndDumpCommon(ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessed
            , ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempExecutedRules, out Dictionary<string, List<string>> changedAttributes, ref Dictionary<string, Dictionary<DBOperation, bool>> tableDumpStatus, ref List<Object> insertList
            , ref List<Object> updateList, ref Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>> result, bool advanceDroidAudit = false)
        {
            // Reset at entry so the out value is never null, even if every table fails.
            changedAttributes = new Dictionary<string, List<string>>();
            try
            {
                // Each table is handled inside its own try, so one failing table does not stop the
                // others.
                foreach (var puRuleData in tempProcessed)
                {
                    try
                    {
                        string tableName = puRuleData.Key;
                        // Code that takes the same named lock cannot run while this table is being
                        // compared and written.
                        lock (LockUtil.GetLockObject(tableName))
                        {
                            var processedTempTrendData = puRuleData.Value;
                            var type = ReportConfigCache.GetPersistentModelType(tableName);
                            Dictionary<string, PropertyDescriptor> primaryKeyRefferenceInfo = null;
                            // Audit data uses the fixed key reference from DroidAuditDataProcess
                            // instead of one derived from the table type.
                            if (advanceDroidAudit)
                                primaryKeyRefferenceInfo = DroidAuditDataProcess.primaryKeyRefference;
                            else primaryKeyRefferenceInfo = GetPrimaryKeysReference(tableName, type);
                            // Tables without primary keys are skipped silently.
                            if (primaryKeyRefferenceInfo == null)
                            {
                                continue;
                            }
                            var pkDbValues = GetPrimaryKeysValuesDict(tableName, processedTempTrendData, primaryKeyRefferenceInfo);
                            // Tables with no collected key values are also skipped.
                            if (pkDbValues == null)
                            {
                                continue;
                            }

                            var conjunction = new Conjunction();
                            var tableAlias = DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX + tableName + "_alias";
                            foreach (var pk in pkDbValues.Keys)
                            {
                                var pkValues = pkDbValues[pk].ToArray();
                                if (pkValues == null || pkValues.Count() == 0)
                                    continue;
                                // One IN restriction per key column, all joined by AND. Example: A
                                // in {1,2} and B in {x,y} also fetches (1,y) if it exists. That
                                // row has no cached entry and is not merged, but its key still
                                // counts as existing.
                                var propDataRestriction = ReportHelper.GetRestriction(pk, ComparisonOperator.In, pkValues);
                                conjunction.Add(propDataRestriction);
                            }
                            var fetchedTableData = new Dictionary<string, List<Tuple<object, List<int>>>>();
                            updateList = new List<object>();
                            insertList = new List<object>();
                            var existingRowsKeys = new List<string>();
                            var newRowKeys = new List<string>();
                            // Each fetched row's key is built with the same descriptor order as
                            // the cache keys, which is what makes TryGetValue match.
                            foreach (object existingRow in DBService.FetchDatabaseItemsForType(type, conjunction, null, 1000))
                            {
                                var key = GetIdentifiersValue(primaryKeyRefferenceInfo, existingRow, "_");
                                existingRowsKeys.Add(key);
                                processedTempTrendData.TryGetValue(key, out var tempValue);
                                // More than one cached row for a stored key is only logged; such
                                // keys are not merged below.
                                if(tempValue != null && tempValue.Count > 1)
                                {
                                    Log.PuruleError("Verify - As expected value is only one. Multiple will come only in Trend or ChangeTrack pu rule alone. ");
                                }
                                // In the audit-data mode, stored rows are never merged or updated.
                                if (tempValue != null && tempValue.Count == 1 && !advanceDroidAudit)
                                {
                                    // The existing row, not the cached row, is what enters
                                    // updateList and is written.
                                    var changedPropCollection = CompareAndModify(existingRow, tempValue[0], tableName, key, true, tempExecutedRules);
                                    if (changedPropCollection?.Count > 0)
                                    {
                                        updateList.Add(existingRow);
                                        if (!fetchedTableData.ContainsKey(key))
                                        {
                                            fetchedTableData.Add(key, new List<Tuple<object, List<int>>>());
                                        }
                                        // Records the cached row with the rule ids from the first
                                        // changed-property entry.
                                        fetchedTableData[key].Add(Tuple.Create<object, List<int>>(tempValue[0], changedPropCollection[0].Item1));
                                        // The first rule id of the first entry decides whether
                                        // changed attribute names are collected for this key.
                                        if (PuRulesCache.puRules[changedPropCollection[0].Item1[0]].dataRecordingTypes.Contains(PURecordingTypes.UniqueAggregation))
                                        {
                                            if (changedPropCollection[0].Item2.Count > 0)
                                            {
                                                if (changedAttributes.ContainsKey(key))
                                                {
                                                    // Concat keeps duplicates. Example: ["Count"]
                                                    // followed by ["Count","Sum"] gives
                                                    // ["Count","Count","Sum"].
                                                    changedAttributes[key] = changedAttributes[key].Concat(changedPropCollection[0].Item2).ToList();
                                                }
                                                else
                                                    changedAttributes.Add(key, changedPropCollection[0].Item2);
                                            }
                                        }
                                    }
                                }
                            }
                            // Checked before the insertion list is filled, so it logs when no
                            // stored row needed an update.
                            if (updateList.Count == 0 && insertList.Count == 0)
                                Log.PuruleInfo("All records are new for the tableName: " + tableName + " so adding to the insertion list");
                            // prepare insertion list
                            foreach (var data in processedTempTrendData)
                            {
                                // Cached keys missing from the fetched keys become inserts, with
                                // all their cached rows.
                                if (data.Value != null && !existingRowsKeys.Contains(data.Key))
                                {
                                    // For a key with several cached rows, all of them are
                                    // inserted.
                                    insertList.AddRange(data.Value);
                                    newRowKeys.Add(data.Key);
                                    if (!fetchedTableData.ContainsKey(data.Key))
                                    {
                                        fetchedTableData.Add(data.Key, new List<Tuple<object, List<int>>>());
                                    }
                                    // Only the first cached row is recorded, with every rule id
                                    // executed for that key. A key missing from tempExecutedRules
                                    // throws into the table's catch.
                                    fetchedTableData[data.Key].Add(Tuple.Create<object, List<int>>(data.Value[0], tempExecutedRules[tableName][data.Key].ToList()));
                                }
                            }
                            // Called for every table, with both the new and the existing keys.
                            DroidAuditDataProcess.MoveToPermanent(tableName, newRowKeys, existingRowsKeys);
                            // The per-table result is stored even if the writes below fail.
                            result[tableName] = fetchedTableData;
                            if (insertList.Count > 0)
                                tableDumpStatus[tableName] = new Dictionary<DBOperation, bool>() { { DBOperation.Insert, false } };
                            if (updateList.Count > 0 && !advanceDroidAudit)
                            {
                                // Updates are written before inserts.
                                var processed = DBService.BulkInsertOrUpdate(updateList, true, true);
                                if (processed)
                                {
                                    // A successful update replaces the inner dictionary with only
                                    // Update = true. That drops the Insert entry, which the line
                                    // below then sets again.
                                    tableDumpStatus[tableName] = new Dictionary<DBOperation, bool>() { { DBOperation.Update, true } };
                                }
                            }
                            if (insertList.Count > 0)
                            {
                                // Inserts run whether or not the update succeeded.
                                var processed = DBService.BulkInsert(insertList);
                                if (processed)
                                {
                                    // The indexer adds the entry if the update step removed it.
                                    tableDumpStatus[tableName][DBOperation.Insert] = true;
                                }
                            }

                        }
                    }
                    catch (Exception err)
                    {
                        // Logs both the exception and its stack trace, then moves on to the next
                        // table.
                        Log.Exception(err);
                        Log.PuruleError(err.StackTrace ?? "");
                    }
                }
                // The same dictionary passed by ref is returned, filled for each table that got
                // far enough.
                return result;
            }
            catch (Exception err)
            {
                // Only failures outside the per-table handling reach this catch; result may then
                // be partly filled.
                Log.Exception(err);
                Log.PuruleError(err.StackTrace ?? "");
            }
            return result;
        }
        /// <summary>
        /// Joins the key values in dictionary order. The separator is added only once key is
        /// non-empty, so ("5", null) gives "5_" while (null, "North") gives "North".
        /// </summary>
        public static string GetIdentifiersValue(Dictionary<string, PropertyDescriptor> primaryKeysRef, object databaseTableExistingRow, string separator = "_")
        {
            // An empty dictionary returns the empty string.
            string key = "";
            try
            {
                foreach (var primaryKeyRef in primaryKeysRef)
                {
                    if (key != "") key += separator;
                    // A null value contributes nothing, not the text "null".
                    key += primaryKeyRef.Value.GetValue(databaseTableExistingRow)?.ToString();
                }
            }
            catch (Exception err)
            {
                // On error, the key built so far is still returned.
                Log.Exception(err);
                Log.PuruleError(err.StackTrace ?? "");
            }
            return key;
        }

        /// <summary>
        /// Builds the same style of key from a name-to-value dictionary, in the order of
        /// PuRuleTableCreator.primaryColumns for the table.
        /// </summary>
        public static string GetIdentifiersValueFromDict(Dictionary<string, object> identifiersValueDict, string tableName)
        {
            // The order of these attributes fixes the order of values in the key.
            var primaryAttributes = PuRuleTableCreator.primaryColumns[tableName].Values.ToList();
            if (primaryAttributes == null)
            {
                // Logs the missing primary key and returns null instead of a key.
                Log.PuruleError("There is no primary key found for " + tableName);
                return null;
            }
            // Starts empty; the "_" separator is added only once a value is present.
            string key = "";
            foreach (var attrObj in primaryAttributes)
            {
                // Attributes absent from the dictionary are left out, with no separator in their
                // place.
                if (identifiersValueDict.ContainsKey(attrObj.attributeName))
                {
                    if (key != "") key += "_";
                    // A null value adds nothing after the separator.
                    key += identifiersValueDict[attrObj.attributeName]?.ToString();
                }
                else 
                    if(attrObj.attributeName != PuRuleTableCreator.TABLE_INSERTION_TIME && attrObj.attributeName != SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME)
                    Log.PuruleError("Primary attributeId does not exist "+ attrObj.attributeName);
            }
            // Example: Id = 5 and Region = North with an absent insertion-time column give
            // "5_North" and no error log.
            return key;
        }
    }
}

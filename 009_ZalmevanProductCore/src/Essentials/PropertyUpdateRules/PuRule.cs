/*
 * Holds property-update rule definitions and the static machinery that loads them from
 * spreadsheets, stores them in the database and indexes them in PuRulesCache. Spreadsheet rows are
 * first staged in static collections (loadedFromXls, toBePersisted), then linked to each other,
 * bulk-inserted, and the staging is reset. At startup, Initialize reads the stored rules for a
 * module into the cache, indexed by data source and source model, then has PuRuleTableCreator
 * prepare the rule tables. At runtime, the per-instance filter methods (basic, internal, external
 * and complex conditions) decide whether a given row object matches a rule. The staging
 * collections are shared static state, so the spreadsheet loaders serialize on lockObj.
 */
using System.ComponentModel;
using System.Reflection;
using NHibernate.Engine.Query;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.QueryBuilder;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NPOI.SS.Formula.Functions;
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.Common.Constants;
using Microsoft.Kiota.Abstractions.Extensions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// A single rule plus the static loaders and caches that manage all rules; members are virtual
    /// so NHibernate can create proxies for this mapped entity.
    /// </summary>
    public class PuRule
    {
        /// <summary>
        /// Rule key used throughout the caches; values of zero or below are treated as dynamic
        /// rules by LoadPuRules, and zero means "not yet assigned" in
        /// AddSomePropertiesBeforeInsertion.
        /// </summary>
        public virtual int id
        {
            get;
            set;
        }

        /// <summary>
        /// Compared by PrepareChangesForRules: a spreadsheet row replaces the stored row only when
        /// its versionId is strictly greater.
        /// </summary>
        public virtual int versionId
        {
            get;
            set;
        }

        /// <summary>
        /// First-level key of PuRulesCache.classified, so rules are grouped by this value before
        /// grouping by source model.
        /// </summary>
        public virtual string dataSource
        {
            get;
            set;
        }

        public virtual AuditDataModule module
        {
            get;
            set;
        }

        public virtual string subModule
        {
            get;
            set;
        }

        /// <summary>
        /// A rule can record in several ways at once; table-name derivation walks this list in
        /// order and a Publish-only list needs no destination table.
        /// </summary>
        public virtual List<PURecordingTypes> dataRecordingTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Every entry indexes the rule in the classified cache, but dependency tracking and
        /// association matching use only the first entry, so the list must not be empty.
        /// </summary>
        public virtual List<string> sourceDataModelIdentifier
        {
            get;
            set;
        }

        private string _operationIdentifier_String;

        /// <summary>
        /// A null backing value reads as PuRulesCache.ALL_OPERATION_STRING, so unset values behave
        /// as the "all" marker.
        /// </summary>
        public virtual string operationIdentifier_String
        {
            get
            {
                return _operationIdentifier_String ?? PuRulesCache.ALL_OPERATION_STRING;
            }

            set => _operationIdentifier_String = value;
        }

        private string _highLevelConditionKey;

        /// <summary>
        /// Defaulting to the "all" marker lets checkPuRuleMatching call Equals on the result
        /// without a null check, and lets BasicConditionFilter treat an unset key as match-all.
        /// </summary>
        public virtual string highLevelConditionKey
        {
            get
            {
                return _highLevelConditionKey ?? PuRulesCache.ALL_OPERATION_STRING;
            }

            set => _highLevelConditionKey = value;
        }

        private string _highLevelConditionValue;

        /// <summary>
        /// Same defaulting as the key: the filter passes without checks only when both key and
        /// value are the "all" marker.
        /// </summary>
        public virtual string highLevelConditionValue
        {
            get
            {
                return _highLevelConditionValue ?? PuRulesCache.ALL_OPERATION_STRING;
            }

            set => _highLevelConditionValue = value;
        }

        private ComparisonOperator _highLevelCondition;

        /// <summary>
        /// Operator applied between the row property named by highLevelConditionKey and
        /// highLevelConditionValue; EqualTo takes a dedicated case-insensitive path in
        /// BasicConditionFilter.
        /// </summary>
        public virtual ComparisonOperator highLevelCondition
        {
            get
            {
                return _highLevelCondition;
            }

            set => _highLevelCondition = value;
        }

        /// <summary>
        /// When set, this name wins over any derived table name in GetBaseTableName.
        /// </summary>
        public virtual string destinationTableNameManual
        {
            get;
            set;
        }

        /// <summary>
        /// Used for Aggregation, History and UniqueAggregation rules as the base table name, unless
        /// a delegation control exists for it.
        /// </summary>
        public virtual string destinationTableIdentifier
        {
            get;
            set;
        }

        /// <summary>
        /// Evaluated with AND by InternalConditionFilter; only the first entry is compared when
        /// checking whether two rules are associated.
        /// </summary>
        public virtual List<QueryRule> matchingConditions
        {
            get;
            set;
        }

        /// <summary>
        /// Also AND-combined; like matchingConditions, an empty or null list passes every row.
        /// </summary>
        public virtual List<QueryRule> externalConditions
        {
            get;
            set;
        }

        /// <summary>
        /// Ids of other rules with identical conditions; filled by UpdateAssociatePuRules, and
        /// those ids are then kept out of the classified cache by LoadPuRules.
        /// </summary>
        public virtual List<int> associatedPuRules
        {
            get;
            set;
        }

        /// <summary>
        /// Stamped with UtcNow the first time a spreadsheet row is staged, or at insertion when
        /// still default.
        /// </summary>
        public virtual DateTime trackingSince
        {
            get;
            set;
        }

        /// <summary>
        /// Staging list shared by the attribute loaders: rows are queued here per table and flushed
        /// by Persist, so it must be emptied between tables.
        /// </summary>
        public static List<PuRuleTableAttributes> toBePersisted =
            new List<PuRuleTableAttributes>();

        public virtual string destinationTableName
        {
            get
            {
                return GetBaseTableName();
            }
        }

        public virtual string puRuleTableName
        {
            get
            {
                return GetPuRuleTableName();
            }
        }

        public virtual string advancedAuditDataEntry
        {
            get;
            set;
        }

        public virtual List<string> advancedAuditDataScopeAttributes
        {
            get;
            set;
        }

        public virtual string subscriberCallbackClass
        {
            get;
            set;
        }

        public virtual string subscriberCallbackMethod
        {
            get;
            set;
        }

        public virtual string complexConditionClass
        {
            get;
            set;
        }

        public virtual string complexConditionMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Free-form extra settings; read through GetOtherSettings so that a null dictionary or a
        /// missing key yields null instead of throwing.
        /// </summary>
        public virtual Dictionary<string, object> otherSettings
        {
            get;
            set;
        }

        public virtual string GetPuRuleTableName()
        {
            if (destinationTableNameManual.IsNotNullOrEmpty())
            {
                return destinationTableNameManual;
            }

            return destinationTableNameManual;
        }

        /// <summary>
        /// Resolves the physical table name: a manual name returns at once; otherwise the name is
        /// derived from the recording types, and an empty result is logged as a configuration error
        /// unless the rule publishes.
        /// </summary>
        public virtual string GetBaseTableName()
        {
            if (destinationTableNameManual.IsNotNullOrEmpty())
            {
                return destinationTableNameManual;
            }

            Log.PuruleError($"NOT possible {id}");
            // Derivation uses only the recording types and destinationTableIdentifier; the manual
            // name is passed along just for the log text.
            string destinationTableName = _GetBaseTableName(dataRecordingTypes, destinationTableIdentifier, destinationTableNameManual);
            // An empty name is acceptable for Publish rules, which write to no table of their own.
            if (destinationTableName.IsNotNullOrEmpty() || dataRecordingTypes.Contains(PURecordingTypes.Publish))
                return destinationTableName;
            Log.PuruleError( "ConfigERROR baseTableName is empty");
            return destinationTableName;
        }

        /// <summary>
        /// Builds a derived table name of the form destination_RecordingType[_attribute...]; each
        /// recording type may overwrite the result, so the last matching type in the list decides.
        /// Example: destination "Cpu", types [Trend], two identifiers, configs named "a" and "b"
        /// gives "Cpu_Trend_a_b"; [Summary] gives "Cpu_Summary".
        /// </summary>
        public static string _GetPuRuleTableName(List<PURecordingTypes> dataRecordingTypes, List<string> identifiers, List<UpdatePropertyConfig> updatePropertyConfigAutomatic, string destinationTableName)
        {
            string puRuleTable = "";
            foreach (PURecordingTypes recordType in dataRecordingTypes)
            {
                if (recordType == PURecordingTypes.Publish)
                {
                    continue;
                }
                // Without identifiers no table is named for any recording type, so the result
                // stays the empty string.
                if (identifiers == null || (identifiers.Count == 0))
                {
                    continue;
                }

                string recordingType = recordType.ToString();
                // Trend appends attribute names only when there is more than one identifier; a
                // Trend with a single identifier falls through to the error branch and leaves the
                // name unchanged.
                if (identifiers.Count > 1 && recordType == PURecordingTypes.Trend)
                {
                    string otherProperties = "";
                    updatePropertyConfigAutomatic.ForEach(item =>
                    {
                        // Each config contributes "_" plus its attribute name, in list order, so
                        // reordering the configs changes the table name.
                        otherProperties = otherProperties + "_" + item.GetAttributeName();
                    });
                    puRuleTable = destinationTableName + "_" + recordingType + otherProperties;
                }
                else if (recordType == PURecordingTypes.History)
                {
                     string otherProperties = "";
                     updatePropertyConfigAutomatic.ForEach(item =>
                     {
                         otherProperties = otherProperties + "_" + item.GetAttributeName();
                     });
                    puRuleTable = destinationTableName + "_" + recordingType + otherProperties;
                }
                else if (recordType == PURecordingTypes.Summary || recordType == PURecordingTypes.UniqueAggregation)
                {
                    // Summary and UniqueAggregation tables carry only the recording type suffix,
                    // one table per destination.
                    puRuleTable = destinationTableName + "_" + recordingType;
                } else if (recordType == PURecordingTypes.Publish)
                {
                    continue;
                } else {
                   Log.PuruleError("PuRule has no entry for identifiers column");
                }
            }

            return puRuleTable;
        }

        /// <summary>
        /// Returns the base table for the first Aggregation, History or UniqueAggregation type
        /// found; any other non-publish type is logged and skipped, and if none qualifies the empty
        /// string is returned. Example: [Summary, History] logs once for Summary and then returns
        /// the History table name.
        /// </summary>
        public static string _GetBaseTableName(List<PURecordingTypes> dataRecordingTypes, string destinationTableIdentifier, string destinationTableNameManual)
        {
            string baseTableName = "";
            foreach (PURecordingTypes recordType in dataRecordingTypes)
            {
                if (recordType == PURecordingTypes.Publish)
                {
                    continue;
                }
                if (recordType == PURecordingTypes.Aggregation || recordType == PURecordingTypes.History || recordType == PURecordingTypes.UniqueAggregation)
                {
                    // A delegation control registered for the identifier redirects the rule to
                    // that control's data source table.
                    var delegationControl = DelegationManager.GetDelegationControl(destinationTableIdentifier);
                    if (delegationControl != null)
                    {
                        return delegationControl.dataSource.Name;
                    }

                    return destinationTableIdentifier;
                }

                if (recordType != PURecordingTypes.Publish)
                {
                    Log.PuruleError(" PuRule does require destinationTableNameManual, Current value is :"+ destinationTableNameManual+" ");
                }
            }

            return baseTableName;
        }

        /// <summary>
        /// Reads the table-attribute workbook for one module in a fixed order: table configs, the
        /// Meta sheet with per-model version checks, execution attributes, then periodic-average
        /// attributes. Any exception aborts the remaining sheets and is logged without being
        /// rethrown.
        /// </summary>
        public static void LoadPuRuleTableAttributesXls(string fileLocation, AuditDataModule module, string PuRuleSheetName)
        {
            try
            {
                List<string> sheetList = new List<string>();
                // One ExcelUtil is opened once and handed to the later sheet loads so they share
                // the same workbook.
                ExcelUtil excelUtil = new ExcelUtil(fileLocation);
                NPOI.HSSF.UserModel.HSSFWorkbook Excel = excelUtil.getExcelWorkBook();
                ExcelLoader.LoadExcelSheet1<PuRuleTableConfig>(
                    fileLocation,
                    "PuRuleTableConfig",
                    putableConfig =>
                    {
                        putableConfig.module = module;
                        // A non-empty combination list is what marks a table config as same-table
                        // trend; addSpecificAttributes later reads that flag.
                        if (putableConfig.sameTableTrendCombinations != null &&
                            putableConfig.sameTableTrendCombinations.Count > 0)
                        {
                            putableConfig.sameTableTrend = true;
                        }

                        PuRuleTableConfig.AddPuRuleTableConfig(putableConfig);
                        return true;
                    }
                );
                ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(
                    fileLocation,
                    "Meta",
                    attributeMetaInfo =>
                    {
                        try
                        {
                            // The trimmed Meta name is both the persistent model key and the name
                            // passed to LoadPuRuleAttributes.
                            string persistentModel = attributeMetaInfo.name.Trim();
                            string sheetName = attributeMetaInfo.name.Trim();
                            sheetList.Add(persistentModel);
                            // Compares the row's version with what is stored and sets
                            // IsVersionChanged, which decides whether the attribute sheet for this
                            // model is reloaded.
                            attributeMetaInfo.UpdateVersionInfo();
                            if (attributeMetaInfo.IsVersionChanged)
                            {
                                // Only changed models are recorded in ModifiedItems, keyed by the
                                // untrimmed name.
                                PersistentModelInfo.ModifiedItems[attributeMetaInfo.name] = attributeMetaInfo;
                                // Reload deletes the model's stored attribute rows and reinserts
                                // them from the sheet; this needs a table config for the model in
                                // PuRulesCache.puRuleTableConfigs, otherwise the lookup throws and
                                // LoadPuRuleAttributes logs and returns false.
                                LoadPuRuleAttributes(fileLocation, sheetName, attributeMetaInfo.IsVersionChanged, module,
                                    excelUtil);
                                Log.PuruleInfo("New version found.Need to load from xls " + sheetName);
                            }
                            else if (PuRuleTableCreator.developingPuRuleModules.Contains(PuRuleSheetName) || loadAllPuRuleAttributes)
                            {
                                // The flag is set to true so the entry registered below looks
                                // changed as well.
                                attributeMetaInfo.IsVersionChanged = true;
                                LoadPuRuleAttributes(fileLocation, sheetName, true, module, excelUtil);
                                Log.PuruleInfo("PuRule developing module.Need to load from xls " + sheetName);
                            }
                            else
                                Log.PuruleInfo("Version unchanged. Hence skipping xls loading");

                            // Every Meta row is registered, whether or not its attributes were
                            // reloaded.
                            PersistentModelInfo.Add(attributeMetaInfo);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one Meta row is logged and the callback still returns
                            // true, so loading continues with the next row.
                            Log.Exception(ex, fileLocation);
                            Log.PuruleError(ex.ToJsonString() ?? "");
                        }

                        return true;
                    },
                    excelUtil: excelUtil
                );

                LoadPuRuleExecutionAttribute(fileLocation, excelUtil);

                ExcelLoader.LoadExcelSheet1<PeriodicAverageAttributes>(fileLocation, "PeriodicAverageAttributes",
                    PeriodicAverageAttributes.AddPeriodicAverageAttributes, null, null, excelUtil,
                    new List<string> { "PeriodicAverageAttributes" });

                // Resets the attribute staging dictionary once the whole workbook has been
                // processed.
                PuRuleTableAttributes.loadedFromXls = new Dictionary<string, PuRuleTableAttributes>();
            }
            catch (Exception ex)
            {
                Log.PuruleError(ex.ToJsonString());
            }
        }

        /// <summary>
        /// Shared by the spreadsheet sync entry points so that only one of them uses the static
        /// staging collections at a time.
        /// </summary>
        public static object lockObj = new object();

        /// <summary>
        /// Locked wrapper around LoadPuRuleTableAttributesXls; the rule file and sheet-name
        /// parameters other than puruleSheetName are not used here.
        /// </summary>
        public static void LoadPuRuleAttributesFromXls(AuditDataModule module, string puruleFileLocation,
            string puruleSheetName, string subPuruleSheetName, string tableAttributesFileLocation)
        {
            lock (lockObj)
            {
                Log.PuruleInfo("Loading " + module + " puRuleAttributes From XLS");
                LoadPuRuleTableAttributesXls(tableAttributesFileLocation, module, puruleSheetName);
            }
        }

        /// <summary>
        /// Full rule sync for one module under lockObj: stages every rule row, links associated
        /// rules, stages sub-rules, bulk-inserts both, and then empties both staging dictionaries
        /// so the next module starts clean.
        /// </summary>
        public static void SyncFromXlsByModule(AuditDataModule module, string puruleFileLocation,
            string puruleSheetName, string subPuruleSheetName, string tableAttributesFileLocation)
        {
            lock (lockObj)
            {
                Log.PuruleInfo("Loading " + module + " puRuleAttributes From XLS");

                Log.PuruleInfo("Loading " + module + " and its derived PuRuleAttributes from xls");

                ExcelLoader.LoadExcelSheet1<PuRule>(puruleFileLocation, puruleSheetName, puRule =>
                {
                    puRule.module = module;
                    // Duplicate ids within the sheet are logged and dropped; the first row for an
                    // id wins.
                    InsertPuRuleLocal(puRule);
                    return true;
                });
                // Must run after the whole sheet is staged, because a rule may be associated with
                // one that appears later in the sheet.
                UpdateAssociatePuRules(module);

                Log.PuruleInfo("Loading " + module);

                ExcelLoader.LoadExcelSheet1<SubPuRule>(puruleFileLocation, subPuruleSheetName, subPuRule =>
                {
                    subPuRule.module = module;
                    SubPuRule.InsertsubPuRuleLocal(subPuRule);
                    return true;
                });
                DBService.BulkInsert(loadedFromXls.Values.ToList());
                // Sub-rules are inserted with the extra true flag passed to BulkInsert, unlike the
                // rules inserted just above.
                DBService.BulkInsert(SubPuRule.loadedFromXls.Values.ToList(), true);
                loadedFromXls = new Dictionary<int, PuRule>();
                SubPuRule.loadedFromXls = new Dictionary<string, SubPuRule>();
                Log.PuruleInfo("SyncTablesFromXls completed");
            }
        }

        /// <summary>
        /// Loads one rule sheet straight into the database without taking lockObj, without setting
        /// the module and without linking associated rules.
        /// </summary>
        public static void LoadRuleAlone(string fileLocation, string sheetName)
        {
            ExcelLoader.LoadExcelSheet1<PuRule>(fileLocation, sheetName, InsertPuRuleLocal);
            DBService.BulkInsert(loadedFromXls.Values.ToList());
            loadedFromXls = new Dictionary<int, PuRule>();
        }

        /// <summary>
        /// Loads the shared attribute definitions from PuRuleTableAttributes.xls in the plugin
        /// config directory; returns false only when loading throws.
        /// </summary>
        public static bool InitializeCommon() {
            try {
                Log.PuruleInfo("Loading Common PuRuleCommonAttributes from xls");
                ExcelLoader.LoadExcelSheet1<Attributes>(Zalmevan.ProductCore.AppEnvironment.Plugins.Plugin.Essentials.configDirectory + "/PuRuleTableAttributes.xls", "PuRuleCommonAttributes", PuRuleTableAttributes.AddPuRuleCommonAttributes);
                return true;
            } catch (Exception e) {
                Log.Exception(e);
                return false;
            }
        }
        
        /// <summary>
        /// Indexes execution attributes by rule id and then attribute name; a later row for the
        /// same pair overwrites the earlier one.
        /// </summary>
        private static bool LoadPuRuleExecutionAttribute(string path, ExcelUtil excelUtil)
        {
            ExcelLoader.LoadExcelSheet1<PuRuleExecutionAttributes>(path, "PuRuleExecutionAttributes", attribute =>
                {
                    // Creates the inner dictionary on first sight of a rule id so the assignment
                    // below has a target.
                    if (PuRulesCache.puRuleExecutionAttributesByPuRuleId.NotContainsKey(attribute.puRuleId))
                    {
                        PuRulesCache.puRuleExecutionAttributesByPuRuleId[attribute.puRuleId] =
                            new Dictionary<string, PuRuleExecutionAttributes>();
                    }

                    PuRulesCache.puRuleExecutionAttributesByPuRuleId[attribute.puRuleId][attribute.attributeName] =
                        attribute;
                    return true;
                },
                null, null, excelUtil,
                new List<string> { "PuRuleExecutionAttributes" }
            );
            return true;
        }
        

        // Load the puRuleAttributes table from Xls
        // Delete existing rows from table and load from xls (loadXls true)
        public static bool loadAllPuRuleAttributes = false;
        /// <summary>
        /// Replaces a model's stored attribute rows with the rows from its sheet when loadXls is
        /// true: deletes by table name, stages each sheet row, adds the implicit trend columns and
        /// flushes. With loadXls false nothing is done and true is returned.
        /// </summary>
        private static bool LoadPuRuleAttributes(string path, string persistentModel , bool loadXls, AuditDataModule module, ExcelUtil excel){
            try { 
                if (loadXls) {
                     // The config supplies the sheet name to read and the default source model; a
                     // missing key throws and makes the method return false.
                     PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[persistentModel];
                     // Deletion happens before loading, so a failure partway through leaves the
                     // model with fewer rows than before.
                     DBService.DeleteDatabaseItems<PuRuleTableAttributes>(Restrictions.Eq("puRuleTableName", persistentModel));
                    ExcelLoader.LoadExcelSheet1<PuRuleTableAttributes>(path, tableConfig.sheetName,
                        puAttribute => {
                        puAttribute.puRuleTableName = persistentModel;
                        puAttribute.module = module;
                        preparePuRuleAttributes(puAttribute, tableConfig);
                        return true;
                    }, excelUtil: excel);
                    // Must run after the sheet rows are staged, because it copies
                    // applicablePuRules from the staged row of the first identifier.
                    addSpecificAttributes(persistentModel);
                    // Flushes and clears toBePersisted so the next model starts from an empty
                    // staging list.
                    Persist();
                }
                return true;
            } catch (Exception e) {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Rows without their own source model inherit the table's source persistent model, then
        /// are queued for Persist.
        /// </summary>
        public static bool preparePuRuleAttributes(PuRuleTableAttributes PuAttributes, PuRuleTableConfig tableConfig) {
            if (PuAttributes.mappedSourceDataModelIdentifier.IsNullOrEmpty()) {
                PuAttributes.mappedSourceDataModelIdentifier = tableConfig.sourcePersistentModel;
            }
            toBePersisted.Add(PuAttributes);
            return true;
        }

        /// <summary>
        /// Bulk-inserts everything staged in toBePersisted and empties it; calling it with nothing
        /// staged passes an empty list.
        /// </summary>
        public static void Persist() {
            DBService.BulkInsert(toBePersisted, true);
            toBePersisted.Clear();
        }

        /// <summary>
        /// Adds the implicit columns a Trend table needs: a unique id (with no applicable rules), a
        /// units column unless the sheet already defined one, a count-of-units column, and a
        /// scope-combinations column only when the table neither expands rows nor shares a trend
        /// table and has more than one parent table. Non-trend tables get nothing.
        /// </summary>
        public static void addSpecificAttributes( string persistentModel ) {
            PuRuleTableConfig puTableConfig = PuRulesCache.puRuleTableConfigs[persistentModel];
            // The applicable rules are taken from the staged row named after the table's first
            // identifier, so the added columns apply to the same rules as that identifier.
            List<int> applicablePuRules = toBePersisted.FirstOrDefault(attr => attr.attributeName.Equals(puTableConfig.identifiers[0])).applicablePuRules;
            if (puTableConfig.dataRecordingType == PURecordingTypes.Trend) {
                toBePersisted.Add(PuRuleTableAttributes.ConvertToPuRuleTableAttributes(PuRulesCache.puRuleTableCommonAttributesByName[ PuRuleTableCreator.UNIQUE_ID], puTableConfig, 0, null));
                if (!toBePersisted.Any(attr => attr.attributeName.Equals(PuRuleTableCreator.UNITS_COLUMN_NAME))) toBePersisted.Add(PuRuleTableAttributes.ConvertToPuRuleTableAttributes(PuRulesCache.puRuleTableCommonAttributesByName[ PuRuleTableCreator.UNITS_COLUMN_NAME], puTableConfig, 0, applicablePuRules));
                toBePersisted.Add(PuRuleTableAttributes.ConvertToPuRuleTableAttributes(PuRulesCache.puRuleTableCommonAttributesByName[ PuRuleTableCreator.NO_OF_UNITS_COLUMN_NAME], puTableConfig, 0, applicablePuRules));
                if (puTableConfig.rowExpand == false && puTableConfig.sameTableTrend == false && puTableConfig.parentPuRuleTable?.Count > 1) {
                    toBePersisted.Add(PuRuleTableAttributes.ConvertToPuRuleTableAttributes(PuRulesCache.puRuleTableCommonAttributesByName[ PuRuleTableCreator.SCOPE_COMBINATIONS_COLUMN_NAME], puTableConfig, 0, applicablePuRules));
                }
            }
        }

        /// <summary>
        /// Rules staged from the sheet, keyed by id; consumed by sync and diffing, and replaced
        /// with a new dictionary afterwards.
        /// </summary>
        public static Dictionary<int, PuRule> loadedFromXls = new Dictionary<int, PuRule>();
        /// <summary>
        /// Rules read back from the database by PrepareChangesForRules for comparison; it is filled
        /// with Add, so each id may appear only once across calls.
        /// </summary>
        public static Dictionary<int, PuRule> loadedFromTable = new Dictionary<int, PuRule>();
        public static List<PuRule> updatePuRuleList = new List<PuRule>();
        public static List<PuRule> deletePuRuleList = new List<PuRule>();
        public static List<PuRule> toBeInsertPuRuleList = new List<PuRule>();
        /// <summary>
        /// Per-module set of rule ids that other rules reference as associated; built just before
        /// LoadPuRules uses it and removed when LoadPuRules finishes.
        /// </summary>
        public static Dictionary<AuditDataModule, HashSet<int>> associatedPuRuleIds = new Dictionary<AuditDataModule, HashSet<int>>();

        /// <summary>
        /// Diffs the staged sheet rules against the stored rules into update, delete and insert
        /// lists. Example: stored {1 v2, 2}, sheet {1 v3, 3}: rule 1 goes to update, 2 to delete, 3
        /// to insert; rule 1 at v2 in both would only be logged.
        /// </summary>
        public static void PrepareChangesForRules()
        {
            try
            {
                List<PuRule> puRuleList = DBService.FetchDatabaseItems<PuRule>(Restrictions.Gt("id", 0))?.ToList();
                foreach (PuRule item in puRuleList)
                {
                    // Add throws on a repeated id, which aborts the diff into the catch block.
                    loadedFromTable.Add(item.id, item);
                    Log.PuruleInfo("Loaded puRule from table for comparing " + item.ToJsonString());
                }
                foreach (KeyValuePair<int, PuRule> fromTable in loadedFromTable)
                {
                    int puRuleIdKey = fromTable.Key;
                    PuRule puRuleTableValue = fromTable.Value;

                    if (loadedFromXls.ContainsKey(puRuleIdKey))
                    {
                        if ((int)loadedFromXls[puRuleIdKey].versionId > (int)puRuleTableValue.versionId)
                        {
                            updatePuRuleList.Add(loadedFromXls[puRuleIdKey]);

                            // Matched ids are removed from loadedFromXls in every branch, so
                            // whatever remains afterwards exists only in the sheet.
                            loadedFromXls.Remove(puRuleIdKey);
                        }
                        else
                        {
                            Log.PuruleInfo($"There was no change in PuRule:{puRuleIdKey} ");
                            loadedFromXls.Remove(puRuleIdKey);
                        }
                    }
                    else
                    {
                        deletePuRuleList.Add(puRuleTableValue);
                        loadedFromXls.Remove(puRuleIdKey);
                    }
                }
                // Leftovers are rules with no stored counterpart and become inserts.
                foreach (KeyValuePair<int, PuRule> loadXlsEntry in loadedFromXls)
                {
                    toBeInsertPuRuleList.Add(loadXlsEntry.Value);
                }

                if (updatePuRuleList.Count > 0)
                {
                    Log.PuruleInfo($"UpdatePuRuleList. count {updatePuRuleList.Count} and {updatePuRuleList.ToJsonString()}");
                }
                if (toBeInsertPuRuleList.Count > 0)
                {
                    Log.PuruleInfo($"toBeInsertPuRuleList. count {toBeInsertPuRuleList.Count} and {toBeInsertPuRuleList.ToJsonString()}");
                }
                if (deletePuRuleList.Count > 0)
                {
                    Log.PuruleError($"deletePuRuleList. count {deletePuRuleList.Count} and {deletePuRuleList.ToJsonString()}");
                }
            }

            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Writes the prepared changes: updated and new rules are inserted through PuRuleCrud, and
        /// deletion is then requested for the ids of updated and removed rules; deletions are
        /// logged as errors.
        /// </summary>
        static void SyncPuRuleTable()
        {
            if (updatePuRuleList.Count > 0)
            {
                Log.PuruleInfo($"UpdatePuRuleList. count {updatePuRuleList.Count} and {updatePuRuleList.ToJsonString()}");

                PuRuleCrud.InsertPuRuleAlone(updatePuRuleList, false);

            }
            if (toBeInsertPuRuleList.Count > 0)
            {
                Log.PuruleInfo($"toBeInsertPuRuleList. count {toBeInsertPuRuleList.Count} and {toBeInsertPuRuleList.ToJsonString()}");
                PuRuleCrud.InsertPuRuleAlone(toBeInsertPuRuleList, false);

            }
            if (deletePuRuleList.Count > 0)
            {
                Log.PuruleError($"deletePuRuleList. count {deletePuRuleList.Count} and {deletePuRuleList.ToJsonString()}");
            }
            List<int> puRuleIdList = new List<int>();
            updatePuRuleList.ForEach(p => puRuleIdList.Add(p.id));
            deletePuRuleList.ForEach(p => puRuleIdList.Add(p.id));

            PuRuleCrud.Delete(puRuleIdList);
        }

        /// <summary>
        /// Startup path for one module: rules first, then sub-rules, then table attributes, and
        /// only then table preparation, because AfterInitialize works from the caches those loads
        /// fill. Any exception stops the sequence and is logged.
        /// </summary>
        public static void Initialize(AuditDataModule auditDataModule, bool onlyInitializeCurrentlyLoadedXlsPURules = false, bool changeTrack=false) {
            try {
                Log.PuruleInfo("Loading PuRules in cahce");
                LoadPuRules(auditDataModule, false);
                Log.PuruleInfo("Loading Subsequent PuRules in cache");
                SubPuRule.LoadPuRules(auditDataModule);
                Log.PuruleDev("Loading PuRuleTable attributes");
            
                PuRuleTableAttributes.LoadPuRuleAttributes(false, auditDataModule);
         
                if(onlyInitializeCurrentlyLoadedXlsPURules)
                    AfterInitialize(auditDataModule, loadedFromXls, changeTrack:changeTrack);
                else AfterInitialize(auditDataModule, changeTrack:changeTrack);
            } catch (Exception e) {
                Log.Exception(e);
                Log.PuruleError(e.ToJsonString());
            }
        }

        // This function has to executed after loading the pu rules 
        public static void AfterInitialize(AuditDataModule auditDataModule,
            Dictionary<int, PuRule> puRuleDict = null, string assemblyName = null, bool changeTrack = false)
        {
            // Only table configs belonging to this module are prepared; AfterInitialize finishes
            // by resetting the spreadsheet staging collections.
            var puRuleTableConfigs = PuRulesCache.puRuleTableConfigs.Values.Where(table => table.module == auditDataModule).ToList();
            PuRuleTableCreator.PreparePuRuleTable(puRuleTableConfigs, auditDataModule, changeTrack);
            ClearTempCaches();
        }
       
        #region PuRuleInitialize
        public static void UpdateComputedProperties(Dictionary<int, PuRule> puRules)
        {
        }

        /// <summary>
        /// Reads a module's rules (or, when loadDynamicPuRules is true, every rule with id zero or
        /// below regardless of module) into PuRulesCache.puRules, records source-model dependencies
        /// on the matching table configs, and indexes rules by data source and model unless another
        /// rule lists them as associated.
        /// </summary>
        public static bool LoadPuRules(AuditDataModule auditDataModule, bool loadDynamicPuRules)
        {
            try
            {
                // Collects associated ids first, so referenced rules can be left out of the
                // classified index in the loop below.
                UpdateAssociatePuRuleIdCache(auditDataModule);
                ICriterion queryRule = Restrictions.Eq("module", auditDataModule);
                if (loadDynamicPuRules)
                {
                    queryRule = Restrictions.Le("id", 0);
                }

                if (associatedPuRuleIds.NotContainsKey(auditDataModule))
                {
                    associatedPuRuleIds[auditDataModule] = new();
                }
                // The positional arguments null and 1000 are passed to FetchDatabaseItems as
                // given.
                var puRuleList = DBService.FetchDatabaseItems<PuRule>(queryRule, null, 1000);
                foreach (PuRule puRule in puRuleList)
                {
                    if (PuRulesCache.puRules.NotContainsKey(puRule.id))
                    {
                        // The first cached instance for an id is kept; a repeat fetch does not
                        // replace it.
                        PuRulesCache.puRules.Add(puRule.id, puRule);
                    }

                    // Every fetched rule must resolve to a table config by its table name; a
                    // missing key throws and ends the whole load in the catch block.
                    PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[puRule.puRuleTableName];
                    // handling the random dependency
                    if (tableConfig.dataRecordingType != PURecordingTypes.ChangeTrack &&
                        !tableConfig.dependentSourcePersistentModels.Contains(puRule.sourceDataModelIdentifier[0]))
                    {
                        // Registers the rule's first source model as a dependency of its table,
                        // and of any primary-key combination tables and the UniqueAggregation
                        // details table, so each model is added once per table. This is skipped
                        // for ChangeTrack tables and whenever the table already lists the model.
                        tableConfig.dependentSourcePersistentModels.Add(puRule.sourceDataModelIdentifier[0]);
                        if (tableConfig.primaryKeyCombinationsTableConfig != null &&
                            tableConfig.primaryKeyCombinationsTableConfig.Count > 0)
                        {
                            tableConfig.primaryKeyCombinationsTableConfig.ForEach(table =>
                            {
                                PuRuleTableConfig tableConfig = PuRulesCache.puRuleTableConfigs[table.tableName];
                                if (!tableConfig.dependentSourcePersistentModels.Contains(
                                        puRule.sourceDataModelIdentifier[0]))
                                {
                                    tableConfig.dependentSourcePersistentModels.Add(
                                        puRule.sourceDataModelIdentifier[0]);
                                }
                            });
                        }

                        if (puRule.dataRecordingTypes.Contains(PURecordingTypes.UniqueAggregation))
                        {
                            // The details table is named in the table config's other settings; an
                            // empty name means there is no details table to update.
                            string summaryDetailsTable = tableConfig.GetOtherSettings<string>("UniqueAggregationDetailsTableName");
                            if (summaryDetailsTable.IsNotNullOrEmpty())
                            {
                                PuRuleTableConfig summaryDetailsTableConfig =
                                    PuRulesCache.puRuleTableConfigs[summaryDetailsTable];
                                if (!summaryDetailsTableConfig.dependentSourcePersistentModels.Contains(puRule
                                        .sourceDataModelIdentifier[0]))
                                {
                                    summaryDetailsTableConfig.dependentSourcePersistentModels.Add(puRule
                                        .sourceDataModelIdentifier[0]);
                                }
                            }
                        }
                    }

                    // Associated rules stay in puRules but are kept out of classified, so their
                    // owner rule is the one reached for a source model.
                    if (associatedPuRuleIds[auditDataModule].Contains(puRule.id))
                    {
                        continue;
                    }
                    AddPuRule(puRule);
                }
                // The module's association set is temporary and is dropped once the load completes
                // or the loop ends normally.
                associatedPuRuleIds.Remove(auditDataModule);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            bool success = false;
            return success;
        }

        // For not breaking up the reference PuRule, we need to first load all the loadedFromXls , then insert only references
        // Because there may be reference from one puRule to another who is in 10th position in xls
        public static void UpdateAssociatePuRules(AuditDataModule module)
        {
            // Walks every staged rule and records in associatedPuRules the other rules of the same
            // subModule that match it; a rule already recorded as someone else's associate is not
            // itself used as an owner. Example: rules 1, 2 and 3 in one subModule with 1 and 2
            // matching gives rule 1 [2], rule 2 skipped, rule 3 none.
            HashSet<int> idsHavingReference = new HashSet<int>();
            foreach (var getPuRule in loadedFromXls.Values)
            {
                var definedPuRulesMonitoringObjects =
                    loadedFromXls.Values.Where(rule => rule.subModule == getPuRule.subModule);
                if (idsHavingReference.Contains(getPuRule.id)) continue;
                foreach (PuRule item in definedPuRulesMonitoringObjects)
                {
                    if (item.id == getPuRule.id)
                    {
                        continue;
                    }

                    if (checkPuRuleMatching(getPuRule, loadedFromXls[item.id]))
                    {
                        // Marks the matched rule so it is skipped when the outer loop reaches it.
                        idsHavingReference.Add(item.id);
                        // The list is created lazily, so rules without associates keep a null
                        // list.
                        if(getPuRule.associatedPuRules == null) getPuRule.associatedPuRules = new List<int>();
                        getPuRule.associatedPuRules.Add(item.id);
                    }
                }

                loadedFromXls.AddOrReplace(getPuRule.id, getPuRule);
            }
        }

        /// <summary>
        /// Adds to the module's set every id that any stored rule of the module lists in
        /// associatedPuRules; the set is created if absent and never cleared here.
        /// </summary>
        public static void UpdateAssociatePuRuleIdCache(AuditDataModule module)
        {
            ICriterion queryRule = Restrictions.Eq("module", module);
            if (associatedPuRuleIds.NotContainsKey(module))
            {
                associatedPuRuleIds[module] = new();
            }
            List<PuRule> puRuleList = DBService.FetchDatabaseItems<PuRule>(queryRule, null, 1000).ToList();
            foreach (var puRule in puRuleList)
            {
                if (puRule.associatedPuRules != null && puRule.associatedPuRules.Count > 0)
                {
                    foreach (var associatedPuru in puRule.associatedPuRules)
                    {
                        if (!associatedPuRuleIds[module].Contains(associatedPuru))
                        {
                            associatedPuRuleIds[module].Add(associatedPuru);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indexes a rule under its data source and under each of its source models, creating
        /// levels on demand and skipping a rule whose id is already in that list. A rule with
        /// models ["A","B"] appears under both. Exceptions are logged and true is still returned.
        /// </summary>
        public static bool AddPuRule(PuRule puRule)
        {
            try
            {
                if (PuRulesCache.classified.NotContainsKey(puRule.dataSource))
                {
                    PuRulesCache.classified.Add(puRule.dataSource, new Dictionary<string, List<PuRule>>());
                }

                foreach (string persistentModel in puRule.sourceDataModelIdentifier)
                {
                    if (PuRulesCache.classified[puRule.dataSource].NotContainsKey(persistentModel))
                    {
                        PuRulesCache.classified[puRule.dataSource].Add(persistentModel, new List<PuRule>());
                    }

                    if (!PuRulesCache.classified[puRule.dataSource][persistentModel].Exists((item => item.id == puRule.id)))
                    {
                        PuRulesCache.classified[puRule.dataSource][persistentModel].Add(puRule);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            bool success = true;
            return success;
        }

        /// <summary>
        /// Stages a spreadsheet rule by id and stamps trackingSince; a duplicate id is logged and
        /// the staged rule is kept. Returns true unless an exception occurs.
        /// </summary>
        public static bool InsertPuRuleLocal(PuRule puRule)
        {
            try
            {
                if (loadedFromXls.NotContainsKey(puRule.id))
                {
                    puRule.trackingSince = DateTime.UtcNow;
                    loadedFromXls.Add(puRule.id, puRule);
                }
                else
                {
                    Log.PuruleError("Another PuRule available in this id.  PuRule :" +
                                    loadedFromXls[puRule.id].ToJsonString());
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        // Only for association  checking
        public static bool checkPuRuleMatching(PuRule puRule, PuRule matchRule)
        {
            // Both rules must have at least one source model, otherwise indexing throws.
            if (!puRule.sourceDataModelIdentifier[0].Equals(matchRule.sourceDataModelIdentifier[0]))
            {
                return false;
            }

            if (!puRule.highLevelConditionKey.Equals(matchRule.highLevelConditionKey) ||
                !puRule.highLevelConditionValue.Equals(matchRule.highLevelConditionValue) ||
                !puRule.highLevelCondition.Equals(matchRule.highLevelCondition))
            {
                return false;
            }

            // String.Equals is used so that two null names count as equal.
            if (!String.Equals(matchRule.complexConditionClass, puRule.complexConditionClass) ||
                !String.Equals(matchRule.complexConditionMethod, puRule.complexConditionMethod))
            {
                return false;
            }

            // Only the first condition of each list is compared, so later entries do not affect
            // the match.
            if (puRule.matchingConditions != null && puRule.matchingConditions.Count > 0 &&
                matchRule.matchingConditions != null && matchRule.matchingConditions.Count > 0)
            {
                if (!QueryGenerator.CompareQueryRules(puRule.matchingConditions[0], matchRule.matchingConditions[0]))
                {
                    return false;
                }
            }
            else
            {
                if (puRule.matchingConditions != null && puRule.matchingConditions.Count > 0 &&
                    (matchRule.matchingConditions == null || matchRule.matchingConditions.Count == 0))
                {
                    return false;
                }
                else if ((puRule.matchingConditions == null || puRule.matchingConditions.Count == 0) &&
                         matchRule.matchingConditions != null && matchRule.matchingConditions.Count > 0)
                {
                    return false;
                }
            }

            if (puRule.externalConditions != null && puRule.externalConditions.Count > 0 &&
                matchRule.externalConditions != null && matchRule.externalConditions.Count > 0)
            {
                if (!QueryGenerator.CompareQueryRules(puRule.externalConditions[0], matchRule.externalConditions[0]))
                {
                    return false;
                }
            }
            else
            {
                if (puRule.externalConditions != null && puRule.externalConditions.Count > 0 &&
                    (matchRule.externalConditions == null || matchRule.externalConditions.Count == 0))
                {
                    return false;
                }
                else if ((puRule.externalConditions == null || puRule.externalConditions.Count == 0) &&
                         matchRule.externalConditions != null && matchRule.externalConditions.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Produces attribute rows for each identifier column of a table that the given cache does
        /// not already hold for this rule and source model; an exception stops the loop and returns
        /// whatever was built so far.
        /// </summary>
        public static List<PuRuleTableAttributes> PreparePuRuleAttributesFromIdentifiers(Dictionary<int, Dictionary<string, PuRuleTableAttributes>> cacheToVerify
        , PuRuleTableConfig puRuleTableConfig, PuRule puRule,
            Dictionary<string, int> existingAttributeId)
        {
            List<PuRuleTableAttributes> PuRuleTableAttributesList = new List<PuRuleTableAttributes>();
            try
            {
                foreach (string identifier in puRuleTableConfig.identifiers)
                {
                    if (PuRuleTableAttributes.PuRuleTableAttributesExists(puRule.id, identifier,
                            puRuleTableConfig.sourcePersistentModel,cacheToVerify) != null)
                    {
                        Log.PuruleInfo(
                            $"Entry exists in pu rule table attributes for PuRuleId:{puRule.id} and identifier:{identifier} and sourceDataModel {puRuleTableConfig.sourcePersistentModel}");
                        continue;
                    }

                    // Reuses a known attribute id for the identifier when one exists; zero
                    // otherwise.
                    int existingAttributeIds = 0;
                    if (existingAttributeId.ContainsKey(identifier))
                        existingAttributeIds = existingAttributeId[identifier];

                    // For History rules the insertion-time identifier is mapped to the common
                    // attributes with no aggregation; every other identifier is copied from the
                    // source unchanged (Same).
                    if (puRule.dataRecordingTypes.Contains(PURecordingTypes.History) && identifier.Equals(PuRuleTableCreator.TABLE_INSERTION_TIME, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only added as a row identifier. No operations
                        PuRuleTableAttributes PuRuleTableAttributes = PuRuleTableAttributes.CreatePuTableAttributes(puRule, PuRuleTableCreator.TABLE_INSERTION_TIME, puRuleTableConfig.sourcePersistentModel, AggregationOperation.None, PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, PuRuleTableCreator.TABLE_INSERTION_TIME, existingAttributeIds);
                        PuRuleTableAttributesList.Add(PuRuleTableAttributes);
                    }
                    else
                    {
                        PuRuleTableAttributes PuRuleTableAttributes = PuRuleTableAttributes.CreatePuTableAttributes(puRule, identifier, puRuleTableConfig.sourcePersistentModel, AggregationOperation.Same, null, null, existingAttributeIds);
                        PuRuleTableAttributesList.Add(PuRuleTableAttributes);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return PuRuleTableAttributesList;
        }


        // Load All attributes from updatePropertyConfigAutomatic to puRuleAttributes for creating table automatically in postgres.
        public virtual List<PuRuleTableAttributes> PreparePuRuleAttributesFromConfigAutomatic(Dictionary<int, Dictionary<string, PuRuleTableAttributes>> cacheToVerify, SubPuRule subPuRule = null)
        {
            List<PuRuleTableAttributes> puRuleTableAttributesList = new List<PuRuleTableAttributes>();
            try
            {
                List<UpdatePropertyConfig> updatePropertyConfigAutomatic = new List<UpdatePropertyConfig>();
                if (subPuRule != null)
                {
                    Log.PuruleInfo("SubPuRule "+updatePropertyConfigAutomatic?.ToJsonString(true));
                }

                if (updatePropertyConfigAutomatic != null && updatePropertyConfigAutomatic.Count > 0)
                {
                    // Sum, Max and Min are used when a config lists no operations of its own.
                    List<AggregationOperation> aggregationOperations = new List<AggregationOperation>()
                        {AggregationOperation.Sum, AggregationOperation.Max, AggregationOperation.Min};
                    foreach (UpdatePropertyConfig updatePropConfig in updatePropertyConfigAutomatic)
                    {

                        // Load operations from updateProp config else use sum, min, max aggregation operations 
                        if (updatePropConfig.aggregationOperations != null && updatePropConfig.aggregationOperations.Count > 0)
                        {
                            aggregationOperations = updatePropConfig.aggregationOperations;
                        }

                        // Add possessed aggregation operations
                        List<AggregationOperation> possessed = new ();
                        aggregationOperations.ForEach(item =>
                        {
                            // An operation whose configuration has a "Possess" entry also brings
                            // in the operation named there.
                            if (PuRuleTableCreator.AggregationOperationConfiguration.ContainsKey(item) && PuRuleTableCreator.AggregationOperationConfiguration[item].ContainsKey("Possess"))
                            {
                                possessed.Add((AggregationOperation)PuRuleTableCreator.AggregationOperationConfiguration[item]["Possess"]);
                            }
                        });
                        aggregationOperations.AddRange(possessed);
                        
                        foreach (AggregationOperation operation in aggregationOperations)
                        {
                            PuRuleTableAttributes puRuleTableAttributes = new PuRuleTableAttributes();
                            puRuleTableAttributes.applicablePuRules.Add(this.id);
                            puRuleTableAttributes.subPuRuleId = subPuRule != null ? subPuRule.subPuRuleId : 0;
                            puRuleTableAttributes.puRuleTableName = this.puRuleTableName;
                            puRuleTableAttributes.attributeId = PuRuleTableCreator.GetNextCustomAttributeId();
                            puRuleTableAttributes.splitValuesToRows = updatePropConfig.splitValuesToRows;
                            if (updatePropConfig.dataType.IsNotNullOrEmpty())
                            {
                                puRuleTableAttributes.dataType = updatePropConfig.dataType;
                            }
                            
                            string aggregationOperand = "";
                            // Row-identifier and min/max operations get their configured prefix,
                            // so with a prefix of "max" attribute "load" becomes "max_load"; other
                            // operations use the bare name.
                            if (PuRuleTableCreator.ROW_IDENTIFIERS_AGGREGATION_LIST.Contains(operation) || PuRuleTableCreator.MIN_MAX_AGGREGATION_LIST.Contains( operation))
                            {
                                aggregationOperand = PuRuleTableCreator.AggregationOperationConfiguration[operation]["Prefix"] + "_";
                            }
                            
                            puRuleTableAttributes.attributeName = aggregationOperand + updatePropConfig.GetAttributeName();
                            puRuleTableAttributes.attributeDisplayName = updatePropConfig.GetDisplayName();
                            
                            // A name already present in the cache for this rule and first source
                            // model is logged and skipped.
                            if (PuRuleTableAttributes.PuRuleTableAttributesExists(this.id, puRuleTableAttributes.attributeName,
                                sourceDataModelIdentifier[0], cacheToVerify) != null)
                            {
                                    Log.PuruleError(
                                        $"Entry exists in pu rule table attributes for PuRule {this.id} attributeName:{puRuleTableAttributes.attributeName } {sourceDataModelIdentifier[0]} while loading from UpdatePropertyConfig.");
                                    continue;
                            }
                            // Row-identifier operations read their source attribute from the
                            // common attributes, as named in the operation configuration.
                            if (PuRuleTableCreator.ROW_IDENTIFIERS_AGGREGATION_LIST.Contains(operation))
                            {
                                puRuleTableAttributes.mappedSourceDataModelIdentifier = PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES;
                                puRuleTableAttributes.sourceAttributeName =PuRuleTableCreator.AggregationOperationConfiguration[operation]["AttributeName"].ToString();
                                puRuleTableAttributes.aggregation = operation;
                            }else if (updatePropConfig.mappedSourceDataModelIdentifier.IsNotNullOrEmpty() && updatePropConfig.mappedSourceDataModelIdentifier.Equals(PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, StringComparison.OrdinalIgnoreCase))
                            {
                                puRuleTableAttributes.mappedSourceDataModelIdentifier = PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES;
                                puRuleTableAttributes.sourceAttributeName = updatePropConfig.sourceAttributeName;
                                puRuleTableAttributes.aggregation = operation;
                            }
                            else
                            {
                                // Defaults to the rule's first source model and the config's own
                                // attribute name; either is overridden when the config gives a
                                // mapped model or a source attribute name.
                                puRuleTableAttributes.mappedSourceDataModelIdentifier = this.sourceDataModelIdentifier[0];
                                if (updatePropConfig.sourceAttributeName.IsNotNullOrEmpty())
                                    puRuleTableAttributes.sourceAttributeName = updatePropConfig.sourceAttributeName;
                                else puRuleTableAttributes.sourceAttributeName = updatePropConfig.attributeName;
                                if (updatePropConfig.mappedSourceDataModelIdentifier.IsNotNullOrEmpty())
                                {
                                    puRuleTableAttributes.mappedSourceDataModelIdentifier = updatePropConfig.mappedSourceDataModelIdentifier;
                                }
                                puRuleTableAttributes.aggregation = operation;
                            }
                            puRuleTableAttributesList.Add(puRuleTableAttributes);
                            Log.PuruleInfo("puRuleAttributes added from updatePropertyConfigAutomatic :"+puRuleTableAttributes?.ToJsonString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return puRuleTableAttributesList;
        }

        /// <summary>
        /// Rejects a rule whose id is already in the given cache, logging both versions; otherwise
        /// accepts it.
        /// </summary>
        public virtual bool CheckConfiguration(Dictionary<int, PuRule> cacheToVerify)
        {
            bool isPublishOnly = this.dataRecordingTypes.Contains( PURecordingTypes.Publish) && this.dataRecordingTypes.Count == 1;
            if (cacheToVerify.ContainsKey(this.id))
            {
                Log.PuruleError(" The same puRule is already exists.Old: " +
                    cacheToVerify[this.id]?.ToJsonString() + " and new " + this?.ToJsonString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives a rule created at runtime an id from PuRuleTableCreator when it still has the
        /// default zero, and stamps trackingSince when it is unset.
        /// </summary>
        public virtual void AddSomePropertiesBeforeInsertion() {
            if (id == default) {
                id = PuRuleTableCreator.GetNextPuRuleId();
                Log.PuruleInfo($"PuRule id dynamically created :{id}");
            }

            if (trackingSince == default(DateTime))
                trackingSince = DateTime.UtcNow;
        }
        
        // For testing or just to reset
        public static bool DeleteAllPuRuleStuff(bool deleteTableData = false, bool forceDeleteAll = false)
        {
            // With deleteTableData false, only the rule and sub-rule rows are removed; with it
            // true, rows of generated and snapshot tables are also deleted, or those tables
            // dropped when forceDeleteAll is set, and the generated folder is removed. The result
            // carries no failure information; exceptions are logged.
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    if (deleteTableData)
                    {
                        List<string> dropTableQuerys = new List<string>();
                        if (forceDeleteAll)
                        {
                            // These queries only generate statements, one per matching table name;
                            // each generated statement is run in the loop below.
                            dropTableQuerys = new List<string>()
                            {
                                "SELECT CONCAT('DROP TABLE `', TABLE_NAME,'`CASCADE;') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE '" + Zalmevan.ProductCore.AutomatedDataCollection.DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX + "%';",
                                "SELECT CONCAT('DROP TABLE `', TABLE_NAME,'`CASCADE;') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE 'productcore_snapshot_%';"
                            };
                        }
                        else
                        {
                            dropTableQuerys = new List<string>()
                            {
                                "SELECT CONCAT('DELETE FROM `', TABLE_NAME,'`CASCADE;') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE '" + Zalmevan.ProductCore.AutomatedDataCollection.DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX + "%';",
                                "SELECT CONCAT('DELETE FROM `', TABLE_NAME,'`CASCADE;') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE 'productcore_snapshot_%';"
                            };
                        }

                        foreach (string dropTableQuery in dropTableQuerys)
                        {
                            IList<Object> listTables = session.CreateSQLQuery(dropTableQuery).List<Object>();
                            foreach (Object tabl in listTables)
                            {
                                string dropTable = tabl.ToString();
                                Log.PuruleInfo("DropTableQuery: " + dropTable);
                                // Backticks in the generated statements are turned into double
                                // quotes before execution.
                                dropTable = dropTable.Replace("`", "\"");
                                int result = session.CreateSQLQuery(dropTable).ExecuteUpdate();
                                Log.PuruleInfo($"Deleted all {dropTable.ToString()} table Rows:{result}");
                            }
                        }
                        // repeating in aggregation folder also, so that deleted DPM tables don't repeat
                        DirectoryUtil.DeleteDirectoryWithRetry(Zalmevan.ProductCore.AutomatedDataCollection.Constants.ADC_GeneratedFolderPath);
                    }

                    // Only rows with positive ids are removed, so dynamic rules with id zero or
                    // below survive.
                    int affectedRows = DBService.DeleteDatabaseItems<PuRule>(Restrictions.Gt("id", 0));
                    Log.PuruleInfo($"Deleted productcore_pu_rule Rows:{affectedRows}");
                    int affectedSubRows =
                        DBService.DeleteDatabaseItems<SubPuRule>(Restrictions.Gt("parentPuRuleId", 0));
                    Log.PuruleInfo($"Deleted productcore_sub_pu_rule Rows:{affectedSubRows}");
                 }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        #endregion

        #region PuRuleConditon
        /// <summary>
        /// Checks the rule's single high-level condition against a row: empty key or value, or both
        /// set to the "all" marker, match everything; EqualTo compares the named property's text
        /// case-insensitively; other operators go through QueryGenerator. A missing property, a
        /// null property value, an undetermined result or an exception all mean no match.
        /// </summary>
        public virtual bool BasicConditionFilter(string highLevelConditionKeyParam,
            string highLevelConditionValueParam, Object rowObject, Type objectType, ComparisonOperator condition)
        {
            if (highLevelConditionKeyParam.IsNullOrEmpty() || highLevelConditionValueParam.IsNullOrEmpty())
            {
                return true;
            }

            if (highLevelConditionKeyParam.Equals(PuRulesCache.ALL_OPERATION_STRING) &&
                highLevelConditionValueParam.Equals(PuRulesCache.ALL_OPERATION_STRING))
            {
                return true;
            }

            try
            {
                if (condition.Equals(ComparisonOperator.EqualTo))
                {
                    PropertyDescriptor property =
                        PropertyDescriptorCollectionCache.Get(objectType).Find(highLevelConditionKeyParam, true);
                    if (property == null)
                    {
                        Log.PuruleError(
                            "ConfigERROR keyProperty:" + highLevelConditionKeyParam + " does not exist in " +
                            objectType.Name);
                        return false;
                    }

                    object keyPropertyObject = property.GetValue(rowObject);
                    if (keyPropertyObject != null)
                    {
                        // Both sides are compared as text: value "open" matches a property whose
                        // ToString is "Open", and also a number 5 matches the value "5".
                        if (highLevelConditionValueParam.ToString()
                            .Equals(keyPropertyObject.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // This is not computational heavy or need to compile
                    bool? val = QueryGenerator.GetRestriction(rowObject, highLevelConditionKeyParam,
                        condition, highLevelConditionValueParam);
                    // A null result from GetRestriction falls through to false.
                    if (val.HasValue) return val.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// Matching conditions combined with AND; no conditions means every row passes.
        /// </summary>
        public virtual bool InternalConditionFilter(Object rowObject, Type objectType)
        {
            if (matchingConditions != null && matchingConditions.Count > 0)
            {
                // Either for matching conditions or AND Conditions
                return ExecuteConditions(rowObject, objectType, matchingConditions);
            }

            return true;
        }

        public virtual bool ExternalConditionFilter(Object rowObject, Type objectType)
        {
            if (externalConditions != null && externalConditions.Count > 0)
            {
                return ExecuteConditions(rowObject, objectType, externalConditions);
            }

            return true;
        }

        /// <summary>
        /// Calls a named public instance method on a fresh instance of a named class, passing the
        /// rule, the row and its type, and uses its bool result. No class or method configured
        /// means pass; any failure to resolve, construct, invoke or cast means no match.
        /// </summary>
        public virtual bool ComplexConditionFilter(PuRule puRule, Object rowObject, Type objectType)
        {
            bool result;
            try
            {
                if (puRule.complexConditionClass.IsNullOrEmpty() ||
                    puRule.complexConditionMethod.IsNullOrEmpty())
                {
                    return true;
                }

                Type complexConditionType = ExcelLoader.GetBaseTypeFromClassName((puRule.complexConditionClass));
                // A new instance is created on every call, so the condition class needs a public
                // parameterless constructor and cannot keep state between rows.
                object complexConditionInstance = Activator.CreateInstance(complexConditionType);
                MethodInfo complexConditionMethod =
                    complexConditionType.GetMethod(puRule.complexConditionMethod, BindingFlags.Instance | BindingFlags.Public);
                // The method must accept (PuRule, object, Type) and return bool; any other
                // signature throws and yields false.
                result = (bool)complexConditionMethod.Invoke(complexConditionInstance,
                    new object[] { puRule, rowObject, objectType });
                Log.PuruleInfo($"Complex conditions for puRuleId:{puRule.id} method called and return value is:{result}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return result;
        }

        //	To execute conditions given in list of strings just like SQL.
        public virtual bool ExecuteConditions(Object rowObject, Type objectType,
            List<QueryRule> queryRuleConditionsString)
        {
            try
            {
                var exp = QueryGenerator.ParseExpressionForListQueryRule(queryRuleConditionsString,
                    new Dictionary<string, Object> { { objectType.FullName, rowObject } }, CriteriaType.AND);
                if (exp == null)
                {
                    Log.PuruleError("expression is null "+exp?.ToJsonString());
                    return false;
                }

                bool isMatchingCondition = QueryGenerator.CompileQuery(exp);
                return isMatchingCondition;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }
        
        
        /// <summary>
        /// Maps a model to the model that owns a rule table: itself if it has a table config,
        /// otherwise the first parent in the order ViewHelper returns that has one, or null.
        /// </summary>
        public static string CheckIsPuRulePersitentModel(string persistentModel)
        {
            if (PuRulesCache.puRuleTableConfigs.ContainsKey(persistentModel))
            {
                return persistentModel;
            }
            List<string> parentPs = ViewHelper.GetParentPeristentModel(persistentModel, true);
            foreach (string ps in parentPs)
            {
                if (PuRulesCache.puRuleTableConfigs.ContainsKey(ps))
                {
                    return ps;
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Resets the spreadsheet staging dictionary and the three change lists; loadedFromTable is
        /// not touched.
        /// </summary>
        private static void ClearTempCaches() {
            loadedFromXls = new Dictionary<int, PuRule>() { };
            updatePuRuleList = new List<PuRule>();
            deletePuRuleList = new List<PuRule>();
            toBeInsertPuRuleList = new List<PuRule>();
        }

        public static T CreateRow<T>() where T : new()
        {
            T newRow = new T();
            return newRow;
        }

        // To get configuration value if key is available
        public virtual object GetOtherSettings(string key)
        {
            object otherValue = null;
            try
            {
                if (otherSettings != null && otherSettings.ContainsKey(key))
                {
                    otherValue = otherSettings[key];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " Key " + key + " retrieval from purule other settings exception occurred");
            }
            return otherValue;
        }

        /// <summary>
        /// Converts the raw setting by a JSON round trip, so a stored number or nested object
        /// becomes T; an absent key gives default(T).
        /// </summary>
        public virtual T GetOtherSettings<T>(string key) {
            var value = GetOtherSettings(key);
            if(value != null)
                return value.ToJsonString().DeserializeFromJson<T>();
            return default(T);
        }

        #region MonitoringEntityFilter
        private bool? bypassMonitoringEntityFilter;
        public const string BypassMonitoringEntityFilterKey = "BypassMonitoringEntityFilter";
        /// <summary>
        /// Reads the bypass setting once and caches it for this instance, so later changes to
        /// otherSettings are not seen. The text must parse as a boolean, case-insensitive "true" or
        /// "false"; any other text makes Convert.ToBoolean throw.
        /// </summary>
        public virtual bool BypassesMonitoringEntityFilter()
        {
            if (!bypassMonitoringEntityFilter.HasValue)
            {
                var otherSettingValue = GetOtherSettings(BypassMonitoringEntityFilterKey);
                bypassMonitoringEntityFilter = otherSettingValue != null && Convert.ToBoolean(otherSettingValue.ToString());
            }
            return bypassMonitoringEntityFilter.Value;
        }
        #endregion
        
        public static void TestPrint() {
            Log.PuruleDev("Test Print start");
            Log.PuruleDev("Test Print end");
        }
    }
}

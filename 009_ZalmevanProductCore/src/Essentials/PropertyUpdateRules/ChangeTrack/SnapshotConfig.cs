/*
 * Builds and holds the in-memory configuration for change tracking of persistent models, and
 * creates the snapshot tables that store attribute history, object history and summaries. Other
 * code first registers models per audit module, along with any combined or truncated names,
 * through AddTrackedPersistentModel and AddSnapshotTableName. Initialize then walks each
 * registered model. For each one it collects the tracked attribute names, builds or finds a
 * change-track PuRule with its table columns, and sets up the meta, object and summary tables. The
 * results go into static dictionaries keyed by module, model or snapshot table name, which the
 * lookup methods read. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleApi;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using static Zalmevan.ProductCore.AutomatedDataCollection.Constants;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleApi.PuRuleApi;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    /// <summary>
    /// Every member is static, so one set of dictionaries serves the whole process, and no locking
    /// is done around them.
    /// </summary>
    public class SnapshotConfig
    {
        /// <summary>
        /// Maps an audit module name to the full names of the persistent models registered for it,
        /// in registration order; Initialize does nothing for a module that has no entry here.
        /// </summary>
        private static Dictionary<string, List<string>> trackedPeristentModel = new Dictionary<string, List<string>>();//For loging validating Auditdatamodule, SnapshotTable persistent, Class set to?, DetectionRuleqc table creation, persistant primary key set, Quartz schedule
        /// <summary>
        /// Keyed by audit module name, then by persistent model full name, giving the attribute
        /// names that count as tracked for that model.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<string>>> trackedAttributeNames = new Dictionary<string, Dictionary<string, List<string>>>(); // for columns in PUrule
        /// <summary>
        /// Keyed by the attribute history table name, holding lower-cased attribute names; it lives
        /// only while Initialize runs and is cleared at its end.
        /// </summary>
        public static Dictionary<string, HashSet<string>> TrackedAttributesForCombinedPersistent = new Dictionary<string, HashSet<string>>(); // for columns in change track , Due to duplicates in attributes due to combined persistent 
        /// <summary>
        /// Keyed by persistent model, then by attribute name, giving a list of dictionaries that
        /// each hold one subscriber class and method pair.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>> callbackConfig = new Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>>(); // for columns in UpdateProperty
        /// <summary>
        /// Keyed by persistent model name, then by attribute name, giving the column name to use in
        /// the PuRule table instead.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> attributeMappingList = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Keyed by audit module name, then by persistent model full name, giving the shared name
        /// that several models write into; it takes precedence over the truncated map when table
        /// names are built.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> combinedPersistentModel = new Dictionary<string, Dictionary<string, string>>();//For subscription redirec, dynamic class , sourcelink redirect, diagnotics customer validation, Expression, purule all logics
        private static Dictionary<string, Dictionary<string, string>> truncatedPersistentModel = new Dictionary<string, Dictionary<string, string>>(); //truncate for ssml within db 
        private static Dictionary<string, List<string>> combinedPersistentFromSnapshot = new Dictionary<string, List<string>>();// combined persitent used for gettinng dependent change track persistent used in Expression evaluator for storing 
        public static Dictionary<string, string> snapshotToPersistent = new Dictionary<string, string>();// For storign Summary and building purule tables which are meta purule and other restriction column attributes
        /// <summary>
        /// Keyed by table name, filled under the attribute history name by AddChangeTrackPuRule and
        /// copied under the summary name by AddSnapshotSummary.
        /// </summary>
        private static Dictionary<string, List<Attributes>> columns = new Dictionary<string, List<Attributes>>(); //columns which are included in PuRule secondPortion -> To indentfy whether summary respected table exists
        private static Dictionary<string, List<Attributes>> primaryColumns = new Dictionary<string, List<Attributes>>(); //columns which are included in PuRule firstPortion  -> To indentfy whether summary respected table exists
        public static Dictionary<string, List<string>> trackedPersistentByNotificationMap = new Dictionary<string, List<string>>();//For notification to validate persistent
        public static Dictionary<string, string> notificationPersistentByTrackedMap = new Dictionary<string, string>();//For notification to validate persistent
        public static string ATTRIBUTE_NAME = "attributeName";
        public static string ATTRIBUTE_VALUE = "attributeValue";
        public static string ATTRIBUTE_VALUE_INT32 = "attributeValueInt32";
        public static string ATTRIBUTE_VALUE_DOUBLE = "attributeValueDouble";
        public static string ATTRIBUTE_VALUE_INT64 = "attributeValueInt64";
        public static string ATTRIBUTE_VALUE_BOOLEAN = "attributeValueBoolean";
        public static string ATTRIBUTE_VALUE_DATETIME = "attributeValueDateTime";
        public static string SNAPSHOT_TIME_COLUMN_NAME = "snapshotTime";
        public static string PREV_SNAPSHOT_TIME_COLUMN_NAME = "prevSnapshotTime";
        public static string PREVIOUS_VALUE = "previousValue";
        public static string FIRST_VALUE = "firstValue";
        public static string AUTHOR = "author";
        public static string IS_ACCURATE_TIME = "IsAccurateTime";
        public static string DIFFERENCE = "difference";
        public static string DIFFERENCE_PERCENT = "differencePercent";
        public static string INCREASED_PERCENT = "IncreasedPercent_1";
        public static string DECREASED_PERCENT = "DecreasedPercent_1";
        public static string OBJECT_TYPE = "ObjectType";
        public static string SOURCE_LINK = "SourceLink"; //For sourceRedirect anchor
        public static string PERSISTENT = "SourcePersistent";//For sourceRedirect anchor
        public static string SOURCE = "Source";// Event , Custom, ChangeTrack(For source Redirect anchor)
        public static string CHANGE_TYPE = "changeType";
        public static string DISPLAY_NAME = "DisplayName";
        public static string DISPLAY_ID = "DisplayId";
        public static string OPERATION = "OperationName";
        public static string ADDED_OBJECT = "AddedObject";
        public static string REMOVED_OBJECT = "RemovedObject";
        public static string CHANGED_ATTRIBUTES_COUNT = "ChangedAttributesCount";
        public static string CHANGED_ATTRIBUTES = "ChangedAttributes";
        public static string IS_NEW_ATTRIBUTE = "isNewAttribute";
        public static string INSERT_TIME = "InsertTime";
        public static string GLOBAL_IDENTIFIER = "globalIdentifier";
        public static string SUBSCRIBER_CLASS_NAME = "subscriberClassName"; //For Callback
        public static string SUBSCRIBER_METHOD_NAME = "subscriberMethodName"; //For callback
        public static string SNAPSHOT_TABLE_PREFIX = "_AttributeSnapshotHistory"; // For Detection rule Summary Table field
        public static string VERSION_ID = "VersionId";
        public static List<string> addedDataTypeValue = new List<string>() { "Boolean", "DateTime", typeof(long).Name, typeof(int).Name };  //for combining in Audit details grid
        public static List<string> dataTypeValueColumns = new List<string>() { ATTRIBUTE_VALUE_INT32, ATTRIBUTE_VALUE_DOUBLE, ATTRIBUTE_VALUE_INT64, ATTRIBUTE_VALUE_BOOLEAN, ATTRIBUTE_VALUE_DATETIME }; //for combining in Audit details grid
        /// <summary>
        /// Holds, for each attribute history table, the largest roleFlag + 2 among its tracked
        /// attributes.
        /// </summary>
        public static Dictionary<string, int> roleFlags = new Dictionary<string, int>(); //Table , Role flag


        /// <summary>
        /// Needs AddTrackedPersistentModel, and AddSnapshotTableName for combined or truncated
        /// models, to have run first, because the table names computed here depend on those maps.
        /// Errors for one model are logged, and the loop moves on to the next model.
        /// </summary>
        public static void Initialize(AuditDataModule module)
        {
            try
            {
                ICriterion filter = Restrictions.Eq("module", module);
                // All PuRules stored for this module are loaded once and passed to each model, so
                // an existing change-track rule is reused rather than created again.
                List<PuRule> puRuleList = DBService.FetchDatabaseItems<PuRule>(filter).ToList();
                List<String> createdSummaries = new List<string>();
                List<string> createdMetaTables = new List<string>();
                Dictionary<string, string> moduleSnapshots = new Dictionary<string, string>();
                if (trackedPeristentModel.ContainsKey(module.ToString()))
                {
                    // When the module has no combined models this stays empty, so every model
                    // takes the non-combined branches below.
                    Dictionary<string, string> combinedTables = new Dictionary<string, string>();
                    if (combinedPersistentModel.ContainsKey(module.ToString()))
                    {
                        combinedTables = combinedPersistentModel[module.ToString()];
                    }
                    foreach (var model in trackedPeristentModel[module.ToString()])
                    {
                        try
                        {
                            // If this returns null, reading destinationTableName throws, and the
                            // catch below logs it and skips the rest of this model.
                            PuRule snapshotRule = AddSnapshotType(model, puRuleList, module.ToString());
                            string ctTable = snapshotRule.destinationTableName;
                            string metaTable = GetSnapshotTableName(model, SnapshotTable.ObjectHistory);
                            // Several combined models share one history table, so that table maps
                            // to a list of source models; a plain model owns its table one to one.
                            if (combinedTables.ContainsKey(model))
                            {
                                if (!combinedPersistentFromSnapshot.ContainsKey(ctTable)) combinedPersistentFromSnapshot[ctTable] = new List<string>();
                                combinedPersistentFromSnapshot[ctTable].Add(model);
                            }
                            else
                            {
                                snapshotToPersistent[ctTable] = model;
                            }
                            // A meta table name is set up once for plain models. For combined
                            // models it is set up again for each member, so each member model is
                            // registered against the shared table.
                            if (!createdMetaTables.Contains(metaTable) || combinedTables.ContainsKey(model))
                            {
                                SnapshotMetaInfo.SetupMetaTable(model, metaTable, module.ToString());
                                createdMetaTables.Add(metaTable);
                            }

                            // Combined models get their object tables together after the loop,
                            // from the whole combined map.
                            if (combinedTables.NotContainsKey(model))
                            {
                                SnapshotObject.CreateObjectTable(model, module.ToString());
                            }
                            string summaryTable = GetSnapshotTableName(model, SnapshotTable.AttributeSummary);
                            // Combined models that resolve to the same summary name create it only
                            // once. For example, two models that both map to "Users" give the same
                            // summary table, so the second one only logs.
                            if (!createdSummaries.Contains(summaryTable))
                            {
                                AddSnapshotSummary(model, ctTable, snapshotRule.module.ToString());
                                createdSummaries.Add(summaryTable);
                            }
                            else
                            {
                                Log.PuruleInfo("Already we have created summary table for this persistentModel Name " + model + " and summary " + summaryTable);
                            }
                            moduleSnapshots.Add(model, snapshotRule.module.ToString());
                        }
                        catch (Exception e)
                        {
                            Log.PuruleError(e.Message);
                        }
                    }
                    // These calls run after every model has been visited, so the shared tables see
                    // all the combined members at once.
                    SnapshotMetaInfo.CreateMetaTableForCombinedPersistent(module.ToString());
                    SnapshotObject.CreateObjectTable(combinedTables, module.ToString());
                    // The set is only needed to remove duplicates across models during this pass.
                    // Clearing it lets a later Initialize for another module start fresh.
                    TrackedAttributesForCombinedPersistent.Clear();
                    Log.PuruleInfo("Created SnapshotSummary Tables are : " + createdSummaries.ToJsonString(true));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Order matters: attribute names are recorded before the PuRule is built, and the PuRule
        /// step fills the columns and primaryColumns that AddSnapshotSummary reads later.
        /// </summary>
        public static PuRule AddSnapshotType(string persistentModel, List<PuRule> puRuleList, string auditDataModule)
        {
            AddTrackedAttributeNames(persistentModel, auditDataModule);
            var purule = AddChangeTrackPuRule(persistentModel, puRuleList, auditDataModule);
            return purule;
        }

        /// <summary>
        /// Returns the summary table name after queueing its dynamic model. It returns null when
        /// the history table's columns were never set, because the dictionary lookup throws and the
        /// error is logged.
        /// </summary>
        public static string? AddSnapshotSummary(string persistentModelName, string snapshotTypeTableName, string auditDataModule)
        {
            try
            {
                string summaryTableName = GetSnapshotTableName(persistentModelName, SnapshotTable.AttributeSummary);
                ViewInfo viewInfo = new ViewInfo();
                viewInfo.persistentModelName = summaryTableName;
                viewInfo.tableName = summaryTableName;
                // The summary reuses the exact column lists of the history table and registers
                // them under its own name, so GetPrimaryAttributes and GetCommonAttributes work
                // for either name.
                columns[summaryTableName] = columns[snapshotTypeTableName];
                primaryColumns[summaryTableName] = primaryColumns[snapshotTypeTableName];
                viewInfo.FillNormalAndIdPropertiesDetails(columns[snapshotTypeTableName], primaryColumns[snapshotTypeTableName], null);
                DynamicPersistentModelManager.queueDpm(viewInfo, true);

                return viewInfo.tableName;
            }
            catch (Exception ex)
            {
                Log.PuruleError("Error during Snapshot Summary persistent model inialization and update schema. " + persistentModelName + " and snapshotTypeTableName:" + snapshotTypeTableName);
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Records which attributes of a model count as tracked: primary keys and attributes
        /// without changeTrack are skipped. For combined models, an attribute name already seen for
        /// the shared table is dropped, ignoring case.
        /// </summary>
        public static void AddTrackedAttributeNames(string persistentModelFullName, string auditDataModule)
        {
            List<string> attributeNames = new List<string>();
            List<int> promaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeIds(persistentModelFullName);
            ChangeTrackPersistent ctp = ChangeTrackPersistent.GetChangeTrackPersistents(persistentModelFullName);


            // For a combined model this resolves to the shared combined table, so all members feed
            // the same entries in TrackedAttributesForCombinedPersistent and roleFlags.
            string snapshotTableName = GetSnapshotTableName(persistentModelFullName, SnapshotTable.AttributeHistory);

            foreach (Attributes attribute in AttributesCache.GetAttributesesByNameMap(persistentModelFullName).Values)
            {
                if (promaryKeyAttributes.Contains(attribute.attributeId) || !attribute.changeTrack)
                {
                    Log.PuruleDev("");
                    continue;
                }

                if (combinedPersistentModel.ContainsKey(auditDataModule) && combinedPersistentModel[auditDataModule].ContainsKey(persistentModelFullName))
                {
                    if (TrackedAttributesForCombinedPersistent.NotContainsKey(snapshotTableName)) TrackedAttributesForCombinedPersistent.Add(snapshotTableName, new HashSet<string>());
                    // HashSet.Add returns false when the lower-cased name is already there. For
                    // example, "Mail" from one member and "mail" from another keep only the first.
                    bool isAdded = TrackedAttributesForCombinedPersistent[snapshotTableName].Add(attribute.attributeName.ToLower());
                    if (isAdded)
                    {
                        attributeNames.Add(attribute.attributeName);
                        Log.PuruleInfo("Added " + attribute.attributeName);
                    }
                    else
                    {
                    }

                }
                else
                {
                    attributeNames.Add(attribute.attributeName);
                    Log.PuruleInfo("Added " + attribute.attributeName);
                }

                // Keeps the maximum of roleFlag + 2 for the table. For example, roleFlags 3 and
                // then 1 give 5 first; the second check 5 < 3 fails, so 5 stays.
                if (roleFlags.ContainsKey(snapshotTableName) && roleFlags[snapshotTableName] < attribute.roleFlag + 2 || roleFlags.NotContainsKey(snapshotTableName)) roleFlags[snapshotTableName] = attribute.roleFlag + 2;

            }

            if (trackedAttributeNames.NotContainsKey(auditDataModule)) trackedAttributeNames.Add(auditDataModule, new Dictionary<string, List<string>>());
            // A second call for the same module and model appends to the existing list rather than
            // replacing it.
            if (trackedAttributeNames[auditDataModule].NotContainsKey(persistentModelFullName)) trackedAttributeNames[auditDataModule].Add(persistentModelFullName, attributeNames);
            else trackedAttributeNames[auditDataModule][persistentModelFullName].AddRange(attributeNames); //Here For combine persistent , Some attribute names are added to List , But lately avoided for sourcelink redir case sensitivity issue
        }

        /// <summary>
        /// Builds the attribute history table layout and PuRule for a model. Its primary key is the
        /// model's key attributes, then attributeName and VersionId, then the change-track primary
        /// attributes. Its other columns are the common change-track columns plus the model's
        /// change-track attributes. It also prepares the summary column lists. It returns null if
        /// any step throws.
        /// </summary>
        public static PuRule? AddChangeTrackPuRule(string persistentModel, List<PuRule> puRuleList, string auditDataModule)
        {

            PuRule puRule = null;
            string persistentModelName = persistentModel;
            try
            {
                string snapshotTable = GetSnapshotTableName(persistentModelName, SnapshotTable.AttributeHistory);

                List<Attributes> list = AttributesCache.GetPrimaryKeyAttributeList(persistentModelName).DeepCopy();
                List<string> primaryAttributeNames = list.Select(item => item.attributeName).ToList<string>();
                primaryAttributeNames.Add(ATTRIBUTE_NAME);
                primaryAttributeNames.Add(VERSION_ID);

                // Attribute ids already stored for this table name are reused, and only new names
                // draw a fresh id from GetNextCustomAttributeId.
                Dictionary<string, int> previousSnapshotAttributes = new Dictionary<string, int>();

                //To Maintain same column id for both script and normal excution
                foreach (var attribute in DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", snapshotTable))) previousSnapshotAttributes[attribute.attributeName] = attribute.attributeId;

                List<PuRuleTableAttributes> puRuleTableAttributesList = new List<PuRuleTableAttributes>();
                List<string> attributesNotToInclude = new List<string>() { VERSION_ID, GLOBAL_IDENTIFIER, SOURCE_LINK, SOURCE, PERSISTENT, ATTRIBUTE_NAME, ATTRIBUTE_VALUE, ATTRIBUTE_VALUE_INT32, ATTRIBUTE_VALUE_INT64, ATTRIBUTE_VALUE_DOUBLE, ATTRIBUTE_VALUE_DATETIME, ATTRIBUTE_VALUE_BOOLEAN, OPERATION, ADDED_OBJECT, REMOVED_OBJECT, SNAPSHOT_TIME_COLUMN_NAME, PREVIOUS_VALUE, PREV_SNAPSHOT_TIME_COLUMN_NAME, AUTHOR, IS_ACCURATE_TIME, INSERT_TIME, DIFFERENCE, DIFFERENCE_PERCENT, IS_NEW_ATTRIBUTE };
                List<Attributes> ChangeTrackPersitentPrimaryAttributes = ChangeTrackPersistent.GetPersistentPrimaryAttributes(persistentModel, auditDataModule);
                foreach (Attributes ctPrimaryAttribute in ChangeTrackPersitentPrimaryAttributes)
                {
                    // A common column that is also a change-track primary attribute is taken out
                    // of the list, so it appears once, as a primary column, and not again as a
                    // common column.
                    if (attributesNotToInclude.Contains(ctPrimaryAttribute.attributeName)) attributesNotToInclude.Remove(ctPrimaryAttribute.attributeName);
                    list.Add(ctPrimaryAttribute);
                    primaryAttributeNames.Add(ctPrimaryAttribute.attributeName);
                }

                // Whatever stays in the list after the removals above becomes a common column of
                // the history table.
                foreach (string removedCommonAttribute in attributesNotToInclude)
                {
                    Attributes commonAttribute = PuRuleTableAttributes.GetPuRuleCommonAttributes(removedCommonAttribute);
                    int attributeId = previousSnapshotAttributes.ContainsKey(removedCommonAttribute) ? previousSnapshotAttributes[removedCommonAttribute] : PuRuleTableCreator.GetNextCustomAttributeId();
                    puRuleTableAttributesList.Add(new PuRuleTableAttributes() { puRuleTableName = snapshotTable, attributeName = commonAttribute.attributeName, attributeId = attributeId, mappedSourceDataModelIdentifier = PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, sourceAttributeName = commonAttribute.attributeName, aggregation = AggregationOperation.None, dataType = commonAttribute.dataType });
                }

                List<Attributes> ChangeTrackPersitentAttributes = ChangeTrackPersistent.GetPersistentAttributes(persistentModel, auditDataModule);

                foreach (Attributes ctAttribute in ChangeTrackPersitentAttributes)
                {
                    // Attributes with no data type are logged and left out of the table; the rest
                    // of the model's attributes still go in.
                    if (ctAttribute.dataType == null)
                    {
                        Log.Error("datatype not found for " + ctAttribute.attributeName);
                        continue;
                    }
                    int attributeId = previousSnapshotAttributes.ContainsKey(ctAttribute.attributeName) ? previousSnapshotAttributes[ctAttribute.attributeName] : PuRuleTableCreator.GetNextCustomAttributeId();
                    puRuleTableAttributesList.Add(new PuRuleTableAttributes() { puRuleTableName = snapshotTable, attributeName = ctAttribute.attributeName, attributeId = attributeId, mappedSourceDataModelIdentifier = PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES, sourceAttributeName = ctAttribute.attributeName, aggregation = AggregationOperation.None, dataType = ctAttribute.dataType });
                }

                // The table config is registered before the PuRule is prepared, using the same
                // table name and primary attribute names.
                PuRuleTableConfig puRuleTableConfig = PuRuleApi.PuRuleApi.PreparePuRuleTableConfig(snapshotTable, persistentModelName, primaryAttributeNames, auditDataModule);
                PuRuleTableConfig.AddPuRuleTableConfig(puRuleTableConfig);

                // puRule creation
                puRule = puRuleList.FirstOrDefault(item => item.dataRecordingTypes.Contains(PURecordingTypes.ChangeTrack) && item.sourceDataModelIdentifier.Contains(persistentModelName));

                // A new rule records both ChangeTrack and Publish and uses the history table as
                // its destination. An existing match keeps its own settings.
                if (puRule == null)
                {
                    puRule = PuRuleApi.PuRuleApi.PreparePuRule(AuditDataSource.ChangeTrack.ToString(), (AuditDataModule)Enum.Parse(typeof(AuditDataModule), auditDataModule), AuditDataSubModule.AllOffice365, new List<PURecordingTypes>() { PURecordingTypes.ChangeTrack, PURecordingTypes.Publish }, new List<String> { persistentModelName }, primaryAttributeNames, null, "0", null, null, snapshotTable, null, null, null, null, puRuleTableAttributesList, previousSnapshotAttributes);
                }

                //Secondary Columns Summary
                List<Attributes> primaryColumnList = new List<Attributes>(); //Custom Attributes shown in UI
                Dictionary<string, int> previousSummaryAttributes = new Dictionary<string, int>();

                string snapshotTableName = GetSnapshotTableName(persistentModelName, SnapshotTable.AttributeSummary);

                // Summary ids are looked up under the summary table name, kept apart from the
                // history table's ids, so each table keeps its own stable ids.
                foreach (Attributes attribute in DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", snapshotTableName)))
                    previousSummaryAttributes[attribute.attributeName] = attribute.attributeId;

                foreach (Attributes attribute in list)
                {
                    var dataType = attribute.dataType;
                    // Only the exact lower-case "guid" is rewritten; other spellings pass through
                    // unchanged.
                    if ("guid".Equals(dataType))
                    {
                        dataType = "Guid";
                    }
                    Attributes newAttribute = attribute.DeepCopy();
                    newAttribute.dataType = dataType; //For SORTABLE_TILE data type not allowed
                    newAttribute.attributeId = previousSummaryAttributes.ContainsKey(attribute.attributeName) ? previousSummaryAttributes[attribute.attributeName] : PuRuleTableCreator.GetNextCustomAttributeId(); ;  // We are using 2000 series Attribute Ids for Purule because these are actually custom columns and we can't add these as custom columns that gets shown in UI, so we are updating the attributeId based on puRuleTable config 
                    primaryColumnList.Add(newAttribute);
                };

                primaryColumnList.Add(new Attributes() { attributeName = ATTRIBUTE_NAME, dataType = "string", attributeId = previousSummaryAttributes.ContainsKey(ATTRIBUTE_NAME) ? previousSummaryAttributes[ATTRIBUTE_NAME] : PuRuleTableCreator.GetNextCustomAttributeId() });

                // The first model to reach a given history table wins. Later combined members that
                // share the table only log, and their lists are discarded.
                if (primaryColumns.NotContainsKey(snapshotTable)) primaryColumns[snapshotTable] = primaryColumnList;
                else Log.PuruleInfo("Already primary columns set for " + snapshotTable + " for persistentModel:" + persistentModelName);

                List<Attributes> secondary = new List<Attributes>();
                List<string> attributesNotToAddSummary = new List<string>() { ATTRIBUTE_NAME, VERSION_ID };
                // VersionId is added first to the secondary list and excluded from the loop below,
                // so it appears once; attributeName stays only among the primary columns.
                secondary.Add(new Attributes() { attributeName = VERSION_ID, dataType = "int", attributeId = previousSummaryAttributes.ContainsKey(VERSION_ID) ? previousSummaryAttributes[VERSION_ID] : PuRuleTableCreator.GetNextCustomAttributeId() });
                puRuleTableAttributesList.ForEach(item =>
                {
                    if (!attributesNotToAddSummary.Contains(item.attributeName))
                    {
                        secondary.Add(new Attributes() { attributeName = item.attributeName, dataType = item.dataType, attributeId = previousSummaryAttributes.ContainsKey(item.attributeName) ? previousSummaryAttributes[item.attributeName] : PuRuleTableCreator.GetNextCustomAttributeId() });
                    }
                });
                // firstValue exists only in the summary columns, not in the history table
                // attributes.
                Attributes firstValueAttribute = PuRuleTableAttributes.GetPuRuleCommonAttributes(FIRST_VALUE);
                secondary.Add(new Attributes() { attributeName = firstValueAttribute.attributeName, dataType = firstValueAttribute.dataType, attributeId = previousSummaryAttributes.ContainsKey(FIRST_VALUE) ? previousSummaryAttributes[FIRST_VALUE] : PuRuleTableCreator.GetNextCustomAttributeId() });
                if (columns.NotContainsKey(snapshotTable)) columns.Add(snapshotTable, secondary); else Log.PuruleInfo("Already secondary columns set for " + snapshotTable + " for persistentModel:" + persistentModelName);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return puRule;
        }

        /// <summary>
        /// Resolves the short name used inside table names: the combined name first, then the
        /// truncated name, otherwise the text after the last dot. For example, "A.B.Users" with no
        /// mapping gives "Users".
        /// </summary>
        public static string GetCombinedPersistentModelName(string persistentModel, string auditDataModule)
        {
            if (combinedPersistentModel.ContainsKey(auditDataModule) && combinedPersistentModel[auditDataModule].ContainsKey(persistentModel))
            {
                return combinedPersistentModel[auditDataModule][persistentModel];
            }
            else if (truncatedPersistentModel.ContainsKey(auditDataModule) && truncatedPersistentModel[auditDataModule].ContainsKey(persistentModel))
            {
                return truncatedPersistentModel[auditDataModule][persistentModel];
            }
            else
            {
                return persistentModel.Split('.').LastOrDefault();
            }
        }

        /// <summary>
        /// Falls back to the given name when no mapping exists for the model or the attribute.
        /// </summary>
        public static string GetPuRuleTableAttributeName(string persistentModelName, string attributeName)
        {
            if (attributeMappingList.ContainsKey(persistentModelName) && attributeMappingList[persistentModelName].ContainsKey(attributeName))
            {
                return attributeMappingList[persistentModelName][attributeName];
            }
            else
            {
                return attributeName;
            }
        }

        /// <summary>
        /// With bySnapshot the input is already a snapshot table name, and only its suffix is
        /// swapped; otherwise it is a persistent model full name. A null result is logged and
        /// returned to the caller.
        /// </summary>
        public static Type GetSnapshotType(String tableName, SnapshotTable snapshotTable, bool bySnapshot = false)
        {
            if (bySnapshot) tableName = GetSnapshotTableBySnapshot(tableName, snapshotTable);
            else tableName = GetSnapshotTableName(tableName, snapshotTable);
            Type type = ReportConfigCache.GetPersistentModelTypeForFullName(tableName, true);
            if (type == null)
            {
                Log.PuruleError(" Type for:" + tableName + " is null");
            }
            return type;
        }

        /// <summary>
        /// For example, with module M and short name "Users", an AttributeSummary request gives
        /// "&lt;DynamicClassesNamespace&gt;.M_Users_AttributeSnapshotSummary".
        /// </summary>
        public static string GetSnapshotTableName(string persistenModelFullName, SnapshotTable snapshot)
        {
            AuditDataModule module = ChangeTrackPersistent.GetAuditDataModuleForPersistent(persistenModelFullName);
            String suffixTableName = GetSuffixTableName(snapshot);
            return $"{AutomatedDataCollection.Constants.DynamicClassesNamespace}.{module}_{GetCombinedPersistentModelName(persistenModelFullName, module.ToString())}_{suffixTableName}";
        }

        public static string GetSnapshotTableBySnapshot(string snapshotTableName, SnapshotTable snapshot)
        {
            String suffixTableName = GetSuffixTableName(snapshot);
            String[] splitName = snapshotTableName.Split("_");
            // Assumes the last "_" separated part is the suffix. A name such as
            // "Ns.M_Users_AttributeSnapshotHistory" becomes "Ns.M_Users_AttributeSummary"-style
            // with its last part replaced, so a combined or truncated name that itself contains
            // "_" keeps its parts.
            splitName[splitName.Length - 1] = suffixTableName;
            return string.Join("_", splitName);
        }

        /// <summary>
        /// An enum value not listed returns an empty string, which would leave a trailing "_" in
        /// built names.
        /// </summary>
        public static string GetSuffixTableName(SnapshotTable snapshot)
        {
            switch (snapshot)
            {
                case SnapshotTable.AttributeHistory: return "AttributeSnapshotHistory";
                case SnapshotTable.AttributeSummary: return "AttributeSnapshotSummary";
                case SnapshotTable.ObjectHistory: return "ObjectSnapshotHistory";
                case SnapshotTable.ObjectSummary: return "ObjectSnapshotSummary";
            }
            return "";

        }


        /// <summary>
        /// Registers a subscriber for changes to one attribute. The class and method pair is
        /// compared with every stored pair after sorting by key and value, so the same pair is
        /// stored only once per model and attribute.
        /// </summary>
        public static void AddCallbackConfig(string persistentModel, string attributeName, string callbackClassName, string callbackClassMethod)
        {
            if (callbackConfig.NotContainsKey(persistentModel))
            {
                callbackConfig.Add(persistentModel, new Dictionary<string, List<Dictionary<string, string>>>());

            }
            if (callbackConfig[persistentModel].NotContainsKey(attributeName))
            {
                callbackConfig[persistentModel][attributeName] = new List<Dictionary<string, string>>();
            }
            Dictionary<string, string> classNameAndMethod = new Dictionary<string, string>();
            classNameAndMethod[SUBSCRIBER_CLASS_NAME] = callbackClassName;
            classNameAndMethod[SUBSCRIBER_METHOD_NAME] = callbackClassMethod;
            bool isCallbackAlreadyPresent = callbackConfig[persistentModel][attributeName].Any(d => d.OrderBy(pair => pair.Key).ThenBy(pair => pair.Value).SequenceEqual(classNameAndMethod.OrderBy(pair => pair.Key).ThenBy(pair => pair.Value)));
            if (!isCallbackAlreadyPresent)
            {
                callbackConfig[persistentModel][attributeName].Add(classNameAndMethod);
            }
        }

        /// <summary>
        /// True only when at least one subscriber pair is stored for that model and attribute.
        /// </summary>
        public static bool IsCallbackAsked(string persistentModel, string attributeName)
        {
            if (callbackConfig.ContainsKey(persistentModel) && callbackConfig[persistentModel].ContainsKey(attributeName))
            {
                return (callbackConfig[persistentModel][attributeName].Count > 0);
            }
            return false;
        }


        /// <summary>
        /// Tests the module in the registered-model map, then the model in the tracked-attribute
        /// map.
        /// </summary>
        public static bool CheckForTrackedPersistentModule(string auditDataModule, string persistentModel)
        {
            if (trackedPeristentModel.ContainsKey(auditDataModule) && trackedAttributeNames[auditDataModule].ContainsKey(persistentModel)) return true;
            return false;
        }
        public static bool CheckForCombinedPersistentModel(string auditDataModule, string persistentModel)
        {
            if (combinedPersistentModel.ContainsKey(auditDataModule) && combinedPersistentModel[auditDataModule].ContainsKey(persistentModel)) return true;
            return false;
        }

        /// <summary>
        /// Appends without checking for duplicates; Initialize processes the models in this order.
        /// </summary>
        public static void AddTrackedPersistentModel(AuditDataModule auditDataModule, string persistentModelFullName)
        {
            if (trackedPeristentModel.NotContainsKey(auditDataModule.ToString())) trackedPeristentModel[auditDataModule.ToString()] = new List<string>();
            trackedPeristentModel[auditDataModule.ToString()].Add(persistentModelFullName);
        }

        /// <summary>
        /// A single method fills either map: isCombined picks the combined map, otherwise the
        /// truncated map. A later call for the same module and model overwrites the earlier name.
        /// </summary>
        public static void AddSnapshotTableName(string auditDataModule, string persistentModelNameSpace, string combinedPersistent, bool isCombined = false)
        {
            var currentDictionary = truncatedPersistentModel;
            if (isCombined)
            {
                currentDictionary = combinedPersistentModel;
            }

            if (currentDictionary.NotContainsKey(auditDataModule)) currentDictionary.Add(auditDataModule, new Dictionary<string, string>());
            currentDictionary[auditDataModule][persistentModelNameSpace] = combinedPersistent;
        }

        public static String GetForCombinedPersistentModel(string auditDataModule, string persistentModel)
        {
            if (combinedPersistentModel.ContainsKey(auditDataModule) && combinedPersistentModel[auditDataModule].ContainsKey(persistentModel)) return combinedPersistentModel[auditDataModule][persistentModel];
            return null;
        }

        /// <summary>
        /// A missing entry gives a new empty list. A present entry gives the stored list itself, so
        /// changes to it affect the tracked set.
        /// </summary>
        public static List<string> GetTrackedAttributes(string auditDataModule, string persistentModelFulName)
        {
            if (trackedAttributeNames.ContainsKey(auditDataModule) && trackedAttributeNames[auditDataModule].ContainsKey(persistentModelFulName)) return trackedAttributeNames[auditDataModule][persistentModelFulName];
            return new List<string>();
        }

        /// <summary>
        /// Adds one attribute only when the model's type is known, the attribute exists and it has
        /// changeTrack set. The check against the list uses exact case, so names differing only in
        /// case are both kept.
        /// </summary>
        public static void AddTrackedAttributes(string auditDataModule, string persistentModelFulName, string attributeName)
        {
            if (trackedAttributeNames.NotContainsKey(auditDataModule)) trackedAttributeNames.Add(auditDataModule, new Dictionary<string, List<string>>());
            Type type = ReportConfigCache.GetPersistentModelType(persistentModelFulName, true);
            if (type != default(Type))
            {
                if (trackedAttributeNames[auditDataModule].NotContainsKey(persistentModelFulName)) trackedAttributeNames[auditDataModule].Add(persistentModelFulName, new List<string>());
                Attributes attribute = AttributesCache.GetAttributeInfoByName(persistentModelFulName, attributeName);
                if (attribute != null)
                {
                    if (attribute.changeTrack)
                    {
                        if (!trackedAttributeNames[auditDataModule][persistentModelFulName].Contains(attributeName)) trackedAttributeNames[auditDataModule][persistentModelFulName].Add(attributeName);
                    }
                    else
                        Log.Warn("Attribute " + attributeName + " is not under tracking, Please add the attributes to tracking to persistent " + persistentModelFulName);
                }
                else
                {
                    Log.Warn("Attribute " + attributeName + " is not found in the persistent : " + persistentModelFulName);
                }

            }
            else Log.Error("Type not found for the persistent " + persistentModelFulName);
        }

        public static List<string> GetTrackedPersistentModelForAuditModule(string auditDataModule)
        {
            if (trackedPeristentModel.ContainsKey(auditDataModule)) return trackedPeristentModel[auditDataModule];
            return new List<string>();
        }

        /// <summary>
        /// The primary and common lookups answer for both history and summary table names, because
        /// AddSnapshotSummary copies the lists under the summary name.
        /// </summary>
        public static List<Attributes> GetPrimaryAttributes(string snapshotTableName)
        {
            if (primaryColumns.ContainsKey(snapshotTableName)) return primaryColumns[snapshotTableName];
            Log.PuruleError("Primary Attributes are not found for the Table Name : " + snapshotTableName);
            return new List<Attributes>();
        }

        public static List<Attributes> GetCommonAttributes(string snapshotTableName)
        {
            if (columns.ContainsKey(snapshotTableName)) return columns[snapshotTableName];
            Log.PuruleError("Common Attributes are not found for the Table Name : " + snapshotTableName);
            return new List<Attributes>();
        }

        /// <summary>
        /// Takes an object history table name and swaps its suffix to find the attribute history
        /// table. For a combined table it returns the first member model that tracks the attribute;
        /// for a plain table it returns its single model if it tracks the attribute. Otherwise it
        /// returns null.
        /// </summary>
        public static string GetSourcePersistentOfAttr(string objectTableName, string attributeName, bool ignoreCase = false)
        {

            string snapshotTableName = GetSnapshotTableBySnapshot(objectTableName, SnapshotTable.AttributeHistory);
            if (combinedPersistentFromSnapshot.ContainsKey(snapshotTableName))
            {
                foreach (string item in combinedPersistentFromSnapshot[snapshotTableName])
                {
                    if (CheckAttributeTracked(item, attributeName, ignoreCase)) return item;
                }
            }
            else if (snapshotToPersistent.ContainsKey(snapshotTableName) && CheckAttributeTracked(snapshotToPersistent[snapshotTableName], attributeName, ignoreCase))
            {
                return snapshotToPersistent[snapshotTableName];
            }
            return null;
        }

        /// <summary>
        /// Models of the M365 module always give false here. Otherwise an exact match is tried
        /// first, and a case-insensitive ordinal match only when ignoreCase is set.
        /// </summary>
        public static bool CheckAttributeTracked(string persistentModelFullName, string attributeName, bool ignoreCase = false)
        {
            string module = ChangeTrackPersistent.GetAuditDataModuleForPersistent(persistentModelFullName).ToString();
            if (module != AuditDataModule.M365.ToString())
            {
                if (trackedAttributeNames.ContainsKey(module) && trackedAttributeNames[module].ContainsKey(persistentModelFullName))
                {
                    if (trackedAttributeNames[module][persistentModelFullName].Contains(attributeName)) return true;
                    if (ignoreCase && trackedAttributeNames[module][persistentModelFullName].Contains(attributeName, StringComparer.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

    }
}

/*
 * Builds and caches column metadata for snapshot history tables from fixed defaults and
 * spreadsheet sheets. The static constructor seeds the all-table primary and common lists.
 * Initialize then reads four sheets, and their row callbacks fill the per-model, mapping and
 * callback dictionaries. SetupMetaTable merges a model's key columns with those lists. It either
 * queues a table definition through CreateTable at once or, for combined models, gathers columns
 * under the audit module so CreateMetaTableForCombinedPersistent can queue them later. All state
 * is static and shared, so Initialize must run before SetupMetaTable for per-model columns to be
 * included, and each SetupMetaTable call for a combined module must come before that module's
 * CreateMetaTableForCombinedPersistent call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;


namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    /// <summary>
    /// Gathers the columns of several persistent models that write into one table. Both
    /// dictionaries are keyed by attribute name ignoring case, so a name seen twice keeps its first
    /// Attributes.
    /// </summary>
    public class CombinedPersistentModel
    {
        public string tableName;
        public Dictionary<string, Attributes> primaryAttributes; // Map<attribute name,attribute object>
        public Dictionary<string, Attributes> commonAttributes; // Map<attribute name,attribute object>
        public string persistentModel;

        public CombinedPersistentModel(string tableName, string persistentModel)
        {
            this.tableName = tableName;
            this.persistentModel = persistentModel;
            this.primaryAttributes = new Dictionary<string, Attributes>(StringComparer.OrdinalIgnoreCase);
            this.commonAttributes = new Dictionary<string, Attributes>(StringComparer.OrdinalIgnoreCase);
        }

    }

    public class SnapshotMetaInfo
    {
        /// <summary>
        /// Columns every snapshot table gets: first the source link and snapshot time keys added by
        /// AddCommonAttributes, then CommonAttributes sheet rows marked primary.
        /// </summary>
        public static List<Attributes> primaryAttributesForAllTable;

        public static List<Attributes> commonAttributesForAllTable;

        /// <summary>
        /// Per persistent model name, the extra columns from AdditionalAttributtes rows with
        /// AddNewColumn set, split by their PrimaryAttribute flag.
        /// </summary>
        public static Dictionary<String, List<Attributes>> primaryForPersistent;
        public static Dictionary<String, List<Attributes>> commonForPersistent;
        /// <summary>
        /// Per table name, the primary column list captured when the table was built; it is reached
        /// only through AddPrimaryAttributes, GetPrimaryKey and RemoveAttributesFromCache.
        /// </summary>
        private static Dictionary<String, List<Attributes>> primaryAttributesForTable;
        public static Dictionary<String, List<Attributes>> commonAttributesForTable;

        // map from auditModule -> Map<TableName,CombinedPersistentModel>
        public static Dictionary<string, Dictionary<string, CombinedPersistentModel>> combinedPersistent;

        // Dictionary<PersistentModel,Dictionary<ExcelProperty,PersistentProperty>>
        public static Dictionary<string, Dictionary<string, string>> displayPropertyMapping;
        // Dictionary<PersistentModel,Dictionary<ExcelProperty,TableAttribute>>
        public static Dictionary<string, Dictionary<string, string>> objectTableMapping;

        /// <summary>
        /// Keyed by the attribute-history table name from SnapshotConfig, then by attribute name;
        /// it holds only rows that give both a callback class and a callback method.
        /// </summary>
        public static Dictionary<string, Dictionary<string, CustomAttributes>> callBackAttributes;

        /// <summary>
        /// The two all-table lists are created before AddCommonAttributes runs because it appends
        /// to them; the remaining maps start empty, and their outer keys compare case-sensitively.
        /// </summary>
        static SnapshotMetaInfo()
        {
            primaryAttributesForAllTable = new List<Attributes>();
            commonAttributesForAllTable = new List<Attributes>();

            AddCommonAttributes();

            primaryForPersistent = new Dictionary<String, List<Attributes>>();
            commonForPersistent = new Dictionary<String, List<Attributes>>();

            primaryAttributesForTable = new Dictionary<String, List<Attributes>>();
            commonAttributesForTable = new Dictionary<String, List<Attributes>>();

            combinedPersistent = new Dictionary<String, Dictionary<String, CombinedPersistentModel>>();
            displayPropertyMapping = new Dictionary<string, Dictionary<string, string>>();
            callBackAttributes = new Dictionary<string, Dictionary<string, CustomAttributes>>();
            objectTableMapping = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// The sheets are read in this order, so the all-table lists hold the CommonAttributes rows
        /// before any per-model rows are handled; a second call appends the common rows again,
        /// because LoadCommonAttributes adds without checking for duplicates.
        /// </summary>
        public static void Initialize(string fileName)
        {
            // for attributes common to all tables
            ExcelLoader.LoadExcelSheet1<Attributes>(fileName, "CommonAttributes", null, LoadCommonAttributes, null, null, null);

            // for attributes specific to tables
            ExcelLoader.LoadExcelSheet1<CustomAttributes>(fileName, "AdditionalAttributtes", LoadPersistentModelAttributes);

            // load object to table attribute mapping
            ExcelLoader.LoadExcelSheet1<CustomAttributes>(fileName, "ObjectTableMap", LoadObjectTableMapping);

            // for attributes of other objects, used to generate the history table
            ExcelLoader.LoadExcelSheet1<CustomAttributes>(fileName, "ObjectTableAttributes", SnapshotObject.LoadObjectProperties);
        }

        /// <summary>
        /// Each call appends the ten SnapshotConfig columns to the all-table lists once more, so
        /// running it again after the static constructor duplicates them.
        /// </summary>
        public static void AddCommonAttributes()
        {
            // Source link and snapshot time join every table's key in SetupMetaTable, while the
            // other eight become ordinary columns.
            List<string> primaryKeys = new List<string>() { SnapshotConfig.SOURCE_LINK, SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME };
            List<string> commonKeys = new List<string>() { SnapshotConfig.DISPLAY_NAME, SnapshotConfig.DISPLAY_ID, SnapshotConfig.CHANGED_ATTRIBUTES, SnapshotConfig.CHANGED_ATTRIBUTES_COUNT, SnapshotConfig.AUTHOR, SnapshotConfig.SOURCE, SnapshotConfig.CHANGE_TYPE, SnapshotConfig.OBJECT_TYPE };

            foreach (string dbColumn in primaryKeys)
            {
                Attributes attribute = PuRuleTableAttributes.GetPuRuleCommonAttributes(dbColumn);
                primaryAttributesForAllTable.Add(attribute);
            }

            foreach (string dbColumn in commonKeys)
            {
                Attributes attribute = PuRuleTableAttributes.GetPuRuleCommonAttributes(dbColumn);
                commonAttributesForAllTable.Add(attribute);
            }
        }

        /// <summary>
        /// Stores the mapped name under the attribute name for each persistent model, and a
        /// repeated attribute name keeps its first mapping. A null PersistentModelName or
        /// attributeName makes the Dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static Boolean LoadObjectTableMapping(CustomAttributes customAttribute)
        {
            string str = customAttribute.MappingAttribute;
            string objectName = customAttribute.PersistentModelName;

            if (!objectTableMapping.ContainsKey(objectName))
                objectTableMapping.Add(objectName, new Dictionary<string, string>());

            if (!objectTableMapping[objectName].ContainsKey(customAttribute.attributeName))
                objectTableMapping[objectName].Add(customAttribute.attributeName, str);

            return true;
        }

        /// <summary>
        /// For an unknown model it returns a new empty dictionary; otherwise it returns the cached
        /// dictionary itself, so edits by the caller change the cache.
        /// </summary>
        public static Dictionary<string, string> GetObjectTableMap(string persistentModel)
        {
            if (objectTableMapping.ContainsKey(persistentModel))
                return objectTableMapping[persistentModel];
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// bool.Parse accepts only true or false in any letter case, so a PrimaryAttribute cell
        /// such as yes throws FormatException. A missing key or False sends the row to the common
        /// list, and a null extraProperty throws NullReferenceException.
        /// </summary>
        public static Boolean LoadCommonAttributes(Attributes attributes, Dictionary<string, object> extraProperty)
        {
            if (extraProperty.ContainsKey("PrimaryAttribute") && bool.Parse(extraProperty["PrimaryAttribute"].ToString()))
                primaryAttributesForAllTable.Add(attributes);
            else commonAttributesForAllTable.Add(attributes);
            return true;
        }

        /// <summary>
        /// Handles two separate parts of a row. AddNewColumn puts the column into the per-model
        /// lists, and a non-null MappingAttribute records a display mapping, so one row can do
        /// both, one, or neither.
        /// </summary>
        public static Boolean LoadPersistentModelAttributes(CustomAttributes customAttribute)
        {
            Attributes attributes = customAttribute as Attributes;

            string persistentModelName = customAttribute.PersistentModelName;

            if (customAttribute.AddNewColumn)
            {
                //Callback concept implementation
                if (customAttribute.CallBackClassName != null && customAttribute.CallBackMethodName != null)
                {
                    // A callback is registered only for new columns that give both names, under
                    // the model's attribute-history table name; a repeated attribute name keeps
                    // its first row.
                    string attributeTable = SnapshotConfig.GetSnapshotTableName(persistentModelName, SnapshotTable.AttributeHistory);
                    if (!callBackAttributes.ContainsKey(attributeTable))
                        callBackAttributes.Add(attributeTable, new Dictionary<string, CustomAttributes>());
                    if (!callBackAttributes[attributeTable].ContainsKey(customAttribute.attributeName))
                        callBackAttributes[attributeTable].Add(customAttribute.attributeName, customAttribute);
                }

                // Both lists are created together even when the row fills only one, so later
                // ContainsKey checks in SetupMetaTable find both keys.
                if (!primaryForPersistent.ContainsKey(persistentModelName))
                    primaryForPersistent.Add(persistentModelName, new List<Attributes>());

                if (!commonForPersistent.ContainsKey(persistentModelName))
                    commonForPersistent.Add(persistentModelName, new List<Attributes>());

                if (customAttribute.PrimaryAttribute)
                    primaryForPersistent[persistentModelName].Add(attributes);
                else
                    commonForPersistent[persistentModelName].Add(attributes);
            }

            // Maps the sheet's MappingAttribute to the row's attributeName, the reverse of
            // LoadObjectTableMapping, which maps attributeName to MappingAttribute; a repeated
            // mapped name keeps its first attribute.
            if (customAttribute.MappingAttribute != null)
            {
                string objAttribute = customAttribute.MappingAttribute;

                if (!displayPropertyMapping.ContainsKey(persistentModelName))
                    displayPropertyMapping.Add(persistentModelName, new Dictionary<string, string>());

                if (!displayPropertyMapping[persistentModelName].ContainsKey(objAttribute))
                    displayPropertyMapping[persistentModelName].Add(objAttribute, customAttribute.attributeName);
            }

            return true;
        }

        /// <summary>
        /// Turns the snapshot name into a key with
        /// ChangeTrackMetaInfoCallBack.GetPersistentFromSnapShot and looks it up as the outer key
        /// of callBackAttributes; it returns null when either level is missing, so callers must
        /// check for null.
        /// </summary>
        public static CustomAttributes GetAttributeCallBack(string snapshotName, string attributeName)
        {

            string persistentModel = ChangeTrackMetaInfoCallBack.GetPersistentFromSnapShot(snapshotName);
            if(callBackAttributes.ContainsKey(persistentModel) && callBackAttributes[persistentModel].ContainsKey(attributeName))
            {
                return callBackAttributes[persistentModel][attributeName];
            }
            return null;
        }


        /// <summary>
        /// Key columns come in this order: the model's own primary keys, then the all-table keys,
        /// then the model's extra primary columns. Common columns are the all-table ones followed
        /// by the model's extras.
        /// </summary>
        public static void SetupMetaTable(string persistentModel, string tableName, string auditModule)
        {
            // get persistent property of this persistent model
            string sourcePersistentModel = persistentModel;
            List<Attributes> primaryAttributes = AttributesCache.GetPrimaryKeyAttributeList(sourcePersistentModel);
            primaryAttributes.AddRange(primaryAttributesForAllTable); // add primary key for all table

            List<Attributes> commonAttributes = new List<Attributes>();
            commonAttributes.AddRange(commonAttributesForAllTable);

            if (primaryForPersistent.ContainsKey(sourcePersistentModel))
                primaryAttributes.AddRange(primaryForPersistent[sourcePersistentModel]);

            if (commonForPersistent.ContainsKey(sourcePersistentModel))
                commonAttributes.AddRange(commonForPersistent[sourcePersistentModel]);

            // if table is combined table then add only new attribute to existing table
            if (SnapshotConfig.CheckForCombinedPersistentModel(auditModule, persistentModel))
            {
                // Combined tables are not built here. Each call merges into the entry for
                // tableName under auditModule, and the first model to reach a table becomes its
                // persistentModel. Example: models A then B map to table T; A's attribute Code is
                // stored, and B's attribute code is skipped because keys ignore case.
                if (!combinedPersistent.ContainsKey(auditModule))
                    combinedPersistent[auditModule] = new Dictionary<string, CombinedPersistentModel>();

                CombinedPersistentModel combinedPersistentModel;
                if (!combinedPersistent[auditModule].ContainsKey(tableName))
                {
                    combinedPersistentModel = new CombinedPersistentModel(tableName, sourcePersistentModel);
                    combinedPersistent[auditModule][tableName] = combinedPersistentModel;
                }
                else combinedPersistentModel = combinedPersistent[auditModule][tableName];

                foreach (Attributes attribute in commonAttributes)
                {
                    if (!combinedPersistentModel.commonAttributes.ContainsKey(attribute.attributeName))
                    {
                        combinedPersistentModel.commonAttributes.Add(attribute.attributeName, attribute);
                    }
                }

                foreach (Attributes attribute in primaryAttributes)
                {
                    if (!combinedPersistentModel.primaryAttributes.ContainsKey(attribute.attributeName))
                    {
                        combinedPersistentModel.primaryAttributes.Add(attribute.attributeName, attribute);
                    }
                }
            }
            else
            {
                // create meta information for table
                CreateTable(tableName, primaryAttributes, commonAttributes, sourcePersistentModel);
            }

        }

        /// <summary>
        /// Queues one table for each entry gathered under the module and does nothing for an
        /// unknown module; entries are not removed, so a second call queues the same tables again.
        /// </summary>
        public static void CreateMetaTableForCombinedPersistent(string auditDataModule)
        {
            if (combinedPersistent.ContainsKey(auditDataModule))
            {
                foreach (KeyValuePair<string, CombinedPersistentModel> pair in combinedPersistent[auditDataModule])
                {
                    CreateTable(pair.Value.tableName, pair.Value.primaryAttributes.Values.ToList(), pair.Value.commonAttributes.Values.ToList(), pair.Value.persistentModel);
                }
            }
        }

        /// <summary>
        /// The view uses the table name as its persistent model name. The common list in the cache
        /// is replaced on every call, but AddPrimaryAttributes keeps the first primary list for a
        /// table, so rebuilding a table with new keys needs RemoveAttributesFromCache first.
        /// </summary>
        public static void CreateTable(string tableName, List<Attributes> primaryAttributes, List<Attributes> commonAttributes, string sourcePersistentModel)
        {
            ViewInfo viewInfo = new ViewInfo();
            viewInfo.tableName = tableName;
            viewInfo.persistentModelName = tableName;
            AddPrimaryAttributes(tableName, primaryAttributes);
            commonAttributesForTable[tableName] = commonAttributes.DeepCopy();
            viewInfo.FillNormalAndIdPropertiesDetails(commonAttributes, primaryAttributes, null);
            DynamicPersistentModelManager.queueDpm(viewInfo, true);
        }

        /// <summary>
        /// Only the first list for a table is stored; later calls are ignored until
        /// RemoveAttributesFromCache drops the entry.
        /// </summary>
        public static void AddPrimaryAttributes(string tableName, List<Attributes> attributes)
        {
            if (!primaryAttributesForTable.ContainsKey(tableName))
                primaryAttributesForTable.Add(tableName, attributes.DeepCopy());
        }

        /// <summary>
        /// On first use the caller's list itself becomes the cached list, so later calls, including
        /// the single-attribute overload, append into that same list object.
        /// </summary>
        public static void AddCommonAttributes(string tableName, List<Attributes> attributes)
        {
            if (!commonAttributesForTable.ContainsKey(tableName))
                commonAttributesForTable[tableName] = attributes; // no deep copy 
            else
                commonAttributesForTable[tableName].AddRange(attributes);
        }

        /// <summary>
        /// Clears both per-table caches so AddPrimaryAttributes and CreateTable can store fresh
        /// lists; unknown names are ignored.
        /// </summary>
        public static void RemoveAttributesFromCache(string tableName)
        {
            if (primaryAttributesForTable.ContainsKey(tableName))
                primaryAttributesForTable.Remove(tableName);
            if (commonAttributesForTable.ContainsKey(tableName))
                commonAttributesForTable.Remove(tableName);
        }


        public static void AddCommonAttributes(string tableName, Attributes attribute)
        {
            if (!commonAttributesForTable.ContainsKey(tableName))
                commonAttributesForTable.Add(tableName, new List<Attributes>());
            commonAttributesForTable[tableName].Add(attribute);
        }

        /// <summary>
        /// Returns the cached list itself, so callers that add to it change the table's columns; a
        /// missing table is logged as an error and yields a new empty list.
        /// </summary>
        public static List<Attributes> GetCommonAttributes(string tableName)
        {
            if (commonAttributesForTable.ContainsKey(tableName))
                return commonAttributesForTable[tableName];

            Log.PuruleError("Common Attributes are not found for the table Name : " + tableName);
            return new List<Attributes>();
        }

        /// <summary>
        /// Works like GetCommonAttributes but without logging; an empty result means the table was
        /// never built or has been removed.
        /// </summary>
        public static List<Attributes> GetPrimaryKey(string tableName)
        {
            if (primaryAttributesForTable.ContainsKey(tableName))
                return primaryAttributesForTable[tableName];
            return new List<Attributes>();
        }
    }
}

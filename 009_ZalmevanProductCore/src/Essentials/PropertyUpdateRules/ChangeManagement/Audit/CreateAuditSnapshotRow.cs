/*
 * Turns one audit record into snapshot rows of a PU rule's destination table and passes them to
 * the change-tracking cache under the current task id. The constructor resolves the destination
 * row type. For PreInsert collection with a function name, it also starts a background task that
 * runs the configured pre-insert function, splits each returned row into primary identifiers and
 * attribute values, and feeds them to Create with force set. The dictionary overload of Create
 * builds one row per attribute through CreateRow and routes the rows through a single
 * ChangeTrackObject. The string overload records one added/removed row. Both end by triggering the
 * check-and-dump step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.ChangeTrackObject;
using static Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack.SnapshotConfig;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler;
using Zalmevan.Configurations.Enums;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using System.Data;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit
{
    /// <summary>
    /// Fields are public and set in the constructor, except primaryIdentifiers, which
    /// PreInsertProgress overwrites for each pre-inserted row before CreateRow reads it.
    /// </summary>
    public class CreateAuditSnapshotRow
    {
        public PuRule puRule;
        public object auditRowObject;
        public Type auditLogRecordType;
        public Dictionary<string, dynamic> auditLogProperties;
        public Dictionary<string, dynamic> primaryIdentifiers;
        public string persistentModel;
        public ModulesEnum modulesEnum;
        public CollectionType CollectionType;
        public string preInsertFunctionName;
        public string author;
        public DateTime creationTime;
        public int operationId;
        public string operationName;
        public Type puTableType;
        public string addedObject;
        public string removedObject;
        public CreateAuditSnapshotRow(PuRule puRule, object auditRowObject, string persistent, ModulesEnum modulesEnum, string author, int operationId,
            string operationName, DateTime creationDateTime, CollectionType collectionType = CollectionType.PostInsert, string functionName = null, Dictionary<string, dynamic> primaryIdentifiers = null)
        {
            this.puRule = puRule;
            this.auditRowObject = auditRowObject;
            this.auditLogRecordType = auditRowObject.GetType();
            this.primaryIdentifiers = primaryIdentifiers;
            this.persistentModel = persistent;
            this.modulesEnum = modulesEnum;
            this.CollectionType = collectionType;
            this.preInsertFunctionName = functionName;
            this.author = author;
            this.creationTime = creationDateTime;
            this.operationId = operationId;
            this.operationName = operationName;
            // puTableType is the type every row built by CreateRow is instantiated from, so it
            // must be resolved before PreInsertProgress starts.
            this.puTableType = ReportConfigCache.GetPersistentModelType(puRule.destinationTableName, true);
            // All fields are assigned above this point, because the background task started here
            // reads them. The constructor returns without waiting for that task.
            if (collectionType == CollectionType.PreInsert && !preInsertFunctionName.IsNullOrEmpty())
            {
                PreInsertProgress();
            }
        }
        /// <summary>
        /// With PreInsert collection, calls without force return at once, so rows are only produced
        /// by PreInsertProgress, which passes force = true.
        /// </summary>
        public void Create(Dictionary<string, dynamic> auditLogProperties, bool force = false)
        {
            try
            {
                var taskInfo = TaskContext.GetCurrent();
                if (CollectionType == CollectionType.PreInsert && !force)
                {
                    return;
                }
                // Registers the task in ChangeTrackPostCollection.completedSyncJobs before any row
                // is built, so post-collection can later finalize it.
                ChangeTrackSyncInfo.AddSyncInfo(taskInfo.id);
                var operationTableName = puRule.destinationTableName;
                // If the destination table has no compiled base type, nothing is recorded for this
                // call.
                var persistentType = CompilerHelper.GetBaseClassType(operationTableName);
                if (persistentType == null)
                {
                    return;
                }
                // True means tracking info for the audit record must be added once; the flag is
                // cleared after the first row so later rows skip it.
                bool wasCreated = ChangeTrackPersistent.CheckIsCreated(this.persistentModel, operationId);
                ChangeTrackObject changeTrackObject = null;
                foreach (var item in auditLogProperties)
                {
                    // Each dictionary entry becomes its own row: the key is the attribute name and
                    // the value is the attribute value. Entries whose row comes back null are
                    // skipped.
                    var puTableTypeObject = CreateRow(item.Key, item.Value);
                    if (puTableTypeObject == null)
                        continue;
                    var primaryKeysRef = PuRuleExecution.GetPrimaryKeysReference(operationTableName, persistentType);
                    var identifiers = PuRuleExecution.GetIdentifiersValue(primaryKeysRef, puTableTypeObject);
                    // One ChangeTrackObject is created lazily from the first row that was built
                    // and reused for all later rows of this call.
                    if (changeTrackObject == null)
                        changeTrackObject = new ChangeTrackObject(operationTableName, puTableTypeObject, true);
                    if (wasCreated)
                    {
                        changeTrackObject.AddTrackingInfo(auditRowObject, true, false, true);
                        wasCreated = false;
                    }
                    var result = changeTrackObject.UpdateObjectTable(puTableTypeObject, true, auditRowObject);
                    // When UpdateObjectTable reports true, the row's IS_NEW_ATTRIBUTE property is
                    // set to true, but only if the persistent type has that property.
                    if(result)
                    {
                        var propertyInfo = persistentType.GetProperty(SnapshotConfig.IS_NEW_ATTRIBUTE);
                        propertyInfo?.SetValue(puTableTypeObject, true);
                    }
                    // The lowercased identifier string is the key the row is cached under for this
                    // task.
                    PuRulesCache.AddToProcessedData(puTableTypeObject, puRule, PURecordingTypes.ChangeTrack, identifiers.ToLower(), 
                        puRule.puRuleTableName, null, taskInfo.id);
                }
                // Null when no row was built, so current data is inserted only if at least one
                // attribute produced a row.
                changeTrackObject?.InsertCurrentData(auditRowObject);
                InitializeCheckAndDump();
            }
            catch (Exception error)
            {
                Log.Exception(error);
            }
        }
        /// <summary>
        /// Records a single row whose attribute name is operationName and whose value is null,
        /// carrying the added and removed payloads. Unlike the other overload, it ignores the
        /// collection type and does not go through ChangeTrackObject or register sync info.
        /// </summary>
        public void Create(string addedObject, string removedObject)
        {
            try
            {
                var taskInfo = TaskContext.GetCurrent();
                var operationTableName = puRule.destinationTableName;
                var persistentType = CompilerHelper.GetBaseClassType(operationTableName);
                var puTableTypeObject = CreateRow(operationName, null, addedObject, removedObject);
                var primaryKeysRef = PuRuleExecution.GetPrimaryKeysReference(operationTableName, persistentType);
                var identifiers = PuRuleExecution.GetIdentifiersValue(primaryKeysRef, puTableTypeObject);
                PuRulesCache.AddToProcessedData(puTableTypeObject, puRule, PURecordingTypes.ChangeTrack, identifiers.ToLower(), puRule.puRuleTableName, null, taskInfo.id);
                InitializeCheckAndDump();
            }
            catch (Exception error)
            {
                Log.Exception(error);
            }
        }
        /// <summary>
        /// Builds one destination row by setting each recognised column by name. Columns it does
        /// not recognise keep their default values. Primary keys are filled afterwards, either from
        /// primaryIdentifiers or from the audit record.
        /// </summary>
        private dynamic CreateRow(string attributeName, dynamic attributeValue, string addedObject = null, string removedObject = null)
        {
            var objTableName = puTableType.FullName;
            var record = Activator.CreateInstance(puTableType);
            // The attribute name is translated through CMAttributeMapper only when both a
            // persistent model and a name are present. The mapped name is what gets looked up and
            // stored.
            if(!persistentModel.IsNullOrEmpty() && !attributeName.IsNullOrEmpty())
                attributeName = CMAttributeMapper.GetMappedAttribute(persistentModel, attributeName);
            // The object-summary snapshot table of the destination type declares each attribute's
            // property type. That type chooses how the value is stored and which typed value
            // column is filled.
            var snapshotTable = SnapshotConfig.GetSnapshotTableBySnapshot(objTableName, SnapshotTable.ObjectSummary);
            var snapshotType = ReportConfigCache.GetPersistentModelType(snapshotTable, true);
            var snapshotProperties = PropertyDescriptorCollectionCache.Get(snapshotType);
            var attributeValueProperty = snapshotProperties.Find(attributeName, true);
            var attributeValueType = attributeValueProperty?.PropertyType?.Name;
            var persistentType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel, true);
            Attributes persistentAttribute = null;
            if (persistentType != null)
                persistentAttribute = AttributesCache.GetAttributeInfoByName(persistentType.FullName, attributeName);

            foreach (var item in puTableType.GetProperties())
            {
                dynamic value = null;
                // Strings, DateTime and bool are stored with ToString. Any other declared type,
                // including an attribute that isn't found, is serialized with ToJsonString.
                if (item.Name.Equals(SnapshotConfig.ATTRIBUTE_VALUE, StringComparison.OrdinalIgnoreCase))
                {
                    if (attributeValueProperty?.PropertyType == typeof(string) || attributeValueProperty?.PropertyType == typeof(DateTime) || attributeValueProperty?.PropertyType == typeof(bool))
                        value = attributeValue != null ? attributeValue.ToString() : null;
                    else
                        value = ((object)attributeValue).ToJsonString(false);
                }
                else if (SnapshotConfig.addedDataTypeValue.Contains(attributeValueType) && item.Name.Equals(SnapshotConfig.ATTRIBUTE_VALUE + attributeValueType, StringComparison.OrdinalIgnoreCase))
                    value = ConvertStringToType(attributeValue, attributeValueProperty.PropertyType);
                else if (item.Name.Equals(SnapshotConfig.ATTRIBUTE_NAME, StringComparison.OrdinalIgnoreCase))
                    value = attributeName;
                else if (item.Name.Equals(SnapshotConfig.AUTHOR, StringComparison.OrdinalIgnoreCase))
                    value = this.author;
                else if (item.Name.Equals(SnapshotConfig.SOURCE, StringComparison.OrdinalIgnoreCase))
                    value = auditLogRecordType.Name;
                else if (item.Name.Equals(SnapshotConfig.PERSISTENT, StringComparison.OrdinalIgnoreCase))
                    value = persistentType?.FullName;
                else if (item.Name.Equals(SnapshotConfig.SOURCE_LINK, StringComparison.OrdinalIgnoreCase))
                    value = GetSourceLink(auditRowObject);
                else if (item.Name.Equals(SnapshotConfig.VERSION_ID, StringComparison.OrdinalIgnoreCase))
                    value = 1;
                else if (item.Name.Equals(SnapshotConfig.OPERATION, StringComparison.OrdinalIgnoreCase))
                    value = this.operationName;
                else if (item.Name.Equals(SnapshotConfig.ADDED_OBJECT, StringComparison.OrdinalIgnoreCase))
                    value = addedObject;
                else if (item.Name.Equals(SnapshotConfig.REMOVED_OBJECT, StringComparison.OrdinalIgnoreCase))
                    value = removedObject;
                else if (item.Name.Equals(SnapshotConfig.IS_ACCURATE_TIME, StringComparison.OrdinalIgnoreCase))
                    value = true;
                else if (item.Name.Equals(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME, StringComparison.OrdinalIgnoreCase))
                    value = creationTime;
                else if(item.Name.Equals(SnapshotConfig.GLOBAL_IDENTIFIER) && persistentAttribute is not null)
                    value = (persistentAttribute.managementGlobalIdentifier ?? persistentAttribute.globalIdentifier?.FirstOrDefault())?.ToLower();
                else
                    continue;
                // A value that cannot be assigned to its column is logged at dev level and the
                // column keeps its default.
                try
                {
                    item.SetValue(record, value);
                }
                catch (Exception)
                {
                    Log.Dev(item.Name + " : " + value);
                }
            }
            
            // Explicit identifiers, as set by PreInsertProgress, take precedence. Otherwise keys
            // are copied from the audit record for this module.
            if (!primaryIdentifiers.IsNullOrEmpty() && primaryIdentifiers.Count > 0)
            {

                PrimaryKeyHandler.PrimaryKeyMapByIdentifiers(this.puTableType, record, primaryIdentifiers);
            }
            else
            {

                PrimaryKeyHandler.PrimaryKeyMap(this.auditRowObject, record, modulesEnum);
            }
            return record;
        }
        public static void InitializeCheckAndDump()
        {
            PuRuleOrganizer.InitializeCheckDump();
        }


        /// <summary>
        /// Runs the pre-insert function on a thread-pool task. The caller does not await it, and
        /// failures inside InvokeFunction are not caught here.
        /// </summary>
        private void PreInsertProgress()
        {
            Task.Run(() =>
            {
                // VERSION_ID and ATTRIBUTE_NAME are excluded from the keys to extract because
                // CreateRow sets those columns itself.
                List<string> primaryKeysToAvoid = new List<string>()
                {
                    SnapshotConfig.VERSION_ID,
                    SnapshotConfig.ATTRIBUTE_NAME
                };
                List<dynamic> preInsertedRows = PreInsertConfig.InvokeFunction(modulesEnum, preInsertFunctionName, puRule, auditRowObject);
                var primaryAttributesInMgmt = AttributesCache.GetPrimaryKeyAttributeList(puRule.puRuleTableName).Where(attr => !primaryKeysToAvoid.Contains(attr.attributeName));
                foreach (var preInsertedRow in preInsertedRows)
                {
                    Dictionary<string, dynamic> primaryIdentifiers = new();
                    // A JSON round trip turns the returned row object into a name-to-value
                    // dictionary.
                    Dictionary<string, dynamic> auditLogProperties = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(((object)preInsertedRow).ToJsonString(false));
                    // Each primary-key attribute found in the row moves from the properties to the
                    // identifiers. A row {Id: 7, Name: "a", Size: 3} keyed on Id gives identifiers
                    // {Id: 7} and two attribute rows, Name and Size.
                    foreach (var attribute in primaryAttributesInMgmt)
                    {
                        if (auditLogProperties.ContainsKey(attribute.attributeName))
                        {  
                            primaryIdentifiers[attribute.attributeName] = auditLogProperties[attribute.attributeName];
                            auditLogProperties.Remove(attribute.attributeName);
                        }
                    }
                    // Assigned before Create because CreateRow reads this field to map primary
                    // keys.
                    this.primaryIdentifiers = primaryIdentifiers;
                    Create(auditLogProperties, true);
                }
            });
        }
    }
}

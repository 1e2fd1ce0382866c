/*
 * Keeps one current row of an object summary table in step with incoming snapshot rows, persistent
 * rows or audit records, and manages the versioned history of such rows. A ChangeTrackObject is
 * built from a snapshot table name and row. It loads the newest non-previous object row matching
 * the row's primary keys, leaving out the version id, or else starts a new instance holding the
 * snapshot's key values. Callers then apply changes through UpdateObjectTable, which sets
 * isChanged when any property differs. They then call InsertCurrentData, which stamps tracking
 * fields, retires the stored row by flagging it as previous, and writes the row. Static helpers
 * build key criteria and identifiers, purge older previous rows per scope in batches, and mark
 * rows left behind by a full sync as removed; they also buffer rows in shared insert and update
 * dictionaries, guarded by one lock, until DumpObject flushes them.
 */
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
 using System.Linq;
using System.Text;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    /// <summary>
    /// Each instance wraps one object-table row, while the static members further down share their
    /// buffers, flush time and lock across all instances.
    /// </summary>
    public class ChangeTrackObject
    {

        /// <summary>
        /// The object-table row being tracked. It stays null when neither the lookup nor creation
        /// yields a row, for example when the object table's class cannot be resolved.
        /// CompareModifyObjectRow and ToBeTrack check it for null, other members read its type
        /// directly.
        /// </summary>
        public object currentObject;
        /// <summary>
        /// Set to true by either comparison path when a property value is replaced, and never reset
        /// here; InsertCurrentData writes the row only when it is true, so a freshly created row
        /// with no changed property is never written.
        /// </summary>
        public bool isChanged = false;

        /// <summary>
        /// When no current row exists, a fresh row is built from the snapshot keys, and isChanged
        /// stays false until a later update actually replaces a property.
        /// </summary>
        public ChangeTrackObject(string snapshotTableName, object snapshotRow, bool byAudit = false) 
        {
            currentObject = GetExistingObjectRow(snapshotRow, snapshotTableName);
            if(currentObject == null)
            {
                // CreateNewObjectRow reads only the snapshot row, so the persistent row argument
                // can be null here.
                CreateNewObjectRow(snapshotRow, null, snapshotTableName, byAudit, false);
            }
         }
        /// <summary>
        /// Routes a row to one of two comparison paths. Snapshot rows carry one attribute name and
        /// value each, while persistent rows are compared property by property. Only the snapshot
        /// path can return true, which it does when the attribute has no column in the object
        /// table. Exceptions from either path are logged and give false.
        /// </summary>
        public bool UpdateObjectTable(object? persistentRow, bool isSnapshot = false, dynamic auditRowObject = null)
        {
            lock(new object())
            {
                try
                {
                    if (isSnapshot)
                    {
                        // auditRowObject is dynamic, so Workload and Operation are bound at run
                        // time; with a null audit row both become null and the discovered-data
                        // save in UpdateObjectBySnapshotRow is skipped.
                        return UpdateObjectBySnapshotRow(persistentRow, auditRowObject?.Workload, auditRowObject?.Operation);
                    }
                            
                    // The outcome of the persistent path is reported only through isChanged; this
                    // call itself returns nothing.
                    CompareModifyObjectRow(persistentRow);
                }
                catch(Exception ex)
                {
                    Log.Exception(ex);
                }

                //If there are no changes then this function return false
                return false;
            }
        }

        public void InsertCurrentData( dynamic auditRowObject = null ) 
        {
            //Insert into individual objects (global_admin_audit_log, etc)
            if (isChanged)
            {
                // byAudit decides whether the modification time, user, source and source link come
                // from the audit row, or from the current task's run time with null user and
                // source fields.
                bool byAudit = auditRowObject != null;
                AddTrackingInfo(auditRowObject, byAudit, true, !byAudit);
                // AddTrackingInfo must run first: it sets the insert time, modification fields and
                // version id that this write stores, and it has already flagged the stored row as
                // previous in a separate update.
                DBService.InsertIfUpdateFails(currentObject);
            }
        }

        //Update the object row based on snapshot row
        public bool UpdateObjectBySnapshotRow(object snapshotRow, string workLoad = null, string operation = null)
        {
            PropertyDescriptorCollection objectProperty = PropertyDescriptorCollectionCache.Get(currentObject.GetType());
            PropertyDescriptorCollection snapshotProperty = PropertyDescriptorCollectionCache.Get(snapshotRow.GetType());

            //Need to compare with which attribute name from the snapshot table row
            string attributeName = snapshotProperty.Find(SnapshotConfig.ATTRIBUTE_NAME, false)?.GetValue(snapshotRow)?.ToString();
            // A snapshot row whose attribute name equals the audit operation, ignoring case, is
            // skipped and reported as not missing.
            if (attributeName.Equals(operation, StringComparison.OrdinalIgnoreCase)) return false;

            PropertyDescriptor snapshotAttribute = snapshotProperty.Find(SnapshotConfig.ATTRIBUTE_VALUE, false);
            string dataType = snapshotAttribute.PropertyType.Name;

            // The declared type of the plain value column picks the column to read. When that type
            // name, for example Int32, is listed in addedDataTypeValue, the value is read instead
            // from the property named ATTRIBUTE_VALUE followed by "Int32", found ignoring case. If
            // no such property exists the value is treated as null.
            if (SnapshotConfig.addedDataTypeValue.Contains(dataType))
            {
                snapshotAttribute = snapshotProperty.Find(SnapshotConfig.ATTRIBUTE_VALUE + dataType, true);
            }

            object attributeValue = snapshotAttribute?.GetValue(snapshotRow);
            // The object-table property is matched to the attribute name ignoring case, unlike the
            // persistent path.
            PropertyDescriptor property = objectProperty.Find(attributeName, true);
            
            // A snapshot attribute with no matching object property is logged and, when both
            // workload and operation are known, saved as discovered data under the key
            // workload:operation:attribute. Returning true is the only way the caller learns of
            // this case.
            if (property == null)
            {
                Log.PuruleDev("Attributes not found in the object table "+ attributeName);
               if(workLoad != null && operation != null)  DataDiscoveryHandler.SaveDiscoveredData($"{workLoad}:{operation}:{attributeName}", attributeName, Purpose.PERIODIC_SYNC, ProductName.ZALMEVAN.ToString(), FeatureName.ADMIN_AUDIT.ToString());
                
                return true;
            }

            // Properties whose type derives directly from BitArrayX are compared through the
            // wrapper's bitArray property. Only a direct base type matches, so a deeper subclass
            // falls to the JSON comparison below.
            object propertyObject = property.GetValue(currentObject);

            //To handle for the BitArrayX wrapper
            if(property.PropertyType.BaseType == typeof(BitArrayX))
            {
                //If the value is null, no need to put in the DB
                if (propertyObject == null) propertyObject = Activator.CreateInstance(property.PropertyType);
                // A null snapshot value leaves the wrapper untouched, so a missing value never
                // clears stored bits.
                if (attributeValue != null)
                {
                    // The wrapper's bits are read and written by reflection through a property
                    // named bitArray, and the snapshot string is parsed with StrToBitArray before
                    // comparing.
                    PropertyInfo bitArrayPropertyInfo = property.PropertyType.GetProperty("bitArray");
                    BitArray existingBitArray = (BitArray)bitArrayPropertyInfo.GetValue(propertyObject);
                    BitArray currentBitArray = attributeValue.ToString().StrToBitArray();

                    // Only when the bits differ is the new array stored in the wrapper and the
                    // wrapper assigned back, which also attaches a wrapper created above to the
                    // row.
                    if (!existingBitArray.CheckBitArrayEquality(currentBitArray))
                    {
                        bitArrayPropertyInfo.SetValue(propertyObject, currentBitArray);
                        property.SetValue(currentObject, propertyObject);
                        isChanged = true;
                    }
                    
                }
            }
            else
            {
                // Other properties are compared by their JSON text, so null on both sides counts
                // as equal and null on one side differs. When the texts differ, the snapshot value
                // is converted to the property's type. A failed conversion stores null.
                if (propertyObject?.ToJsonString() != attributeValue?.ToJsonString())
                {
                    property.SetValue(currentObject, ConvertStringToType(attributeValue, property.PropertyType));
                    isChanged = true;
                }
            }
            // False here means the attribute exists in the object table; whether it changed is
            // reported through isChanged.
            return false;
        }

        //Check whether the current version of the object is to be tracked
        public bool ToBeTrack()
        {
            // Reads a property named ToBeTrack, matched ignoring case, from the row's runtime
            // type; with no current row the result is false.
            bool isTrackEnabled = false;
            if(currentObject != null)
            {
                PropertyInfo prop = currentObject.GetType().GetProperties().FirstOrDefault(property => property.Name.Equals("ToBeTrack", StringComparison.OrdinalIgnoreCase));
                isTrackEnabled = (bool)prop?.GetValue(currentObject);
            }
            
            return isTrackEnabled;
        }

        /// <summary>
        /// Builds an NHibernate criterion matching the given row's primary key values for the named
        /// object table. The version id is left out, so every version of the same object matches.
        /// With addPrevCriteria the match is narrowed to rows not flagged as previous, that is, the
        /// current version.
        /// </summary>
        public static AbstractCriterion GetCriteria(string objectTableName, object snapshotOrPersistentRow, bool addPrevCriteria = true)
        {   
            List<Attributes> primaryAttributeList = new List<Attributes>();

            foreach (Attributes attribute in AttributesCache.GetPrimaryKeyAttributeList(objectTableName))
            {
                // Ordinal comparison: the version id is skipped only when the attribute name
                // matches it exactly.
                if (attribute.attributeName.Equals(SnapshotConfig.VERSION_ID)) continue;
                primaryAttributeList.Add(attribute);
            }
            // The row is wrapped in a one-item list. The returned filter maps attribute names to
            // allowed value sets, as the isPreviousObject entry added below shows, and
            // GenerateSQLQuery turns it into the criterion.
            Dictionary<string,HashSet<object>> primaryAttributeFilter = ChangeTrackMetaInfo.GetCriteria(primaryAttributeList, new List<object> { snapshotOrPersistentRow });

            // Assigning by indexer replaces any isPreviousObject entry the key filter might
            // already hold.
            if (addPrevCriteria) primaryAttributeFilter[SnapshotObject.isPreviousObject] = new HashSet<object>() {false };

            AbstractCriterion query = ChangeTrackMetaInfo.GenerateSQLQuery(primaryAttributeFilter);

            return query;
        }

        public bool UpdatePreviousObjectRow()
        {   
            // Retires the row stored as the latest version of this object by flagging it as
            // previous. AddTrackingInfo calls this before InsertCurrentData writes currentObject,
            // so the lookup sees what is in the database at that moment.
            Type type = currentObject.GetType();
            PropertyDescriptorCollection property = PropertyDescriptorCollectionCache.Get(type);
            
            //Building criteria to get the previous row
            AbstractCriterion query = GetCriteria(type.FullName, currentObject, false);
            // GetCriteria was called without the previous-row filter and the same condition is
            // added here, giving the criterion addPrevCriteria would have produced.
            query = Restrictions.And(query , Restrictions.Eq(SnapshotObject.isPreviousObject, false));

            // Matches are sorted newest first by last modification date, so only the most recently
            // modified current row is retired; any other current rows for the same keys keep their
            // flag.
            List<Order> sortTask = new List<Order>() { Order.Desc(SnapshotObject.LastModificationDate) };
            //Fetching the singleRow
            object row = DBService.FetchDatabaseItemsForType(type, query, sortTask, 1000)?.FirstOrDefault();

            if (row != null)
            {
                // The found row is updated in place. Returning true tells AddTrackingInfo that a
                // version was retired, so the version id may be increased.
                property.Find(SnapshotObject.isPreviousObject, false).SetValue(row, true);
                DBService.Update(row, true);
                return true;
            }

            return false;
        }

        //row won't be a null value, it must be snapshot/persistent
        //If there is a previous data, it will retrieve previous data
        public static object GetExistingObjectRow(object row, string snapshotTableName)
        {
            // Maps the snapshot table to its object summary table, resolves that table's class and
            // fetches the newest current row whose key values match the given row. Any failure,
            // including an unresolvable class, is logged and yields null, which makes the
            // constructor build a new row.
            try
            {
                string objectTableName = SnapshotConfig.GetSnapshotTableBySnapshot(snapshotTableName, SnapshotTable.ObjectSummary);
                Type type = CompilerHelper.GetBaseClassType(objectTableName);

                AbstractCriterion query = GetCriteria(type.FullName, row);
                List<Order> sortTask = new List<Order>() { Order.Desc(SnapshotObject.LastModificationDate) };
                object existingObject = DBService.FetchDatabaseItemsForType(type, query, sortTask, 1000)?.FirstOrDefault();

                return existingObject;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        /// <summary>
        /// Replaces currentObject with a new instance of the object table's class holding the
        /// primary key values copied from the snapshot row. If the class cannot be resolved,
        /// currentObject is left as it was, which from the constructor means null.
        /// </summary>
        public void CreateNewObjectRow(object snapshotRow, object persistentRow, string snapshotTableName, bool byAudit = false, bool addTrackInfo = true)
        {
            string objectTableName = SnapshotConfig.GetSnapshotTableBySnapshot(snapshotTableName, SnapshotTable.ObjectSummary);
            Type type = CompilerHelper.GetBaseClassType(objectTableName);
            if (type == null) return;

            List<Attributes> primaryAttributeList = AttributesCache.GetPrimaryKeyAttributeList(objectTableName);
            Type snapshotType = snapshotRow.GetType();
            PropertyDescriptorCollection property = PropertyDescriptorCollectionCache.Get(type);
            currentObject = Activator.CreateInstance(type);

            foreach (Attributes attribute in primaryAttributeList)
            {
                // Precondition: every key attribute of the object table is a property of the
                // snapshot row's type. Keys the object class lacks are skipped.
                PropertyInfo prop = snapshotType.GetProperty(attribute.attributeName);
                object value = prop.GetValue(snapshotRow);
                PropertyDescriptor propDesc = property.Find(prop.Name, false);
                if (propDesc == null) continue;
                propDesc.SetValue(currentObject, value);
            }

            // Rows created by a sync rather than an audit record get the current task's last run
            // time as their last full sync time, the field UpdateFullSyncData compares with the
            // run time to pick rows to mark removed.
            if (!byAudit)
            {
                TaskInfo task = TaskContext.GetCurrent();
                if (task != null)
                {
                    property.Find(SnapshotObject.lastFullSyncedOn, false)?.SetValue(currentObject, task.lastRunTime);
                }
            }
        }
        /// <summary>
        /// Copies each public property of the persistent row onto the same-named object property
        /// when Object.Equals says the values differ and both declared types have the same full
        /// name. Properties with no counterpart or a different type are skipped. For example, an
        /// int Count of 5 over a stored 4 is copied and sets isChanged, while a long Count onto an
        /// int property is ignored.
        /// </summary>
        public void CompareModifyObjectRow(object persistentRow)
        {
            if(currentObject == null || persistentRow == null) return;

            Type type = currentObject.GetType();
            PropertyDescriptorCollection property = PropertyDescriptorCollectionCache.Get(type);

            foreach (PropertyInfo attribute in persistentRow.GetType().GetProperties())
            {
                object value = attribute.GetValue(persistentRow);
                // Name matching is case-sensitive here.
                PropertyDescriptor propDesc = property.Find(attribute.Name, false);
                if (propDesc == null) continue;
                object currObjPropVal = propDesc.GetValue(currentObject);
                if (!Object.Equals(value, currObjPropVal) && attribute.PropertyType.FullName == propDesc.PropertyType.FullName)
                {
                    propDesc.SetValue(currentObject, value);
                    isChanged = true;
                }
            }
        }

        /// <summary>
        /// Stamps trail fields on currentObject before it is written. Times come from the audit
        /// row's CreationTime when byAudit is set, else from the current task's last run time, or
        /// the current UTC time with no task; INSERT_TIME is always the current UTC time. With
        /// modify, the last-modified fields are set and the stored row retired; without it,
        /// TrackingSince is set, and with isCreated the creation fields too.
        /// </summary>
        public void AddTrackingInfo(dynamic auditRowObject, bool byAudit = false, bool modify = true, bool isCreated = false)
        {
            TaskInfo task = TaskContext.GetCurrent();
            DateTime commonTime = task?.lastRunTime ?? DateTime.UtcNow;
            PropertyDescriptorCollection propertyDescCol = PropertyDescriptorCollectionCache.Get(currentObject.GetType());
            PropertyDescriptor versionId = propertyDescCol.Find(SnapshotConfig.VERSION_ID, false);
            propertyDescCol.Find(SnapshotConfig.INSERT_TIME, false).SetValue(currentObject, DateTime.UtcNow);

            if (modify)
            {
                PropertyDescriptor lastModifiedTime = propertyDescCol.Find(SnapshotObject.LastModificationDate, false);
                // The old modification time is captured before being overwritten, because the
                // version decision below compares it with commonTime. Parsing its string form
                // requires the row to already hold a value there.
                DateTime lastModifiedDate = DateTime.Parse(lastModifiedTime.GetValue(currentObject).ToString());
                lastModifiedTime.SetValue(currentObject, byAudit ? auditRowObject.CreationTime : commonTime);
                propertyDescCol.Find(SnapshotObject.lastModifiedBy, false).SetValue(currentObject, byAudit ? auditRowObject.UserId : null);
                propertyDescCol.Find(SnapshotObject.lastModifiedSource, false).SetValue(currentObject, byAudit ? auditRowObject.GetType().Name : null);
                // The source link is the audit row's primary key values as JSON, built by
                // GetSourceLink.
                propertyDescCol.Find(SnapshotObject.lastModifiedSourceLink, false).SetValue(currentObject, byAudit ? GetSourceLink(auditRowObject) : null);
                // Retiring the stored row happens after the new modification fields are set but
                // before the version id changes.
                bool versionUpdated = UpdatePreviousObjectRow();


                // For example, with a stored modification time of 09:00 and a run time of 10:00, a
                // snapshot change moves version 3 to 4, while a row already modified at 10:00
                // stays at 3. When no stored row was retired, the version is left as it is.
                if (versionUpdated)
                {
                    // Once a previous row has been retired, the version goes up by one for audit
                    // changes and for rows last modified before this run's time. A snapshot change
                    // to a row already modified at or after that time keeps its current version.
                    if (byAudit || lastModifiedDate < commonTime) versionId.SetValue(currentObject, (int)(versionId.GetValue(currentObject)) + 1);
                }
            }
            else
            {
                // TrackingSince takes the same audit or run time a modification would.
                propertyDescCol.Find(SnapshotObject.TrackingSince, false).SetValue(currentObject, byAudit ? auditRowObject.CreationTime : commonTime);
                if (isCreated)
                {
                    propertyDescCol.Find(SnapshotObject.HasFullHistory, false).SetValue(currentObject, true);
                    propertyDescCol.Find(SnapshotObject.CreationTime, false).SetValue(currentObject, byAudit ? auditRowObject.CreationTime : commonTime);
                    propertyDescCol.Find(SnapshotObject.CreatedBy, false).SetValue(currentObject, byAudit ? auditRowObject.UserId : null);
                    propertyDescCol.Find(SnapshotObject.CreatedSource, false).SetValue(currentObject, byAudit ? auditRowObject.GetType().Name : null);
                    propertyDescCol.Find(SnapshotObject.CreatedSourceLink, false).SetValue(currentObject, byAudit ? GetSourceLink(auditRowObject) : null);
                }
            }
        }

        //Convert the string to specific type
        public static object ConvertStringToType(object value, Type type)
        {
             
            // Converts a value through the target type's TypeConverter applied to the value's
            // string form. A value already of that exact type is returned as is, while null input
            // or a failed conversion gives null. For bool, "0" or text containing false becomes
            // false and "1" or text containing true becomes true before conversion, so "FALSE"
            // gives false. Other text reaches the converter unchanged.
            if (value != null)
            {
                try
                {
                    Type valueType = value.GetType();
                    //Already in same type
                    if (valueType == type) return value;

                    if (type == typeof(bool))
                    {
                        if (value.ToString() == "0" || value.ToString().ToLower().Contains("false")) value = false;
                        else if (value.ToString() == "1" || value.ToString().ToLower().Contains("true")) value = true;
                    }
                    TypeConverter converter = TypeDescriptor.GetConverter(type);
                    return converter.ConvertFromString(value.ToString());
                }
                catch 
                {
                    Log.PuruleError($"{value} cannot convert into the type {type?.Name}");
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the audit row's primary key values, keyed by attribute name, as a JSON
        /// string. A key listed twice is kept once with its first value, and each key must be a
        /// property of the audit row's type.
        /// </summary>
        public static string GetSourceLink(object auditRowObject)
        {
            Type type = auditRowObject.GetType();
            List<Attributes> primaryAttributeList = AttributesCache.GetPrimaryKeyAttributeList(type.FullName);
            Dictionary<string, object> primaryAttributes = new Dictionary<string, object>();

            foreach (Attributes attribute in primaryAttributeList)
            {
                PropertyInfo property = type.GetProperty(attribute.attributeName);
                object value = property.GetValue(auditRowObject);
                if (primaryAttributes.NotContainsKey(attribute.attributeName)) primaryAttributes.Add(attribute.attributeName, value);
            }
            return primaryAttributes.ToJsonString();
        }

        //Get the identifier from the persistentRow for the object table
        public static string GetObjectTableIdentifier(object snapshotRow, string objectTableName)
        {
            // The identifier joins the row's values for the object table's primary keys in
            // key-list order.
            List<Attributes> primaryAttributeList = AttributesCache.GetPrimaryKeyAttributeList(objectTableName);

            //Convert the persistent value to the snapshot value for identifier, Consider primary key should not be update in the object/snapshot tables
            string identifier = ObjectTablePrimaryAttributesFromPersistent(snapshotRow, primaryAttributeList);

            return identifier;
        }

        /// <summary>
        /// Joins the row's values for the given attributes with underscores in list order, matching
        /// names case-sensitively. A missing property or null value adds an empty segment, so A=7
        /// and B=null give "7_". A leading empty value adds no separator, though, so A=null and B=7
        /// give just "7".
        /// </summary>
        public static string ObjectTablePrimaryAttributesFromPersistent(object row, List<Attributes> primaryAttributes)
        {

            string identifier = "";
            Type persistentType = row.GetType();
            PropertyInfo[] persistentProperties = persistentType.GetProperties();

            foreach (var attribute in primaryAttributes)
            { 
                string attributeName = attribute.attributeName;
                PropertyInfo persistentProp = persistentProperties.FirstOrDefault(prop => string.Equals(prop.Name, attributeName));

                if (identifier != "") identifier += "_";
                identifier += persistentProp?.GetValue(row)?.ToString();
            }

            return identifier;
        }

        /// <summary>
        /// For each change-track entry of the sync job, finds the object summary table and its
        /// primary key columns other than the version id, then deletes older previous versions for
        /// the given scope id. Entries whose object model type cannot be found are skipped. A
        /// failure for one entry is logged without stopping the rest.
        /// </summary>
        public static void RemoveOldData(string syncJobName, int scopeId)
        {   
            foreach (ChangeTrackPersistent changeTrack in ChangeTrackPersistent.GetChangeTrackInfoForSyncJob(syncJobName))
            {
                try
                {
                    AuditDataModule auditModule = ChangeTrackPersistent.GetAuditDataModuleForPersistent(changeTrack.persistentModelNameSpace);
                    string objectTable = SnapshotConfig.GetSnapshotTableName(changeTrack.persistentModelNameSpace, SnapshotTable.ObjectSummary);
                    Type objectModelType = ReportConfigCache.GetPersistentModelType(objectTable);
                    if(objectModelType == null)
                    {
                       continue;
                    }
                    // The mapped table name of the object model is placed directly into the raw
                    // SQL built below.
                    string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(objectModelType);
                    List<string> pKeys = new List<string>();
                    //Getting the primary keys of that table except 'versionId'
                    foreach (Attributes attributes in AttributesCache.GetPrimaryKeyAttributeList(objectTable))
                    {
                        if(attributes.attributeName != SnapshotConfig.VERSION_ID)
                        {
                            // Key property names are converted with CamelCaseToUnderscroreCase to
                            // match the column names used in the raw SQL.
                            pKeys.Add(StringUtil.CamelCaseToUnderscroreCase(attributes.attributeName));
                        }
                    }


                    // The last segment of the persistent model namespace names the temp table, so
                    // a namespace ending in .Widget with scope 12 gives Max_Widget_12.
                    DeletePreviousRows(changeTrack.scopeName, scopeId, pKeys, tableName, changeTrack.persistentModelNameSpace.Split('.').Last());
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Keeps, for each object key in the scope, only the highest-version previous row and
        /// deletes older previous rows; current rows are not touched. For a key with previous
        /// versions 1, 2 and 3 and current version 4, versions 1 and 2 are deleted and 3 and 4
        /// remain. The highest previous version per key is first collected into an indexed temp
        /// table.
        /// </summary>
        public static void DeletePreviousRows(string scopeName, int scopeId, List<string> primaryIdentifier, string tableName, string persistentModel) 
        {
            string attributes = string.Join(", ", primaryIdentifier);
            
            //To form delete query using the condition with the table name(to distinguish columns from the memory table)
            string deleteCondition = GetDeleteQueryCondition(primaryIdentifier);
            // The scope property name becomes its underscore column name, and scopeId is written
            // into the SQL as an integer literal.
            scopeName = StringUtil.CamelCaseToUnderscroreCase(scopeName);

            //Create temp table using the max(versionId) table, it will be used to delete the data
            string tempTable = $"Max_{persistentModel}_{scopeId}";

            // Groups this scope's previous rows by their key columns and keeps each group's
            // highest version id as max_version_id.
            string createTempMemoryTable = $@"CREATE TEMP TABLE {tempTable} AS (
                            SELECT {attributes}, MAX({StringUtil.CamelCaseToUnderscroreCase(SnapshotConfig.VERSION_ID)}) AS max_version_id
                            FROM {tableName}
                            WHERE {scopeName} = {scopeId} AND {StringUtil.CamelCaseToUnderscroreCase(SnapshotObject.isPreviousObject)} = 'true'
                            GROUP BY {attributes}
                            )";

            // Indexes the temp table on the join columns so each batch's join can find
            // max_version_id by key.
            string createIndex = $@"CREATE INDEX idx_{tempTable}_pkey
                            ON {tempTable} ({attributes}, max_version_id)";

            // Joining with ", d." prefixes every column after the first, and the query text
            // supplies the first "d."; keys a and b give "d.a, d.b".
            string tableAliasName = string.Join(", d.", primaryIdentifier);
            // Rows are addressed by ctid so a batch can be capped through the subquery's LIMIT.
            // deleteCondition ends with AND, which the version comparison completes.
            string deleteQuery = $@"DELETE FROM {tableName}
                                WHERE ctid IN (
                                    SELECT d.ctid
                                    FROM {tableName} d
                                    INNER JOIN {tempTable} m ON ( {deleteCondition} d.{StringUtil.CamelCaseToUnderscroreCase(SnapshotConfig.VERSION_ID)} < m.max_version_id AND d.{StringUtil.CamelCaseToUnderscroreCase(SnapshotObject.isPreviousObject)} = 'true')
                                    ORDER BY d.{tableAliasName}, d.{StringUtil.CamelCaseToUnderscroreCase(SnapshotConfig.VERSION_ID)}
                                    LIMIT 10000
                                );";
            //Executes the query in loop until fewer rows than the batch limit are deleted
            try
            {
                // ConnectionReleaseMode.OnClose keeps one connection for the whole session, so the
                // temp table created on it stays visible to every delete batch.
                using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().WithOptions().ConnectionReleaseMode(NHibernate.ConnectionReleaseMode.OnClose).OpenSession())
                {
                    //Make sure that the query is execued with the same session and all the sessions share the same transaction - because the traction with temp table should be available in other sessions also
                    session.CreateSQLQuery(createTempMemoryTable).SetTimeout(0).ExecuteUpdate();
                    session.CreateSQLQuery(createIndex).SetTimeout(0).ExecuteUpdate();
                    Log.PuruleInfo("Temp table "+ tempTable +" created for the persistent "+ persistentModel);

                    int rowsDeleted = 0;
                    // Each batch commits in its own transaction. The loop stops when a batch
                    // deletes fewer than 10000 rows, so a total that is an exact multiple ends
                    // with one empty batch.
                    do
                    {   
                        using (ITransaction tran = session.BeginTransaction())
                        {
                            rowsDeleted = session.CreateSQLQuery(deleteQuery).SetTimeout(0).ExecuteUpdate();
                            Log.PuruleInfo($"Deleted {rowsDeleted} previous rows from the table {tableName}");
                            tran.Commit();
                        }
                    } 
                    while (rowsDeleted >= 10000);
                }
               
            }
            catch (Exception ex)
            {
                // Errors at any step are logged and not rethrown; batches committed before the
                // error stay deleted.
                Log.Exception(ex);
            }
        }

        //To form condtion for the primaryIdentifier, eg: "d.column1 = m.column1 AND d.column2 = m.column2 AND "
        private static string GetDeleteQueryCondition(List<string>primaryIdentifier)
        {
            // The trailing AND is completed by the version comparison in the delete query; an
            // empty key list yields an empty string, leaving only that comparison.
            StringBuilder deleteCondition = new StringBuilder();
            foreach (string attribute in primaryIdentifier)
            {
                deleteCondition.Append($"d.{attribute} = m.{attribute} AND ");
            }

            return deleteCondition.ToString();
        }

        //Generate the above query to delete previous rows in object table
        public static string CreateQueryToDelete(string scopeName, int scopeId, List<string> primaryIdentifier, string tableName)
        {
            // Builds the same deletion as one unbatched statement: a WITH clause collects the
            // highest previous version per key, then previous rows of the scope whose key and
            // version pair is not among them are deleted. The text is only returned, not run here.
            string attributes = string.Join(", ", primaryIdentifier);
            scopeName = StringUtil.CamelCaseToUnderscroreCase(scopeName);

            //Previous version should be there to delete. If all rows were deleted from the previous scope
            string query = $@" WITH MaxVersions AS (
                SELECT {attributes}, MAX({StringUtil.CamelCaseToUnderscroreCase(SnapshotConfig.VERSION_ID)}) AS max_version_id
                FROM {tableName}
                WHERE {StringUtil.CamelCaseToUnderscroreCase(SnapshotObject.isPreviousObject)} = 'true'
                AND {scopeName} = {scopeId}
                GROUP BY {attributes}
            )
            DELETE FROM {tableName}
            WHERE 
                {StringUtil.CamelCaseToUnderscroreCase(SnapshotObject.isPreviousObject)} = 'true'
            AND
                {scopeName} = {scopeId}
            AND 
                ({attributes}, {StringUtil.CamelCaseToUnderscroreCase(SnapshotConfig.VERSION_ID)}) 
            NOT IN (SELECT {attributes}, max_version_id FROM MaxVersions);";

            return query;
        }

        /// <summary>
        /// Marks as removed each current, not yet removed object row of the current task's scope
        /// whose last full sync time is earlier than the task's last run time, and records each in
        /// the change-track table with the delete configuration values. Nothing happens without a
        /// delete configuration or a running task. A missing object type or change-track entry
        /// returns false.
        /// </summary>
        public static bool UpdateFullSyncData(Type type, AuditDataModule auditDataModule)
        {
            bool result = true;

            //Need to check whether the data in this thread is actually updated and removed
            bool contentUpdated = false;
            try
            {
                //To get the delete entries which are not deleted previously
                Dictionary<string, object> deleteConfig = CMAttributeMapper.GetDeleteConfig(type.FullName);
                TaskInfo task = TaskContext.GetCurrent();
                if (deleteConfig.Count > 0 && task != null)
                {
                    string objectTableName = SnapshotConfig.GetSnapshotTableName(type.FullName, SnapshotTable.ObjectSummary);
                    Type objectType = ReportConfigCache.GetPersistentModelTypeForFullName(objectTableName);
                    if (objectType == null)
                    {
                        Log.PuruleDev("Type not found for the Object table : " + objectTableName);
                        return false;
                    }

                    ChangeTrackPersistent changeTrackInfo = ChangeTrackPersistent.GetChangeTrackPersistents(type.FullName);
                    if (changeTrackInfo == null)
                    {
                        Log.PuruleDev("Change track persistent Info is not found for the persistent : " + type.FullName);
                        return false;
                    }

                    PropertyDescriptorCollection objectTableProperty = PropertyDescriptorCollectionCache.Get(objectType);

                    PropertyDescriptor isRemoved = objectTableProperty.Find(SnapshotObject.isRemovedObject, false);

                    List<Attributes> objectTablePrimaryAttributes = AttributesCache.GetPrimaryKeyAttributeList(type.FullName);

                    List<object> modifiedObjects = new List<object>();

                    // The scope column is matched against the task id, so only rows belonging to
                    // the running task are considered.
                    AbstractCriterion query = new Conjunction().Add(Restrictions.Eq(changeTrackInfo.scopeName, task.taskId))
                            .Add(Restrictions.Eq(SnapshotObject.isPreviousObject, false))
                            .Add(Restrictions.Lt(SnapshotObject.lastFullSyncedOn, task.lastRunTime))
                            .Add(Restrictions.Eq(SnapshotObject.isRemovedObject, false));

                    foreach (object row in DBService.FetchDatabaseItemsForType(objectType, query, null, 1000))
                    {
                        //Delete config contains the attribute name with the value that is to be updated in the individual attribute table to consider the entries as deleted
                        //There must be some value in the delete configuration for the attribute where value must be updated as deleted - eg: groupType: security, attrName : groupTypes (Ref MgGroup)
                        //    delete configuration by AttrName, like GroupTypes = DELETED
                        Dictionary<string, object> primaryValue = new Dictionary<string, object>();

                        // Key attributes come from the persistent type's list but are read from
                        // object rows by name; a key the object class lacks is logged and left out
                        // of the change-track entry.
                        foreach (Attributes attribute in objectTablePrimaryAttributes)
                        {
                            PropertyDescriptor prop = objectTableProperty.Find(attribute.attributeName, false);
                            if (prop == null)
                            {
                                Log.PuruleDebug("Property Info "+ attribute.attributeName + " is not found in the " + objectTableName);
                                continue;
                            }

                            primaryValue[attribute.attributeName] = prop.GetValue(row);
                        }

                        // result is never changed from true, so this makes the method return true
                        // once at least one row has been processed.
                        contentUpdated |= result;

                        //Add to the change track table            
                        ChangeTrackPuRule.AddToChangeTrack(auditDataModule, type, primaryValue, new Dictionary<string, object>(deleteConfig));
                        
                        // The row is flagged removed only in memory; flagged rows are written
                        // together in one bulk call after the loop, and each change-track call
                        // above got its own copy of the delete configuration.
                        isRemoved.SetValue(row, true);

                        modifiedObjects.Add(row);

                    }

                    if(modifiedObjects.Count > 0) DBService.BulkInsertOrUpdate(modifiedObjects, true, false);

                }

            }
            catch (Exception ex)
            {
                // The exception is logged and the contentUpdated value reached so far is returned;
                // if it came before the bulk call, flagged rows are not saved.
                Log.Exception(ex);
            }

            return contentUpdated;
        }

         /// <summary>
         /// Time of the last flush, set at type initialization. Unforced calls to DumpObject flush
         /// only when more than two minutes have passed since it.
         /// </summary>
         public static DateTime previousExecutedTime = DateTime.UtcNow;
        static Dictionary<string, object> ToUpdateObjectRow = new Dictionary<string, object>();
        /// <summary>
        /// Rows first buffered as created, keyed by identifier, awaiting bulk insert.
        /// </summary>
        static Dictionary<string, object> ObjectRowInsertList = new Dictionary<string, object>();
        /// <summary>
        /// Rows awaiting bulk insert-or-update, keyed by identifier; a later row for the same
        /// identifier replaces the earlier one.
        /// </summary>
        static Dictionary<string, object> ObjectRowUpdateList = new Dictionary<string, object>();
         /// <summary>
         /// Lock shared by DumpObject, GetObjectFromCache and InsertData, guarding both buffers and
         /// the flush time.
         /// </summary>
         public static object obj = new object();
        public static void DumpObject(bool force = false)
        {
            lock (obj)
            {
                // Unforced flushes need both the two-minute gap and a non-empty buffer, while
                // force flushes even with both empty. With a last flush at 10:00 and rows waiting,
                // a call at 10:01 does nothing and one at 10:03 writes them.
                if (force || previousExecutedTime.AddMinutes(2) < DateTime.UtcNow && (ObjectRowInsertList.Count != 0 || ObjectRowUpdateList.Count != 0))
                {
                    // The buffers are cleared after a flush, so rows already written are not
                    // written again on the next flush.
                    if (ObjectRowInsertList.Count > 0) DBService.BulkInsert(ObjectRowInsertList.Values.ToList());
                    // Buffered inserts are written first, then the update buffer through bulk
                    // insert-or-update.
                    if (ObjectRowUpdateList.Count > 0) DBService.BulkInsertOrUpdate(ObjectRowUpdateList.Values.ToList(), true, true);
                    ObjectRowInsertList.Clear();
                    ObjectRowUpdateList.Clear();

                    previousExecutedTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Looks up a row buffered but not yet flushed, checking the insert buffer before the
        /// update buffer; null means the identifier is in neither.
        /// </summary>
        public static object GetObjectFromCache(string identifier)
        {
            lock (obj)
            {
                object result = null;
               
                if (ObjectRowInsertList.TryGetValue(identifier, out result)) return result;

                if (ObjectRowUpdateList.TryGetValue(identifier, out result)) return result;

                return null;
            }
        }

        //If we use HybridProperty like ToBeTrack in snapshot session, we need to persist the updated data every time (because of the logic, eg: ad group settings, whenever we update group settings we cannot update the ToBeTrack columns in individual audit table)
        public static void InsertData(string identifier, object data, bool IsCreated = false)
        {
            lock (obj)
            {
                // A created row enters the insert buffer only when that buffer lacks its
                // identifier. Otherwise the row replaces the entry in whichever buffer holds it,
                // the insert buffer first, or joins the update buffer. So a row created and then
                // changed before a flush is written as one insert of the changed row.
                if (IsCreated && ObjectRowInsertList.NotContainsKey(identifier)) 
                {
                    ObjectRowInsertList.Add(identifier, data);
                    return;
                }
                
                if (ObjectRowInsertList.ContainsKey(identifier)) ObjectRowInsertList[identifier] = data;
                else if (ObjectRowUpdateList.ContainsKey(identifier)) ObjectRowUpdateList[identifier] = data;
                else ObjectRowUpdateList.Add(identifier, data);
            }
        }

        /// <summary>
        /// Lists a table's column names from information_schema with the name bound as a parameter.
        /// The match is exact and no schema is filtered, so the same table name in several schemas
        /// returns the columns of each.
        /// </summary>
        public static string[] GetColumnNames(string tableName) 
        {
            using (ISession session = PersistentManager.NHibernatePersistentManager.GetSessionFactory().OpenSession())
            {
                string sqlQuery = @"
                                SELECT column_name
                                FROM information_schema.columns
                                WHERE table_name = :tableName;
                            ";

                return session.CreateSQLQuery(sqlQuery).SetParameter("tableName", tableName, NHibernateUtil.String).List<string>().ToArray();
            }
        }

        /// <summary>
        /// Calls PartitionRecordManager.GetUpdatedPartitionId by reflection on a new instance, with
        /// its one type parameter set to the given type and -1 as its only argument, and returns
        /// the result as a long. If the method is missing, or is not generic with exactly one type
        /// parameter, the error is logged and 0 is returned.
        /// </summary>
        public static long GetPartitionIdForType(Type type)
        {
            MethodInfo method = typeof(PartitionRecordManager).GetMethod("GetUpdatedPartitionId");
            object instance = Activator.CreateInstance(typeof(PartitionRecordManager));

            if (method != null)
            {

                if (method.IsGenericMethod && method.GetGenericArguments().Length == 1)
                {
                    MethodInfo genericMethod = method.MakeGenericMethod(type);
                    object partitionId = genericMethod.Invoke(instance, new object[] { -1 });

                    return Convert.ToInt64(partitionId);
                }
                else
                {
                    Log.PuruleError("Method is not generic or does not have one type parameter.");
                }
            }
            else
            {
                Log.PuruleError("Method  not found.");
            }

            return 0;
        }
    }
}

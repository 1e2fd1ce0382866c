/*
 * Merges incoming snapshot change rows into per-object history rows and saves them.
 * MetaInfoFromSnapshot groups the rows by the persistent model named in each row. In batches of
 * 1000 it loads the current summary rows and the stored history rows that match the batch's
 * primary-key values, then runs the stats and change-management callbacks for each row. Each row
 * is then folded into a history row through ModifyRow, or a new history row is created through a
 * callback. Keys are primary-key values joined with underscores by GetIdentifiersValue, and
 * database filters are ANDed IN restrictions built by GetCriteria and GenerateSQLQuery. Exceptions
 * are logged and swallowed at row, batch, model and call level, so a failure abandons only its own
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using System.Collections;
using Quartz.Util;
using System.Diagnostics;
using DotLiquid.Tags;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class ChangeTrackMetaInfo
    {
        /// <summary>
        /// Processes one call's snapshot rows for tableName and returns nothing. Each row must
        /// expose the persistent-model, attribute-name, version and primary-key properties that the
        /// reflection lookups below read. Results reach the database only through the bulk writes
        /// made after each model's batches.
        /// </summary>
        public static void MetaInfoFromSnapshot(List<dynamic> snapshotRow, string tableName)
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                watch.Start();
                // Read once and used for every row: stats are prepared only when a task is present
                // and it is neither its first execution nor a full sync.
                var task =  TaskContext.GetCurrent();                
                // Groups the rows by the value of their persistent-model property, keeping input
                // order within each group.
                var objectsByPersistentModels = GetRowsByPersistentModel(snapshotRow);
                foreach (var pair in objectsByPersistentModels)
                {                    
                    try
                    {
                        var savingRows = new Dictionary<string, dynamic>();
                        var updateNewRows = new Dictionary<string, dynamic>();
                        var objectsByPersistentModel = new Dictionary<string, dynamic>();
                        var persistentModel = pair.Key;
                        // Both types are derived from tableName rather than from the group's
                        // model, so they are the same for every group; when the table has no
                        // history snapshot type, each group skips to the next.
                        var snapshotObjectType = SnapshotConfig.GetSnapshotType(tableName, SnapshotTable.ObjectHistory, true);
                        var persistentModelType = ReportConfigCache.GetPersistentModelType(tableName);
                        if (snapshotObjectType == null)
                        {
                            continue;
                        }

                        #region Get existing row with primary keys as criteria
                        // Primary keys of the history type decide both the database filter and the
                        // key under which history rows are matched and collected.
                        var primaryKeysRef = SnapshotMetaInfo.GetPrimaryKey(snapshotObjectType.FullName);
                        #region Partitioning
                        #region Fetch

                        // Batches of 1000 bound the size of each IN list; savingRows and
                        // updateNewRows span all batches of the model, so a key seen again in a
                        // later batch still reaches the row already collected.
                        foreach (var partitionedItems in pair.Value.Batch(1000))
                        {
                            try {
                                var existingRows = new Dictionary<string, dynamic>();
                                var partitionedRow = partitionedItems.ToList<object>();
                                // Adds this batch's current summary rows to
                                // objectsByPersistentModel under id_model keys; the dictionary
                                // keeps growing across batches and is cleared only after the loop.
                                GetSourceRows(persistentModel, objectsByPersistentModel,partitionedRow);                                
                                #region Create criterion based on common criteria
                                // One set of distinct values per key column; a row whose
                                // properties can't be read is logged and left out.
                                Dictionary<string, HashSet<dynamic>> primaryKeysValues = GetCriteria(primaryKeysRef, partitionedRow);

                                // Independent IN lists per column can also match key combinations
                                // not in the batch, which is why matches are made exactly
                                // afterwards by identifier lookup.
                                var criteria = GenerateSQLQuery(primaryKeysValues);

                                #endregion
                                #region Get existing rows and update
                                var databaseTableExistingRows = DBService.FetchDatabaseItemsForType(snapshotObjectType, criteria);
                                // A second stored row with the same identifier makes Add throw,
                                // which is logged and abandons the rest of this batch.
                                foreach (var databaseTableObj in databaseTableExistingRows)
                                    existingRows.Add(GetIdentifiersValue(databaseTableObj, primaryKeysRef), databaseTableObj);
                                #endregion

                                #endregion
                                #region process each row in a batch
                                foreach (var snapshotRowObj in partitionedRow)
                                {
                                    // History key for this row, e.g. primary-key values 12 and
                                    // "eu" give "12_eu"; it is looked up in the three dictionaries
                                    // below.
                                    var key = GetIdentifiersValue(snapshotRowObj, primaryKeysRef);
                                    var persistentType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel);
                                    dynamic existingTableRow = null;
                                    var primaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeList(persistentModel);
                                    var id = GetIdentifiersValue(snapshotRowObj, primaryKeyAttributes); // This id passing to only cache key
                                    // The _model suffix matches the keys GetSourceRows writes by
                                    // default, so the lookup finds the current summary row;
                                    // existingTableRow stays null when none exists.
                                    var identifier = id + "_" + persistentModel;                                    
                                    objectsByPersistentModel.TryGetValue(identifier, out existingTableRow);
                                    // Name of the attribute this row records a change to; it
                                    // drives both the callbacks and ModifyRow.
                                    var changedAttribute = persistentModelType.GetProperty(SnapshotConfig.ATTRIBUTE_NAME).GetValue(snapshotRowObj).ToString();
                                    try
                                    {
                                        // Callback failures are logged and do not stop the row
                                        // from being merged below.
                                        if(task != null && !task.isFirstExecution && !task.isFullSync)
                                            UpdateStatsInfo.PrepareByEachRow(task.id, changedAttribute, persistentModel, snapshotRowObj, existingTableRow);
                                        ChangeManagementCallbackService.TriggerChangeManagementCallBack(snapshotRowObj, existingTableRow, persistentModel, changedAttribute, task.id);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Exception(ex);
                                    }
                                    try
                                    {
                                        // Order matters: a history row already modified or created
                                        // earlier in this call takes priority, so several changes
                                        // to one object in one call accumulate in a single row.
                                        if (updateNewRows.ContainsKey(key))
                                            ModifyRow(updateNewRows[key], snapshotObjectType, snapshotRowObj, persistentModel, changedAttribute);
                                        else if (savingRows.ContainsKey(key))
                                            ModifyRow(savingRows[key], snapshotObjectType, snapshotRowObj, persistentModel, changedAttribute);
                                        else if (existingRows.ContainsKey(key))
                                        {
                                            ModifyRow(existingRows[key], snapshotObjectType, snapshotRowObj, persistentModel, changedAttribute);
                                            // A stored row is modified once and then moved to
                                            // updateNewRows, so later rows with the same key take
                                            // the first branch.
                                            updateNewRows.Add(key, existingRows[key]);
                                        }
                                        else
                                        {
                                            // Create callback for add new object
                                            var newRow = ChangeTrackMetaInfoCallBack.CommonCallBackMetaTable(persistentModelType, snapshotRowObj, snapshotObjectType, existingTableRow, persistentType, changedAttribute);
                                            // A null from the callback means no history row is
                                            // created for this change.
                                            if(newRow != null)
                                                savingRows.Add(key, newRow);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception(e);
                                    }
                                }
                                #endregion
                            } catch (Exception e) {
                                Log.Exception(e);
                            }
                        }
                        #endregion

                        #endregion 

                        #region Save existing rows and Insert new rows                        
                        // Releases the summary rows before saving; the pending rows are written
                        // once per model, after all its batches.
                        objectsByPersistentModel.Clear();
                        if (savingRows.Count > 0)
                            DBService.BulkInsert(savingRows.Values.ToList<dynamic>(), true);
                        // updateNewRows holds stored history rows modified in this call; they are
                        // saved here.
                        if (updateNewRows.Count > 0)
                            DBService.BulkInsertOrUpdate(updateNewRows.Values.ToList<dynamic>(), true,true);
                        
                        #endregion                       
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                watch.Stop();
                // The count logged is that of all incoming rows, across every model.
                Log.PuruleInfo($"Time took to complete the {tableName} : {snapshotRow.Count} is {watch.Elapsed.FormatElapsedTime()}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        #region Prepare Data & Sub-Funcs

        /// <summary>
        /// Folds one snapshot change into a stored or pending history row in place and returns that
        /// same object. Only an attribute name found in the model's attribute map sets a
        /// changed-attribute bit and a change type; the change count rises on every call.
        /// </summary>
        public static object ModifyRow(dynamic oldRow, Type destinationtype, dynamic snapshotRow, string sourcePersistent, string changedAttribute)
        {
            var historyTypes = snapshotRow.GetType();
            // Copied into a case-insensitive dictionary so the attribute name from the snapshot
            // matches regardless of casing.
            var attributes = new Dictionary<string, Attributes>(AttributesCache.GetAttributesesByNameMap(sourcePersistent), StringComparer.OrdinalIgnoreCase);
            if (attributes.ContainsKey(changedAttribute))
            {
                var attr = attributes[changedAttribute];
                var changedAttributesProperty = destinationtype.GetProperty(SnapshotConfig.CHANGED_ATTRIBUTES);
                var oldRowChangedAttributes = changedAttributesProperty.GetValue(oldRow);
                BitArray changedAttributes;
                if (oldRowChangedAttributes == null)
                {
                    // A row with no bit array yet gets one sized by the flag length registered for
                    // the snapshot row's type.
                    int flaglength = SnapshotConfig.roleFlags[historyTypes.FullName];
                    changedAttributes = new BitArray(flaglength);
                }
                else
                {
                    changedAttributes = (BitArray)oldRowChangedAttributes;
                }
                // Marks the attribute's flag position; a flag at or beyond the array's length
                // makes BitArray.Set throw ArgumentOutOfRangeException.
                changedAttributes.Set(attr.roleFlag, true);
                changedAttributesProperty.SetValue(oldRow, changedAttributes);

                // To update changeType column
                var changeTypeProperty = destinationtype.GetProperty(SnapshotConfig.CHANGE_TYPE);
                // The stored change type is parsed from its string form, so it must hold an
                // integer.
                var oldRowChangeType = int.Parse(changeTypeProperty.GetValue(oldRow).ToString());                
                var versionProperty = historyTypes.GetProperty(SnapshotConfig.VERSION_ID);
                var snapshotVersion = int.Parse(versionProperty.GetValue(snapshotRow).ToString());
                int versionValue = 0;
                // A snapshot at version 1 is recorded as Created regardless of the attribute's
                // configured change type.
                if (snapshotVersion == 1)
                    versionValue = (int)DynamicTable.ChangeType.Created;
                else
                {
                    // Enum.IsDefined with a string checks it against the enum's member names, so
                    // an empty or unknown name contributes 0 and leaves the stored type unchanged
                    // after the OR.
                    if (attr.changeType.IsNullOrEmpty() || !Enum.IsDefined(typeof(DynamicTable.ChangeType), attr.changeType))
                        versionValue = 0;
                    // attr.changeType is value from collector. we have to parse and convert for version
                    else
                        versionValue = (int)Enum.Parse(typeof(DynamicTable.ChangeType), attr.changeType.ToString());
                }
                // ORing keeps every change type already on the row, so types accumulate as flags;
                // e.g. a stored 1 ORed with a new 4 stores 5.
                changeTypeProperty.SetValue(oldRow, versionValue |= oldRowChangeType);
            }

            var changedAttributesCountProperty = destinationtype.GetProperty(SnapshotConfig.CHANGED_ATTRIBUTES_COUNT);
            var oldRowChangedAttributesCount = int.Parse(changedAttributesCountProperty.GetValue(oldRow).ToString());

            // The count rises even when the attribute was not found above; a row holding 2 stores
            // 3.
            var count = oldRowChangedAttributesCount + 1;
            changedAttributesCountProperty.SetValue(oldRow, count);
            return oldRow;
        }

        /// <summary>
        /// Groups rows by persistent model and hands the grouping back through the out parameter.
        /// Only when getSourceRows is true does it load every model's current summary rows into one
        /// dictionary; otherwise the returned dictionary is empty.
        /// </summary>
        public static Dictionary<string, dynamic> AddPersistentCriteria(List<dynamic> rows, out Dictionary<string, List<object>> objectsByPersistentModels, bool getSourceRows, bool includePersistent = true)
        {
            objectsByPersistentModels = GetRowsByPersistentModel(rows);
            var existingRows = new Dictionary<string, dynamic>();            
            if (getSourceRows)
            {
                existingRows = GetPersistentRows(objectsByPersistentModels, includePersistent);                
            }
            return existingRows;
        }

        /// <summary>
        /// Values of the persistent-model property become the keys; each list keeps its rows in
        /// input order.
        /// </summary>
        public static Dictionary<string, List<object>>  GetRowsByPersistentModel(List<object> rows)
        {
            var objectsByPersistentModels = new Dictionary<string, List<object>>();
            foreach (var row in rows)
            {                
                string persistentModel = GetPersistentFromHistory(row);                
                if(objectsByPersistentModels.NotContainsKey(persistentModel))
                    objectsByPersistentModels.Add(persistentModel, new List<dynamic>());
                objectsByPersistentModels[persistentModel].Add(row);
            }
            return objectsByPersistentModels;
        }

        /// <summary>
        /// Collects the current summary rows of all models into one dictionary. With
        /// includePersistent false the keys carry no model suffix, so when models share an
        /// identifier the first row stored wins.
        /// </summary>
        public static Dictionary<string, dynamic> GetPersistentRows(Dictionary<string, List<dynamic>> objectsByPersistentModels,bool includePersistent=true)
        {
            var existingRows = new Dictionary<string, dynamic>();
            foreach (var persistentModel in objectsByPersistentModels.Keys)
            {
                GetSourceRows(persistentModel, existingRows, objectsByPersistentModels[persistentModel], includePersistent);
            }
            return existingRows;
        }

        //Preparation Common methods
        //Add different "PersistentModel" attribute in list according to their snapshot type
        public static void GetSourceRows(string persistentModel, Dictionary<string,dynamic> existingPersistentRows, List<dynamic> snapshotRows,bool includePersistentinKeys=true)
        {
            // Loads one model's current summary rows that match the given rows' primary keys and
            // adds them to the caller's dictionary. Keys that already exist are kept, and a
            // failure is logged, leaving whatever was added before it.
            try
            {
                var primaryKeysRef = AttributesCache.GetPrimaryKeyAttributeList(persistentModel);
                var primaryKeysValues = GetCriteria(primaryKeysRef, snapshotRows);
                // Adds a fixed condition so only rows not flagged as previous objects are
                // returned.
                primaryKeysValues[SnapshotObject.isPreviousObject] = new HashSet<dynamic>(){false};
                var criteria = GenerateSQLQuery(primaryKeysValues);

                var snapshotObjectType = SnapshotConfig.GetSnapshotType(persistentModel, SnapshotTable.ObjectSummary, false);

                var tableRows = DBService.FetchDatabaseItemsForType(snapshotObjectType, criteria);

                foreach (var tableRow in tableRows)
                {                    
                    var id = GetIdentifiersValue(tableRow, primaryKeysRef);
                    if (includePersistentinKeys)
                        id = id + "_" + persistentModel;
                    if(existingPersistentRows.NotContainsKey(id))
                        existingPersistentRows.Add(id, tableRow);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        //Get primary keys values by the snapshot rows to create criteria for existing snapshot object
        public static Dictionary<string, HashSet<object>> GetCriteria(List<Attributes> primaryKeysRef, List<dynamic> row, Dictionary<string, HashSet<dynamic>> primaryKeysValues = null)
        {
            // Values are added to the dictionary passed in, if any, so one call can extend
            // criteria gathered earlier; duplicate values collapse in the sets.
            primaryKeysValues = primaryKeysValues ?? new Dictionary<string, HashSet<dynamic>>();

            foreach (dynamic kr in row)
            {
                try
                {
                    var t = kr.GetType();
                    var descriptor = PropertyDescriptorCollectionCache.Get(t);

                    foreach (Attributes pk in primaryKeysRef)
                    {
                        var key = pk.attributeName;

                        // This lookup is case-sensitive; a missing property gives a null
                        // descriptor, and the resulting exception skips the rest of that row while
                        // keys already added for it remain.
                        var descriptorKey = descriptor.Find(key, false);
                        var value = descriptorKey.GetValue(kr);
                        if (primaryKeysValues.NotContainsKey(key))
                        {
                            primaryKeysValues.Add(key, new HashSet<dynamic>());
                        }

                        primaryKeysValues[key].Add(value);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            return primaryKeysValues;
        }
        //To get comma separated primary keys values to identified snapshot object
        public static string GetIdentifiersValue(dynamic databaseTableExistingRow, List<Attributes> primaryAttributes)
        {
            // Concatenates primary-key values in list order with "_" between them, e.g. 7 and "a"
            // give "7_a"; a null value contributes nothing.
            var comma = "";
            var t = databaseTableExistingRow.GetType();
            try
            {
                var descriptor = PropertyDescriptorCollectionCache.Get(t);
                foreach (Attributes pk in primaryAttributes)
                {
                    var key = pk.attributeName;
                    // Unlike GetCriteria, this property lookup ignores case.
                    var descriptorKey = descriptor.Find(key, true);
                    if (comma != "")
                        comma += "_";
                    comma += descriptorKey.GetValue(databaseTableExistingRow)?.ToString();
                }
            }
            catch (Exception e)
            {
                // On failure the key built so far is returned.
                Log.Exception(e);
            }

            return comma;
        }

        #endregion

        #region NHibernate Methods
        //Generate and execute SQl query to get primary key values
        public static AbstractCriterion GenerateSQLQuery(Dictionary<string, HashSet<dynamic>> values)
        {
            // Joins one IN restriction per entry with AND, e.g. {Id: {1, 2}, Site: {"x"}} becomes
            // Id in (1, 2) and Site in ("x"); an empty dictionary returns null.
            AbstractCriterion criteria = null;
            foreach (var value in values)
            {
                object[] primaryKeyValues = value.Value.ToArray();
                AbstractCriterion partialCriteria = Restrictions.In(value.Key, primaryKeyValues);
                if (criteria == null)
                {
                    criteria = partialCriteria;
                }
                else
                {
                    criteria = Restrictions.And(criteria, partialCriteria);
                }
            }

            return criteria;
        }
        #endregion

        public static string GetPersistentFromHistory(dynamic snapshotRow)
        {
            // Reads the persistent-model property by reflection; a null value gives a null model
            // name.
            var historyTypes = snapshotRow.GetType();
            var persistentProperty = historyTypes.GetProperty(SnapshotConfig.PERSISTENT);
            var persistentModel = persistentProperty.GetValue(snapshotRow)?.ToString();
            return persistentModel;
        }

        #region Audit tracking

        //For Audittracking table record update
        public static void UpdateStatsByDeltaForAuditTrackedObjects(List<dynamic> snapshotRows)
        {
            //Filter by persistent model & get existing rows
            var existingRows = AddPersistentCriteria(snapshotRows, out var objectsByPersistentModels, true);

            // Existing rows are keyed id_model because AddPersistentCriteria keeps its default
            // includePersistent; they go with the incoming rows to the stats preparation.
            UpdateStatsInfo.Prepare(snapshotRows, existingRows);
        }

        #endregion
    }
}

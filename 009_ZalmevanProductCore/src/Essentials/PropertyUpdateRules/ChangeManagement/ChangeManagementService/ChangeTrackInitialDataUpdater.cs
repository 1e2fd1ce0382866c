/*
 * Builds the initial change-tracking data for one scope from the rows that currently exist.
 * UpdateForScopeId chooses the change-track persistents, either from the task data or from the
 * whole sync job. It resolves each model type and marks the first member of a combined model
 * INSERT and every later member UPDATE. UpdateForPersistentModel then runs two passes. The first
 * is one generated SQL statement that copies tracked columns into the object summary table. The
 * second is a per-attribute pass that compares model rows with stored attribute summaries and
 * bulk-loads delimited files built in batches. Failures are logged per persistent, per batch or
 * per statement rather than thrown to the caller.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using ZalmeVan.Essentials.Core;
using Newtonsoft.Json;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService
{
    /// <summary>
    /// Holds only static helpers and no fields, so the only state shared between calls is the
    /// database and the two patch files named after model type and scope.
    /// </summary>
    public class ChangeTrackInitialDataUpdater
    {
        /// <summary>
        /// The task data entry under ChangeTrackKey, when present and a List&lt;string&gt;, names
        /// the persistents to process. A missing entry, an entry of another type, or an empty list
        /// all mean every persistent of the sync job. Keys with no stored change-track info are
        /// logged and skipped.
        /// </summary>
        public static void UpdateForScopeId(int scopeId, string syncJobName, Dictionary<string, object> taskData,
            bool isInitialSync)
        {
            // Collects combined model names already seen during this call. The first persistent of
            // a combined model therefore inserts rows and later ones only update them, which makes
            // the order of changeTrackPersistents significant.
            List<string> AttributeCombinedPersistent = new List<string>();
            List<ChangeTrackPersistent> changeTrackPersistents = new List<ChangeTrackPersistent>();

            if (taskData.ContainsKey(ChangeTrackPersistent.ChangeTrackKey) &&
                taskData[ChangeTrackPersistent.ChangeTrackKey] is List<string>)
            {
                List<string>
                    changeTrackKeys =
                        taskData[ChangeTrackPersistent.ChangeTrackKey] as
                            List<string>;

                if (changeTrackKeys.Count > 0)
                {
                    foreach (string changeTrackKey in changeTrackKeys)
                    {
                        ChangeTrackPersistent changeTrackPersistent =
                            ChangeTrackPersistent.GetChangeTrackPersistents(changeTrackKey);

                        if (changeTrackPersistent != null)
                            changeTrackPersistents.Add(changeTrackPersistent);
                        else
                            Log.Error($"Change track info not found for the persistent {changeTrackKey}");
                    }
                }
                else //allow to the entire all persistents
                    changeTrackPersistents =
                        ChangeTrackPersistent.GetChangeTrackInfoForSyncJob(syncJobName);
            }
            else
                changeTrackPersistents = ChangeTrackPersistent.GetChangeTrackInfoForSyncJob(syncJobName);

            // Each persistent has its own try block, so a type that cannot be resolved or a
            // failing update is logged and the loop moves on to the next one.
            foreach (var changeTrackPersistent in changeTrackPersistents)
            {
                try
                {
                    Type type =
                        ReportConfigCache.GetPersistentModelTypeForFullName(
                            changeTrackPersistent.persistentModelNameSpace, true);

                    var operation = "INSERT";

                    // Example: A and B both have combinedPersistentModel "X". A finds no "X" in
                    // the list, keeps INSERT and adds "X". B then finds "X" and switches to
                    // UPDATE. Non-combined persistents always use INSERT.
                    if (changeTrackPersistent.isCombinedPersistentModel)
                    {
                        if (AttributeCombinedPersistent.Contains(changeTrackPersistent.combinedPersistentModel))
                            operation = "UPDATE";
                        else
                            AttributeCombinedPersistent.Add(changeTrackPersistent.combinedPersistentModel);
                    }

                    // The audit data module is passed on as text and is used later to look up
                    // which attributes of this model are tracked.
                    var auditDataModule = ChangeTrackPersistent.GetAuditDataModuleForPersistent(type.FullName);

                    UpdateForPersistentModel(scopeId, changeTrackPersistent.scopeName, type, operation,
                        auditDataModule.ToString(), isInitialSync);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// Runs the object summary copy before the attribute pass. Both take the attribute history
        /// snapshot table name, from which the object summary table name is derived.
        /// </summary>
        public static void UpdateForPersistentModel(int scopeId, string scopeName, Type type,
            string operation, string auditDataModule, bool isInitialSync)
        {
            var attributeHistory = SnapshotConfig.GetSnapshotTableName(type.FullName,
                SnapshotTable.AttributeHistory);
            UpdateObjectSummaryTable(type, attributeHistory, scopeName, scopeId, operation, auditDataModule);
            UpdateAttributesHistorySummary(type, attributeHistory, scopeName, scopeId, auditDataModule,
                isInitialSync);
        }

        /// <summary>
        /// Primary key attribute names are converted to underscore column names so they match the
        /// SQL columns. A model with no primary key attributes skips the object summary copy, but
        /// the attribute pass still runs afterwards.
        /// </summary>
        private static void UpdateObjectSummaryTable(Type sourceType, string snapshotTableName,
            string scopeName, int scopeId, string operation, string auditDataModule)
        {
            string targetTableName =
                PersistentManager.NHibernatePersistentManager.GetTableName(sourceType);

            List<string> primaryKeys = new List<string>();
            
            AttributesCache.GetPrimaryKeyAttributeList(sourceType.FullName).ForEach(
                x => primaryKeys.Add(StringUtil.CamelCaseToUnderscroreCase(x.attributeName)));

             if (primaryKeys.Count == 0)
                 return;

            // Types that implement IPartitionRecord limit the copy to their own partition id.
            // Other types use the default partitionId 0 with the filter turned off.
            if (sourceType.GetInterfaces().Contains(typeof(IPartitionRecord)))
            {
                long partitionId = ChangeTrackObject.GetPartitionIdForType(sourceType);

                UpdateObjectSummary(snapshotTableName, targetTableName, sourceType.FullName, operation,
                    primaryKeys, scopeName, scopeId, auditDataModule, partitionId, true);
            }
            else
                UpdateObjectSummary(snapshotTableName, targetTableName, sourceType.FullName, operation,
                    primaryKeys, scopeName, scopeId, auditDataModule);
        }

        /// <summary>
        /// Resolves the object summary type from the snapshot table. If it is not found, the method
        /// logs and returns before opening a session. The generated SQL runs in one session and
        /// transaction, and a commit happens only after the statement executes.
        /// </summary>
        private static void UpdateObjectSummary(string tableName,
            string sourceTableName, string persistentModel, string operation,
            List<string> primaryKeys, string scopeName, int scopeId, string auditDataModule,
            long partitionId = 0, bool isPartitionId = false)
        {
            string objectTableName =
                SnapshotConfig.GetSnapshotTableBySnapshot(tableName, SnapshotTable.ObjectSummary);

            Type objectTypeName =
                ReportConfigCache.GetPersistentModelTypeForFullName(objectTableName,
                    true);

            if (objectTypeName == null)
            {
                Log.PuruleError($"Type not found for the object table {objectTableName}");
                return;
            }

            string targetTableName =
                PersistentManager.NHibernatePersistentManager.GetTableName(objectTypeName);

            try
            {
                Log.PuruleInfo($"Updating for the {targetTableName} using {tableName}...");

                using (var session = DBService.GetSession())
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        try
                        {
                            List<string> trackAttributes =
                                SnapshotConfig.GetTrackedAttributes(auditDataModule, persistentModel);

                            // Tracked attribute names become underscore column names. The HashSet
                            // drops duplicates before the columns are intersected with the real
                            // columns of the source table.
                            var sourceTargetColumn =
                                trackAttributes.Select(attr =>
                                        StringUtil.CamelCaseToUnderscroreCase(attr))
                                    .ToHashSet();

                            string sqlQuery
                                = GenerateCopySql(sourceTargetColumn,
                                    primaryKeys, sourceTableName, targetTableName, operation, partitionId,
                                    isPartitionId, scopeName, scopeId);

                            // An empty query means none of the tracked columns exist in the source
                            // table. The method returns here without committing, and the using
                            // blocks dispose the transaction and session.
                            if (sqlQuery.IsNullOrEmpty())
                            {
                                Log.PuruleDebug(
                                    $"Tracked source attributes are not found for target {targetTableName}");
                                return;
                            }

                            session.CreateSQLQuery(sqlQuery).ExecuteUpdate();

                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // Errors inside the transaction are logged as JSON here, and the outer
                            // block still writes its completion log afterwards.
                            Log.Error(e.ToJsonString(false));
                        }
                    }
                }

                Log.PuruleInfo($"Updated the {targetTableName} using {tableName}...");
            }
            catch (Exception e)
            {
                Log.PuruleInfo($"Problem in Update the {targetTableName} using {tableName}...");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns a CTE named max_version with the highest version_id for each primary key
        /// combination already in the target. Example: keys "id, site" produce GROUP BY id, site.
        /// The string is only a prefix and must be followed by a statement that uses it.
        /// </summary>
        public static string GetMaxQuery(string primaryKeys, string targetTableName)
        {
            string query =
                $@"WITH max_version AS (
                                SELECT {primaryKeys}, MAX(version_id) AS max_versionId
                                FROM {targetTableName}
                                GROUP BY {primaryKeys}
                            )";
            return query;
        }

        /// <summary>
        /// Joins one "mv.col = table.col" comparison per key with AND. An empty list gives an empty
        /// string. Example: ["id","site"] and "src" give "mv.id = src.id AND mv.site = src.site".
        /// </summary>
        public static string GetAndCondition(List<string> primaryColumns, string tableName)
        {
            string condition = string.Empty;

            foreach (string column in primaryColumns)
            {
                if (condition != string.Empty)
                    condition += " AND ";

                condition += $"mv.{column} = {tableName}.{column}";
            }

            return condition;
        }

        /// <summary>
        /// Builds either an upsert or an update from the source model table into the object summary
        /// table. It returns an empty string when no tracked column exists in the source, and
        /// callers treat that as nothing to do.
        /// </summary>
        private static string GenerateCopySql(HashSet<string> sourceColumns,
            List<string> primaryColumns, string sourceTableName, string targetTableName, string operation,
            long partitionId, bool hasPartition, string scopeName, int scopeId)
        {
            // Ensure both tables' columns are included in the select statement
            var validColumns = ChangeTrackObject.GetColumnNames(sourceTableName);

            // Only columns that are both tracked and present in the source table survive, so the
            // SELECT and SET lists never name a source column that does not exist.
            sourceColumns = sourceColumns.Intersect(validColumns).ToHashSet();

            if (sourceColumns.Count == 0)
                return string.Empty;

            string columnstring = string.Join(", ", sourceColumns) ?? "";

            string primaryKeys = string.Join(", ", primaryColumns) ?? "";

            // Joining with " ASC, " leaves the last column without a direction, and the query adds
            // the final " ASC". Example: ["id","site"] gives "id ASC, site", which becomes "id
            // ASC, site ASC".
            string primaryColumnsSortBy = string.Join(" ASC, ", primaryColumns);

            // The scope name is turned into its column name for the WHERE filter on the source
            // table.
            scopeName = scopeName.CamelCaseToUnderscroreCase();

            string query;

            string maxQuery = GetMaxQuery(primaryKeys, targetTableName);

            // The filter is empty unless the type is partitioned. In the INSERT query it is
            // appended to the scope condition.
            string partitionFilter = hasPartition ? $"AND partition_id = {partitionId}" : "";

            // Each source row in the scope is inserted with the target's current highest
            // version_id for its key, or 1 if the key is new. Tracking flags are false and
            // timestamps are the current time. A C# false renders as False, which SQL reads as the
            // boolean keyword. On a clash with an existing (keys, version_id) row, the PostgreSQL
            // ON CONFLICT clause overwrites the tracked columns and timestamps, but only when that
            // row is not marked as a previous object.
            if (operation.Equals("INSERT"))
            {
                // Column names are trimmed before being paired with EXCLUDED, the PostgreSQL alias
                // for the row that failed to insert.
                string updateSet = string.Join(",\r\n",
                    sourceColumns.Select(col => $"{col.Trim()} = EXCLUDED.{col.Trim()}"));

                query = $@"{maxQuery}
                        INSERT INTO {targetTableName} ({primaryKeys}, version_id, {columnstring}, tracking_since, has_full_history,is_previous_object, last_full_synced_on, insert_time, is_removed_object)
                        SELECT {primaryKeys}, COALESCE((SELECT max_versionId FROM max_version mv WHERE {GetAndCondition(primaryColumns, sourceTableName)} ), 1),{columnstring}, CURRENT_TIMESTAMP,{false},{false}, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, {false}
                        FROM {sourceTableName} 
                        WHERE {scopeName} = {scopeId} {partitionFilter}
                        ORDER BY {primaryColumnsSortBy} ASC
                        ON CONFLICT ({primaryKeys}, version_id) 
                        DO UPDATE SET {updateSet},
                                      last_full_synced_on = EXCLUDED.last_full_synced_on, 
                                      insert_time = EXCLUDED.insert_time,
                                      is_removed_object = EXCLUDED.is_removed_object
                        WHERE {targetTableName}.is_previous_object = {false};";
            }
            else
            {
                // Rows are matched on all primary key columns plus the scope column, which is
                // taken from the source table, since the target may have a column of that name too.
                string whereConditions = GetWhereConditions(primaryColumns, scopeName, scopeId);

                // Each tracked column in the target is set from the matching source row. This
                // branch has no partition filter and does not change version_id.
                string updateSet = string.Join(", ",
                    sourceColumns.Select(col => $"{col} = source.{col}"));

                query = $@"
                                UPDATE {targetTableName} AS target
                                SET {updateSet}
                                FROM {sourceTableName} AS source
                                {whereConditions};
                ";
            }

            return query;
        }

        /// <summary>
        /// Always starts with the scope condition on the source alias and then adds one key
        /// equality per column. Example: scope "siteId", id 5, columns ["id"] give "WHERE
        /// source.site_id = 5 AND target.id = source.id " when the conversion maps siteId to
        /// site_id.
        /// </summary>
        private static string GetWhereConditions(List<string> sourceTargetColumn, string scopeName, int scopeId)
        {
            var whereConditions = new StringBuilder();

            whereConditions.Append("WHERE ");

            whereConditions.Append($"source.{scopeName.CamelCaseToUnderscroreCase()} = {scopeId} ");

            if (sourceTargetColumn.Count > 0)
            {
                foreach (var column in sourceTargetColumn)
                {
                    whereConditions.Append("AND ");

                    string condition = $"target.{column} = source.{column} ";

                    whereConditions.Append(condition);
                }
            }

            return whereConditions.ToString();
        }


        /// <summary>
        /// Walks all model rows in the scope in batches of 50 and writes one line per tracked
        /// attribute whose value is new or has changed. New attributes go to the "sum" file, and
        /// changed ones go to the other file while their stored summary rows are queued for a bulk
        /// update. The files and the queue are flushed to the database when the running count
        /// passes the threshold, and once more at the end.
        /// </summary>
        private static void UpdateAttributesHistorySummary(Type persistentModelType,
            string snapshotTableName, string scopeName, int scopeId, string auditDataModule, bool isInitialSync)
        {
            try
            {
                Log.PuruleInfo(
                    $@"Updating the patch for the {snapshotTableName}....");

                string persistentModel = persistentModelType.FullName;
                

                // Limit on written attribute lines before the files are loaded and cleared. The
                // check runs after each whole object, so one flush can go somewhat past this
                // number.
                int maxDataStoreInFile = 300000;
                // One UTC timestamp, taken once, is stamped on every line written in this run.
                string currentTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                // Every field, and every part of a composite key, is joined with this single
                // non-printing character. Model keys and stored summary keys are built the same
                // way, so they can be compared as plain strings.
                var controlC = (char) 7;
                var insertSeperator = controlC.ToString();

                List<PropertyDescriptor> trackedProps = new List<PropertyDescriptor>();

                long dataCount = 0;

                var scopeIdCriteria = Restrictions.Eq(scopeName, scopeId);
                var descriptor = TypeDescriptor.GetProperties(persistentModelType);
                List<string> trackAttributes =
                    SnapshotConfig.GetTrackedAttributes(auditDataModule, persistentModel);
                trackAttributes.ForEach(attr => trackedProps.Add(descriptor[attr]));

                Type attributeSummaryType = ReportConfigCache.GetPersistentModelType(snapshotTableName,
                    true);

                Type snapshotAttributeSummaryType = SnapshotConfig.GetSnapshotType(snapshotTableName,
                    SnapshotTable.AttributeSummary, true);

                // Both maps come from the summary's primary key list in the same order. The patch
                // map includes the attribute-name key and the model map leaves it out. A model key
                // plus separator plus property name therefore equals a stored summary key.
                // Example: id 42 and property "status" give "42<sep>status".
                Dictionary<string, PropertyDescriptor> primaryKeysDescRef =
                    new Dictionary<string, PropertyDescriptor>();

                Dictionary<string, PropertyDescriptor> primaryKeysAttributePatch =
                    new Dictionary<string, PropertyDescriptor>();

                var patchProperties =
                    PropertyDescriptorCollectionCache.Get(snapshotAttributeSummaryType);

                foreach (Attributes attributes in AttributesCache.GetPrimaryKeyAttributeList(snapshotAttributeSummaryType
                             .FullName))
                {
                    primaryKeysAttributePatch[attributes.attributeName] =
                        patchProperties[attributes.attributeName];

                    if (attributes.attributeName != SnapshotConfig.ATTRIBUTE_NAME)
                        primaryKeysDescRef[attributes.attributeName] = descriptor[attributes.attributeName];
                }

                // Both files sit in the generated folder and are named by model type and scope.
                // The file without "sum" is loaded into the attribute history table, and the "sum"
                // file into the attribute summary table.
                string insertPatchFilePath = AutomatedDataCollection.Constants.ADC_GeneratedFolderPath + "\\" +
                                             persistentModelType.Name + "-" + scopeId + ".csv";

                string updatePatchFilePath = AutomatedDataCollection.Constants.ADC_GeneratedFolderPath + "\\" +
                                             persistentModelType.Name + "-" + scopeId + "sum.csv";

                // Three separators close the typed-value group, leaving two empty fields before
                // the next value.
                var insertDelimiter = insertSeperator + insertSeperator + insertSeperator;

                PropertyInfo attributeValueProp =
                    snapshotAttributeSummaryType.GetProperty(SnapshotConfig.ATTRIBUTE_VALUE);
                PropertyInfo previousValueProp =
                    snapshotAttributeSummaryType.GetProperty(SnapshotConfig.PREVIOUS_VALUE);
                PropertyInfo versionIdProp =
                    snapshotAttributeSummaryType.GetProperty(SnapshotConfig.VERSION_ID);
                PropertyInfo snapshotTimeProp =
                    snapshotAttributeSummaryType.GetProperty(SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME);

                var batchSize = 50;
                List<dynamic> objectUpdateBatch = new List<dynamic>();

                // Rows are streamed by scope criteria, and each group of 50 is materialised so the
                // same rows feed both the summary lookup and the line building.
                foreach (var batch in DBService.FetchDatabaseItemsForType(persistentModelType, scopeIdCriteria)
                             .Batch(batchSize))
                {
                    List<dynamic> contextObjects = batch.ToList();

                    // Maps each stored summary key to its version and row, for the current batch
                    // only.
                    var objectSnaps = new Dictionary<string, KeyValuePair<int, dynamic>>();

                    try
                    {
                        /*fetching existing records */

                        if (!isInitialSync)
                        {
                            // The lookup is limited to the batch's primary key values and to
                            // tracked attribute names. On an initial sync nothing is fetched, so
                            // every attribute is written as new with version 1.
                            var criteriaSets = ChangeTrackMetaInfo.GetCriteria(
                                AttributesCache.GetPrimaryKeyAttributeList(persistentModel), contextObjects);

                            criteriaSets[SnapshotConfig.ATTRIBUTE_NAME] =
                                new HashSet<dynamic>(
                                    trackAttributes); //attribute to limit database fetch query to small part of specified entries

                            var existingItemCriteria = ChangeTrackPuRule.GenerateRawSqlQuery(criteriaSets);

                            foreach (var objectSnap in DBService.FetchDatabaseItemsForType(snapshotAttributeSummaryType, existingItemCriteria))
                            {
                                var itemKey =
                                    GetIdentifiersValue(primaryKeysAttributePatch, objectSnap, insertSeperator);

                                var itemVersionId = Convert.ToInt32(versionIdProp.GetValue(objectSnap));

                                objectSnaps[itemKey] =
                                    new KeyValuePair<int, dynamic>(itemVersionId, objectSnap);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        // Without the stored rows the group would go in again as version 1; the next sync takes it.
                        continue;
                    }

                    foreach (dynamic contextObject in contextObjects)
                    {
                        var insertPatchContent = new List<string>();

                        var updatePatchContent = new List<string>();

                        // Built from the model's key values in the same order and format as the
                        // stored summary keys.
                        var key = GetIdentifiersValue(primaryKeysDescRef, contextObject, insertSeperator);

                        foreach (PropertyDescriptor prop in trackedProps)
                        {
                            var previousObjectTime = DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss");

                            string propertyKey = key + insertSeperator + prop.Name;
                            var value = prop.GetValue(contextObject);

                            int versionId = 1;
                            bool isCreateRange = true;
                            var attributeValue = ParseValue(prop, value);
                            string previousValue = null;

                            // For a stored attribute with an equal value, nothing is written or
                            // counted. For a different value, the stored row gets the old value as
                            // previous, the new value and version plus one, and is queued.
                            // Example: stored version 3 "A" and current "B" give version 4 with
                            // previous "A".
                            if (objectSnaps.ContainsKey(propertyKey))
                            {
                                previousValue = attributeValueProp?.GetValue(objectSnaps[propertyKey].Value)
                                    ?.ToString();

                                if (previousValue == attributeValue)
                                    continue;

                                isCreateRange = false;
                                versionId = objectSnaps[propertyKey].Key + 1;

                                previousValueProp?.SetValue(objectSnaps[propertyKey].Value, previousValue);
                                attributeValueProp?.SetValue(objectSnaps[propertyKey].Value, attributeValue);
                                versionIdProp?.SetValue(objectSnaps[propertyKey].Value, versionId);

                                objectUpdateBatch.Add(objectSnaps[propertyKey].Value);

                                // The stored snapshot time is reformatted, and the minimum date
                                // string is used when there is none.
                                previousObjectTime = DateTime
                                    .Parse(snapshotTimeProp?.GetValue(objectSnaps[propertyKey].Value)?.ToString() ??
                                           previousObjectTime)
                                    .ToString("yyyy-MM-dd HH:mm:ss");
                            }

                            Attributes attributes =
                                AttributesCache.GetAttributeInfoByName(persistentModelType.FullName, prop.Name);


                            // Line layout starts with the key parts, attribute name, version,
                            // lowercased global identifier, two empty fields, the model's full
                            // type name and the string form of the value.
                            var patch = new StringBuilder();
                            patch.Append(key);
                            patch.Append(insertSeperator + prop.Name);
                            patch.Append(insertSeperator + versionId);
                            patch.Append(insertSeperator + GetGlobalIdentifier(attributes));
                            patch.Append(insertSeperator);
                            patch.Append(insertSeperator);
                            patch.Append(insertSeperator + persistentModelType);
                            patch.Append(insertSeperator + attributeValue);


                            string propertyDatatype = prop.PropertyType.Name.ToLower();

                            var minDateTime = DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss");

                            // Type.Name is lowercased, so "Int32" matches "int32". The raw value
                            // goes into one of five typed slots (int, long, double, datetime,
                            // bool), and the other slots get 0, the minimum date or false.
                            // Nullable properties have the name "nullable`1" and fall to the
                            // default case, which fills placeholders only. Example: Int64 value 9
                            // gives 0, 9, 0, min date, False.
                            switch (propertyDatatype)
                            {
                                case "int32":
                                    patch.Append(insertSeperator + (value ?? "") + insertSeperator + 0 +
                                                 insertSeperator + 0 + insertSeperator + minDateTime +
                                                 insertSeperator + false +
                                                 insertDelimiter);
                                    break;
                                case "int64":
                                    patch.Append(insertSeperator + 0 + insertSeperator + (value ?? "") +
                                                 insertSeperator + 0 + insertSeperator + minDateTime +
                                                 insertSeperator + false + insertDelimiter);
                                    break;
                                case "double":
                                    patch.Append(insertSeperator + 0 + insertSeperator + 0 + insertSeperator +
                                                 (value ?? "") + insertSeperator + minDateTime +
                                                 insertSeperator + false + insertDelimiter);
                                    break;
                                // DateTime values use the same format as the other timestamps. A
                                // null value leaves that field empty.
                                case "datetime":
                                    if (value is DateTime)
                                        value = ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss");

                                    patch.Append(
                                        insertSeperator + 0 + insertSeperator + 0 + insertSeperator + 0 +
                                        insertSeperator + (value != null ? value.ToString() : null) +
                                        insertSeperator + false +
                                        insertDelimiter);
                                    break;
                                case "boolean":
                                    patch.Append(insertSeperator + 0 + insertSeperator + 0 + insertSeperator + 0 +
                                                 insertSeperator + minDateTime
                                                 + insertSeperator + (value != null ? value.ToString() : value) +
                                                 insertDelimiter);
                                    break;
                                default:
                                    patch.Append(
                                        insertSeperator + 0 + insertSeperator + 0 + insertSeperator + 0 +
                                        insertSeperator + minDateTime +
                                        insertSeperator + false +
                                        insertDelimiter);
                                    break;
                            }

                            // Trailing fields are the current time, the previous value (empty for
                            // new attributes), the previous time, an empty field, false, the
                            // current time, 0, 0 and false.
                            patch.Append(insertSeperator + currentTime + insertSeperator);

                            if (previousValue != null)
                                patch.Append(previousValue);

                            patch.Append(
                                insertSeperator + previousObjectTime + insertSeperator + insertSeperator + false +
                                insertSeperator + currentTime + insertSeperator + 0 +
                                insertSeperator + 0 + insertSeperator + false);

                            // Only changed attributes have a version above 1, so only they are
                            // written to the history file. A line with version 1 is never added to
                            // it.
                            if (versionId > 1)
                            {
                                string updateUpPatch = patch.ToString(); //copy not taking reference
                                insertPatchContent.Add(updateUpPatch);
                            }

                            // The count covers every changed or new attribute line and keeps
                            // running across batches until a flush resets it.
                            dataCount++;

                            // Changed attributes stop here. New ones get one more field repeating
                            // the value and go to the "sum" file.
                            if (!isCreateRange)
                                continue;

                            patch.Append(insertSeperator);

                            patch.Append(attributeValue);

                            updatePatchContent.Add(patch.ToString());
                        }

                        // Both files are written after each object, even when its lists are empty.
                        FileUtil.WriteBulkText(insertPatchFilePath, insertPatchContent, true);

                        FileUtil.WriteBulkText(updatePatchFilePath, updatePatchContent, true);

                        // Below the threshold the loop continues and lines keep collecting in the
                        // files.
                        if (dataCount <= maxDataStoreInFile) continue;

                        /*first update second insert*/
                        if (objectUpdateBatch.Count != 0)
                        {
                            DBService.BulkInsertOrUpdate(objectUpdateBatch.ToList(), true, true);

                            objectUpdateBatch = new List<dynamic>();
                        }

                        DBService.BulkStreamWriter(insertPatchFilePath, snapshotTableName,
                            attributeSummaryType);

                        DBService.BulkStreamWriter(updatePatchFilePath, snapshotAttributeSummaryType.Name,
                            snapshotAttributeSummaryType);

                        FileUtil.DeleteFile(insertPatchFilePath);

                        FileUtil.DeleteFile(updatePatchFilePath);

                        dataCount = 0;
                    }
                }

                // Loads whatever was written since the last flush. In this final step the files
                // are loaded before the queued summary updates are applied, and then both files
                // are removed.
                if (dataCount > 0)
                {
                    if (attributeSummaryType != null)
                        DBService.BulkStreamWriter(insertPatchFilePath, snapshotTableName,
                            attributeSummaryType);

                    if (snapshotAttributeSummaryType != null)
                        DBService.BulkStreamWriter(updatePatchFilePath, snapshotAttributeSummaryType.Name,
                            snapshotAttributeSummaryType);

                    if (objectUpdateBatch.Count != 0)
                    {
                        DBService.BulkInsertOrUpdate(objectUpdateBatch.ToList(), true, true);
                    }

                    FileUtil.DeleteFile(insertPatchFilePath);

                    FileUtil.DeleteFile(updatePatchFilePath);
                }

                Log.PuruleInfo($@"Updated the patch for the {snapshotTableName}");
            }
            catch (Exception e)
            {
                // An exception anywhere in the pass ends it for this model. Files already loaded
                // stay loaded, and lines not yet flushed remain in the files.
                Log.PuruleInfo($@"Problem in update patch for the {snapshotTableName}");

                Log.Exception(e);
            }
        }

        /// <summary>
        /// Converts a property value into the text stored as the attribute value, or returns null
        /// for a null value. BitArray values and BitArrayX subclasses, through their reflected
        /// bitArray property, become bit strings. Strings, DateTimes and bools use ToString, but
        /// are JSON-encoded when they contain a line break so each file line stays one record.
        /// Every other type is JSON-encoded. Example: an int 5 gives "5".
        /// </summary>
        public static string? ParseValue(PropertyDescriptor property, object attributeValue)
        {
            string? attributeValueStr = null;

            if (attributeValue?.GetType() == typeof(BitArray))
            {
                attributeValueStr = ((BitArray) attributeValue).ToBitString();
            }
            else if (property.PropertyType.BaseType == typeof(BitArrayX) && attributeValue != null)
            {
                var baseType = typeof(BitArrayX);

                object rawValue =
                    baseType.GetProperty("bitArray")
                        .GetValue(attributeValue);

                if (rawValue != null) attributeValueStr = ((BitArray) rawValue).ToBitString();
            }
            else if (attributeValue != null)
            {
                if (property.PropertyType == typeof(string) || property.PropertyType == typeof(DateTime) ||
                    property.PropertyType == typeof(bool))
                {
                    attributeValueStr = attributeValue.ToString();

                    if (attributeValueStr.Contains('\r') || attributeValueStr.Contains('\n'))
                        attributeValueStr = attributeValueStr.ToJsonString(false);
                }
                else
                    attributeValueStr = attributeValue.ToJsonString(false);
            }

            return attributeValueStr;
        }

        /// <summary>
        /// Prefers the management identifier, otherwise the first global identifier, and lowercases
        /// the result. It gives null when neither is set.
        /// </summary>
        public static string? GetGlobalIdentifier(Attributes attributes)
        {
            return (attributes.managementGlobalIdentifier ?? attributes.globalIdentifier?.FirstOrDefault())
                ?.ToLower();
        }

        /// <summary>
        /// Joins the key values in dictionary order with the separator. DateTime values are
        /// reformatted so keys from model rows and from stored rows compare equal. Example: 42 and
        /// 7 give "42&lt;sep&gt;7". If a value cannot be read, the error is logged and whatever was
        /// joined so far is returned.
        /// </summary>
        public static string GetIdentifiersValue(Dictionary<string, PropertyDescriptor> primaryKeysRef,
            object databaseTableExistingRow, string separator)
        {
            string idValue = "";
            try
            {
                foreach (KeyValuePair<string, PropertyDescriptor> property in primaryKeysRef)
                {
                    if (idValue != "") idValue += separator;

                    object value = property.Value.GetValue(databaseTableExistingRow);

                    if (property.Value.PropertyType == typeof(DateTime))
                    {
                        value = DateTime.Parse(value.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    idValue += value;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return idValue;
        }
    }
}

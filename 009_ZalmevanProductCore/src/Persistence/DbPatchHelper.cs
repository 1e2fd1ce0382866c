/*
 * Schema patching helpers for a PostgreSQL database reached through NHibernate: they change column
 * types, back-fill column values, rebuild primary keys, rename tables, columns and indexes, drop
 * columns and constraints, and turn serialized .NET blob columns into json/jsonb columns. Most
 * methods resolve the table from the entity type's NHibernate mapping, build raw SQL text and run
 * it in a session of their own from DBService.GetSession. The blob conversion is the only
 * multi-step path: ConvertLegacyBlobColumnToJson or BackfillJsonPropertyFromLegacyBlob first
 * checks column types with GetColumnDataType, then hands off to CopyLegacyBlobColumnToJson. That
 * method walks the table by ctid in batches and writes each batch through CreateBatchJsonUpdate in
 * one transaction. The helpers share no state other than the static NullCharEscape regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalmevan.Common.Extensions;
using Microsoft.VisualBasic;
using NHibernate;
using NHibernate.Metadata;
using NHibernate.Persister.Entity;
using Npgsql;
using Zalmevan.Common.Utils;
using NHibernate.Cache;


namespace Zalmevan.ProductCore.Persistence
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Stateless static helpers; each public method opens and disposes its own session, so calls do
    /// not share a transaction and each statement stands on its own.
    /// </summary>
    public class DbPatchHelper
    {
        /// <summary>
        /// Wraps the single column in a one-entry dictionary so both overloads build the same
        /// single ALTER TABLE statement.
        /// </summary>
        public static string UpdateColumnType(Type entityType, string propertyName, string typeToChange, bool useCasting = false)
        {
           return UpdateColumnType(entityType,new Dictionary<string, string>() { {propertyName,typeToChange} }, useCasting);
        }


        // potentialy dangerous: always wipes out an existing data in a database
        public static string UpdateColumnType(Type entityType, Dictionary<string, string> columnNameAndType, bool useCasting = false)
        {
            
            // Failures are logged and their message is returned, so callers see either "OK",
            // "Unable to get tableName" or an exception message, never a thrown exception.
            try
            {
                using (var session = DBService.GetSession(checkCache:false))
                {
                     // The "as" cast yields null when the type is unmapped or its persister is not
                     // an AbstractEntityPersister, which leads to the "Unable to get tableName"
                     // branch.
                     var entityMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) as AbstractEntityPersister;
                    // The null-conditional keeps this line from throwing before the null check;
                    // the text is only used once metadata is known.
                    string sql = $"alter table {entityMetadata?.TableName}";

                    if (entityMetadata != null)
                    {
                        // Counter used only to tell the last entry apart, so it ends the statement
                        // with ";" instead of ",".
                        int i = 0;
                        foreach (var key in columnNameAndType.Keys)
                        {

                            // The dictionary keys are property names, and
                            // CamelCaseToUnderscroreCase turns each into its column name; the
                            // dictionary values are put in verbatim as SQL types.
                            var columnName = key.CamelCaseToUnderscroreCase();
                            sql += $" alter column {columnName} type {columnNameAndType[key]}";
                            // With casting, each clause gets a USING cast so PostgreSQL converts
                            // existing values instead of rejecting types it cannot convert
                            // implicitly. Example: keys A and B, both "text", give "alter table T
                            // alter column a' type text using cast(a' as text), alter column b'
                            // type text using cast(b' as text);", where a' and b' are the
                            // converted names.
                            if(useCasting) sql += $" using cast({columnName} as {columnNameAndType[key]})";
                            i++;
                            if (i == columnNameAndType.Count)
                            {
                                sql += ";";
                            }
                            else
                            {
                                sql += ",";
                            }
                           
                        }

                        Log.Info("Going to run query:" + sql);

                        // All column changes go out as one ALTER TABLE with comma-separated
                        // subcommands, which PostgreSQL applies together or not at all.
                        var response = session.CreateSQLQuery(sql)
                            .ExecuteUpdate();
                        Log.Info($"SQL Response: {response}. For Query {sql}");
                        return "OK";
                    }
                    else
                    {
                        return "Unable to get tableName";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return e.Message;
            }
        }



        public static string UpdateDefaultValueForColumn(Type entityType, string propertyName, object value, bool setInfiniteTimeout = false, bool throwException = false, string conditionInString = null)
        {

            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // Table name comes from the mapping; the column name is derived from the
                    // property name, not from the mapping.
                    var entityMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) as AbstractEntityPersister;
                    var columnName = propertyName.CamelCaseToUnderscroreCase();


                    if (entityMetadata != null)
                    {
                    
                        // conditionInString is appended verbatim after the assignment, e.g. "where
                        // x is null". When it is null the interpolation adds nothing and every row
                        // of the table is updated. The value itself is sent as the :defaultValue
                        // parameter.
                        string sql = $"update {entityMetadata.TableName} set {columnName} = :defaultValue {conditionInString}";
                        Log.Info($"sql:{sql} value:{value}");

                        var query = session.CreateSQLQuery(sql)
                            .SetParameter("defaultValue", value);

                        if (setInfiniteTimeout)
                        {
                            // A timeout of 0 is passed to the command, which ADO.NET providers
                            // treat as no limit; this is meant for large tables.
                            query = query.SetTimeout(0);
                        }

                        var response = query.ExecuteUpdate();


                        Log.Info("response:" + response);


                        return "OK";
                    }
                    else
                    {
                        return "Unable to get tableName";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                // With throwException the original exception is rethrown after logging. Otherwise
                // the caller only gets its message back, like the other helpers.
                if (throwException) throw;
                return e.Message;

            }
        }



        public static string UpdateDefaultValues(Type entityType, Dictionary<string, object> columnsToUpdate)
        {

            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    var entityMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) as AbstractEntityPersister;

                    if (entityMetadata != null)
                    {
                        // Each key becomes both a column (converted name) and a parameter
                        // (original key). Example: keys isActive and rank give "isActive' =
                        // :isActive, rank' = :rank", where the primed names are the converted
                        // column names.
                        string parms = string.Join(", ", columnsToUpdate.Keys.Select(c => c.CamelCaseToUnderscroreCase() + " = :" + c));
                        string sql = "UPDATE " + entityMetadata.TableName + " SET " + parms;
                        var query = session.CreateSQLQuery(sql);

                        // Binds each value under its original key, matching the placeholders built
                        // above.
                        foreach (var (key, value) in columnsToUpdate)
                        {
                            query.SetParameter(key, value);
                        }

                        Log.Info("sql:" + sql);


                        // The statement has no WHERE clause, so every row in the table receives
                        // these values.
                        var response = query.ExecuteUpdate();


                        Log.Info("response:" + response);

                        return "OK";
                    }
                    else
                    {
                        return "Unable to get tableName";
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return e.Message;

            }
        }



        public static List<string> GetPrimaryKeyColumns(String tableName, bool ordered= false)
        {
  
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // The ordered form unnests indkey WITH ORDINALITY and sorts by position, so a
                    // key declared (b, a) comes back as [b, a]. The plain form matches attnum
                    // against ANY(indkey), which carries no ordering.
                    string sql = ordered ? "SELECT a.attname FROM pg_index i "
                                           + "JOIN unnest(i.indkey) WITH ORDINALITY AS k(attnum, ord) ON true "
                                           + "JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = k.attnum "
                                           + "WHERE i.indrelid = CAST(:tableName AS regclass) AND i.indisprimary ORDER BY k.ord;"
                    : "SELECT a.attname FROM pg_index i "
                      + "JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey) "
                      + "WHERE i.indrelid = CAST(:tableName AS regclass) AND i.indisprimary;";
                    // CAST to regclass resolves the name through the search path; an unknown table
                    // raises an error, which ends in the null return below.
                    return session.CreateSQLQuery(sql)
                        .SetParameter("tableName", tableName)
                        .List<string>().ToList();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tableName, ordered));
            }

            // Null means the lookup failed. A table without a primary key yields an empty list
            // instead.
            return null;
        }
        
        
        
        // can be destinctive for other views that was created from this table: see Function implementation
        public static bool UpdatePrimaryKey(string tableName, List<string> columnNames, bool setInfiniteTimeout = false)
        {
            Log.Enabled("Altering Primary Key for the table '"+tableName+ "' with '"+string.Join(",", columnNames));
           
            using (var session = DBService.GetSession(checkCache: false))
            {
             
                // The drop has its own try block, so a failed drop is only logged and the add
                // below is still attempted.
                try
                {
                    // The constraint name is assumed to be "<table>_pkey", the same convention
                    // RenameTable keeps in step; IF EXISTS makes a missing key a no-op.
                    var sql = $"ALTER TABLE {tableName} DROP CONSTRAINT  IF EXISTS {tableName}_pkey;";
                    var query = session.CreateSQLQuery(sql);
                    if (setInfiniteTimeout)
                    {
                        query.SetTimeout(0);
                    }
                    var result = query.ExecuteUpdate();
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Dropping primary key contraint error.");
                }
                // The method's result is whatever ExceptionUtil.Try returns for this lambda; the
                // lambda returns true once the ADD CONSTRAINT has run.
                return ExceptionUtil.Try(() =>
                {
                    // Key columns are used in list order. Example: table "orders" with ["a","b"]
                    // gives "ALTER TABLE orders ADD CONSTRAINT orders_pkey PRIMARY KEY(a,b);".
                    var sql =
                        $"ALTER TABLE {tableName} ADD CONSTRAINT {tableName}_pkey PRIMARY KEY({string.Join(",", columnNames)});";

                    var query = session.CreateSQLQuery(sql);

                    if (setInfiniteTimeout)
                    {
                        query.SetTimeout(0);
                    }
                    
                    var result = query.ExecuteUpdate();

                    Log.Info($" Adding it for dropped primary key {sql}: {result}");
                    return true;
                });
            
            }
        }


        public static bool RenameTable(string oldName, string newName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // Names are put in verbatim, with no case conversion.
                    session.CreateSQLQuery("alter table " + oldName + " rename to " + newName)
                        .ExecuteUpdate();

                    // The primary key constraint is renamed to match the new table name so later
                    // calls to UpdatePrimaryKey find "<newName>_pkey". If either statement throws,
                    // the method returns false.
                    session.CreateSQLQuery($"ALTER TABLE {newName} RENAME CONSTRAINT {oldName}_pkey TO {newName}_pkey;")
                        .ExecuteUpdate();
                    
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(oldName, newName));
                return false;
            }
        }
        
        
        public static bool RenameColumnName(Type entityType, string oldName, string newName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // If the type is unmapped, entityMetadata is null and reading TableName
                    // throws; the catch turns that into false.
                    var entityMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) as AbstractEntityPersister;
                    string tableName = entityMetadata.TableName;
                    // oldName and newName are used as given, unlike the other helpers that convert
                    // property names.
                    var response = session.CreateSQLQuery("alter table " + tableName + " rename column " + oldName + " to " + newName)
                        .ExecuteUpdate();
                    Log.Info($"response:{response}");

                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(oldName, newName));
                return false;
            }
        }
        
        public static bool DropColumn(Type entityType, string columnName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    var entityMetadata = PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) as AbstractEntityPersister;
                    string tableName = entityMetadata.TableName;
                    // columnName is used verbatim, and "if exists" makes dropping an absent column
                    // succeed and return true.
                    var response = session.CreateSQLQuery("alter table " + tableName + " drop column if exists " + columnName)
                        .ExecuteUpdate();
                    Log.Info($"response:{response}");
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(columnName));
                return false;
            }
        }
        
        
        public static bool CheckColumnExists(string tableName, string columnName)
        {

            try
            {
                Log.Info($"Checking Column Existence in table '{tableName}' and column {columnName}...");

                using (var session = DBService.GetSession(checkCache: false))
                {
             
                    // Only table and column name are filtered, so a same-named table in any schema
                    // visible through information_schema also counts.
                    string sql = @"select column_name from information_schema.columns where table_name = :tableName and column_name = :columnName";
                
                    var list = (List<object>)session.CreateSQLQuery(sql)
                        .SetParameter("tableName", tableName)
                        .SetParameter("columnName", columnName)
                        .List<object>();

                
                    Log.Info("Column Existence Status : " + list.ToJsonString(true));

                    // Any returned row means the column exists; errors fall through to false.
                    if (list.Count != 0)
                        return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "src:" + Log.GetMethodInfo(1) + " ");
            }

            return false;
        }

        /// <summary>
        /// Returns the information_schema.columns.data_type of any column, or null if the
        /// column does not exist.
        /// </summary>
        public static string GetColumnDataType(string tableName, string columnName)
        {
            // Exceptions are not caught here; callers such as EnsureJsonbColumnForProperty
            // propagate them or, like ConvertLegacyBlobColumnToJson, catch them.
            using (var session = DBService.GetSession(checkCache: false))
            {
                // Restricted to current_schema(); UniqueResult gives null when no row matches,
                // which callers read as "column absent".
                return session.CreateSQLQuery(
                        "select data_type from information_schema.columns where table_schema = current_schema() " +
                        "and table_name = :tableName and column_name = :columnName")
                    .SetParameter("tableName", tableName)
                    .SetParameter("columnName", columnName)
                    .UniqueResult<string>();
            }
        }

        /// <summary>
        /// Ensures <paramref name="jsonPropertyName"/> of <paramref name="entityType"/> can be
        /// persisted using the 'jsonb' user type: returns false if its column already has a
        /// different data type, and creates the column if it does not exist yet.
        /// </summary>
        public static bool EnsureJsonbColumnForProperty(Type entityType, string jsonPropertyName)
        {
            var entityMetadata =
                PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType)
                    as AbstractEntityPersister;

            if (entityMetadata == null)
            {
                Log.Error($"{nameof(EnsureJsonbColumnForProperty)}: Unable to get mapping for {entityType.Name}");
                return false;
            }

            var tableName = entityMetadata.TableName;
            // The column name is taken from the mapping itself, so it matches what NHibernate will
            // write, whatever naming conversion applies.
            var columnName = entityMetadata.GetPropertyColumnNames(jsonPropertyName).FirstOrDefault();
            if (string.IsNullOrEmpty(columnName))
            {
                Log.Error($"{nameof(EnsureJsonbColumnForProperty)}: {entityType.Name}.{jsonPropertyName} is not mapped to a column");
                return false;
            }

            var columnDataType = GetColumnDataType(tableName, columnName);

            // Absent column: it is created as jsonb and treated as success. "if not exists" keeps
            // the add from failing if the column appears in the meantime.
            if (columnDataType == null)
            {
                var sql = $"alter table {tableName} add column if not exists {columnName} jsonb";
                Log.Info("Going to run query:" + sql);
                using (var session = DBService.GetSession(checkCache: false))
                {
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }

                return true;
            }

            // An existing column passes only if its reported type is exactly "jsonb"; a plain json
            // column is rejected.
            if (columnDataType != "jsonb")
            {
                Log.Error($"{nameof(EnsureJsonbColumnForProperty)}: {tableName}.{columnName} has data type '{columnDataType}', expected jsonb");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the values of a blob-mapped legacy property into a jsonb-mapped property on
        /// the same row, for rows where the jsonb property has not been filled yet.
        /// </summary>
        public static bool BackfillJsonPropertyFromLegacyBlob(Type entityType, string jsonPropertyName, string legacyPropertyName, int batchSize = 500, string[] otherJsonPropertyNames = null)
        {
            var logContext = $"{nameof(BackfillJsonPropertyFromLegacyBlob)}: {entityType.Name}.{legacyPropertyName} -> {jsonPropertyName}";

            try
            {
                // The target property is checked first, then any other json properties of the
                // entity; the first one that cannot be made jsonb stops the back-fill before any
                // data is copied.
                foreach (var jsonName in new[] { jsonPropertyName }.Concat(otherJsonPropertyNames ?? Array.Empty<string>()))
                {
                    if (!EnsureJsonbColumnForProperty(entityType, jsonName))
                        return false;
                }

                var entityMetadata =
                    PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType)
                        as AbstractEntityPersister;
                var tableName = entityMetadata.TableName;
                // EnsureJsonbColumnForProperty has already confirmed the json property maps to a
                // column; the legacy property's lookup is not checked, and a failure there lands
                // in the catch below.
                var jsonColumn = entityMetadata.GetPropertyColumnNames(jsonPropertyName).First();
                var legacyColumn = entityMetadata.GetPropertyColumnNames(legacyPropertyName).First();

                CopyLegacyBlobColumnToJson(tableName, legacyColumn, jsonColumn, "jsonb", batchSize, logContext);
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, logContext);
                return false;
            }
        }

        /// <summary>
        /// Converts a serialized .NET blob (bytea) column into a JSON column:
        /// 1) the bytea column is renamed to <c>&lt;column&gt;_old</c>;
        /// 2) a new json/jsonb column named <paramref name="columnName"/> is added;
        /// 3) the legacy blob is deserialized into the JSON column in batches, addressed by
        ///    ctid so the statement works even when the table has no primary key.
        /// The <c>_old</c> column is kept and can be dropped with <see cref="DropColumn(Type, string)"/>.
        /// Rows whose blob cannot be decoded on the current .NET version are skipped.
        /// </summary>
        public static bool ConvertLegacyBlobColumnToJson(string tableName, string columnName, string jsonSqlType = "json", int batchSize = 500)
        {
            // The blob lives under this name after the first step, so later runs find it here.
            var legacyColumn = columnName + "_old";
            try
            {
                // Lower-cased because information_schema stores unquoted identifiers in lower
                // case, and the lookups below compare names exactly.
                tableName = tableName.ToLower();
                if (!DBService.CheckTableExists(tableName))
                {
                    Log.Info($"{nameof(ConvertLegacyBlobColumnToJson)}: table {tableName} not found, nothing to convert");
                    return true;
                }

                // Both types are read up front and drive a small state machine, so the method can
                // be run again after a partial or complete run.
                var columnDataType = GetColumnDataType(tableName, columnName);
                var legacyDataType = GetColumnDataType(tableName, legacyColumn);

                // First run: the target name still holds the bytea blob. It is renamed to "_old",
                // and the local types are updated to match what the database now holds.
                if (columnDataType == "bytea")
                {
                    // Renaming would collide with an existing "_old" column, so the method stops
                    // instead of guessing which column holds the data.
                    if (legacyDataType != null)
                    {
                        Log.Error($"{nameof(ConvertLegacyBlobColumnToJson)}: cannot rename {tableName}.{columnName}, column {legacyColumn} already exists");
                        return false;
                    }
                    ExecuteDdl($"alter table {tableName} rename column {columnName} to {legacyColumn}");
                    legacyDataType = columnDataType;
                    columnDataType = null;
                }

                // No blob column under either name means there is nothing to convert, which counts
                // as success.
                if (legacyDataType == null)
                {
                    Log.Info($"{nameof(ConvertLegacyBlobColumnToJson)}: {tableName}.{legacyColumn} not found, nothing to convert");
                    return true;
                }
                if (legacyDataType != "bytea")
                {
                    Log.Error($"{nameof(ConvertLegacyBlobColumnToJson)}: {tableName}.{legacyColumn} has data type '{legacyDataType}', expected bytea");
                    return false;
                }

                // Second step: create the JSON column if it does not exist yet. A run that stopped
                // after the rename resumes here and creates it.
                if (columnDataType == null)
                {
                    ExecuteDdl($"alter table {tableName} add column if not exists {columnName} {jsonSqlType}");
                    columnDataType = jsonSqlType;
                }
                else if (columnDataType != "json" && columnDataType != "jsonb")
                {
                    Log.Error($"{nameof(ConvertLegacyBlobColumnToJson)}: {tableName}.{columnName} has data type '{columnDataType}', expected json");
                    return false;
                }

                // Later runs reach this with both columns present and copy only rows whose JSON
                // column is still null, so rows skipped earlier are tried again.
                CopyLegacyBlobColumnToJson(tableName, legacyColumn, columnName, columnDataType, batchSize,
                    $"{nameof(ConvertLegacyBlobColumnToJson)}: {tableName}.{legacyColumn} -> {columnName}");
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, $"{nameof(ConvertLegacyBlobColumnToJson)} {tableName}.{legacyColumn} -> {columnName}");
                return false;
            }
        }

        /// <summary>
        /// Copies the serialized .NET blob of <paramref name="legacyColumn"/> into
        /// <paramref name="jsonColumn"/> of the same row in batches. The rows are addressed
        /// by ctid (the table may have no primary key) and are walked by ctid because the
        /// JSON column becomes non-null after an update and rows must not be re-selected.
        /// Rows whose blob still cannot be decoded are logged and skipped.
        /// </summary>
        private static void CopyLegacyBlobColumnToJson(string tableName, string legacyColumn, string jsonColumn, string jsonCastType, int batchSize, string logContext)
        {
            // Shared filter: rows after the last processed ctid whose JSON is still null and whose
            // blob is not null, in ctid order, at most batchSize rows.
            var candidateRowsSql = $"from {tableName} where ctid > cast(:lastRowId as tid) and {jsonColumn} is null and {legacyColumn} is not null order by ctid limit :batchSize";
            // Selects ctids only; reading them cannot fail on decoding, so the batch membership is
            // known even when decoding fails.
            var rowIdSql = "select cast(ctid as text) " + candidateRowsSql;
            var valueSql = $"select cast(ctid as text) as row_id, {legacyColumn} as legacy_value {candidateRowsSql}";
            var singleValueSql = $"select {legacyColumn} as legacy_value from {tableName} where ctid = cast(:rowId as tid)";

            // "(0,0)" sorts below every real ctid, because tuple offsets start at 1, so the first
            // batch begins at the start of the table.
            var lastRowId = "(0,0)";
            var copied = 0;
            var skipped = 0;
            var batches = 0;

            while (true)
            {
                // Each batch gets a fresh session, so decoded objects do not pile up across
                // batches.
                using (var session = DBService.GetSession(checkCache: false))
                {
                    var rowIds = session.CreateSQLQuery(rowIdSql)
                        .SetParameter("lastRowId", lastRowId)
                        .SetParameter("batchSize", batchSize)
                        .List<string>();

                    // No candidate rows left. This also ends the loop when the previous batch
                    // filled exactly batchSize rows.
                    if (rowIds.Count == 0)
                    {
                        break;
                    }

                    IList<object[]> rows;
                    try
                    {
                        // The Serializable scalar makes NHibernate deserialize the blob while
                        // reading; this is where a decode failure throws.
                        rows = session.CreateSQLQuery(valueSql)
                            .AddScalar("row_id", NHibernateUtil.String)
                            .AddScalar("legacy_value", NHibernateUtil.Serializable)
                            .SetParameter("lastRowId", lastRowId)
                            .SetParameter("batchSize", batchSize)
                            .List<object[]>();
                    }
                    catch (Exception exception) when (IsDecodeFailure(exception))
                    {
                        // One row with a blob this .NET version cannot decode poisons the whole
                        // batch: decode the rows one by one to skip only those rows.
                        rows = new List<object[]>();
                        // Fallback uses the ctids already fetched above, one query per row, so one
                        // undecodable row costs only itself.
                        foreach (var rowId in rowIds)
                        {
                            try
                            {
                                var value = session.CreateSQLQuery(singleValueSql)
                                    .AddScalar("legacy_value", NHibernateUtil.Serializable)
                                    .SetParameter("rowId", rowId)
                                    .UniqueResult();
                                rows.Add(new object[] { rowId, value });
                            }
                            catch (Exception rowException) when (IsDecodeFailure(rowException))
                            {
                                Log.Error($"{logContext}: cannot decode {tableName}.{legacyColumn} at ctid {rowId}; skipping. Reason: {rowException.GetBaseException().Message}");
                                skipped++;
                            }
                        }
                    }

                    var values = new List<(string RowId, string Json)>();
                    foreach (var row in rows)
                    {
                        // A row whose value came back null is neither copied nor counted as
                        // skipped.
                        if (row[1] == null)
                            continue;

                        // The decoded object is re-serialized to JSON text with Newtonsoft.Json
                        // default settings.
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(row[1]);
                        if (jsonCastType == "jsonb" && NullCharEscape.IsMatch(json))
                        {
                            Log.Error($"{logContext}: {tableName}.{legacyColumn} at ctid {row[0]} contains a \\u0000 character, which jsonb cannot store; skipping");
                            skipped++;
                            continue;
                        }
                        values.Add(((string)row[0], json));
                    }

                    if (values.Count > 0)
                    {
                        // Each batch's update is committed on its own, so copied rows stay copied
                        // if a later batch fails, and a re-run passes over them because their JSON
                        // is no longer null.
                        using (var transaction = session.BeginTransaction())
                        {
                            CreateBatchJsonUpdate(session, tableName, jsonColumn, jsonCastType, values).ExecuteUpdate();
                            transaction.Commit();
                        }
                        copied += values.Count;
                    }

                    // The cursor advances past every candidate, including skipped ones. Skipped
                    // rows keep a null JSON column and would otherwise be selected again forever.
                    // Updated rows get new ctids, but the null filter keeps them out.
                    lastRowId = rowIds[rowIds.Count - 1];

                    // A short batch means the table is exhausted. Example with batchSize 500 and
                    // 1200 candidates: 500, 500, then 200 < 500 ends the loop without a fourth
                    // query.
                    if (rowIds.Count < batchSize)
                    {
                        break;
                    }
                }

                // Only full batches reach this point, because both breaks leave before it;
                // progress is logged every 20 of them.
                batches++;
                if (batches % 20 == 0)
                    Log.Info($"{logContext}: copied {copied} row(s) so far, skipped {skipped}");
            }

            if (skipped > 0)
                Log.Error($"{logContext}: {skipped} row(s) skipped");

            Log.Info($"{logContext}: copied {copied} row(s), skipped {skipped} row(s)");
        }

        private static ISQLQuery CreateBatchJsonUpdate(ISession session, string tableName, string jsonColumn, string jsonCastType, List<(string RowId, string Json)> values)
        {
            // Builds one UPDATE ... FROM (VALUES ...) joined on ctid, so a whole batch is written
            // in a single statement.
            var sql = new StringBuilder($"update {tableName} set {jsonColumn} = cast(v.value as {jsonCastType}) from (values ");
            for (var i = 0; i < values.Count; i++)
            {
                if (i > 0)
                    sql.Append(", ");
                // Two parameters per row. For two rows the list reads "(cast(:rowId0 as tid),
                // cast(:value0 as text)), (cast(:rowId1 as tid), cast(:value1 as text))", and the
                // value is cast to the target json type in the SET clause.
                sql.Append($"(cast(:rowId{i} as tid), cast(:value{i} as text))");
            }
            sql.Append($") as v(row_id, value) where {tableName}.ctid = v.row_id");

            var query = session.CreateSQLQuery(sql.ToString());
            // Binds the parameters with the same indexes as the placeholders above; values must
            // not be empty, or the VALUES list would be invalid.
            for (var i = 0; i < values.Count; i++)
            {
                query.SetParameter($"rowId{i}", values[i].RowId);
                query.SetParameter($"value{i}", values[i].Json);
            }
            return query;
        }

        private static void ExecuteDdl(string sql)
        {
            Log.Info("Going to run query:" + sql);
            // Each DDL statement runs in its own session, separate from any copy batches.
            using (var session = DBService.GetSession(checkCache: false))
            {
                session.CreateSQLQuery(sql).ExecuteUpdate();
            }
        }

        private static bool IsDecodeFailure(Exception exception)
        {
            // Walks the whole InnerException chain, because the deserialization error reaches this
            // code wrapped by NHibernate. The type is matched by simple name, so any exception
            // type named SerializationException counts.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current.GetType().Name == "SerializationException")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches a \u0000 escape in JSON text that is not itself part of an escaped
        /// backslash, i.e. preceded by an even number of backslashes.
        /// </summary>
        private static readonly Regex NullCharEscape = new Regex("(?<!\\\\)(?:\\\\\\\\)*\\\\u0000");

        public static bool CheckColumnType(string tableName, string columnName, List<string> typeNames)
        {
            try
            {
                Log.Info($"Checking Column Existence in table '{tableName}' and column {columnName}...");

                var entityMetadata =
                    PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(tableName)
                        as AbstractEntityPersister;
                
                using (var session = DBService.GetSession(checkCache: false))
                {
            
                    // Not restricted to a schema; if the name exists in several schemas,
                    // UniqueResult throws and the catch returns false.
                    string sql = @"select data_type from information_schema.columns where table_name = :tableName and column_name = :columnName";
                
                    object dataType = session.CreateSQLQuery(sql)
                        .SetParameter("tableName", tableName)
                        .SetParameter("columnName", columnName)
                        .UniqueResult();

                
                    Log.Info("Column Existence Status : " + dataType.ToJsonString(true));

                    // Exact, case-sensitive match against the reported data_type. A missing column
                    // gives null, which equals no name, so the result is false.
                    foreach (var type in typeNames)
                    {
                        if ((string) dataType == type) return true;
                    }



                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "src:" + Log.GetMethodInfo(1) + " ");
            }

            return false;
        }
        
        public static bool RenameIndex(string oldName, string newName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // No existence check: a missing index or a taken name throws, and the method
                    // returns false.
                    session.CreateSQLQuery("alter index " + oldName + " rename to " + newName)
                        .ExecuteUpdate();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(oldName, newName));
                return false;
            }
        }

        /// <summary>
        /// Renames an index only if the old one exists and the new name is free on the table.
        /// </summary>
        public static bool RenameIndex(string tableName, string oldName, string newName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // Names are compared case-insensitively against pg_indexes, across all schemas
                    // that have a table with this name.
                    var existing = new HashSet<string>(session.CreateSQLQuery("SELECT indexname FROM pg_indexes WHERE tablename = :tableName").SetParameter("tableName", tableName).List<string>(), StringComparer.OrdinalIgnoreCase);

                    // Both skip cases return true, so callers treat an already-renamed index as
                    // success and can run this again.
                    if (!existing.Contains(oldName))
                    {
                        Log.Info($"RenameIndex: '{oldName}' not found on '{tableName}' — skipped.");
                        return true;
                    }
                    if (existing.Contains(newName))
                    {
                        Log.Info($"RenameIndex: target '{newName}' already exists on '{tableName}' — skipped.");
                        return true;
                    }

                    session.CreateSQLQuery("ALTER INDEX " + oldName + " RENAME TO " + newName).ExecuteUpdate();
                    Log.Info($"RenameIndex: '{oldName}' renamed to new '{newName}' on '{tableName}'.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error($"RenameIndex failed: '{oldName}' to '{newName}' on '{tableName}': {e.Message}");
                Log.Exception(e);
                return false;
            }
        }

        public static bool DropConstraint(string tableName, string constraintName)
        {
            try
            {
                using (var session = DBService.GetSession(checkCache: false))
                {
                    // No IF EXISTS, so dropping an absent constraint throws and the method returns
                    // false.
                    session.CreateSQLQuery("ALTER TABLE " + tableName + " DROP CONSTRAINT " + constraintName)
                        .ExecuteUpdate();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool VarChar255ToText(Type classType)
        {
            try
            {
                ISessionFactory sessionFactory = DBService.GetSession(checkCache: false).SessionFactory;
                // Collects the mapped classes that are classType itself or derive from it, so a
                // hierarchy's tables are all handled.
                List<Type> types = sessionFactory.GetAllClassMetadata()
                    .Select(x => x.Key)
                    .Select(entityName => sessionFactory.GetClassMetadata(entityName) as AbstractEntityPersister)
                    .Select(x => x.MappedClass)
                    .Where(x => x.IsSubclassOf(classType) || x.Equals(classType)).ToList();

                // The column changes run inside the callback given to
                // DBService.RebuildViewsOnTable together with the affected types.
                DBService.RebuildViewsOnTable(types, () =>
                {
                    foreach (var type in types)
                    {
                        string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(type).ToLower();
                        Dictionary<string, string> typesToChange = new Dictionary<string, string>();
                        // Every column selected by the "character_maximum_length = 255" condition
                        // is set to become "text".
                        foreach (var column in DBService.GetColumnsMatchingCondition(tableName, "character_maximum_length = 255"))
                        {
                            typesToChange[column] = "text";
                        }

                        if (typesToChange.Count > 0)
                        {
                            // One ALTER TABLE per table. UpdateColumnType reports errors through
                            // its returned string instead of throwing, so one failing table does
                            // not stop the loop, and this method still returns true.
                            UpdateColumnType(type, typesToChange);
                        }
                    }
                });

                return true;

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}

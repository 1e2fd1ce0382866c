using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Persistence.DBService;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public static class DbSafeExecutor
    {

        /// <summary>
        /// Runs the action; if it throws and the error can be cleaned up, it runs the action
        /// exactly once more, and a second failure propagates to the caller.
        /// </summary>
        public static bool ExecuteIndexCreationWithRetry(string indexName, Func<bool> action)
        {
            try
            {
                // to Execute index creation
                return action();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                // Handles duplicate key and FK violations during index creation.
                if (TryHandleIndexCreationException(ex, indexName))
                {
                    // Retry once after cleanup
                    return action();
                }
            }

            // Reached only when the first attempt threw and no cleanup applied.
            return false;
        }

        /// <summary>
        /// Returns true only when a cleanup step for the PostgreSQL error ran and reported success,
        /// meaning a retry is worthwhile.
        /// </summary>
        private static bool TryHandleIndexCreationException(Exception ex, string indexName)
        {
            // only the inner exception is checked
            if (ex.InnerException is PostgresException postgresEx)
            {
                dynamic foreignKeyDef;
                List<string> uniqueCols;

                switch (postgresEx.SqlState)
                {

                    // Unique violation, like duplicate record for unique index creation
                    case "23505":
                        // Takes the column list from the bracketed part of the error detail, e.g.
                        // "Key (a, b)=(1, 2)" gives ["a", "b"].
                        uniqueCols = RegExUtil
                            .GetTextInsideBracket(postgresEx.Detail)
                            .Split(',')
                            .Select(x => x.Trim())
                            .ToList();

                        return DBService.RemoveDuplicates(postgresEx.TableName, uniqueCols);
                    // FK violation, when rows being violate foreign key from other table records
                    case "23503":
                        // The foreign key columns and tables are read from the failing SQL
                        // statement, not from the error fields.
                        foreignKeyDef = PgsqlUtil.ParseForeignKeyDef(postgresEx.BatchCommand.CommandText);


                        var tableName = foreignKeyDef.referencingTable;

                        return DBService.RemoveOrphanedRows(tableName, foreignKeyDef.referencingColumns, foreignKeyDef.referencedTable, foreignKeyDef.referencedColumns);

                    // relation already exists, when index name already exists
                    case "42P07":
                        // Only the third element of the state tuple is used, and only for the log
                        // message.
                        var stateInfo = GetIndexState(indexName);
                        Log.Warn($"Index '{indexName}' is a leftover from an interrupted build or drop ({stateInfo.Item3}) - dropping it and building it again.");
                        
                        // dropping leftover index before building again
                        return DropIndex(indexName);
                }
            }

            return false;
        }
    }
}

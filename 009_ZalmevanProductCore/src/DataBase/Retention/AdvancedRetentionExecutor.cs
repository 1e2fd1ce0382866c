/*
 * Keeps only the rows newer than a cutoff in a PostgreSQL table and in every table that references
 * it by foreign key, by copying the kept rows into a fresh table, dropping the old one and
 * renaming the copy into its place. Execute walks the foreign-key graph from the starting table,
 * making one instance per table. Each instance's constructor records that table's index names and
 * the statements that recreate its own foreign keys, before the referencing keys are dropped. The
 * copying runs inside DBService.RebuildViewsOnTable, and afterwards the recorded keys are replayed
 * whether or not the copy succeeded.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.DataBase.Retention;

public class AdvancedRetentionExecutor
{
    /// <summary>
    /// 10L * 1024^3 = 10,737,418,240 bytes; the long suffix keeps the product from overflowing int
    /// arithmetic.
    /// </summary>
    public static long thresholdSize = 10L * 1024 * 1024 * 1024; 
    public static double thresholdPercent = 30.0;

    private string tableName; // parent table
    /// <summary>
    /// False only for the starting table; a child has its copied rows filtered through a join to
    /// the starting table.
    /// </summary>
    private bool isChild;
    List<string> indexList;
    IList<string> foreignKeyDefinitions;
    /// <summary>
    /// Captures indexes and foreign keys at construction, so Execute must create the instance
    /// before dropping that table's constraints.
    /// </summary>
    private AdvancedRetentionExecutor(string tName, bool isChildTable)
    {
        tableName = tName; isChild = isChildTable;
        indexList = GetIndexes(tName);
        foreignKeyDefinitions = GetFkDefinition(tName);

    }
   
    /// <summary>
    /// Drops, by owning table and constraint name, each foreign key in any table that references
    /// tName.
    /// </summary>
    private static void DropFkDependentOnTable(string tName)
    {
        var fksql = @"SELECT c.relname,p.conname 
 FROM pg_constraint p 
   JOIN pg_class c ON p.conrelid = c.oid
WHERE p.confrelid = CAST(:tName AS regclass)
  AND contype = 'f'";
        var fkResult = DBService.GetSession().CreateSQLQuery(fksql).SetParameter("tName", tName).List<object[]>();
        foreach (var fkrow in fkResult)
        {
            DbPatchHelper.DropConstraint(fkrow[0].ToString(), fkrow[1].ToString());
        }
    }
    /// <summary>
    /// Find the foreign key definitions declared on tName table
    /// </summary>
    /// <param name="tName"></param>
    /// <returns></returns>
    private static IList<string> GetFkDefinition(string tName)
    {
        // On any query failure it logs and returns an empty list, so no keys are replayed for that
        // table.
        try
        {
            // One statement for each foreign key on the table, so every key can be restored.
            var childsql = @"SELECT 
   'ALTER TABLE '||CAST(conrelid AS regclass) ||
   ' ADD CONSTRAINT '||conname || ' '||
    pg_get_constraintdef(c.oid) AS constraint_definition
FROM pg_constraint c
JOIN pg_namespace n ON n.oid = c.connamespace 

WHERE conrelid = CAST(:tName AS regclass)
  AND contype = 'f' ";
            var childResult = DBService.GetSession().CreateSQLQuery(childsql).SetParameter("tName", tName).List<string>();

            return childResult;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return new List<string>();
        }
    }
    /// <summary>
    /// Extract index name related to table 
    /// </summary>
    /// <param name="tName"></param>
    /// <returns></returns>
    private static List<string> GetIndexes(string tName)
    {
        // pg_indexes is filtered by table name only, without a schema; a failure yields an empty
        // list, so no indexes are renamed.
        try
        {
            var sql = "SELECT  indexname FROM  pg_indexes  WHERE tablename = :tName ";
            var indexes = (List<string>)DBService.GetSession().CreateSQLQuery(sql).SetParameter("tName", tName).List<string>();
            return indexes;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return new List<string>();
        }
    }
    /// <summary>
    /// check is pg dependent table
    /// </summary>
    /// <param name="tName"></param>
    /// <returns></returns>
    static bool IsDependentTable(string tName)
    {
        // Only foreign keys set confrelid, so any returned row means another table references
        // tName.
        var chkQry = @"SELECT 
  conname
FROM 
  pg_constraint
    JOIN pg_class ON conrelid = pg_class.oid
WHERE 
   confrelid = CAST(:tName AS regclass)";
        var isdependent = DBService.GetSession().CreateSQLQuery(chkQry).SetParameter("tName", tName).List<string>();
        return !isdependent.IsNullOrEmpty();
    }
    public static IList<object[]> GetChilds(string tName)
    {
        // Same lookup as DropFkDependentOnTable, but it returns the (table, constraint) rows
        // instead of dropping them.
        var childsql = @"SELECT  c.relname,p.conname FROM  pg_constraint p  
                    JOIN pg_class c ON p.conrelid = c.oid
                    WHERE p.confrelid = CAST(:tName AS regclass)
                    AND contype ='f'";
        var dependabttables = DBService.GetSession().CreateSQLQuery(childsql).SetParameter("tName", tName).List<object[]>();
        return dependabttables;
    }

    private static bool Execute(string tName, string dateColumnName, string startFrom)
    {
        bool execution = false;
        var childs = new List<AdvancedRetentionExecutor>();
        try
        {
            // Maps each child table to the referenced columns it joined on, so a deeper table can
            // reuse them when its own parent is a child.
            var fkcache = new Dictionary<string, string[]>();// store custom property
            childs.Add(new AdvancedRetentionExecutor(tName, false));
            // insert child tables before updating parent table 
            for (var p = 0; p < childs.Count; p++)
            {
                // childs grows while it is being iterated, so children, grandchildren and so on
                // are all reached breadth-first, and the starting table stays first.
                foreach (var tuple in AdvancedRetentionExecutor.GetChilds(childs[p].tableName))
                {
                    childs.Add(new AdvancedRetentionExecutor(tuple[0].ToString(), true));
                    // The child's instance was built on the previous line, so its key definitions
                    // are already saved for the restore in finally.
                    DbPatchHelper.DropConstraint(tuple[0].ToString(), tuple[1].ToString());
                }
            }
            // Drop constraint which are dependent on that table           

            DBService.RebuildViewsOnTable(childs.Select(item => TypeUtil.GetType(Zalmevan.ProductCore.Persistence.PersistentManager.NHibernatePersistentManager.GetClassForTableName(item.tableName))).ToList(), () => 
            {
                // Creating temporary table
                foreach (var child in childs)
                {
                    string fkDefSub = "";
                    var temptable = child.tableName + "_temp";
                    // Removes a leftover copy from an earlier run so the create below cannot
                    // collide.
                    if (DBService.CheckTableExists(temptable)) DBService.DropTable(temptable);
                    // LIKE ... INCLUDING ALL copies columns, defaults and indexes but not foreign
                    // keys, and the copied indexes get generated names, hence the renaming further
                    // down.
                    string tempTblQry = $"create table {temptable} (like {child.tableName}  INCLUDING ALL)";
                  var ownupdateResult1 = DBService.GetSession().CreateSQLQuery(tempTblQry).ExecuteUpdate();
                    //store custom property
                    if (child.isChild)
                    {
                        // T2 is always the starting table, which by now already holds only the
                        // kept rows, because it is processed first.
                        string joinchild = @"join " + tName + " T2  on TRUE";
                        // The key that joins the child is the one referencing a table of this run.
                        dynamic customForeignKey = PgsqlUtil.ParseForeignKeyDef(child.foreignKeyDefinitions.First(def => childs.Any(c => def.Contains(" REFERENCES " + c.tableName + "("))));
                        fkcache.Add(customForeignKey.referencingTable, customForeignKey.referencedColumns);
                        // Example: a grandchild referencing order_items(id), where order_items
                        // earlier cached ["order_id"], has its referenced columns replaced by
                        // ["order_id"]. This is because the join target is the starting table, not
                        // order_items.
                        if (fkcache.Keys.Contains((string)customForeignKey.referencedTable))
                        {
                            customForeignKey.referencedColumns = fkcache[customForeignKey.referencedTable];
                        }
                        // Example: order_items(order_id) REFERENCES orders(id) with tName orders
                        // gives "join orders T2 on TRUE AND T1.order_id=T2.id".
                        for (int k = 0; k < customForeignKey.referencedColumns.Length; k++)
                        {
                            joinchild += string.Format(" AND T1.{0}=T2.{1}",
                                    customForeignKey.referencingColumns[k],
                                    customForeignKey.referencedColumns[k]);
                        }
                        fkDefSub = joinchild;
                    }
                    // EXPLAIN ANALYSE really runs the insert and returns plan lines as text rows.
                    // The comparison is strict, so rows dated exactly startFrom are not kept.
                    string insertQry = @$"EXPLAIN ANALYSE INSERT INTO {temptable}  
                    SELECT T1.* FROM {child.tableName} T1 {fkDefSub}  
                    WHERE {dateColumnName} > '{startFrom}' ";// Inserting only retention data into temporary table
                    var ownupdateResult = DBService.GetSession().CreateSQLQuery(insertQry).List<string>();
                    // The original table is dropped before the copy takes its name; from here on
                    // its old rows are gone.
                    DBService.DropTable(child.tableName);
                    DbPatchHelper.RenameTable(temptable, child.tableName);
                    //Rename the indexes
                    foreach (var index in child.indexList)
                    {
                        // Copied indexes carry temp-table names; primary keys swap the table name,
                        // others are rebuilt as temp name plus suffix plus "_idx" (unless the suffix
                        // already ends with it) so they can be renamed back to the captured names.
                        var indSuffix = index.Split(new[] { child.tableName }, StringSplitOptions.None).Last();
                        // Example: for table orders, "orders_pkey" becomes "orders_temp_pkey", and
                        // "orders_created_idx" gives the suffix "_created_idx", so it becomes
                        // "orders_temp_created_idx".
                        var newInd = index.Contains("pkey") ? index.Replace(child.tableName, temptable) : temptable + indSuffix + (indSuffix.EndsWith("_idx") ? "" : "_idx");
                        DbPatchHelper.RenameIndex(newInd, index);
                    }
                }
            });          
            // Reached only if every table was copied without an exception.
            execution = true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        finally
        {
            // Runs on success and on failure, replaying every saved key statement for every table,
            // including those re-added after the swap.
            ExceptionUtil.Try(() => // Rollbacking foreign key in rare case of exception else no change
            {
                foreach (var child in childs)
                {
                    foreach (var foreignKeyDefinition in child.foreignKeyDefinitions)
                    {
                        try
                        {
                            var ownupdateResult = DBService.GetSession().CreateSQLQuery(foreignKeyDefinition).ExecuteUpdate();
                        }
                        catch (Exception fkEx)
                        {
                            Log.Exception(fkEx);
                            // A failed key restore is logged and marks the run as failed, but the
                            // remaining statements are still tried.
                            execution = false;
                        }
                    }
                }
            });

        }
        return execution;
    }



}

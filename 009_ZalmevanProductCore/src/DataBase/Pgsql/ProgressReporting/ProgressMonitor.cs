/*
 * Reads the live progress of a running PostgreSQL command for one backend process into a typed
 * report object. Each concrete ProgressReport subclass supplies the SQL for one pg_stat_progress
 * view, using aliases that match its property names, and declares a static Type tag. The static
 * constructor scans the assembly once and maps each tag to its class in cache. GetProgress<T>
 * builds T's query, narrows it to one pid, and lets NHibernate fill a new T from the resulting
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Transform;

namespace Zalmevan.ProductCore.DataBase.Pgsql.ProgressReporting;



public class ProgressMonitor
{
    /// <summary>
    /// Points to the open generic GetProgress, so a class taken from cache can be bound to it with
    /// MakeGenericMethod when T is known only at run time.
    /// </summary>
    public static readonly MethodInfo GetProgressMethodInfo = typeof(ProgressMonitor)
        .GetMethod("GetProgress", BindingFlags.Public | BindingFlags.Static);
    /// <summary>
    /// Its initializer runs before the static constructor body, so RegisterCache finds the
    /// dictionary already created.
    /// </summary>
    public static Dictionary<ProgressType, Type> cache = new();
    
    /// <summary>
    /// Works from the enum member's name alone, unlike the full SQL each report class returns.
    /// </summary>
    public static string GetProgressQuery(ProgressType type) => StringUtil.CamelCaseToUnderscroreCase(type.ToString());

    static ProgressMonitor()
    {
        RegisterCache();
    }

    private static void RegisterCache()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // IsSubclassOf also admits indirect subclasses. Only this assembly is scanned, so report
        // classes defined elsewhere never enter cache.
        var types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ProgressReport)) && !t.IsAbstract);

        foreach (var type in types)
        {
            // Type is static, so it is read with a null target. Without FlattenHierarchy,
            // GetProperty sees only a Type declared on the class itself. A duplicate tag silently
            // overwrites the earlier entry, in the order GetTypes returns.
            var progressType = (ProgressType) type.GetProperty("Type")?.GetValue(null);
            cache[progressType] = type;
        }
    }

    public static T GetProgress<T>(int pid) where T: ProgressReport, new()
    {
        // An instance is needed only because GetProgressQuery is an instance method.
        var progress = new T();
        
        using var session = DBService.GetSession(false);
        // Each report's SQL ends at its FROM clause with no WHERE, so appending the filter yields
        // one valid statement. Because pid is an int, only digits and a sign enter the text.
        var query = session.CreateSQLQuery(progress.GetProgressQuery() + $" WHERE pid ={pid}");
        // AliasToBean sets T's properties by matching column aliases, which is why the SQL quotes
        // aliases such as "ProcessId" so PostgreSQL keeps their case. The views hold one row per
        // backend, so the result is null when that process is not running this kind of command.
        var result = query.SetResultTransformer(Transformers.AliasToBean<T>()).UniqueResult<T>();
        return result;
    }
}

public abstract class ProgressReport
{
    /// <summary>
    /// Report classes hide this with their own static Type. This base property has no initializer
    /// and keeps the enum's default value.
    /// </summary>
    public static ProgressType Type { get; }
    public string Query { get; set; }
    
    public int ProcessId { get; set; }
    public string DatabaseName { get; set; }
    public string State { get; set; }
    public string Phase { get; set; }

    /// <summary>
    /// The result must be a bare SELECT … FROM view whose aliases match this class's properties,
    /// because GetProgress appends a WHERE clause and maps the row by alias.
    /// </summary>
    public abstract string GetProgressQuery();
}

// https://mydbsqlguide.com/05_users_money_work/work_with_data/data_modify/check/pg_stat_progress_vacuum/
public class VacuumProgress : ProgressReport
{
    /// <summary>
    /// Registers this class in ProgressMonitor.cache. Each report class needs a distinct value.
    /// </summary>
    public static ProgressType Type { get; } = ProgressType.Vacuum;
    public string TableName { get; set; }
    public long HeapBlksTotal { get; set; }
    public long HeapBlksScanned { get; set; }
    public long HeapBlksVacuumed { get; set; }
    public long IndexVacuumCount { get; set; }

    public override string GetProgressQuery()
    {
        // relid is an OID, and casting it to regclass and then to text yields the table's name for
        // the string TableName. The bigint counters are read into long properties.
        return @"
            SELECT pid AS ""ProcessId"",
                datname AS ""DatabaseName"",
                CAST(CAST(relid AS regclass) AS text) AS ""TableName"",
                phase AS ""Phase"",
                heap_blks_total AS ""HeapBlksTotal"",
                heap_blks_scanned AS ""HeapBlksScanned"",
                heap_blks_vacuumed AS ""HeapBlksVacuumed"",
                index_vacuum_count AS ""IndexVacuumCount""
            FROM pg_stat_progress_vacuum";
    }
}

// https://mydbsqlguide.com/05_users_money_work/work_with_data/data_modify/check/pg_stat_progress_analyze/
public class AnalyzeProgress : ProgressReport
{
    public static ProgressType Type { get; } = ProgressType.Analyze;
    public string TableName { get; set; }
    public long SampleBlksTotal { get; set; }
    public long SampleBlksScanned { get; set; }
    public long ExtStatsTotal { get; set; }
    public long ExtStatsComputed { get; set; }
    public long ChildTablesTotal { get; set; }
    public long ChildTablesDone { get; set; }

    public override string GetProgressQuery()
    {
        return @"
            SELECT pid AS ""ProcessId"",
                datname AS ""DatabaseName"",
                CAST(CAST(relid AS regclass) AS text) AS ""TableName"",
                phase AS ""Phase"",
                sample_blks_total AS ""SampleBlksTotal"",
                sample_blks_scanned AS ""SampleBlksScanned"",
                ext_stats_total AS ""ExtStatsTotal"",
                ext_stats_computed AS ""ExtStatsComputed"",
                child_tables_total AS ""ChildTablesTotal"",
                child_tables_done AS ""ChildTablesDone""
            FROM pg_stat_progress_analyze";
    }
}

// https://mydbsqlguide.com/05_users_money_work/work_with_data/data_modify/check/pg_stat_progress_create_index/
public class CreateIndexProgress : ProgressReport
{
    public static ProgressType Type { get; } = ProgressType.CreateIndex;
    public string Command { get; set; }
    public string TableName { get; set; }
    public string IndexName { get; set; }       
    public long BlocksTotal { get; set; }       
    public long BlocksDone { get; set; }        
    public long TuplesTotal { get; set; }     
    public long TuplesDone { get; set; }      
    public long PartitionsTotal { get; set; } 
    public long PartitionsDone { get; set; }

    public override string GetProgressQuery()
    {
        // index_relid is turned into a name the same way as relid.
        return @"
            SELECT pid AS ""ProcessId"",
                datname AS ""DatabaseName"",
                CAST(CAST(relid AS regclass) AS text) AS ""TableName"",
                CAST(CAST(index_relid  AS regclass) AS text) AS ""IndexName"",
                phase AS ""Phase"",
                blocks_total  AS ""BlocksTotal"",
                blocks_done  AS ""BlocksDone"",
                tuples_total  AS ""TuplesTotal"",
                tuples_done  AS ""TuplesDone"",
                partitions_total  AS ""PartitionsTotal"",
                partitions_done  AS ""PartitionsDone"",
                command  AS ""Command""
            FROM pg_stat_progress_create_index";
    }
}

//https://mydbsqlguide.com/05_users_money_work/work_with_data/data_modify/check/pg_stat_progress_copy/
public class CopyProgress : ProgressReport
{ 
    public static ProgressType Type { get; } = ProgressType.Copy;
    public string Command { get; set; }
    public string TableName { get; set; }
    public long BytesProcessed { get; set; }
    public long BytesTotal { get; set; }
    public long TuplesProcessed { get; set; }
    public long TuplesExcluded { get; set; }

    public override string GetProgressQuery()
    {
        // The copy view has no phase column, so Phase is selected as a text-typed null.
        return @"
            SELECT pid AS ""ProcessId"",
                datname AS ""DatabaseName"",
                CAST(CAST(relid AS regclass) AS text) AS ""TableName"",
                CAST(NULL AS text) AS ""Phase"",
                bytes_processed  AS ""BytesProcessed"",
                bytes_total  AS ""BytesTotal"",
                tuples_processed AS ""TuplesProcessed"",
                tuples_excluded  AS ""TuplesExcluded"",
                command  AS ""Command""
            FROM pg_stat_progress_copy";
    }
}
//https://mydbsqlguide.com/05_users_money_work/work_with_data/data_modify/check/pg_stat_progress_cluster/
public class ClusterProgress : ProgressReport
{ 
    public static ProgressType Type { get; } = ProgressType.Cluster;
    public string Command { get; set; }
    public string ClusterIndexName { get; set; }
    public string TableName { get; set; }
    public long HeapBlksTotal { get; set; }
    public long HeapBlksScanned { get; set; }
    public long HeapTuplesScanned { get; set; }
    public long HeapTuplesWritten { get; set; }
    public long IndexRebuildCount { get; set; }

    public override string GetProgressQuery()
    {
        // cluster_index_relid is converted from an OID to a name, like relid.
        return @"
            SELECT pid AS ""ProcessId"",
                datname AS ""DatabaseName"",
                CAST(CAST(relid AS regclass) AS text) AS ""TableName"",
                CAST(CAST(cluster_index_relid   AS regclass) AS text) AS ""ClusterIndexName"",
                phase AS ""Phase"",
                heap_blks_total  AS ""HeapBlksTotal"",
                heap_blks_scanned  AS ""HeapBlksScanned"",
                heap_tuples_scanned AS ""HeapTuplesScanned"",
                heap_tuples_written  AS ""HeapTuplesWritten"",
                index_rebuild_count  AS ""IndexRebuildCount"", 
                command  AS ""Command""
            FROM pg_stat_progress_cluster";
    }
}

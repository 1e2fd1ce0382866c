/*
 * Reads size, row and session figures from PostgreSQL's statistics views and size functions for
 * the maintenance code. Table statistics and session activity are mapped onto PgsqlTableStat and
 * PgStatActivity by matching quoted column aliases to property names. The listing methods log
 * errors and return empty results, while the two size lookups let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Transform;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;

public class PgsqlStatsRetriever
{
    /// <summary>
    /// A null tableName returns every user table; a name adds a parameterised relname filter.
    /// </summary>
    public static Dictionary<string, PgsqlTableStat> CollectTableStats(string tableName = null)
    {
        try
        {
            PgsqlLogger.DbMaintenance.Info("Collecting table statistics...");
            var filter = tableName != null ? "WHERE relname = :tableName" : "";

            using (ISession databaseSession = DBService.GetSession())
            {
                // Aliases are double-quoted so PostgreSQL keeps their mixed case, which
                // AliasToBean needs to match the PgsqlTableStat properties.
                var query =
                    "SELECT CAST(relid AS int) AS \"tableOid\" , relname AS  \"tableName\" , pg_total_relation_size(relid) AS \"tableSize\" , n_live_tup AS \"liveRows\" , n_dead_tup AS \"deadRows\", n_mod_since_analyze AS \"modificationAfterLastAnalyze\", last_vacuum AS \"lastVacuum\" , last_autovacuum AS \"lastAutoVacuum\" , last_analyze AS \"lastAnalyze\" , last_autoanalyze AS \"lastAutoAnalyze\"  FROM pg_catalog.pg_stat_user_tables " +
                    filter + " ORDER BY relname";

                var sqlQuery = databaseSession.CreateSQLQuery(query);
                if (tableName != null) sqlQuery.SetParameter("tableName", tableName);

                var queryData = sqlQuery
                    .SetResultTransformer(Transformers.AliasToBean<PgsqlTableStat>()).List<PgsqlTableStat>();

                PgsqlLogger.DbMaintenance.Dev($"TableStat Count:{queryData.Count}");

                // relname carries no schema, so two tables with one name in different schemas make
                // ToDictionary throw; the catch then turns that into the empty dictionary below.
                return queryData.ToDictionary(i => i.tableName);
            }
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error occurred when collecting table stats.");
        }

        return new Dictionary<string, PgsqlTableStat>();
    }


    public static List<PgStatActivity> GetStatActivity()
    {
        try
        {
            PgsqlLogger.DbMaintenance.Info("Collecting current activity statistics...");

            using (ISession databaseSession = DBService.GetSession())
            {
                // Lists every session on the server, with no database or state filter.
                var query =
                    "SELECT datname AS  \"DatabaseName\" , pid AS \"ProcessId\" , usename AS \"UserName\" , application_name AS \"AppName\", backend_start AS \"BackendStart\",state AS \"State\", xact_start AS \"XactStart\" , query_start AS \"QueryStart\" , state_change AS \"StateChange\" , wait_event_type  AS \"WaitEventType\",wait_event  AS \"WaitEvent\",query  AS \"Query\"  FROM pg_stat_activity";

                var queryData = (List<PgStatActivity>)databaseSession.CreateSQLQuery(query)
                    .SetResultTransformer(Transformers.AliasToBean<PgStatActivity>()).List<PgStatActivity>();

                return queryData;
            }
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error occurred when collecting activity stats.");
        }

        return new List<PgStatActivity>();
    }


    /// <summary>
    /// No catch here: a failed size query throws to the caller, which in VacuumEntireDb ends in its
    /// catch.
    /// </summary>
    public static long GetDbSize(string dbName)
    {
        using (ISession databaseSession = DBService.GetSession())
        {
            var query =
                "SELECT pg_database_size(CAST(:dbName AS name)) AS db_size";

            var queryData = databaseSession.CreateSQLQuery(query)
                .SetParameter("dbName", dbName)
                .UniqueResult<long>();

            return (long)queryData;
        }
    }

    public static long GetTableSize(string table)
    {
        using (ISession databaseSession = DBService.GetSession())
        {
            // The regclass cast resolves the name by the same rules as VACUUM, so schema-qualified
            // names work; an unknown name raises a server error that the caller sees.
            var query =
                "SELECT pg_total_relation_size(CAST(:table AS regclass)) AS table_size";

            var queryData = databaseSession.CreateSQLQuery(query)
                .SetParameter("table", table)
                .UniqueResult<long>();

            return (long)queryData;
        }
    }

    public static List<PgStatActivity> GetStatActivityByPattern(string pattern)
    {
        try
        {
            using (ISession databaseSession = DBService.GetSession())
            {
                // ILIKE matches case-insensitively, and the pattern needs its own % wildcards to
                // match part of a query, e.g. '%vacuum%'.
                var query =
                    "SELECT datname AS  \"DatabaseName\" , pid AS \"ProcessId\" , usename AS \"UserName\" , application_name AS \"AppName\", backend_start AS \"BackendStart\",state AS \"State\", xact_start AS \"XactStart\" , query_start AS \"QueryStart\" , state_change AS \"StateChange\" , wait_event_type  AS \"WaitEventType\",wait_event  AS \"WaitEvent\",query  AS \"Query\"  FROM pg_stat_activity WHERE query ILIKE :pattern";

                var queryData = (List<PgStatActivity>)databaseSession.CreateSQLQuery(query)
                    .SetParameter("pattern", pattern)
                    .SetResultTransformer(Transformers.AliasToBean<PgStatActivity>()).List<PgStatActivity>();

                return queryData;
            }
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error occurred when collecting activity stats for pattern: " + pattern);
        }

        return new List<PgStatActivity>();
    }

    public static bool IsQueryRunningByPattern(string pattern)
    {
        try
        {
            using (ISession databaseSession = DBService.GetSession())
            {
                // Query to check if any active queries match the pattern
                var query = "SELECT 1 FROM pg_stat_activity WHERE state = 'active' AND query ILIKE :pattern LIMIT 1";

                // UniqueResult gives null when no row matched, and LIMIT 1 keeps the result to a
                // single row, so the null check is the whole answer.
                var result = databaseSession.CreateSQLQuery(query)
                    .SetParameter("pattern", pattern)
                    .UniqueResult();

                return result != null;
            }
        }
        catch (Exception e)
        {
            PgsqlLogger.DbMaintenance.Exception(e, "Error occurred when checking running query for pattern: " + pattern);
        }

        // Errors are reported as no matching query running.
        return false;
    }
}

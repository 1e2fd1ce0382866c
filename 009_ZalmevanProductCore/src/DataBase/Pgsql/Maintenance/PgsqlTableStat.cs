/*
 * Defines the persisted per-table statistics row and its NHibernate mapping, plus small lookups by
 * table name. Rows are identified by the pair of table oid and name, so Equals and GetHashCode
 * compare exactly that pair, and lookups that can hit several rows for one name take the one with
 * the highest oid. Each helper opens its own session and logs failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;

public class PgsqlTableStat
{
    public virtual long tableOid { get; set; }
    public virtual string tableName { get; set; }
    public virtual long tableSize { get; set; }
    public virtual long liveRows { get; set; }
    public virtual long deadRows { get; set; }
    public virtual long modificationAfterLastAnalyze { get; set; }
    /// <summary>
    /// Like modificationAfterLastAnalyze, this has no Property line in PgsqlTableStatMap, so it
    /// lives only in memory and is never saved or loaded.
    /// </summary>
    public virtual double increasePercent { get; set; }

    /// <summary>
    /// Not filled by the statistics query; the maintenance code copies it from the saved row.
    /// </summary>
    public virtual DateTime lastCluster { get; set; }
    public virtual DateTime lastVacuum { get; set; }
    public virtual DateTime lastAnalyze { get; set; }
    public virtual DateTime lastAutoVacuum { get; set; }
    public virtual DateTime lastAutoAnalyze { get; set; }

    public virtual DateTime? oldestRecordDate { get; set; }


    /// <summary>
    /// Compares the same oid and name pair that forms the composite id, which NHibernate compares
    /// through these overrides.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not PgsqlTableStat)
            return false;

        PgsqlTableStat? t = obj as PgsqlTableStat;
        if (t?.tableOid == this.tableOid && t.tableName == this.tableName)
            return true;

        return false;
    }

    public override int GetHashCode()
    {
        // Hashes the joined id text, e.g. oid 16384 and name orders hash "16384|orders", so equal
        // pairs always hash alike.
        return string.Join("|", new List<object>() { this.tableOid, this.tableName }).GetHashCode();
    }

    public static PgsqlTableStat? GetByTableName(string tableName)
    {
        try
        {
            using (ISession session = DBService.GetSession())
            {
                // Several rows can share a name with different oids; ordering by oid descending
                // with Take(1) returns the one with the highest oid, or null when none match.
                var result = session.QueryOver<PgsqlTableStat>()
                    .Where(x => x.tableName == tableName)
                    .OrderBy(x => x.tableOid).Desc
                    .Take(1)
                    .SingleOrDefault();          
                
                return result;
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Failed to get table stat for " + tableName);
            return null;
        }
    }

    public static List<PgsqlTableStat> GetByTableNames(List<string> tableNames)
    {
        try
        {
            using (ISession session = DBService.GetSession())
            {
                // Returns every row for each listed name, so one name can appear more than once.
                var result = session.QueryOver<PgsqlTableStat>()
                    .WhereRestrictionOn(x => x.tableName)
                    .IsIn(tableNames)
                    .List().ToList();
                return result;
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Failed to get table stats");
            return new List<PgsqlTableStat>();
        }
    }

    public static void UpdateOldestRecordDate(string tableName, DateTime? oldestDate)
    {
        try
        {
            using (ISession session = DBService.GetSession())
            {
                // Picks the highest-oid row for the name, the same rule as GetByTableName.
                var stat = session.QueryOver<PgsqlTableStat>()
                    .Where(x => x.tableName == tableName)
                    .OrderBy(x => x.tableOid).Desc
                    .Take(1)
                    .SingleOrDefault();

                if (stat != null)
                    stat.oldestRecordDate = oldestDate;

                DBService.Update(stat);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(ex, "Failed to update oldest record date for table " + tableName);
        }
    }
}

public class PgsqlTableStatMap : ClassMapping<PgsqlTableStat>
{
    public PgsqlTableStatMap()
    {
        // The composite id must stay in step with Equals and GetHashCode above.
        ComposedId(map =>
        {
            map.Property(x => x.tableOid);
            map.Property(x => x.tableName);
        });

        Property(x => x.tableSize);
        Property(x => x.liveRows);
        Property(x => x.deadRows);
        Property(x => x.lastCluster);
        Property(x => x.lastVacuum);
        Property(x => x.lastAnalyze);
        Property(x => x.lastAutoVacuum);
        Property(x => x.lastAutoAnalyze);
        Property(x => x.oldestRecordDate);
    }
}

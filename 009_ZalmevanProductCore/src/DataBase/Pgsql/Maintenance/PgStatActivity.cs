/*
 * Holds one row of PostgreSQL's pg_stat_activity view, filled by PgsqlStatsRetriever through
 * AliasToBean, which matches each quoted query alias to a property name.
 */
using System;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance;

public class PgStatActivity
{
    public int DatabaseId { get; set; }
    public string DatabaseName { get; set; }

    public int ProcessId { get; set; }
    public string UserName { get; set; }

    public string AppName { get; set; }
    public string Host { get; set; }
    public string State { get; set; }

    /// <summary>
    /// Nullable because these activity timestamps can be empty, e.g. when the session has no open
    /// transaction.
    /// </summary>
    public DateTime? BackendStart { get; set; }
    public DateTime? XactStart { get; set; }
    public DateTime? QueryStart { get; set; }
    public DateTime? StateChange { get; set; }

    public string WaitEventType { get; set; }
    public string WaitEvent { get; set; }

    public string Query { get; set; }
    public string BackendType { get; set; }
}

/*
 * Kinds of PostgreSQL operations for progress reporting; Vacuum is 0, the default.
 */
namespace Zalmevan.ProductCore.DataBase.Pgsql.ProgressReporting;

public enum ProgressType
{
    Vacuum,
    Analyze,
    Cluster,
    Copy,
    CreateIndex,
    Basebackup
}

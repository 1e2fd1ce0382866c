/*
 * Names the database engines in use; none is 0 and the default.
 */
using Zalmevan.Common;
using Npgsql;
using NpgsqlTypes;

namespace Zalmevan.ProductCore.DataBase
{
    internal enum DbType
    {
        none,
        pgSql,
        azureSql
    }
}

/*
 * Extends the PostgreSQL 8.2 dialect with SQL templates for the function names used by
 * CustomProjections.
 */
using NHibernate;
using NHibernate.Dialect;
using NHibernate.Dialect.Function;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class MyPostgreSQL82Dialect : PostgreSQL82Dialect
    {
        /// <summary>
        /// PostgreSQL truncates identifiers beyond 63 bytes, so longer generated aliases would
        /// collide.
        /// </summary>
        public override int MaxAliasLength => 63;

        public MyPostgreSQL82Dialect()
           : base()
        {
            RegisterFunction("utc_to_local_datetime", new SQLFunctionTemplate(NHibernateUtil.UtcDateTime, "?1 AT TIME ZONE 'UTC' AT TIME ZONE ?2"));

            RegisterFunction("date_trunc", new StandardSQLFunction("date_trunc", NHibernateUtil.DateTime));

            RegisterFunction("datetrunc_every_seconds", new SQLFunctionTemplate(NHibernateUtil.UtcDateTime, "to_timestamp(floor((extract('epoch' from ?1) / ?2 )) * ?3) AT TIME ZONE 'UTC'"));

            // Buckets on the server session's wall-clock time before converting the result to the
            // zone in ?4.
            RegisterFunction("utc_to_local_datetrunc_every_seconds", new SQLFunctionTemplate(NHibernateUtil.UtcDateTime, "to_timestamp(floor((extract('epoch' from (?1 AT TIME ZONE 'UTC') AT TIME ZONE (SELECT current_setting('TIMEZONE'))) / ?2 )) * ?3) AT TIME ZONE 'UTC' AT TIME ZONE ?4"));

            RegisterFunction("string_Agg", new SQLFunctionTemplate(NHibernateUtil.String, "string_agg(cast(?1 as text), ',')"));
        }
    }
}

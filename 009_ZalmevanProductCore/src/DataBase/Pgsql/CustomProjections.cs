/*
 * Builds NHibernate projections that call SQL functions by name for PostgreSQL time-zone
 * conversion, fixed-width time bucketing and comma-joined aggregation. Each function name must
 * match one registered in MyPostgreSQL82Dialect, which turns the projection arguments into the
 * ?1..?n placeholders of its SQL template. The local offset is recomputed from the application
 * clock on every call.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using System;

namespace Zalmevan.ProductCore.DataBase.Pgsql
{
    public class CustomProjections
    {
        /// <summary>
        /// Subtracts local time from UTC, so the sign is the reverse of the local offset: UTC+05:30
        /// yields "-05:30:00". The two clock reads happen at slightly different instants, which
        /// leaves a fractional tail; cutting at the first '.' drops it.
        /// </summary>
        private static string GetLocalTimeZoneFromUTC()
        {
            string offset = Convert.ToString(DateTime.UtcNow - DateTime.Now);

            int index = (offset).IndexOf('.');

            if (index > -1)
            {
                offset = offset.Substring(0, index);
            }

            return offset;
        }

        public static IProjection UtcToLocalDateTime(IProjection columnName)
        {
            IProjection[] projections = new IProjection[] {
                columnName,
                Projections.Constant(GetLocalTimeZoneFromUTC())
            };

            return Projections.SqlFunction("utc_to_local_datetime", NHibernateUtil.DateTime, projections);
        }

        public static IProjection DateTruncEverySeconds(IProjection columnName, int seconds)
        {
            // Seconds is passed twice because the template divides by ?2 and multiplies by ?3:
            // with 300, epoch 1000 becomes floor(1000/300)*300 = 900.
            IProjection[] projections = new IProjection[] {
                columnName,
                Projections.Constant(seconds),
                Projections.Constant(seconds)
            };

            return Projections.SqlFunction("datetrunc_every_seconds", NHibernateUtil.DateTime, projections);
        }

        public static IProjection UTCtoLocalDateTruncEverySeconds(IProjection columnName, int seconds)
        {
            IProjection[] projections = new IProjection[] {
                columnName,
                Projections.Constant(seconds),
                Projections.Constant(seconds),
                Projections.Constant(GetLocalTimeZoneFromUTC())
            };

            return Projections.SqlFunction("utc_to_local_datetrunc_every_seconds", NHibernateUtil.DateTime, projections);
        }

        public static IProjection StringAggregation(IProjection aggregateColumnName)
        {
            return Projections.SqlFunction("string_Agg", NHibernateUtil.String, aggregateColumnName);
        }
    }
}

/*
 * Tells NHibernate how to store Office365ActiveUserCounts rows: one table, a composite key of
 * tenantId and reportDate, and one column for each of seven per-service counts.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Data.Common;
using System.Linq.Expressions;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using FluentMigrator;
using Npgsql;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365ActiveUserCountsMap : ClassMapping<Office365ActiveUserCounts>
    {
        /// <summary>
        /// Computed once when the type initializes: the shared UsageReport prefix followed by the
        /// entity type name passed through StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365ActiveUserCounts).Name);
        public Office365ActiveUserCountsMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.office365);
            Property(x => x.exchange);
            Property(x => x.oneDrive);
            Property(x => x.sharePoint);
            Property(x => x.skypeForBusiness);
            Property(x => x.yammer);
            Property(x => x.teams);
        }
    }
}

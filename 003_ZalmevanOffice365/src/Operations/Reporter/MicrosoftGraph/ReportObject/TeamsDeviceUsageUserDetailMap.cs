/*
 * Maps TeamsDeviceUsageUserDetail to an NHibernate table. The table name is
 * UsageReport.tablePrefix followed by the class name passed through
 * StringUtil.CamelCaseToUnderscroreCase. The composite identifier is tenantId, reportRefreshDate,
 * userId and userPrincipalName, and every other listed property maps to its own column.
 */
using System.ComponentModel.DataAnnotations;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsDeviceUsageUserDetailMap : ClassMapping<TeamsDeviceUsageUserDetail>
    {

        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsDeviceUsageUserDetail));
        public TeamsDeviceUsageUserDetailMap()
        {
            Table(tableName);
            // Rows are told apart by all four key columns together, so the same principal name
            // with a different userId is a separate row.
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);

            });

            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.lastActivityDate);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.usedWeb);
            Property(x => x.usedWindowsPhone);
            Property(x => x.usediOS);
            Property(x => x.usedMac);
            Property(x => x.usedAndroidPhone);
            Property(x => x.usedWindows);
            Property(x => x.usedChromeOS);
            Property(x => x.usedLinux);
            Property(x => x.isLicensed);
        }
    }

}

/*
 * Maps SPOActiveUser to a table named from BaseReportObject.tablePrefix plus the class name passed
 * through StringUtil.CamelCaseToUnderscroreCase; TenantId and Date together form the key, so a
 * tenant holds at most one row per date.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOActiveUserMap : ClassMapping<SPOActiveUser>
    {
        public SPOActiveUserMap()
        {
            Table(BaseReportObject.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(SPOActiveUser).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId); map.Property(x => x.Date);
            });
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.UniqueUsers);
            Property(x => x.LicensesAssigned);
            Property(x => x.LicensesAcquired);
            Property(x => x.TotalUsers);
        }
    }
}

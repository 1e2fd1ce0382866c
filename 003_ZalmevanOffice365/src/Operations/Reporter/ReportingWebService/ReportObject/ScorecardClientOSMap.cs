using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ScorecardClientOSMap : ClassMapping<ScorecardClientOS>
    {
        public ScorecardClientOSMap()
        {
            // The table name is the shared prefix plus the class name converted to underscore
            // case, so renaming the class renames the table.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ScorecardClientOS).Name));
            // Tenant, date and operating system name together form the key, so a tenant's day
            // holds one row per operating system.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.Name);
            });
            Property(x => x.TenantGuid);
            Property(x => x.UserCount);
            Property(x => x.Category);
            Property(x => x.DisplayOrder);
        } 
    }
}

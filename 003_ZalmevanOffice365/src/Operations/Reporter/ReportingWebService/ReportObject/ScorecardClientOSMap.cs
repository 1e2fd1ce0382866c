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
            // Tenant and date together form the key, so only one row per tenant per day can be
            // stored.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            Property(x => x.TenantGuid);
            Property(x => x.Name);
            Property(x => x.UserCount);
            Property(x => x.Category);
            Property(x => x.DisplayOrder);
        } 
    }
}

/*
 * Maps MailflowStatus to its prefixed table, keyed by tenant, date, direction id and event type,
 * with Organization and MessageCount as plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailflowStatusMap : ClassMapping<MailflowStatus>
    {
        public MailflowStatusMap()
        {
            // The table name comes from the class name, so renaming MailflowStatus also renames
            // the table.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailflowStatus).Name));

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.DirectionId);
                map.Property(x => x.EventType);
            });

            Property(x => x.Organization);
            Property(x => x.MessageCount);
        }
    }
}

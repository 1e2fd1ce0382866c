/*
 * Maps MailTrafficATP to its prefixed table with a five-column composite key and four ordinary
 * columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficATPMap : ClassMapping<MailTrafficATP>
    {
        public MailTrafficATPMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficATP).Name));

            // With ComposedId, NHibernate treats the entity itself as its identifier, so
            // MailTrafficATP's Equals and GetHashCode must agree with these key columns.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.DirectionId);
                map.Property(x => x.VerdictSourceId);
                map.Property(x => x.EventType);
            });

            Property(x => x.Direction);
            Property(x => x.VerdictSource);
            Property(x => x.MessageCount);
            Property(x => x.Organization);
        }
    }
}

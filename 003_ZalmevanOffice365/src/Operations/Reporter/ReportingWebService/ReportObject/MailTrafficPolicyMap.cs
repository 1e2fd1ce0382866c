/*
 * Maps MailTrafficPolicy to its prefixed table with a six-column composite key that matches the
 * members MailTrafficPolicy compares in Equals.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficPolicyMap : ClassMapping<MailTrafficPolicy>
    {
        public MailTrafficPolicyMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTrafficPolicy).Name));

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.TransportRule);
                map.Property(x => x.DlpPolicy);
                map.Property(x => x.EventType);
                map.Property(x => x.DirectionId);
            });

            // AggregateBy, Direction and SummarizeBy are not mapped, so the table stores the
            // derived DirectionId but not the Direction text.
            Property(x => x.Action);
            Property(x => x.MessageCount);
            Property(x => x.Domain);
            Property(x => x.Organization);
        }
    }
}

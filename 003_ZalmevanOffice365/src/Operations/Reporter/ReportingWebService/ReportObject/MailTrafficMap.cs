/*
 * Maps MailTraffic to its prefixed table, keyed by tenant, date, direction id and event type text.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTrafficMap : ClassMapping<MailTraffic>
    {
        public MailTrafficMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailTraffic).Name));

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.DirectionId);
                map.Property(x => x.EventType);
            });

            // Direction, EventTypeId and Period have no mapping here, so they are neither stored
            // in nor loaded from this table.
            Property(x => x.Action);
            Property(x => x.Domain);
            Property(x => x.MessageCount);
            Property(x => x.Organization);
        }
    }
}

/*
 * Maps ServiceDeliveryReport to a prefixed, underscore-cased table keyed by a generated Id, with
 * TenantId and the connector fields as ordinary columns.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Generators = NHibernate.Mapping.ByCode.Generators;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ServiceDeliveryReportMap : ClassMapping<ServiceDeliveryReport>
    {
        public ServiceDeliveryReportMap()
        {
            Table(BaseReportObject.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(ServiceDeliveryReport).Name));
            // Generators.Sequence draws Id values from a database sequence, so several rows may
            // share a tenant and connector name without key clashes.
            Id(x => x.Id, map => { map.Generator(Generators.Sequence); });
            Property(x => x.TenantId);
            Property(x => x.ConnectorName);
            Property(x => x.IsListeningOnPort25);
            Property(x => x.IsOnPremMailbox);
            Property(x => x.IsSuccessfullyReceivingMail);
            Property(x => x.Organization);
            Property(x => x.Recipient);
            Property(x => x.SmartHost);
        }
    }
}

/*
 * Maps the Alerts entity with NHibernate mapping-by-code: a composite key of portal and alert id,
 * and every other field, including counts, per-status and per-severity figures, time ranges and
 * long text, as a plain column.
 */
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    using NHibernate.Mapping.ByCode.Conformist;

    public class AlertsMap : ClassMapping<Alerts>
    {
        public AlertsMap()
        {
            // Neither key part alone identifies a row; the same alertId may appear under different
            // policyPortalId values.
            ComposedId(map => { map.Property(x => x.policyPortalId); map.Property(x => x.alertId); });

            Property(x => x.status);
            Property(x => x.alertPolicyId);
            Property(x => x.generatedTime);
            Property(x => x.generatedTimeLocal);
            // The same 4001 length is set on the other long text columns: reportDetails,
            // alertSettingsString and label.
            Property(x => x.alertMessage, mapping => { mapping.Length(4001); });
            Property(x => x.count);
            Property(x => x.prevCount);
            Property(x => x.severity);
            Property(x => x.startDateTime);
            Property(x => x.endDateTime);
            Property(x => x.eventStartDateTime);
            Property(x => x.eventEndDateTime);
            Property(x => x.modifiedDate);
            Property(x => x.reportDetails, mapping => { mapping.Length(4001); });
            Property(x => x.openStatus);
            Property(x => x.investigatingStatus);
            Property(x => x.closeStatus);
            Property(x => x.severeSeverity);
            Property(x => x.highSeverity);
            Property(x => x.mediumSeverity);
            Property(x => x.lowSeverity);
            Property(x => x.infoSeverity);
            Property(x => x.reportId);
            Property(x => x.alertSettingsString, mapping => { mapping.Length(4001); });
            Property(x => x.label, mapping => { mapping.Length(4001); });
        }
    }
}

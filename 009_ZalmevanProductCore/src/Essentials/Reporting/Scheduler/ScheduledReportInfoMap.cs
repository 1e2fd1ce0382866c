/*
 * Maps ScheduledReportInfo to its table with NHibernate's mapping-by-code API. Each Property call
 * maps one member of the report: its schedule, export and mail options, ownership scope, cron
 * data, notification settings and storage details. Long free-text members get an explicit column
 * length. The notify recipients dictionary and SharingLinkInfo are stored as JSON through the
 * JsonType custom type. NHibernate uses this class once the mapping is registered with its
 * configuration, when it loads and saves ScheduledReportInfo rows.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class ScheduledReportInfoMap : ClassMapping<ScheduledReportInfo>
    {
        public ScheduledReportInfoMap()
        {
            // The key comes from a database identity column, so the id is set when the row is
            // inserted. Before the session saves a new entity, its id is not known.
            Id(x => x.id, map => map.Generator(Generators.Identity));
            // Length 4001 is set on each long free-text column in this mapping. Properties with no
            // length use NHibernate's default for their type.
            Property(x => x.name, mapping => mapping.Length(4001));
            Property(x => x.createdDate);
            Property(x => x.modifiedDate);
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.scheduleType);
            Property(x => x.time);
            Property(x => x.days);
            Property(x => x.date);
            Property(x => x.months);
            Property(x => x.exportFormat);
            Property(x => x.exportSettings);
            Property(x => x.zipOutput);
            Property(x => x.mailReportAs);
            Property(x => x.exportLocation, mapping => mapping.Length(4001));
            Property(x => x.isOverWriting);
            Property(x => x.filter, mapping => mapping.Length(4001));
            Property(x => x.globalFilters, mapping => mapping.Length(4001));
            Property(x => x.addedBy);
            Property(x => x.addedByScopeType);
            Property(x => x.addedByScopeId);
            Property(x => x.dynamicScope);
            Property(x => x.status);
            Property(x => x.onHoldReason);
            Property(x => x.showEmailFooter);
            Property(x => x.scheduleOnHoldReason);
            Property(x => x.reportsDetailsString, mapping => mapping.Length(4001));
            Property(x => x.intelligentFilterStatus);
            Property(x => x.customFilterApplied);
            Property(x => x.doNotMailEmptyReports);
            Property(x => x.doNotSendMailIfAllAreEmptyReports);
            Property(x => x.appendMasterSummary);
            Property(x => x.appendReportInMail);
            Property(x => x.appendReportRowsLimit);
            Property(x => x.subscribeStatus);
            Property(x => x.tenantWiseSheet);
            Property(x => x.subscribersList, mapping => mapping.Length(4001));
            Property(x => x.lastScheduledRunTime);
            Property(x => x.additionalInfoString, mapping => mapping.Length(4001));
            Property(x => x.scheduleVersion);
            Property(x => x.cronExpression, mapping => mapping.Length(4001));
            Property(x => x.customExpression, mapping => mapping.Length(4001));
            Property(x => x.cronExpressionJson, mapping => mapping.Length(4001));
            Property(x => x.frequencyInText, mapping => mapping.Length(4001));
            Property(x => x.IsNotifyEnabled);
            Property(x => x.NotifyId);
            Property(x => x.NotifyVersion);
            // JsonType serializes the dictionary keyed by NotifyType into a column declared with
            // SQL type json. The whole map is stored as one column value, not in a child table.
            Property(x => x.NotifyStatusAndRecipientsInfo, map =>
            {
                map.Type<JsonType<Dictionary<NotifyType, List<object>>>>();
                map.Column(col => col.SqlType("json"));
            });
            // Unlike the other free-text columns above, RecipientsString has no explicit length.
            // It takes NHibernate's default string length.
            Property(x => x.RecipientsString);
            Property(x => x.storageType);
            Property(x => x.SiteTenantId);
            // SharingLinkInfo uses the same JsonType pattern, so the whole object is stored as one
            // json column value.
            Property(x => x.SharingLinkInfo, map =>
            {
                map.Type<JsonType<SharingLinkInfo>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.addedFromPortal);
        }
    }
}

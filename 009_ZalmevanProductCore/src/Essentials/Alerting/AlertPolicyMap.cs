/*
 * Maps the AlertPolicy entity to its table using NHibernate mapping-by-code. The constructor
 * registers the table name, the identifier and each persisted property, and NHibernate reads these
 * registrations when it builds its configuration, so a property left out here is neither saved nor
 * loaded. Most columns take NHibernate's default name and type; a few text columns get an explicit
 * length, and one dictionary is stored in a json column.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode;

namespace  Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertPolicyMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<AlertPolicy>
    {
        /// <summary>
        /// Computed once, when the type is initialised, from a fixed prefix and the entity name
        /// converted by StringUtil, and shared by every instance of the map.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase("AlertPolicy");

        public AlertPolicyMap()
        {
            Table(tableName);

            Id(x => x.id);            
            Property(x => x.isTemporary);
            // Free-text columns get an explicit length instead of NHibernate's default string
            // length; label and the three settings strings below repeat the same length, so keep
            // them matched when the schema changes.
            Property(x => x.name, mapping => { mapping.Length(4001); });
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.createdDate);
            Property(x => x.modifiedDate);
            Property(x => x.addedBy);
            Property(x => x.addedByScopeId);
            Property(x => x.addedByScopeType);
            Property(x => x.dynamicScope);
            Property(x => x.filterDetailsVersionId);
            Property(x => x.status);
            Property(x => x.onHoldReason);
            Property(x => x.recentExecution);
            Property(x => x.lastTriggeredTime);
            Property(x => x.lastCheckedTime);
            Property(x => x.severity);
            Property(x => x.label, mapping => { mapping.Length(4001); });
            Property(x => x.prevAlertId);
            Property(x => x.dailyNotificationLimit);
            Property(x => x.IsNotifyEnabled);
            Property(x => x.NotifyId);
            Property(x => x.NotifyVersion);
            // Stores the dictionary keyed by NotifyType through the custom JsonType and declares
            // the column's SQL type as json.
            Property(x => x.NotifyStatusAndRecipientsInfo, map => { map.Type<JsonType<Dictionary<NotifyType, List<object>>>>(); map.Column(col => col.SqlType("json")); });
            Property(x=>x.RecipientsString);
            Property(x => x.alertSettingsType);
            Property(x => x.reportId);
            Property(x => x.templateId);
            Property(x => x.isInternal);
            Property(x => x.versionId);
            Property(x => x.nextExecution);
            Property(x => x.totalRaisedAlerts);
            Property(x => x.seqId);
            Property(x => x.alertSettingsInfo, mapping => { mapping.Length(4001); });
            Property(x => x.alertSettingsString, mapping => { mapping.Length(4001); });
            Property(x => x.reportsDetailsString, mapping => { mapping.Length(4001); });
            Property(x => x.mailReportAs);
            Property(x => x.addedFromPortal);
            Property(x => x.isDeployed);

        }
    }
}

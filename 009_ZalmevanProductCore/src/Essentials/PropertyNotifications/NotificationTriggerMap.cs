/*
 * Maps NotificationTrigger to its table through NHibernate by-code mapping, with triggerId as the
 * identifier and one column per listed property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    public class NotificationTriggerMap : ClassMapping<NotificationTrigger>
    {
        public NotificationTriggerMap()

        {
            Id(x => x.triggerId);
            Property(x => x.eventId);
            Property(x => x.triggerName);
            Property(x => x.notificationType);
            Property(x => x.isEnabled);
            Property(x => x.triggerOperator);
            // Written from value. Because the setter ignores loaded text, the literal value comes
            // back through dynamicValues instead.
            Property(x => x.valueStr);
            Property(x => x.valueAttributeId);
            Property(x => x.message);
            Property(x => x.restrictionName);
            Property(x => x.customInfoText);
            Property(x=>x.customNameTemplate, mapping => { mapping.Length(4001); });
            Property(x => x.allowInitialEvents);
            Property(x => x.operatorChangeAllowed);
            Property(x => x.followupId);
            Property(x => x.parentTriggerId);
            Property(x => x.monitorActions);
            // These three objects are serialised by JsonType into json columns, so dynamicValues
            // also carries value. isSelected and followupSettings have no mapping here, so they
            // are not stored with the trigger.
            Property(x => x.dynamicValues, map => { map.Type<JsonType<Dictionary<string,object>>>(); map.Column(col => col.SqlType("json"));});
            Property(x => x.restriction, map => { map.Type<JsonType<QueryRule>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.mailSettings, map => { map.Type<JsonType<Dictionary<int, MailTemplateSettings>>>(); map.Column(col => col.SqlType("json")); });
        }
    }
}

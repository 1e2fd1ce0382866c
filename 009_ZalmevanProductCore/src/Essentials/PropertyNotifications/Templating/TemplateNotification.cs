/*
 * Persists notifications produced by templates, one row per notification, identified by the pair
 * productType and id. AddNotification turns a NotificationInfo and its matching trigger into a
 * row. It stores the property value, and for change-type notifications the old value, both as
 * transformed text and in the column matching the raw value's type. It then inserts the row and
 * updates object usage monitoring, plus resource usage for non-temporary rows.
 * CleanNotificationsForTemplate reverts the monitoring for a template's rows and deletes them.
 * Equals and GetHashCode use the same two key fields that the mapping declares as the composite
 * id.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views;
using Zalmevan.ProductCore.Essentials.ResourceManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class TemplateNotification
{
    public virtual int productType { get; set; }
    public virtual long id { get; set; }
    public virtual int templateId { get; set; }
    public virtual int templateProfileType { get; set; }
    public virtual long notifInfoId { get; set; }
    public virtual int tenantId { get; set; }
    public virtual long triggerId { get; set; }
    public virtual DateTime notifiedTime { get; set; }
    public virtual string entityDisplayName { get; set; }
    public virtual string notificationMessage { get; set; }
    public virtual string propertyValueStr { get; set; }
    public virtual string oldValueStr { get; set; }
    public virtual int propertyValueInt32 { get; set; }
    public virtual long propertyValueInt64 { get; set; }
    public virtual double propertyValueDouble { get; set; }
    public virtual bool propertyValueBool { get; set; }
    public virtual DateTime propertyValueDateTime { get; set; }
    public virtual int oldValueInt32 { get; set; }
    public virtual long oldValueInt64 { get; set; }
    public virtual double oldValueDouble { get; set; }
    public virtual bool oldValueBool { get; set; }
    public virtual DateTime oldValueDateTime { get; set; }
    public virtual int status { get; set; }
    public virtual int resolveStatus { get; set; }
    public virtual int recentFollowupNo { get; set; }
    public virtual bool isFollowupConfigured { get; set; }
    public virtual int followupSentCount { get; set; }
    public virtual int followupSentAvg { get; set; }
    public virtual DateTime recentlyNotified { get; set; }
    public virtual DateTime nextFollowupOn { get; set; }
    public virtual DateTime closedOn { get; set; }
    public virtual double resolveTime { get; set; }
    public virtual long resolveTimeAvg { get; set; }
    public virtual int assignees { get; set; }
    public virtual int assigneeType { get; set; }
    public virtual string assigneesInfo { get; set; }
    /// <summary>
    /// The mapping below stores this as one JSON column. The nested keys are a string, then two
    /// ints.
    /// </summary>
    public virtual Dictionary<string, Dictionary<int, Dictionary<int,string>>> notifyMessageIds { get; set; }

    /// <summary>
    /// Returns null and writes nothing when the notification has no matching trigger. The row
    /// starts as Pending, with notifiedTime and recentlyNotified both set to the notification's
    /// recentNotifiedAt.
    /// </summary>
    public static TemplateNotification AddNotification(int productType, int templateId, NotificationInfo notification,NotificationUtil notifUtil,bool isTemp = false)
    {
        var notifTrigger = notifUtil.GetTriggerFromEventTriggers(notification);
        if (notifTrigger != null)
        {
            var isFollowupConfigured = notifTrigger.followupSettings != null;
            // A null transformed value becomes an empty string, so propertyValueStr is never null.
            var propertyValue = NotificationUtil.GetTransformedPropertyValue(notification.newValue,notifUtil.reportConfig.reportId,notifUtil.property.attributeId) ?? "";  
            var oldValue = "";
            // Old values are captured only for Onchange, Onincrement and Ondecrement. Other types
            // keep an empty oldValueStr, which also leaves the old typed columns unset.
            if(notification.notificationType.EqualsAnyOf(NotificationType.Onchange,NotificationType.Onincrement,NotificationType.Ondecrement))
                oldValue = NotificationUtil.GetTransformedPropertyValue(notification.oldValue,notifUtil.reportConfig.reportId,notifUtil.property.attributeId) ?? ""; 
            var tempNotification = new TemplateNotification
            {
                productType = productType,
                templateId = templateId,
                templateProfileType = (int)NotificationProfileType.Notifications,
                notifInfoId = notification.infoId,
                triggerId = notifTrigger?.triggerId ?? 0,
                notifiedTime = notification.recentNotifiedAt,
                recentlyNotified = notification.recentNotifiedAt,
                notificationMessage = notifUtil.GetNotificationMessage(notification),
                propertyValueStr = propertyValue,
                status = (int) NotificationStatus.Pending,
                isFollowupConfigured = isFollowupConfigured,
                entityDisplayName = notification.GetObjectNameOrTitle(),
                tenantId = notification.GetObjectTenantId(),
                oldValueStr = oldValue,
            };
            // The next follow-up date comes from the first configured frequency, so
            // followupSettings needs at least one frequency.
            if (tempNotification.isFollowupConfigured)
                tempNotification.nextFollowupOn = notifTrigger.followupSettings.frequencies[0].GetNextExecutionDate();
        
            // The typed columns take the raw value, not the transformed text, and only when that
            // text is non-empty. For example, a raw int 5 fills propertyValueInt32 with 5.
            if(!tempNotification.propertyValueStr.IsNullOrEmpty()) SetPropertyValueByType(tempNotification,notification.newValue);
            if(!tempNotification.oldValueStr.IsNullOrEmpty()) SetPropertyValueByType(tempNotification,notification.oldValue,true);
            // Temporary rows draw from a separate temp_{productType} sequence and the value is
            // negated. For productType 3, a next value of 12 gives id -12, while a regular row
            // draws from sequence "3".
            tempNotification.id = isTemp? -1 * SequenceIdGenerator.GetNext<TemplateNotification>($"temp_{productType}"): SequenceIdGenerator.GetNext<TemplateNotification>($"{productType}");
            DBService.Insert(tempNotification);

            // After the insert, monitoring receives the detailed view of the stored row together
            // with the notification's row item.
            ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(tempNotification.GetDetailedViewObject(), notification.GetRowItem(),
                ChangeType.Added);

            // Resource usage is updated only for regular rows, so temporary ones are not counted.
            if (!isTemp)
                ResourceManager.UpdateResourceUsage<ReminderLicensing>(0, MicroserviceContext.GetCurrentContext().GetCurrentProductId());
            return tempNotification;
        }
        return null;
    }

    /// <summary>
    /// More than one assignee gives text such as "3 admins" for 3. One or zero assignees gives the
    /// passed mail, or "1 User" when the mail is empty.
    /// </summary>
    public virtual void UpdateAssigneeInfo(string assigneeMail = "")
    {
        if (assignees > 1)
        {
            assigneesInfo = $"{assignees} admins";
        }
        else
        {
            assigneesInfo = assigneeMail.IsNullOrEmpty() ? "1 User" : assigneeMail;
        }
    }

    /// <summary>
    /// Builds the view by serialising this object with ToJsonString and deserialising the result
    /// into NotificationDetailedView, so only properties whose names match carry over.
    /// </summary>
    public virtual NotificationDetailedView GetDetailedViewObject()
    {
        var detailedTriggerEvent =
            JsonConvert.DeserializeObject<NotificationDetailedView>(this.ToJsonString());
        return detailedTriggerEvent;
    }

    /// <summary>
    /// Picks the typed column from the exact runtime type of the boxed value, so a float, decimal,
    /// short or string sets nothing. The column is looked up by name through reflection, so
    /// renaming those properties breaks this only at run time.
    /// </summary>
    public static void SetPropertyValueByType(TemplateNotification tempNotif, object propertyValue, bool isOldValue = false)
    {
        var setPropertyName = "";
        if (propertyValue is int)
            setPropertyName = isOldValue ? "oldValueInt32" :  "propertyValueInt32";
        else if (propertyValue is long)
            setPropertyName = isOldValue ? "oldValueInt64" :  "propertyValueInt64";
        else if (propertyValue is double)
            setPropertyName = isOldValue ? "oldValueDouble" :  "propertyValueDouble";
        else if (propertyValue is bool)
            setPropertyName = isOldValue ? "oldValueBool" :  "propertyValueBool";
        else if (propertyValue is DateTime)
            setPropertyName = isOldValue ? "oldValueDateTime" :  "propertyValueDateTime";
        if (!setPropertyName.IsNullOrEmpty())
            tempNotif.GetType().GetProperty(setPropertyName).SetValue(tempNotif, propertyValue);
    }

    public static TemplateNotification Get(long notifId, int productType)
    {
        // Both key parts are needed because ids come from a separate sequence for each productType
        // and are only unique within it.
        var conJunct = Restrictions.And(Restrictions.Eq("productType", productType),
            Restrictions.Eq("id", notifId));
        return DBService.FetchDatabaseFirstItem<TemplateNotification>(conJunct);
    }

    public static void CleanNotificationsForTemplate(int templateId)
    {
        // Before the bulk delete, monitoring is reverted for each row whose linked
        // NotificationInfo still exists. The delete then removes every row of the template
        // regardless.
        var notifications = DBService.FetchDatabaseItems<TemplateNotification>(Restrictions.Eq("templateId", templateId));
        foreach (var notif in notifications)
        {
            var licensingNotification = NotificationInfo.GetNotification(notif.notifInfoId);
            if (licensingNotification != null)  
            {
                ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(notif, licensingNotification.GetRowItem(), ChangeType.Removed);
            }
        }
        
        DBService.DeleteDatabaseItems<TemplateNotification>(Restrictions.Eq("templateId", templateId));
    }

    public override bool Equals(object obj)
    {
        if (obj is TemplateNotification notif)
        {
            return notif?.id == id && notif?.productType == productType;
        }
        return false;
    }

    /// <summary>
    /// Hashes the text "productType|id", for example "2|15", so objects that are equal under Equals
    /// always share a hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCodeList = new List<object> { productType, id };
        return string.Join("|", hashCodeList).GetHashCode();
    }
}

/// <summary>
/// NHibernate mapping in which productType and id form the composite id and each other property
/// maps to its own column. notifyMessageIds is stored through JsonType in a json column.
/// </summary>
public class TemplateNotificationMap : ClassMapping<TemplateNotification>
{
    public TemplateNotificationMap()
    {
        ComposedId(map =>
        {
            map.Property(x => x.productType);
            map.Property(x => x.id);
        });
        Property(x => x.templateId);
        Property(x => x.templateProfileType);
        Property(x => x.notifInfoId); 
        Property(x => x.tenantId);
        Property(x => x.triggerId);
        Property(x => x.notifiedTime);
        Property(x => x.entityDisplayName);
        Property(x => x.notificationMessage);
        Property(x => x.propertyValueStr); 
        Property(x => x.oldValueStr);
        Property(x => x.propertyValueInt32);
        Property(x => x.oldValueInt32); 
        Property(x => x.propertyValueInt64);
        Property(x => x.oldValueInt64);
        Property(x => x.propertyValueDouble);
        Property(x => x.oldValueDouble);
        Property(x => x.propertyValueBool);
        Property(x => x.oldValueBool);
        Property(x => x.propertyValueDateTime);
        Property(x => x.oldValueDateTime);
        Property(x => x.status);
        Property(x => x.resolveStatus);
        Property(x => x.recentFollowupNo);
        Property(x => x.isFollowupConfigured);
        Property(x => x.followupSentCount);
        Property(x => x.followupSentAvg); 
        Property(x => x.recentlyNotified);
        Property(x => x.nextFollowupOn); 
        Property(x => x.closedOn);
        Property(x => x.resolveTime);
        Property(x => x.resolveTimeAvg); 
        Property(x => x.assignees);
        Property(x => x.assigneeType);
        Property(x => x.assigneesInfo);
        Property(x => x.notifyMessageIds, map =>
        {
            map.Type<JsonType<Dictionary<string, Dictionary<int,Dictionary<int,string>>>>>();
            map.Column(col => col.SqlType("json"));
        });
    }
}

/*
 * Static helpers that read the values of one report attribute and test whether a value could
 * produce a notification of a given type. getReportData builds a single-column projection for the
 * attribute and runs the report through ReportHelper. CheckPossibilityOfNotificationForValue turns
 * a value into a double and compares it with zero.
 */
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class PossibleNotificationTracker
{
    /// <summary>
    /// The projection alias is the attribute name itself. The result of GetReport is cast directly
    /// to List&lt;object&gt;, so any other return type throws InvalidCastException here.
    /// </summary>
    public static List<object> getReportData(int reportId,int attributeId)
    {
        var attribute = AttributesCache.GetAttributeInfo(reportId, attributeId);
        var reportObj = new ReportDetails { reportId = reportId };
        var projList = Projections.ProjectionList()
            .Add(Projections.Property(attribute.attributeName),attribute.attributeName);
        return (List<object>)ReportHelper.GetReport(reportObj, projList);
    }

    public static void TempClass()
    {
        var defTemplate = NTemplateHandler.GetDefaultTemplates();
        var attribute = AttributesCache.GetAttributeInfo(1,95);
        var attributeTag = attribute.attributeTag;
        var attributeNotificationTypes = attribute.notificationTypes;
        var possibleNotificationCounts = new Dictionary<NotificationType, int>();
        var reportData = getReportData(1,95);
        attributeNotificationTypes.ForEach(type => possibleNotificationCounts.Add(type,0));
        
        foreach (var row in reportData)
        {
            var propertyValue = ((object[])row)[0];
            if (propertyValue is DateTime && (DateTime) propertyValue == DateTime.MinValue)
            {
                continue;
            }
        }
    }

    /// <summary>
    /// The value is first turned into a double by NotificationService.GetDoubleValue. Ondue needs
    /// exactly 0, Before a positive number and After a negative one, so 3 passes only Before and -2
    /// passes only After. Every other type returns false.
    /// </summary>
    public static bool CheckPossibilityOfNotificationForValue(object propertyValue, NotificationType notifType)
    {

        switch (notifType)
        {
            case NotificationType.Ondue:
            {
                var currentValue = NotificationService.GetDoubleValue(propertyValue);
                return currentValue == 0;
            }
            case NotificationType.Before:
            {
                var currentValue = NotificationService.GetDoubleValue(propertyValue);
                return currentValue > 0;
            }
            case NotificationType.After:
            {
                var currentValue = NotificationService.GetDoubleValue(propertyValue);
                return currentValue < 0;
            }
        }
        return false;
    }
    
    
}

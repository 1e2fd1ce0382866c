/*
 * Carries two public integer fields, with no behavior or validation.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views
{
    public class NotificationViewManagerResponse
    {
        public int templateReportId; 
        public int filterId;
    }
}

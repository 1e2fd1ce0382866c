namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// When admins of a reminder policy are told about its reminders (NotifierTemplate.
    /// notificationControlType): never, in a summary they schedule, or on every trigger.
    /// </summary>
    public enum TemplateMailNotificationConfig
    {
        Off = 0,
        Manual = 1,
        EveryTrigger = 2,
    }
}

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    /// <summary>
    /// Values start at 1, so zero is not defined.
    /// </summary>
    public enum ReminderLicenseResource
    {
        PolicyTemplate=1,
        Reminder=2
    }
}

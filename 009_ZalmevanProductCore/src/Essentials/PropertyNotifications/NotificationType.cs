namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    /// <summary>
    /// Ondue is the zero value.
    /// </summary>
    public enum NotificationType
    {
        Ondue = 0,
        Before = 1,
        After = 2,
        Criteria = 3,
        Info = 4,
        Onchange=5,
        Onincrement=6,
        Ondecrement=7,
        AttributeChange = 8,
    }
}

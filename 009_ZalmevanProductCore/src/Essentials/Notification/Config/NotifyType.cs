namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum NotifyType
    {
        None=0,
        Template=1,
        Email=2,
        Teams=3,
        onError = 4,
        onSuccess = 5,
        Mail = 6,
        TeamsMessage = 7,
    }
}

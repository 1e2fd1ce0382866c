namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating
{
    /// <summary>
    /// None is the zero value.
    /// </summary>
    public enum ReminderResolveStatus
    {
        None = 0,
        Pending = 1,
        Resolved =2,
        TriggerChanged=3,
        PolicyOnHold=4,
        ForceCloseByAdmin=5,
        Created = 6,
        RealizedResolved = 7,
        RealizedWillResolve = 8,
        

    }
}

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public enum RunStatus
    {
        NoAction,
        Success
    }
}

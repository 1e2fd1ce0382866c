namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    public enum TaskCycleType
    {
        OneTime
    }
}

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// Ordered from not started to success; the numbers must stay stable.
    /// </summary>
    public enum ExecutionLogStatus
    {
        NotStarted = 0,
        Running = 1,
        Failed = 2,
        PartialSuccess = 3,
        Success = 4
    }
}

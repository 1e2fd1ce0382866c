namespace Zalmevan.ProductCore.Essentials.Mgmt.Enum
{
    /// <summary>
    /// none is the zero value, before execution starts.
    /// </summary>
    public enum ActionExecutionStatus
    {
        none = 0,
        inProgress = 1,
        succeeded = 2,
        failed = 3,
        waitingForDepedency = 4,
        succeededWithWarning = 5,
        EXECUTED = 6,
        PARTIAL = 7,
        SUCCESS = 8,
        Skipped = 9,
        Success = 10,
    }
}

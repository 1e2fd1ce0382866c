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
        succeededWithWarning = 5
    }
}

namespace Zalmevan.ProductCore.Essentials.Mgmt.Enum
{
    /// <summary>
    /// Unknown is the zero value.
    /// </summary>
    public enum SubTaskStatus
    {
        Unknown = 0,
        Succeeded = 1,
        Failed = 2,
        PartiallySucceeded = 3,
        waitingForApproval = 4,
        waitingForDependency = 5
    }
}

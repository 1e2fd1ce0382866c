namespace Zalmevan.ProductCore.Essentials.Mgmt.Enum
{
    /// <summary>
    /// Where a management task was started, kept as the task's executionSource. A task run from a
    /// report in the portal is a direct action (MgmtExecutionSource.DirectAction); a task of an app
    /// function gets its own value, apart from workflow runs.
    /// </summary>
    public enum ManagementTaskTypes
    {
        WebTask = (int)MgmtExecutionSource.DirectAction,
        AppTask = 2
    }
}

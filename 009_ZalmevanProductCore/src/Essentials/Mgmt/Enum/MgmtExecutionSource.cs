namespace Zalmevan.ProductCore.Essentials.Mgmt.Enum
{
    /// <summary>
    /// DirectAction is the zero value.
    /// </summary>
    public enum MgmtExecutionSource
    {
        DirectAction = 0,
        Workflow = 1
    }
}

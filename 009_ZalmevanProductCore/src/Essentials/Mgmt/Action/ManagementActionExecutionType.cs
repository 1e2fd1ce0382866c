namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    /// <summary>
    /// Immediate is the zero value.
    /// </summary>
    public enum ManagementActionExecutionType
    {
        Immediate=0,
        Post=1
    }
}

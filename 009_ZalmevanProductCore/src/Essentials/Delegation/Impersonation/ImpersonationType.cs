namespace Zalmevan.ProductCore.Essentials.Delegation.Impersonation
{
    /// <summary>
    /// None is the zero value, meaning no impersonation.
    /// </summary>
    public enum ImpersonationType
    {
        None = 0,
        Account = 1,
        Role = 2,
        Logic = 3
    }
}

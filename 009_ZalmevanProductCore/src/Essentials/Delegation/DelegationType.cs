namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// UnKnown is the zero value, so an unset field reads as unknown.
    /// </summary>
    public enum DelegationType
    {
        UnKnown = 0,
        Role = 1,
        Scope = 2,
        VirtualScope = 3,
        Admin = 4,
        ExpandRoles = 5,
    }
}

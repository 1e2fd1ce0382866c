namespace Zalmevan.ActiveDirectory.Helpers
{
    /// <summary>
    /// Scope type numbers of the app settings: a scope type is the id of the delegation control
    /// that scopes the data, and an Active Directory domain is scope 50 (the number that the
    /// essentials patch gives the AD product scope, beside 1 for a Microsoft 365 tenant).
    /// </summary>
    public enum ScopeType
    {
        AD_DOMAIN = 50
    }
}

namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    public enum UserScopeSelectPreference
    {
        DEFAULT = 0,
        SINGLE = 1,
        MULTIPLE = 2
    }
}

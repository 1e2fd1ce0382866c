namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    public enum DelegationUserScopeSelection
    {
        Full_Access_Without_User_Creation
    }
}

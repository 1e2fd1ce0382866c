namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public enum PermissionRuleType
    {
        Allow
    }
}

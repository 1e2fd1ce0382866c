namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    public enum EntityRuleCategory
    {
        Automated
    }
}

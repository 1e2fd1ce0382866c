namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    public enum RuleTab
    {
        CloudOne_CloudOne_CloudOne_Account_Management
    }
}

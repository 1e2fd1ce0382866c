namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Backs up the rule cache data and processes it afterwards.
    /// </summary>
    public interface IPuRuleBackUp
    {
        void BackUpPuRuleCacheData();

        void ProcessPuRuleBackUpData();
    }
}

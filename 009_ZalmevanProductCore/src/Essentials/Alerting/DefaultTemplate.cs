namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Mail template ids that the alert policies use unless a customised template is chosen.
    /// </summary>
    public enum DefaultTemplate
    {
        DefaultAlertPolicyTemplate
    }
}

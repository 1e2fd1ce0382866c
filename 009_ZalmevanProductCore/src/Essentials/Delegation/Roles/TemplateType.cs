namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    /// <summary>
    /// Values start at 1, so zero is not a defined template type.
    /// </summary>
    public enum TemplateType
    {
        Roles=1,
        EntityTracking=2,
        DelegationTemplates = 3,
        TrackingTemplates = 4,
    }
}

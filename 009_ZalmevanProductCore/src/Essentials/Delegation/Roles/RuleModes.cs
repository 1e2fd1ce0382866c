namespace Zalmevan.ProductCore.Essentials.Delegation.Roles
{
    /// <summary>
    /// Values start at 1, so zero is not a defined mode.
    /// </summary>
    public enum RuleModes
    {
        Picker=1,
        Default=2,
        AdvancedCR=3
    }
}

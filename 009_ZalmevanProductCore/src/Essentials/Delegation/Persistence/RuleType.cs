namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    /// <summary>
    /// Unspecified is -1 so that zero stays InternalRole.
    /// </summary>
    public enum RuleType
    {
        Unspecified = -1,
        InternalRole=0,
        ManagementProfileInfo=1,
        IntraSourceRole=2
    }
}

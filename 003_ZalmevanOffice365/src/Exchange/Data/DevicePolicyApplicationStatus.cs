/*
 * How far a device policy applied, numbered 0-4; Unknown is the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum DevicePolicyApplicationStatus
    {
        Unknown,
        NotApplied,
        AppliedInFull,
        PartiallyApplied,
        ExternallyManaged
    }
}

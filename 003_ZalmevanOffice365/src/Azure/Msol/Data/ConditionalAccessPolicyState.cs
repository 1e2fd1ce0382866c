/*
 * Policy state; Enabled is 0, so it is the default, and Unknown is int.MaxValue.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum ConditionalAccessPolicyState
    {
        Enabled = 0,
        Disabled =1,
        EnabledForReportingButNotEnforced =2,
        Unknown=int.MaxValue

    }
}

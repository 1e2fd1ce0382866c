/*
 * Location scope of a policy: all trusted, all, or custom, numbered 1-3.
 */
namespace Zalmevan.Office365.Azure.Msol.Data
{
    public enum ConditionalAccessPoliciesLocations
    {
        AllTrusted = 1,
        All=2,
        Custom=3
    }
}

/*
 * None = 0, Selected = 1, All = 2; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum GroupExpiryPolicyType
    {
        None = 0,
        Selected,
        All
    }
}

/*
 * None = 0, Owner = 1, Guest = 2; None is the default.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum MemberType
    {
        None = 0,
        Owner,
        Guest
    }
}

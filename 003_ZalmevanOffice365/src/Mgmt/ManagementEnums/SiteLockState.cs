/*
 * NoAccess = 0 is the default, so an uninitialized field reads as NoAccess.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum SiteLockState
    {
        NoAccess = 0,
        ReadOnly,
        Unlock
    }
}

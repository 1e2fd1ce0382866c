/*
 * Everyone = 0 is the default; Limited = 1, Owner = 2.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum SiteSharingPermission
    {
        Everyone = 0,
        Limited,
        Owner
    }
}

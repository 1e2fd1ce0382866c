/*
 * Read = 0 is the default; FullControl is implicitly 4.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum SitePermissionLevel
    {
        Read = 0,
        Contribute,
        Edit,
        Design,
        FullControl
    }
}

/*
 * Public = 0 is the default; Private is implicitly 1.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum GroupSitePrivacy
    {
        Public = 0,
        Private
    }
}

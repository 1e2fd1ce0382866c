/*
 * VisitorGroup = 0 is the default; SiteAdmin is implicitly 3.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum SpoMembershipType
    {
        VisitorGroup=0,
        MemberGroup,
        OwnerGroup,
        SiteAdmin,
    }
}

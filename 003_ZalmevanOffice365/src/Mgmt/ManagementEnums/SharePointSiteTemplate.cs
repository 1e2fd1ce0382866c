/*
 * Explicit values from None = 0 to EnterpriseWiki = 15, so None is the default; since every number
 * is written out, reordering members keeps each value, and 16 is the next free one.
 */
namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    public enum SharePointSiteTemplate
    {
        None = 0,
        BlankSite = 1,
        ClassicTeamSite = 2,
        TeamSiteNoO365Group = 3,
        TeamSiteWithO365Group = 4,
        CommunicationSite = 5,
        DocumentWorkSpace = 6,
        DocumentCenter = 7,
        ProjectSite = 8,
        eDiscoveryCenter = 9,
        RecordsCenter = 10,
        EnterpriseSearchCenter = 11,
        BasicSearchCenter = 12,
        VisioProcessRepository = 13,
        PublishingPortal = 14,
        EnterpriseWiki = 15
    }
}

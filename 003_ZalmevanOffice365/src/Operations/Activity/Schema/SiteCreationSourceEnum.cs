/*
 * Sources run 1 to 10 in declaration order, so inserting one renumbers the later members; Unknown
 * is int.MaxValue.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SiteCreationSourceEnum
    {
        SPTenantAdmin = 1,
        ODB,
        SPHome,
        AADPortal,
        EXO,
        O365AdminCenter,
        TeamsService,
        API,
        MSGraph,
        Yammer,
        Unknown = int.MaxValue
    }
}

/*
 * Two enums for delegated service app authorization, a scope and a module, each defaulting to None
 * at 0.
 */
namespace Zalmevan.Office365.Operations.Auth.DelegatedServiceApp
{
    public enum AuthScope
    {
        None,
        Tenant,
        Profile
    }

    public enum Module
    {
        None,
        Mail,
        TeamsBotSetup,
        TeamsBotAppCatalogSubmission,
        SkypeTeamsAPI,
        FullAccess,
        PartnerCenter,
        PartnerCenterGraph
    }
}

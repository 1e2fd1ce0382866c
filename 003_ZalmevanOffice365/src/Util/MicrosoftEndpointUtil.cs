/*
 * Builds per-tenant URLs and OAuth scopes for Microsoft Graph, Outlook, Azure management and login
 * services. Every address starts from the tenant's Azure environment name, read from the cached
 * TenantInfo with "General" as the fallback, which AzureAppSettings turns into a base address for
 * that environment. The Graph and resource helpers then add fixed path segments by plain string
 * concatenation, with no separator inserted. Templates holding {0}, {1} or {2} are returned
 * unfilled, so callers must supply the ids. Most lookups turn a null setting into an empty string,
 * but the two Graph base lookups pass null through.
 */
using System.Security.Cryptography.X509Certificates;
using Zalmevan.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.ProductCore.Essentials.Caching;
using static Zalmevan.Configurations.AzureAppSettings;

namespace Zalmevan.Office365.Util
{
    public class MicrosoftEndpointUtil
    {
    
        internal static string GetAzureEnvironment(int tenantId)
        {
            // A missing tenant and a null azureEnvironment both end in "General".
            return ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.Get(tenantId, true)?.azureEnvironment ?? "General";
        }

        internal static string GetAzureGraphEndpoint(int tenantId)
        {
            return AzureAppSettings.GetAzureGraphEndpoint(GetAzureEnvironment(tenantId));
        }

        internal static string GetMicrosoftGraphEndpoint(int tenantId)
        {
            return AzureAppSettings.GetMicrosoftGraphEndpoint(GetAzureEnvironment(tenantId));
        }

        internal static string GetMicrosoftGraphFullScope(int tenantId)
        {
            // Example: if the tenant's Graph endpoint is E, the result is E followed directly by
            // ".default". A null endpoint gives just ".default".
            return GetMicrosoftGraphEndpoint(tenantId) + ".default";
        }

        internal static string GetMicrosoftGraphByVersion(int tenantId, GraphVersion graphVersion)
        {
            // Only V10 selects the v1.0 base; any other GraphVersion value falls through to beta.
            if(graphVersion == GraphVersion.V10)
                return GetMicrosoftGraphV10(tenantId);

            return GetMicrosoftGraphBeta(tenantId);
        }
        
        internal static string GetMicrosoftGraphBeta(int tenantId)
        {
            return GetMicrosoftGraphEndpoint(tenantId) + "beta/";
        }
        /// <summary>
        /// The version segment goes straight after the Graph endpoint, for example E + "v1.0/". The
        /// resource helpers below then add their paths after that trailing slash.
        /// </summary>
        internal static string GetMicrosoftGraphV10(int tenantId)
        {
            return GetMicrosoftGraphEndpoint(tenantId) + "v1.0/";
        }

        internal static string GetLoginEndpoint(int tenantId)
        {
            return AzureAppSettings.GetLoginEndpoint(GetAzureEnvironment(tenantId)) ?? "";

        }
        internal static string GetSendMailByMicrosoftGraphEndpoint(int tenantId, GraphVersion graphVersion)
        {
            return GetMicrosoftGraphByVersion(tenantId, graphVersion) + "me/microsoft.graph.sendmail";
        }

        internal static string GetOutlookEndpoint(int tenantId)
        {
            return AzureAppSettings.GetOutlookEndpoint(GetAzureEnvironment(tenantId)) ?? "";
        }
        internal static string GetOutlookAdminEndpoint(int tenantId)
        {
            return GetOutlookEndpoint(tenantId) + "/adminapi/beta";
        }

        internal static string GetMicrosoftTokenEndpointV2(int tenantId)
        {
            // Unlike GetAzureEnvironment, the TenantGuid read has no null check. The tenant must
            // be in ScopeInfoCache, or this throws NullReferenceException.
            return AzureAppSettings.GetTokenEndpoint(GetAzureEnvironment(tenantId),
                                                            ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.Get(tenantId, true).TenantGuid.ToString(),
                                                            "V2") ?? "";
        }

        internal static string GetMicrosoftBotTokenEndpointV2(int tenantId, bool singleTenantBot)
        {
            // A single-tenant bot gets a token endpoint bound to the tenant's GUID. Otherwise the
            // "common" segment is used, and the tenant id only picks the Azure environment.
            if (singleTenantBot)
                return AzureAppSettings.GetTokenEndpoint(GetAzureEnvironment(tenantId),
                                                                ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.Get(tenantId, true).TenantGuid.ToString(),
                                                                "V2") ?? "";
            else
                return AzureAppSettings.GetTokenEndpoint(GetAzureEnvironment(tenantId), "common", "V2") ?? "";
            

        }

        public static string GetOffice365SignOutEndpointV2(int tenantId)
        {
            return AzureAppSettings.GetOffice365SignoutEndpoint(GetAzureEnvironment(tenantId),"V2") ?? "";
        }

        internal static string GetAuthorityUrl(int tenantId)
        {
            return AzureAppSettings.GetAuthorityUrl(GetAzureEnvironment(tenantId),
                                                            ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.Get(tenantId, true).TenantGuid.ToString(),
                                                            "V2") ?? "";
        }

        internal static string GetAuthorizationEndpoint(int tenantId)
        {
            // This takes its id from GetScopeGuid, not from the TenantInfo.TenantGuid that the
            // token and authority endpoints use.
            return AzureAppSettings.GetAuthorizationEndpoint(GetAzureEnvironment(tenantId),
                                                        ScopeInfoCache<Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(tenantId, true).ToString(),
                                                        "V2") ?? "";
        }


        internal static string GetAzureRestEndpoint(int tenantId)
        {
            return AzureAppSettings.GetAzureRestEndpoint(GetAzureEnvironment(tenantId)) ?? "";
        }

       
        internal static string GetAzureManagementUserImpersonationScope(int tenantId)
        {
            // The scope is the Azure REST endpoint followed directly by "user_impersonation".
            // Because of the empty-string fallback, an unset endpoint yields just that suffix.
            return GetAzureRestEndpoint(tenantId) + "user_impersonation";
        }
       
        internal static string GetMicrosoftGraphReports(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "reports/";
        }

        internal static string GetRootSiteEndpoint(int tenantId)
        {
            return GetMicrosoftGraphV10(tenantId) + "sites/root";
        }

        internal static string GetDelegatedMessagesEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "me/messages";
        }
        internal static string GetMessagesEndpoint(int tenantId)
        {
            // {0} is left for the caller to fill with a user identifier before the URL is used.
            return GetMicrosoftGraphBeta(tenantId) + "users/{0}/messages";
        }

        internal static string GetUsersEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "users/{0}";
        }

        internal static string GetTeamApps(int tenantId)
        {
            return GetMicrosoftGraphV10(tenantId) + "appCatalogs/teamsApps";
        }

        internal static string GetTeamChatEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "chats/{0}";
        }

        internal static string GetOrganizationEndpoint(int tenantId)
        {
            return GetMicrosoftGraphV10(tenantId) + "organization";
        }

        internal static string GetSiteByIdEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}";
        }

        internal static string GetDriveByIdEndpoint(int tenantId)
        {
            // These are positional placeholders: {0} is the site id and {1} the drive id. The item
            // variant below adds {2} for the item id.
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}/drives/{1}";
        }

        internal static string GetItemByIdEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}/drives/{1}/items/{2}";
        }

        internal static string GetItemSharesEndpoint(int tenantId, GraphVersion graphVersion)
        {
            return GetMicrosoftGraphByVersion(tenantId, graphVersion) + "shares/{0}";
        }

        internal static string GetDriveEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}/drives";
        }

        internal static string GetRootFolderEndpoint(int tenantId)
        {
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}/drives/{1}/root";
        }

        internal static string GetRootFolderByIdEndpoint(int tenantId)
        {
            // {2} comes after "root:/", so it takes a path relative to the drive root rather than
            // an item id.
            return GetMicrosoftGraphBeta(tenantId) + "sites/{0}/drives/{1}/root:/{2}";
        }
    }
}

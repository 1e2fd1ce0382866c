/*
 * Creates Microsoft Graph SDK clients, either from the tenant's cached application token or from a
 * delegated service-app token. Each client points at the tenant's Graph v1.0 base URL and sends
 * through a LoggingHandler, so failed calls are logged before the exception reaches the caller.
 */
using Zalmevan.Office365.Operations.LocalCache;
using Microsoft.Graph;
using System.Net.Http;

using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;

namespace Zalmevan.Office365.Util
{
    public class MicrosoftGraphUtil
    {
        
        public static GraphServiceClient ConnectDirectory(int tenantId)
        {
            // Blocks on the cached token task with .Result, so a failure surfaces wrapped in an
            // AggregateException.
            string token =  Operations.LocalCache.ServiceApplicationInfoCache.GetTokenForGraph(tenantId).Result;
            return GetGraphServiceClient(tenantId, token);
        }

        public static GraphServiceClient ConnectDirectoryByDelegatedServiceApp(int id, Module module, AuthScope authScope)
        {
            string accessToken = null;
            int tenantId = 0;
            // For Tenant scope, id is the tenant id itself. For other scopes, id is looked up in
            // the functionality mapper to find the owning tenant, whose environment then picks the
            // base URL.
            if(authScope == AuthScope.Tenant)
            {
                accessToken =  DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(id, module);
                tenantId = id;
            }
            else
            {
                accessToken =  DelegatedServiceAppTokenGenerator.GetAccessTokenForUser(id, module);
                tenantId = DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper((long)id, module).TenantId;
            }

            return GetGraphServiceClient(tenantId, accessToken);
        }

        private static GraphServiceClient GetGraphServiceClient(int tenantId, string token)
        {
            // Each call builds a new HttpClient and passes the given token to SimpleAuthProvider.
            GraphServiceClient graphClient = new GraphServiceClient(
                                                                new HttpClient(new LoggingHandler()),
                                                                new SimpleAuthProvider(token),
                                                                MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId));
            return graphClient;
        }
    }
}

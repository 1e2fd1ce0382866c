/*
 * Thin wrappers that fetch delegated service access and refresh tokens from the service
 * application cache. They pass a tenant id with AuthScope.Tenant or an account id with
 * AuthScope.Profile.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Microsoft.Graph;

namespace Zalmevan.Office365.Operations.Auth.DelegatedServiceApp
{
    public class DelegatedServiceAppTokenGenerator
    {
        /// <summary>
        /// forceNewToken defaults to false and is passed unchanged to the cache, as is the tenant
        /// id widened to long.
        /// </summary>
        public static string GetAccessTokenForTenant(int tenantId, Module module, bool forceNewToken = false)
        {
            return LocalCache.ServiceApplicationInfoCache.GetAccessTokenFromDelegatedService(tenantId, module, forceNewToken, AuthScope.Tenant);
        }

        public static string GetAccessTokenForUser(long accountId, Module module, bool forceNewToken = false)
        {
            return LocalCache.ServiceApplicationInfoCache.GetAccessTokenFromDelegatedService(accountId, module, forceNewToken, AuthScope.Profile);
        }

        public static string GetRefreshTokenForTenant(int tenantId, Module module)
        {
            return LocalCache.ServiceApplicationInfoCache.GetRefreshTokenOfDelegatedServiceApp(tenantId, module, AuthScope.Tenant);
        }

        public static string GetRefreshTokenForUser(long accountId, Module module)
        {
            return LocalCache.ServiceApplicationInfoCache.GetRefreshTokenOfDelegatedServiceApp(accountId, module, AuthScope.Profile);
        }
    }
}

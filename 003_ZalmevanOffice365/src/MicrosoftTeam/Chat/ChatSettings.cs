/*
 * Keeps per-tenant Teams chat sync settings in ProfileTypeTenantManager under one fixed key, and
 * on each read overwrites the tenant GUID and service app fields from other caches. Get returns
 * null when nothing is stored; Put writes whatever object it is given under the same key.
 */
using System;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.MicrosoftTeam.Chat
{
    /// <summary>
    /// With the error flag set to true, any code that references this class fails to compile.
    /// </summary>
    [Obsolete("Use TeamsAdvancedReportingSettings object instead", true)]
    public class ChatSettings
    {
        public int TenantId;
        public DateTime syncFromDateTime;
        public Guid serviceAppId;
        public string serviceAppDisplayName;
        public bool isInitialMessagesSync = false;
        public Guid tenantGuid;
        public bool isServiceAppGotProtectedResourceAccess = true;
        public ChatSettings(int tenantId) 
        {
            TenantId = tenantId;
        }
        public static ChatSettings Get(int tenantId)
        {
            const string cacheKey = "ChatSettings";
            // Checking the key first makes an unstored entry return null instead of reaching Get.
            if (!ProfileTypeTenantManager.HasKey(cacheKey, ModulesEnum.Teams, tenantId))
                return null;

            // Any tenantGuid, serviceAppId and serviceAppDisplayName read from storage are
            // replaced with current cache values here.
            return ProfileTypeTenantManager.Get<ChatSettings>(cacheKey, ModulesEnum.Teams, tenantId).ApplyServiceAppInfo();
        }

        public static void Put(int tenantId,object data)
        {
            // This key must stay identical to the one in Get. Because data is typed as object,
            // nothing checks that it has the shape Get reads.
            const string cacheKey = "ChatSettings";

            ProfileTypeTenantManager.Put(cacheKey, ModulesEnum.Teams, data, tenantId);
        }


        /// <summary>
        /// Get the service app details (display name and client id)
        /// </summary>
        /// <returns>The current chat settings instance</returns>
        public ChatSettings ApplyServiceAppInfo()
        {
            tenantGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(TenantId);
            serviceAppDisplayName = ServiceApplicationInfoCache.Get(TenantId, ServiceApplicationName.ZalmeVanServiceApplication)?.displayName;
            // When the cache has no entry for the service app, the id falls back to Guid.Empty and
            // the display name above stays null.
            serviceAppId = ServiceApplicationInfoCache.Get(TenantId, ServiceApplicationName.ZalmeVanServiceApplication)?.clientId ?? Guid.Empty;
            return this;
        }
    }
}

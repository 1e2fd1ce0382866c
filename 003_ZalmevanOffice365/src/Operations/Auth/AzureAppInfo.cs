using System;
using System.Linq;

using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Setup.Tenant;
using NHibernate.Criterion;
using NHibernate;

namespace Zalmevan.Office365.Operations.Auth
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Zalmevan.Office365.Util;

    /// <summary>
    /// App registration descriptor. Every constructed instance registers itself in Items by name,
    /// so a later instance with the same name replaces an earlier one.
    /// </summary>
    public class AzureAppInfo
    {
        public virtual Guid tenantId { get; set; }
        public virtual string name { get; set; }
        public virtual string clientId { get; set; }
        public virtual string accessPoint { get; set; }
        public virtual bool isAdminConsent { get; set; }
        public virtual bool toPersist { get; set; }
        public virtual bool isClientApp { get; set; }

        public static Dictionary<string, AzureAppInfo> Items = new Dictionary<string, AzureAppInfo>();

        /// <summary>
        /// Built-in apps carry an empty tenant GUID. Their client id values are placeholder keys,
        /// and they register at type initialisation, before LoadClientApps runs.
        /// </summary>
        private static AzureAppInfo DirectoryRead = new AzureAppInfo(Guid.Empty, "directoryRead", "DIRECTORY_READ_CLIENT_ID", AzureAppSettings.graphEndpoint, true, true);
        public static AzureAppInfo ProfileRead = new AzureAppInfo(Guid.Empty, "profileRead", "PROFILE_READ_CLIENT_ID", AzureAppSettings.microsoftGrpahFullScope, false, true);
        public static AzureAppInfo MailSend = new AzureAppInfo(Guid.Empty, "mailSend", "MAIL_SEND_CLIENT_ID", AzureAppSettings.microsoftGrpahFullScope, false, true);
        public static AzureAppInfo DirectoryWrite = new AzureAppInfo(Guid.Empty, "dirWrite", "DIRECTORY_WRITE_CLIENT_ID", AzureAppSettings.microsoftGrpahFullScope, true, true);
        public static AzureAppInfo MgmtData = new AzureAppInfo(Guid.Empty, "mgmtData", "MGMT_DATA_CLIENT_ID", AzureAppSettings.managementEndpoint, true, true);
        public static AzureAppInfo AuditApp;
        /// <summary>
        /// These are aliases, not separate registrations. They share DirectoryWrite's name and
        /// settings.
        /// </summary>
        public static AzureAppInfo DirectoryReadPermission = DirectoryWrite;
        public static AzureAppInfo FirstApp = DirectoryWrite;

        public static bool hasClientAppsLoaded = false;

        /// <summary>
        /// Stored custom apps are loaded on first use of the type. Because the static field
        /// initialisers run first, stored apps with a built-in name override the built-in entry.
        /// </summary>
        static AzureAppInfo()
        {
            LoadClientApps();
        }

        public AzureAppInfo() { }

        public AzureAppInfo(Guid tenantId, string name, string clientId, string accessPoint, bool isAdminConsent, bool toPersist, bool isClientApp = false)
        {
            this.tenantId = tenantId;
            this.name = name;
            this.clientId = clientId;
            this.accessPoint = accessPoint;
            this.isAdminConsent = isAdminConsent;
            this.toPersist = toPersist;
            this.isClientApp = isClientApp;
            // Registration happens as a side effect, which also applies to the instances
            // NHibernate builds through the full constructor path in LoadClientApps.
            Items[name] = this;
        }

        /// <summary>
        /// Identity is tenant GUID plus client id, matching the composite key in the mapping. The
        /// name plays no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj==null) return false;

            // A non-AzureAppInfo argument throws InvalidCastException instead of returning false.
            AzureAppInfo appInfo = (AzureAppInfo)obj;
            if (this.tenantId == appInfo.tenantId && this.clientId == appInfo.clientId) return true;

            return false;
        }

        public override int GetHashCode()
        {
            return (this.tenantId.ToString() + "|" + this.clientId).GetHashCode();
        }

        /// <summary>
        /// For tenant-based apps, an existing row with the same tenant and name is deleted first,
        /// together with the tenant's cached sign-in record for that app name, so the new app starts
        /// without old tokens.
        /// </summary>
        public virtual void Persist(bool isTenantBasedApp = false)
        {
            try
            {
                if (isTenantBasedApp)
                {
                    var dict1 = new Dictionary<string, Object>() { { "tenantId", this.tenantId }, { "name", this.name } };
                        using (ISession session = DBService.GetSession())
                        {
                            var appInfoList = session.CreateCriteria<AzureAppInfo>()
                                .Add(Restrictions.AllEq(dict1)).List<AzureAppInfo>();
                            if (appInfoList != null && appInfoList.Count != 0)
                            {
                                Log.Info("Deleting AppInfo for App: " + this.name);
                                DBService.Delete(appInfoList[0]);
                                // Matches on app name and tenant, so only this tenant's record
                                // for the app is removed.
                                AzureAppAuthInfo appAuthInfo = AzureAppAuthInfoCache.Items.FirstOrDefault(existingAuthInfo => existingAuthInfo.appName == this.name && existingAuthInfo.tenantId == this.tenantId);
                                if (appAuthInfo != null)
                                {
                                    Log.Info("Deleting AuthInfo for App: " + this.name);
                                    AzureAppAuthInfoCache.Items.Remove(appAuthInfo);
                                    DBService.Delete(appAuthInfo);
                                }



                            }
                        }
                }
                DBService.Insert(this);
                
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
            }
        }
        
        public static void LoadClientApps()
        {
            try
            {
                // If the database is not ready the method returns before setting the flag, so a
                // later call can retry. Load errors set the flag neither.
                if (!hasClientAppsLoaded)
                {
                    if (!PersistentManager.NHibernatePersistentManager.IsActive)
                    {
                        Log.Info("PersistentManager Not Yet Prepared");
                        return;
                    }

                    using (ISession session = DBService.GetSession())
                    {
                        var appInfoList = session.CreateCriteria<AzureAppInfo>().List<AzureAppInfo>();
                        if (appInfoList != null) { 
                            if (appInfoList.Count > 0)
                            {
                                foreach (AzureAppInfo appInfo in appInfoList)
                                {
                                    Log.Info("Loading AzureAppInfo for "+appInfo.name);
                                    new AzureAppInfo(appInfo.tenantId, appInfo.name, appInfo.clientId, appInfo.accessPoint, appInfo.isAdminConsent, appInfo.toPersist, appInfo.isClientApp);
                                }
                            }
                        }
                    }
                }
                hasClientAppsLoaded = true;

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Runs synchronously and only wraps the result in a task.
        /// </summary>
        public static async Task<string> GetTokenForWindowsGraphAppAsync(int tenantId, bool forceNewToken = false)
        {
            return GetTokenForWindowsGraphApp(tenantId, forceNewToken);
        }
        
        public static string GetTokenForWindowsGraphApp(int tenantId, bool forceNewToken = false)
        {
            // Uses the service app only when the first app needs re-authentication and the service
            // app holds the listed permission. Otherwise it falls back to the delegated first-app
            // token.
            if (AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.FirstApp.name).authenticationRequired)
            {
                ServiceAppInfo serviceApp = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                if (serviceApp != null)
                {
                    if (serviceApp.permissions != null && serviceApp.permissions.Contains("78c8a3c8-a07e-4b9e-af1b-b5ccab50a175"))
                    {
                        return ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), forceNewToken, ServiceApplicationName.ZalmeVanServiceApplication);
                    }
                }
            }

            return
                AzureAppAuthenticator.GetAccessToken(tenantId, AzureAppInfo.FirstApp,
                    MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), forceNewToken)
                ;
        }
        
        public static async Task<string> GetTokenForMicrosoftGraphAppAsync(int tenantId, bool forceNewToken = false, bool getFirstAppToken = false)
        {
            return GetTokenForMicrosoftGraphApp(tenantId, forceNewToken, getFirstAppToken);
        }
        public static async Task<string> GetTokenForMicrosoftGraphAppAsync2(int tenantId, bool forceNewToken = false)
        {
            return AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.MailSend.name)
                .GetToken(MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), true);

        }

        public static string GetTokenForMicrosoftGraphApp(int tenantId, string resource, bool forceNewToken = false, bool getFirstAppToken = false)
        {
            // Unless the first app is requested explicitly, the service app is preferred whenever
            // it holds either listed permission.
            if (!getFirstAppToken)
            {
                ServiceAppInfo serviceApp = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                if (serviceApp != null)
                {
                    if (serviceApp.permissions != null && (serviceApp.permissions.Contains("7ab1d382-f21e-4acd-a863-ba3e13f7da61") || serviceApp.permissions.Contains("19dbc75e-c2e2-444c-a770-ec69d8559fc7")))
                    {
                        return ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, forceNewToken, ServiceApplicationName.ZalmeVanServiceApplication);
                    }
                }
            }



            return GetTokenFromFirstApp(tenantId, resource, forceNewToken);
        }
        public static string GetTokenForAzureSync(int tenantId, string resource, bool forceNewToken = false)
        {
            // When this config is set and a service app exists, it is used without checking its
            // permissions.
            if(ProductCore.AppEnvironment.AppConfig.HasConfig("useServiceAppForEntraSync"))
            {
                ServiceAppInfo serviceApp = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                if (serviceApp != null)
                {
                    return ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, forceNewToken, ServiceApplicationName.ZalmeVanServiceApplication);
                }
            }
            // MSP-added tenants, and tenants with no full-access delegated mapping, try the
            // service app first.
            bool isMSP = ScopeInfoCache<TenantInfo>.Get(tenantId, true)?.isAddedByMsp ?? false;
            if (DelegatedServiceAppFunctionalityMapper.GetFunctionalityMapper(
                    tenantId,
                    Module.FullAccess,
                    AuthScope.Tenant) == null || isMSP
            )
            {
                ServiceAppInfo serviceApp = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);

                if (serviceApp != null)
                {
                    if (serviceApp.permissions != null && (serviceApp.permissions.Contains("7ab1d382-f21e-4acd-a863-ba3e13f7da61") || serviceApp.permissions.Contains("19dbc75e-c2e2-444c-a770-ec69d8559fc7")))
                    {
                        return ServiceApplicationInfoCache.GetAuthToken(tenantId, resource, forceNewToken, ServiceApplicationName.ZalmeVanServiceApplication);
                    }
                }
            }



            return GetTokenFromFirstApp(tenantId, resource, forceNewToken);
        }
        /// <summary>
        /// Uses the first-app record's own token unless the delegated service app is reachable for
        /// the tenant.
        /// </summary>
        public static string GetTokenFromFirstApp(int tenantId, string resource, bool forceNewToken = false)
        {
            return !AzureAppAuthInfo.IsDelegatedAppAccessible(tenantId)
                ? AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.FirstApp.name).GetToken(resource, forceNewToken)
                : DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(tenantId, Module.FullAccess, forceNewToken);
        }

        public static string GetTokenForMicrosoftGraphApp(int tenantId, bool forceAccessToken = false, bool getFirstAppToken = false) => GetTokenForMicrosoftGraphApp(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), forceAccessToken, getFirstAppToken);
    }

    public class FirstApp
    {
    }
}

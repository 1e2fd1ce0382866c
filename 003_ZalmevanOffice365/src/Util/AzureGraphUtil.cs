/*
 * Builds Azure AD Graph clients and resolves a tenant's initial domain prefix from a numeric
 * tenant id. Both start from the app record that AzureAppAuthInfoCache returns for
 * AzureAppInfo.FirstApp. GetInitialTenantName checks the per-tenant Office365 profile store first
 * and calls FetchInitialTenantName only on a miss, saving non-empty results so later calls skip
 * the lookup. The fetch uses the stored tenant name directly when it ends in onmicrosoft.com, and
 * otherwise asks Microsoft Graph for the tenant's domains.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using NHibernate.Linq;
using System;

namespace Zalmevan.Office365.Util
{
    public class AzureGraphUtil
    {
        public static ActiveDirectoryClient GetADClientForGraph(int tenantId)
        {
            ActiveDirectoryClient azureClient = null;
            string serviceUrl;
            try
            {
                // The service URL joins the Graph endpoint and the app's tenant name with a double
                // slash. The token delegate is handed to the client rather than awaited here.
                serviceUrl = MicrosoftEndpointUtil.GetAzureGraphEndpoint(tenantId) + "//" + AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.FirstApp.name).tenantName;
                azureClient = new ActiveDirectoryClient(new Uri(serviceUrl),
                    async () => await AzureAppInfo.GetTokenForWindowsGraphAppAsync(tenantId, false));
            }
            catch (Exception e)
            {
                // Any failure, including a missing app record, is logged with the tenant id, and
                // the method then returns null, so callers must check the result.
                Log.Exception(e, $"TenantId:{tenantId}");
            }
            return azureClient;
        }

        public static string GetInitialTenantName(int tenantId)
        {
            string key = $"InitialTenantName";
            bool isContainsinitialName = ProfileTypeTenantManager.HasKey(key, ModulesEnum.Office365, tenantId);
            if (isContainsinitialName)
                return ProfileTypeTenantManager.Get<string>(key, ModulesEnum.Office365, tenantId);
            else
            {
                var deserializedResult = FetchInitialTenantName(tenantId);
                // Null or empty results are not stored, so a failed lookup is retried on every
                // call.
                if (!deserializedResult.IsNullOrEmpty())
                    ProfileTypeTenantManager.Put(key, ModulesEnum.Office365, deserializedResult, tenantId);

                return deserializedResult;
            }
        }

        private static string FetchInitialTenantName(int tenantId)
        {
            try
            {
                AzureAppAuthInfo azureApp = AzureAppAuthInfoCache.GetByTenant(tenantId, AzureAppInfo.FirstApp.name);
                if(azureApp != null)
                {
                    var tenantName = azureApp.tenantName;
                    var GetDomainList = "";

                    if (tenantName.EndsWith("onmicrosoft.com"))
                    {
                        // Keeps the text before the first dot, so example.onmicrosoft.com yields
                        // example.
                        return tenantName.Substring(0, tenantName.IndexOf("."));
                    }
                    else
                    {
                        //To handle the case 'Tenant idname with letters (country removed) and InitalDomain has Country domain'
                        Log.Info("Inside Secondary Option");
                        var allDomains = ApplicationReq.ConnectDirectory(tenantId).Domains.GetAsync()?.Result?.Value;
                        foreach (Microsoft.Graph.Models.Domain domain in allDomains)
                        {
                            // Collects every domain id seen, each prefixed with a semicolon, for
                            // the failure event below.
                            GetDomainList = GetDomainList + ";" + domain.Id;
                            if (domain.IsInitial == true)
                            {
                                Tracker.UpdateAppEvent("InititalDomainName", domain.Id ?? "");
                                // The first domain flagged as initial wins, and its text before
                                // the first dot is returned.
                                return domain.Id.Substring(0, domain.Id.IndexOf("."));
                            }
                        }
                        Tracker.UpdateAppEvent("GetInititalDomainName", "AutoDiscoveryFailed:" + GetDomainList);
                        Tracker.UpdateAppEvent("GetInititalDomainName", "FormatException:" + tenantName);
                    }
                }
                else
                {
                    Tracker.UpdateAppEvent("GetInititalDomainName",$"NoAppFound:{AzureAppAuthInfoCache.Items.Count}");
                }
            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent("GetInititalDomainName", "Failed:" + e.Message);
                Log.Exception(e);
            }
            // Null here means there was no app record, no initial domain, or an exception.
            return null;
        }
    }
}

/*
 * Finds each tenant's Azure region sub-scope from its OpenID configuration document and uses it to
 * pick endpoint URLs for that region. Initialize fills urlLoader for every cached tenant.
 * GetAzureEndPoint loads a missing tenant on demand, then looks up the endpoint in that region's
 * settings. It falls back to the "General" settings when the region lacks the endpoint or a step
 * fails. Both dictionaries are static and shared by all callers.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Zalmevan.Configurations
{
    public class RegionEndpointSettings
    {
        private static Dictionary<string, string> environmentEndpoints;

        public static Dictionary<int, string> urlLoader = new Dictionary<int, string>();

        public static void Initialize()
        {
            try
            {
                // The try wraps the whole loop, so one tenant's failed request stops the loading
                // of the tenants after it.
                foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                    LoadAzureEnvironmentSettings(tenantInfo);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }           
        }

        /// <summary>
        /// Fetches login endpoint + tenant name + "/.well-known/openid-configuration". The region
        /// is the "tenant_region_sub_scope" value when that key is present, otherwise "General".
        /// Download or parse errors go to the caller.
        /// </summary>
        public static void LoadAzureEnvironmentSettings(TenantInfo tenantInfo)
        {
            string AzureEnvironment = "";
            WebClient myWebClient = new WebClient();
            string uri = MicrosoftEndpointUtil.GetLoginEndpoint(tenantInfo.TenantId) + tenantInfo.TenantName + "/.well-known/openid-configuration";
            Log.Info("Request Sent : " + uri);
            byte[] myDataBuffer = myWebClient.DownloadData(uri);
            if (myDataBuffer != null)
            {
                string DomainCheck = Encoding.UTF8.GetString(myDataBuffer);
                Dictionary<string, object> entryObject = StringExtensions.DeserializeFromJson<Dictionary<string, object>>(DomainCheck.ToString().Trim());

                if (entryObject.ContainsKey("tenant_region_sub_scope"))
                    AzureEnvironment = entryObject["tenant_region_sub_scope"].ToString();
                else
                    AzureEnvironment = "General";
            }
            // Overwrites any earlier entry for the tenant.
            urlLoader[tenantInfo.TenantId] = AzureEnvironment;
            Log.Info("Url Loader : " + urlLoader.ToJsonString());
        }


        public static string GetAzureEndPoint(int tenantId, string endpoint)
        {
            try
            {
                if (!urlLoader.ContainsKey(tenantId)) {
                    LoadAzureEnvironmentSettings(ScopeInfoCache<TenantInfo>.Get(tenantId));
                }               
                // The static field is replaced on every call with the settings for this tenant's
                // region.
                environmentEndpoints = AzureAppSettings.LoadAzureEnvironmentSettings(urlLoader[tenantId]);
            
                if (environmentEndpoints.ContainsKey(endpoint))
                    return environmentEndpoints[endpoint];

                Log.Info($"Add the {endpoint} endpoint for the tenant : {tenantId}");
                // For a region whose settings lack the endpoint, the "General" value is returned
                // instead.
                return AzureAppSettings.LoadAzureEnvironmentSettings("General")[endpoint];

            }
            catch (Exception)
            {
                Log.Info("Exception in retrieving the Azure Environment based URLS ");
                // Pins the tenant to "General", so later calls for it skip the region lookup.
                SetDefaultAzureEndPoints(tenantId);

                // Looks up the General settings after forcing "General". If the General lookup
                // itself throws, for example for an unknown endpoint name, the exception reaches the caller.
                return AzureAppSettings.LoadAzureEnvironmentSettings("General")[endpoint];
            }
        }

        private static void SetDefaultAzureEndPoints(int tenantId)
        {
            Log.Info($"Setting to Default General Azure Endpoint for the tenant {tenantId}");
            urlLoader[tenantId] = "General";
        }
    }
}

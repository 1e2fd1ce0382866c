/*
 * Works out the base URL at which the application is reached. Values taken from configuration or
 * from IIS always end in a slash. GetApplicationEndpoint tries the appEndpoint setting first, then
 * either the current HTTP request or an endpoint computed from the IIS site binding;
 * GetConfiguredEndpoint puts the portal's public endpoint ahead of all of these. The computed IIS
 * endpoint is cached in the static appEndpoint field and reused as a fallback. Warning CS0168 is
 * disabled so that catch blocks can declare an exception variable they never use.
 */
#pragma warning disable 0168
using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Settings;
using Microsoft.AspNetCore.Http.Extensions;
using System.Net.Sockets;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class ProductInfo
    {
        /// <summary>
        /// Makes ProductFolder.Initialize run at most once after it succeeds; if it throws, the
        /// flag stays false and a later call retries.
        /// </summary>
        private static bool hasInitialized = false;
        /// <summary>
        /// Holds the last value computed by ComputeAppEndpoint. It stays empty until that method
        /// first runs, and the fallbacks use the empty value to decide whether to compute.
        /// </summary>
        private static string appEndpoint = "";
        static ProductInfo()
        {
            Log.Info("Invoker : " + Log.GetMethodInfo());
            Initialize();
        }
        public static void Initialize()
        {
            try
            {
                if (!hasInitialized)
                {
                    Log.Enabled("Initializing Product Info... " + InstallationConfig.productVersion);
                    ProductFolder.Initialize();
                    hasInitialized = true;
                }
                
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// fetchFromCurrentRequest to computing uri dynamically based on current context if app endpoint not set in config
        /// </summary>
        public static string GetApplicationEndpoint(bool fetchFromCurrentRequest = true)
        {
            try
            {
                string endpoint = GetApplicationEndpointFromConfig();
                if (!endpoint.IsNullOrEmpty())
                    return endpoint;      
                // Passing false skips the HTTP request entirely; GetConfiguredEndpoint calls it
                // this way.
                if (!fetchFromCurrentRequest)
                {
                    return ComputeAppEndpoint();
                }
                return GetCurrentApplicationEndpoint();
            }
            catch (Exception ex) 
            {                 
                // On any exception, the cached IIS endpoint is returned, and it is computed first
                // if still empty.
                if (appEndpoint.IsNullOrEmpty())
                {
                    return ComputeAppEndpoint();
                }

                return appEndpoint;
            }
        }

        public static string GetCurrentApplicationEndpoint()
        {
            var context = HttpContextAccessorProxy.GetCurrentContext();           
            if (context != null)
            {
                // When a proxy header is present, the proxyAppEndpoint setting is returned without
                // consulting the request URL. That value is an empty string if the setting is
                // absent or empty.
                if (HttpContextAccessorProxy.IsProxyHeaderFound(context))
                    return GetProxyApplicationEndpoint();

                var Url = context.Request.GetDisplayUrl();
                if (!Url.IsNullOrEmpty())
                    return UrlUtil.GetHostNameWithPort(new Uri(Url));
            }
            Log.Warn("Context or Request data was null so fetching endpoint from config or IIS site config");
            string endpointConfigInfo = GetApplicationEndpointFromConfig();
            if (!endpointConfigInfo.IsNullOrEmpty())
                return endpointConfigInfo;
            return appEndpoint.IsNullOrEmpty() ? ComputeAppEndpoint() : appEndpoint;
        }

        public static string GetApplicationEndpointFromConfig()
        {
            if (AppConfig.HasConfig("appEndpoint"))
            {
                string appEndpoint = AppConfig.ReadConfig<string>("appEndpoint");
                if (!appEndpoint.IsNullOrEmpty())
                    return !(!appEndpoint.EndsWith("/") && !appEndpoint.EndsWith("\\")) ? appEndpoint : appEndpoint + "/";
            }
            return string.Empty;
        }


        public static string GetProxyApplicationEndpoint()
        {
            if (AppConfig.HasConfig("proxyAppEndpoint"))
            {
                string proxyAppEndpoint = AppConfig.ReadConfig<string>("proxyAppEndpoint");
                if (!proxyAppEndpoint.IsNullOrEmpty())
                    return !(!proxyAppEndpoint.EndsWith("/") && !proxyAppEndpoint.EndsWith("\\")) ? proxyAppEndpoint : proxyAppEndpoint + "/";
            }
            return string.Empty;
        }

        public static string GetConfiguredEndpoint()
        {
            try
            {
                var portalSetting = PortalSetting.Get();
                // The public endpoint wins only when usePublicEndpoint is set and the endpoint is
                // not empty. A failure reading the setting is logged, and the method falls
                // through.
                if (portalSetting != null && portalSetting.usePublicEndpoint && !portalSetting.publicEndpoint.IsNullOrEmpty())
                {
                    var endpoint = portalSetting.publicEndpoint;
                    return !(!endpoint.EndsWith("/") && !endpoint.EndsWith("\\")) ? endpoint : endpoint + "/";
                }
            } catch(Exception ex)
            {
                Log.Exception(ex);
            }

            // Passing false keeps this call from reading the current request, so the result
            // depends only on configuration and IIS.
            return GetApplicationEndpoint(false);
        }

        private static string ComputeAppEndpoint()
        {
            try
            {             
                // The network name falls back to localhost when it is null.
                string machineName = NetworkUtil.GetComputerNetworkName() ?? "localhost";               
                int sitePort = WebServerUtil.GetSitePortInIIS(InstallationConfig.siteName);
                string siteProtocol = WebServerUtil.GetSiteProtocoltInIIS(InstallationConfig.siteName);
                appEndpoint = ((sitePort == 80 && siteProtocol.ToLower().Equals("http")) || (sitePort == 443 && siteProtocol.ToLower().Equals("https"))) ? $"{siteProtocol}://{machineName}/" : $"{siteProtocol}://{machineName}:{sitePort}/";            
            } catch (Exception ex) 
            {
                Log.Exception(ex);
            }
           
            // On failure, the previously cached value is returned, which is an empty string if
            // nothing was computed before.
            return appEndpoint;
        }
    }
}

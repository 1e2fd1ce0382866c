/*
 * Sends GET and POST requests for one tenant through HttpUtil, adding an API-version query
 * parameter and an Authorization header to whatever the caller passes in. Get takes its token from
 * AzureAppInfo, adds a fresh client-request-id and an OData minimal-metadata Accept header, and
 * logs the response body. Post takes its token from AzureAppAuthenticator, scoped to the tenant's
 * Microsoft Graph .default scope, and asks for plain JSON. Both methods catch every exception, log
 * it and return null, so a failed request looks the same to the caller as a null response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.CommonLib.Config;
using Zalmevan.Office365.Operations.Auth;

namespace Zalmevan.Office365.Util
{
    internal class GraphApiHttpClient
    {
        public static String Get(int tenantId, String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null)
        {
            try
            {
                if (queryParams == null)
                {
                    queryParams = new Dictionary<string, string>();
                }

                // The caller's dictionaries are changed in place. If one already holds this key or
                // a header added below, Add throws and the catch makes the method return null.
                queryParams.Add(Office365Constants.QueryParameter.apiVersion, Office365Constants.Configurations.graphApiVersion);

                if (headers == null)
                {
                    headers = new Dictionary<string, string>();
                }
           

                headers.Add("Authorization", AzureAppInfo.GetTokenForWindowsGraphApp(tenantId));
                     
                headers.Add("client-request-id", RandomUtil.Guid().ToString());
                headers.Add(HttpRequestHeader.Accept.ToString(), "application/json;odata=minimalmetadata");
                
                string response = HttpUtil.Get(uri, queryParams, headers);
                Log.Info(response);

                return response;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static String Post(int tenantId,AzureAppInfo appInfo, String uri, Dictionary<string, string> queryParams = null, Dictionary<string, string> headers = null, Dictionary<string, string> postData = null)
        {
            try
            {
                if (queryParams == null)
                {
                    queryParams = new Dictionary<string, string>();
                }

                queryParams.Add(Office365Constants.QueryParameter.apiVersion, Office365Constants.Configurations.graphApiVersion);

                if (headers == null)
                {
                    headers = new Dictionary<string, string>();
                }

                // The scope comes from GetMicrosoftGraphFullScope: the tenant's Graph endpoint
                // followed directly by ".default".
                headers.Add("Authorization", AzureAppAuthenticator.GetAccessToken(tenantId,appInfo, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)));
                headers.Add(HttpRequestHeader.Accept.ToString(), "application/json");
                

                return HttpUtil.Post(uri, queryParams, headers, postData);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
    }
}

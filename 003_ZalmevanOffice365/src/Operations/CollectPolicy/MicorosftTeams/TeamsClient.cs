/*
 * Sends bearer-authenticated requests to the Teams configuration API and returns the raw HTTP
 * responses. CollectData turns a cmdlet name into a URL path when no uri is given. GetData retries
 * once with a freshly fetched delegated token when the first answer is Unauthorized.
 */
using System.Net;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Operations.CollectPolicy.MicorosftTeams;

public class TeamsClient
{
    public static string BaseUrl = "https://ring0.api.interfaces.records.teams.microsoft.com/";

    /// <summary>
    /// Maps a cmdlet name suffix to the API path segment that PathBuilder prepends.
    /// </summary>
    public static Dictionary<string, string> MidUrl = new()
    {
        {"policy", "/Skype.Policy/configurations/" }
    };

    /*Assign cmdlets to uri variable for powershell cmdlets*/
    public static HttpResponseMessage CollectData(int tenantId, Module module, string cmdlets, string accessToken, HttpAction httpAction = HttpAction.Get, string uri = null)
    {
        // A URL is built from the cmdlet only for the SkypeTeamsAPI module; other modules must
        // pass a uri.
        if(uri is null && module is Module.SkypeTeamsAPI)
        {
            var splitUri = PathBuilder(cmdlets);

            // Returns null when no suffix matches, so callers have to check the result.
            if (splitUri == string.Empty)
            {
                return null;
            }

            uri = BaseUrl + splitUri;
        }
        
        return GetData(tenantId, uri, httpAction, module, accessToken);
    }

    /* tenantId
     * uri
     * httpAction GET/POST 
     * module
     * accesstoken can be null
     * on an unauthorized response a new access token for the module is fetched and the request is sent again
     */
    public static HttpResponseMessage GetData(int tenantId, string uri, HttpAction httpAction, Module module, string accessToken, bool newToken = false)
    {
        var result = Request(httpAction, uri, tenantId, accessToken);

        // The recursive call passes newToken as true, so at most one retry happens, and the second
        // response is returned whatever its status.
        if (result.StatusCode == HttpStatusCode.Unauthorized && !newToken)
        {
            accessToken = GetDelegateAccessToken(tenantId, module);
            result = GetData(tenantId, uri, httpAction, module, accessToken, true);
        }

        return result;
    }

    /*Returns Path for input cmdlets*/
    public static string PathBuilder(string cmdlets)
    {
        foreach (var kv in MidUrl)
        {
            if (cmdlets.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
            {
                // Matching is case-insensitive. For example, "Get-CsTeamsMessagingPolicy" ends
                // with "policy", the text after the first dash loses its first two characters, and
                // the result is "/Skype.Policy/configurations/TeamsMessagingPolicy". A cmdlet name
                // needs a dash for this to work.
                var path = cmdlets.Split('-')[1].Substring(2);
                return kv.Value + path;
            }
        }

        return string.Empty;
    }

    /* Get a new access token for the module */
    public static string GetDelegateAccessToken(int tenantId, Module module)
    {
        var teamsAccessToken = DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(tenantId, module, true);

        return teamsAccessToken;
    }

    /*Common request method - using .NET httpclient to make request*/
    private static HttpResponseMessage Request(HttpAction httpAction, string endpoint, int tenantId, string token)
    {
        try
        {
            var httpClient = new HttpClient();
            var request = new HttpRequestMessage();

            request.RequestUri = new Uri(endpoint);
            // The HTTP method is the enum member's name in upper case, so Get becomes "GET".
            request.Method = new HttpMethod(httpAction.ToString().ToUpper());

            request.Headers.Add("Authorization", "Bearer " + token);

            // Blocks until the response arrives; any exception is logged with the endpoint and
            // returns null.
            var result = httpClient.SendAsync(request).Result;

            return result;
        }
        catch (Exception exception)
        {
            Log.Exception(exception, "An exception occurred on endpoint: " + endpoint + ".");

            return null;
        }
    }
}

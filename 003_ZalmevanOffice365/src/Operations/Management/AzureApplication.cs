/*
 * Registers an Azure AD application through the Azure AD Graph client and grants its new service
 * principal the app roles the application requests. It then stores the app as audit app info and
 * returns an admin consent URL. CreateApplication drives this, using GetServicePrincipals to find
 * each resource's principal, and Create wraps it. The remaining methods obtain tokens by client
 * secret or certificate and call Microsoft Graph or SharePoint, logging responses. Async library
 * calls are made to block through AsyncContext.Run or .Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Util;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Nito.AsyncEx;

namespace Zalmevan.Office365.Operations.Management;

public class AzureApplication
{
    /// <summary>
    /// Serves both as the app's reply URL and as redirect_uri in the consent URL, so the consent
    /// redirect matches a registered reply URL.
    /// </summary>
    public static string redirectUrl = "http://localhost/office365/authorize/tenantApp/mgmtApp/";

    /// <summary>
    /// Returns the consent URL, or an empty string if adding the app or saving the app info throws.
    /// A failure in the service principal steps is only logged, and the URL is still returned.
    /// </summary>
    public static string CreateApplication(int tenantId)
    {
        var client = AzureGraphUtil.GetADClientForGraph(tenantId);

        // A new GUID in the display name and in the identifier URI keeps each call's app distinct.
        var appObject = new Application()
        {
            DisplayName = $"AAD Auto Creation App2-{Guid.NewGuid()}"
        };
        appObject.IdentifierUris.Add($"https://localhost/test/{Guid.NewGuid()}");
        appObject.ReplyUrls.Add(redirectUrl);
        appObject.Homepage = "https://zalmevan.com/";

        // Application permissions: one on Windows Azure Active Directory and two on Microsoft
        // Graph. The loop below walks this same list to build role assignments, so every
        // permission listed here is also assigned.
        appObject.RequiredResourceAccess = new List<RequiredResourceAccess>()
        {
            new RequiredResourceAccess()
            {
                ResourceAppId = AzureAppId.WindowsAzureActiveDirectory,
                ResourceAccess = new List<ResourceAccess>()
                {
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("78c8a3c8-a07e-4b9e-af1b-b5ccab50a175")
                    }
                }
            },
            new RequiredResourceAccess()
            {
                ResourceAppId = AzureAppId.MicrosoftGraph,
                ResourceAccess = new List<ResourceAccess>()
                {
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("19dbc75e-c2e2-444c-a770-ec69d8559fc7")
                    },
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("230c1aed-a721-4c5d-9cb4-a90514e508ef")
                    }
                }
            }
        };

        // Client secret valid for one year from creation.
        PasswordCredential c = new PasswordCredential()
        {
            StartDate = DateTime.UtcNow,
            EndDate = DateTime.UtcNow.AddYears(1),
            Value = "YOUR_CLIENT_SECRET"
        };
        appObject.PasswordCredentials.Add(c);
        try
        {
            // The false argument means changes are not deferred, so the add is sent at once.
            // appObject.AppId is read afterwards for the principal and the stored info.
            AsyncContext.Run(() => client.Applications.AddApplicationAsync(appObject, false));
            Log.Info("Created application : " + appObject.AppId);
            if (appObject is not null)
            {
                var newServicePrincpal = new ServicePrincipal();

                newServicePrincpal.DisplayName = appObject.DisplayName;
                newServicePrincpal.AccountEnabled = true;
                newServicePrincpal.AppId = appObject.AppId;
                try
                {
                    Log.Info("Creating SP");
                    AsyncContext.Run(() =>
                        client.ServicePrincipals.AddServicePrincipalAsync(newServicePrincpal, false));
                    Log.Info(newServicePrincpal.ToJsonString(true) ?? "");
                    Log.Info("Created SP");

                    Log.Info(newServicePrincpal.ToJsonString(true) ?? "");
                    Log.Info("Retrived SP : " + newServicePrincpal?.ObjectId);
                    // For each resource, its service principal is looked up by AppId, and each
                    // requested role becomes an assignment from the new principal (PrincipalId) to
                    // that resource (ResourceId). If the lookup returns null, Guid.Parse on its
                    // ObjectId throws and the inner catch skips all remaining assignments and the
                    // update.
                    foreach (var requiredResourceAccess in appObject.RequiredResourceAccess)
                    {
                        Log.Info("Required Resource : " + requiredResourceAccess.ResourceAppId);
                        var spResource = GetServicePrincipals(tenantId, requiredResourceAccess.ResourceAppId);
                        Log.Info("Retrived RSP : " + spResource?.ToJsonString());
                        foreach (var resourceAccess in requiredResourceAccess.ResourceAccess)
                        {
                            var assignment = new AppRoleAssignment();

                            assignment.ObjectId = newServicePrincpal.ObjectId;
                            assignment.PrincipalId = Guid.Parse(newServicePrincpal.ObjectId);
                            assignment.ResourceId = Guid.Parse(spResource.ObjectId);
                            assignment.Id = resourceAccess.Id;
                            newServicePrincpal.AppRoleAssignments.Add(assignment);
                        }
                    }

                    // The update is waited on, so a failed update is seen by the catch.
                    AsyncContext.Run(() => newServicePrincpal.UpdateAsync(false));
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            // The stored info takes its tenant from the cached DirectoryWrite app, not from
            // tenantId. A missing cache entry throws here, and the method then returns an empty
            // string.
            var tenantInfo = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.DirectoryWrite.name);
            AzureAppInfo info = new AzureAppInfo(tenantInfo.tenantId, "AuditApp", appObject.AppId,
                AzureAppSettings.managementEndpoint, true, true, true);
            info.Persist();
            // Admin consent URL for the manage.office.com resource, naming the new client id and
            // the same redirect URL.
            return
                $"https://login.windows.net/YOUR_TENANT_ID/oauth2/authorize?response_type=code&resource=https%3A%2F%2Fmanage.office.com&client_id={appObject.AppId}&redirect_uri={redirectUrl}&prompt=admin_consent";
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return "";
    }

    /// <summary>
    /// Scans the tenant's service principals page by page and stops at the first whose AppId
    /// matches. Pages after the first come from GetNextPageAsync. It returns null when nothing
    /// matches or when any request throws.
    /// </summary>
    public static IServicePrincipal GetServicePrincipals(int tenantId, string AppId)
    {
        IServicePrincipal match = null;
        try
        {
            var firstPage = true;
            Log.Info("Fetching ServicePrincipals");
            var list = AzureGraphUtil.GetADClientForGraph(tenantId).ServicePrincipals.ExecuteAsync().Result;
            Log.Info("Fetched ServicePrincipals");
            do
            {
                if (!firstPage)
                {
                    list = list.GetNextPageAsync().Result;
                }
                else
                {
                    firstPage = false;
                }

                match = list.CurrentPage.ToList().FirstOrDefault(m => m.AppId == AppId);
                Log.Info("Fetched ServicePrincipals-Loop");
                if (match is not null) break;
            } while (list.MorePagesAvailable && match == null);
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return match;
    }

    /// <summary>
    /// Gets an app-only Microsoft Graph token with the client credentials grant, then calls the
    /// beta users and email activity report endpoints with it, logging each response. It returns
    /// the users response, not the token, and a reply without access_token throws
    /// KeyNotFoundException to the caller.
    /// </summary>
    public static string GetToken()
    {
        string url = "https://login.microsoftonline.com/YOUR_TENANT_ID/oauth2/token";
        var parameters = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "client_id", "YOUR_CLIENT_ID" },
            { "client_secret", "YOUR_CLIENT_SECRET" },
            { "resource", "https://graph.microsoft.com" }
        };
        Log.Enabled(url ?? "");
        var output = HttpUtil.PostAsForm(url, null, null, parameters);
        Log.Info("Token response received");

        var c = output.DeserializeFromJson<Dictionary<string, string>>();
        var accessToken = c["access_token"];
        url = "https://graph.microsoft.com/beta/reports/getTenantSecureScores(period=1)/content";
        Dictionary<string, string> headers = new Dictionary<string, string>
        {
            { "Authorization", "Bearer " + accessToken }
        };

        url = "https://graph.microsoft.com/beta/users";
        output = HttpUtil.Get(url, null, headers);
        Log.Info(output);

        var reportUrl = "https://graph.microsoft.com/beta/reports";
        Log.Info(HttpUtil.Get(reportUrl + "/getEmailActivityUserDetail(period='D7')", null, headers));
        Log.Info(
            HttpUtil.Get(reportUrl + "/getEmailActivityUserDetail(date=2017-01-18)", null, headers));
        Log.Info(HttpUtil.Get(reportUrl + "/getEmailActivityCounts(period='D7')", null, headers));
        Log.Info(HttpUtil.Get(reportUrl + "/getEmailActivityUserCounts(period='D7')", null, headers));

        return output;
    }

    /// <summary>
    /// Finds the service principal by display name across all pages and adds role assignments
    /// to it locally. Nothing is saved, and it always returns "OK".
    /// </summary>
    public static string Retry(int tenantId)
    {
        var requiredResourceAccess = new List<RequiredResourceAccess>()
        {
            new RequiredResourceAccess()
            {
                ResourceAppId = AzureAppId.WindowsAzureActiveDirectory,
                ResourceAccess = new List<ResourceAccess>()
                {
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("78c8a3c8-a07e-4b9e-af1b-b5ccab50a175")
                    }
                }
            },
            new RequiredResourceAccess()
            {
                ResourceAppId = AzureAppId.MicrosoftGraph,
                ResourceAccess = new List<ResourceAccess>()
                {
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("19dbc75e-c2e2-444c-a770-ec69d8559fc7")
                    },
                    new ResourceAccess()
                    {
                        Type="Role",
                        Id=Guid.Parse("230c1aed-a721-4c5d-9cb4-a90514e508ef")
                    }
                }
            }
        };
        ActiveDirectoryClient client = AzureGraphUtil.GetADClientForGraph(tenantId);
        // Every page is searched; when no principal matches, nothing is assigned.
        var spList = client.ServicePrincipals.ExecuteAsync().Result;
        var sp = spList.CurrentPage
            .FirstOrDefault(m => m.DisplayName == "ZalmeVan Auto App2") as ServicePrincipal;
        while (sp == null && spList.MorePagesAvailable)
        {
            spList = spList.GetNextPageAsync().Result;
            sp = spList.CurrentPage
                .FirstOrDefault(m => m.DisplayName == "ZalmeVan Auto App2") as ServicePrincipal;
        }
        if (sp == null) return "OK";
        Log.Info("Retrived SP : " + sp.ObjectId);
        foreach (var resource in requiredResourceAccess)
        {
            foreach (var resourceAccess in resource.ResourceAccess)
            {
                AppRoleAssignment app = new AppRoleAssignment();
                app.Id = resourceAccess.Id;
                app.ResourceId = Guid.Parse(resource.ResourceAppId);
                app.PrincipalId = Guid.Parse("6d5f64a5-cdb5-4337-9f8f-54bf1a3e8649");
                sp.AppRoleAssignments.Add(app);
            }
        }

        return "OK";
    }

    /// <summary>
    /// Returns CreateApplication's result, which is empty when creation failed. If the token
    /// request that follows throws, it returns "Error" and that URL is lost.
    /// </summary>
    public static string Create(int tenantId)
    {
        try
        {
            string url = CreateApplication(tenantId);
            Log.Info("AppURL: " + url);
            string accessToken = AzureAppAuthenticator.GetAccessToken(tenantId, AzureAppInfo.AuditApp,
                MicrosoftEndpointUtil.GetMicrosoftGraphEndpoint(tenantId) ?? "");
            return url;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return "Error";
    }

    /// <summary>
    /// Returns the Graph users response from GetToken, or "Error" if any step throws.
    /// </summary>
    public static string Test()
    {
        try
        {
            var output = GetToken();
            return output;
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }

        return "Error";
    }

    /// <summary>
    /// Reads the site title through the SharePoint REST API using a bearer token, with
    /// odata=nometadata asking for plain JSON. GetStringAsync throws on a non-success status, so
    /// that case also returns an empty string.
    /// </summary>
    public static string GetSites(string accessToken)
    {
        try
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json;odata=nometadata");
                var result = AsyncContext.Run(() =>
                    client.GetStringAsync("https://tenant.sharepoint.com/_api/web?$select=Title"));
                Log.Info(result);

                return result;
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);

            return "";
        }
    }

    /// <summary>
    /// Loads a PFX with its private key from App_Data under the content root and pairs it with
    /// clientId for certificate-based client assertion. MachineKeySet keeps the key in the machine
    /// store rather than the user profile. It returns null if the file is missing or can't be
    /// opened with the given password.
    /// </summary>
    public static ClientAssertionCertificate GetClientAssertionCertificate(string clientId)
    {
        try
        {
            // find the client key certificate
            // for simplicity, just reading it from PFX file
            string pfxFilePath = Path.Combine(AppHostedEnvironment.HostEnvironment.ContentRootPath, "App_Data",
                "ExchangeMailSendTest.pfx");
            var fs = File.OpenRead(pfxFilePath);
            byte[] buffer = new byte[fs.Length];
            fs.Read(buffer, 0, (int)fs.Length);

            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                buffer, "PKEY", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet |
                                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                                System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet);

            var clientAssertionCertPfx =
                new ClientAssertionCertificate(clientId, cert);
            return clientAssertionCertPfx;
        }
        catch (Exception e)
        {
            Log.Exception(e, " ");
        }

        return null;
    }

    /// <summary>
    /// Acquires an app-only token for resource from authority, authenticating with the certificate
    /// assertion. It returns null if anything throws.
    /// </summary>
    public static String GetS2SAccessToken(string authority, string resource, string clientId)
    {
        try
        {
            // build the client assertion certificate
            var clientAssertionCertPfx = GetClientAssertionCertificate(clientId);

            // build the authentication context for acquire a token
            var authenticationContext = new AuthenticationContext(authority);

            // request an access token
            var authResult =
                AsyncContext.Run(() => authenticationContext.AcquireTokenAsync(resource, clientAssertionCertPfx));
            Log.Info("authResult expires on: " + authResult.ExpiresOn);
            // return the token
            return authResult.AccessToken;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);

            return null;
        }
    }
}

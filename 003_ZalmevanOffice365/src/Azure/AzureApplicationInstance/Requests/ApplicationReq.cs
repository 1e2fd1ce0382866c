/*
 * Wraps Microsoft Graph calls on applications and directory roles in synchronous static methods
 * keyed by an integer tenant id. Every call builds a fresh GraphServiceClient through
 * ConnectDirectory and blocks on the async Graph request with AsyncContext.Run, so no client or
 * state is shared between calls. GetApps, Create, AddPassword and AddKey log exceptions and return
 * null. Update, RemovePassWord, RemoveKey, Delete and the directory-role methods let exceptions
 * reach the caller. AddPassword falls back to GetPasswordCredentials1 when no credential is passed
 * in.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Zalmevan.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Kiota.Abstractions.Authentication;
using System.Net.Http;
using Microsoft.Kiota.Abstractions;
using Nito.AsyncEx;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using System.Security.Cryptography;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Office365.Operations.Auth;
using Microsoft.Graph.Applications.Item.RemovePassword;
using Microsoft.Graph.Applications.Item.AddPassword;
using Microsoft.Graph.Applications.Item.AddKey;
using Microsoft.Graph.Applications.Item.RemoveKey;
using Microsoft.Graph.DirectoryRoles;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Requests
{
    public class ApplicationReq
    {
        public static GraphServiceClient ConnectDirectory(int tenantId)
        {
            // Blocks on the token task with .Result, so this method cannot return until the token
            // has been obtained for the tenant.
            string token = AzureAppInfo.GetTokenForMicrosoftGraphAppAsync(tenantId, false, true).Result;

            // Each client gets its own HttpClient routed through LoggingHandler, with the token
            // attached by SimpleAuthProvider and a base URL chosen per tenant.
            GraphServiceClient graphClient = new GraphServiceClient(new HttpClient(new LoggingHandler()), new SimpleAuthProvider(token), MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId));
            return graphClient;
        }

        public static Application Get(int tenantId, string appName)
        {
            List<Application> apps = GetApps(tenantId, appName);
            // Returns null both when the lookup threw (GetApps returns null) and when no
            // application has that display name.
            return apps?.FirstOrDefault();
        }

        public static List<Application> GetApps(int tenantId, string appName)
        {
            List<Application> applist = null;

            try
            {
                Log.Enabled("Fetching Applications");

                var graphClient = ConnectDirectory(tenantId);

                // Single quotes are doubled so the OData string literal stays valid. For example,
                // O'Hara becomes displayName eq 'O''Hara'. A null appName produces displayName eq
                // ''.
                var filterString = "displayName eq '" + appName?.Replace("'", "''") + "'";

                var apps = AsyncContext.Run(()=>graphClient.Applications.GetAsync(requestConfiguration=>
                {
                    requestConfiguration.QueryParameters.Filter = filterString;
                })); 
                // Stays null if the response or its Value collection is null.
                applist = apps?.Value?.ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return applist;
        }

        internal static void Update(int tenantId , Application app)
        {
            GraphServiceClient graphclient = ConnectDirectory(tenantId);

            // app.Id selects the target application, and the whole app object is sent as the PATCH
            // body.
            AsyncContext.Run(()=>graphclient.Applications[app.Id].PatchAsync(app));
        }

        internal static Application Create(int tenantId, Application appObject)
        {
            try
            {
                return AsyncContext.Run(() => ConnectDirectory(tenantId).Applications.PostAsync(appObject));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        internal static PasswordCredential AddPassword(int tenantId, string id, PasswordCredential passwordCredential = null)
        {
            try
            {
                if (passwordCredential == null)
                {
                    // Only a null argument triggers the generated default credential; a
                    // caller-supplied credential is posted unchanged.
                    passwordCredential = GetPasswordCredentials1();
                }
                var requestBody = new AddPasswordPostRequestBody
                {
                    PasswordCredential = passwordCredential
                };
                return AsyncContext.Run(()=>ConnectDirectory(tenantId).Applications[id].AddPassword.PostAsync(requestBody));
            }
            catch (Exception ex)
            {

                Log.Exception(ex);
            }

            return null;
        }
        internal static void RemovePassWord(int tenantId,string id,Guid keyId)
        {
            var requestBody = new RemovePasswordPostRequestBody
            {
                KeyId = keyId,
            };
            AsyncContext.Run(() => ConnectDirectory(tenantId).Applications[id].RemovePassword.PostAsync(requestBody));
        }

        public static PasswordCredential GetPasswordCredentials1()
        {
            var rng = new RNGCryptoServiceProvider();
            var bytes = new byte[512];
            rng.GetBytes(bytes);
            string pass = Convert.ToBase64String(bytes);

            // Uses the configured number of years when the key exists, otherwise 2. For example,
            // with no config the credential runs from now until now plus two years, both in UTC.
            int years = AppConfig.HasConfig("numberOfYearsForKeyExpiry") ? AppConfig.ReadConfig<int>("numberOfYearsForKeyExpiry") : 2;

            PasswordCredential pcred = new()
            {
                StartDateTime = DateTime.UtcNow,
                EndDateTime   = DateTime.UtcNow.AddYears(years),
                KeyId = ExceptionUtil.Try(() => Guid.Parse(Tracker.customerId))
            };

            return pcred;
        }

        internal static KeyCredential AddKey(int tenantId, string id,KeyCredential keyCredential, string proof)
        {
            try
            {
                // PasswordCredential is set to null so that the request adds only the key
                // credential, together with the caller's proof.
                var requestBody = new AddKeyPostRequestBody
                {
                    KeyCredential = keyCredential,
                    PasswordCredential = null,
                    Proof = proof,
                };
                return AsyncContext.Run(()=>ConnectDirectory(tenantId).Applications[id].AddKey.PostAsync(requestBody));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null;
        }

        internal static void RemoveKey(int tenantId, string id, Guid keyId, string proof)
        {
            var requestBody = new RemoveKeyPostRequestBody
            {
                KeyId = keyId,
                Proof = proof,
            };
            // Removes the key by its keyId. The same proof string must be supplied as when the key
            // was added.
            AsyncContext.Run(() => ConnectDirectory(tenantId).Applications[id].RemoveKey.PostAsync(requestBody));
        }

        internal static void Delete(int tenantId, string id)
        {
            AsyncContext.Run(() => ConnectDirectory(tenantId).Applications[id].DeleteAsync());
        }

        /// <summary>
        /// Posts the given role object as is and blocks until Graph returns the created role.
        /// </summary>
        internal static DirectoryRole AddDirecoryRole(int tenantId, DirectoryRole directoryRole) => AsyncContext.Run(() => ConnectDirectory(tenantId).DirectoryRoles.PostAsync(directoryRole));

        /// <summary>
        /// Both branches list the tenant's directory roles and return the first one whose
        /// RoleTemplateId equals roleTemplateId, or null if none matches. The two branches differ
        /// only in whether members are expanded.
        /// </summary>
        internal static DirectoryRole GetDirectoryRoles(int tenantId, string roleTemplateId, bool expandMembers=false)
        {
            if (expandMembers)
                return AsyncContext.Run(() =>
                {
                    return ConnectDirectory(tenantId).DirectoryRoles.GetAsync(requestConfiguration =>
                    {
                        // Asks Graph to inline each role's members in the response, so no separate
                        // members request is needed.
                        requestConfiguration.QueryParameters.Expand = new string[] { "members" };
                    }).Result.Value.FirstOrDefault(x => x.RoleTemplateId == roleTemplateId);
                });
            else
                return
                    AsyncContext.Run(() => ConnectDirectory(tenantId).DirectoryRoles.GetAsync().Result.Value.FirstOrDefault(x => x.RoleTemplateId == roleTemplateId));
        }
    }
}

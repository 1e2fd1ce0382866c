/*
 * Uploads or updates the bot's Teams app package in a tenant's app catalog and records each step's
 * progress in that tenant's BotTenantConfigStatus. Initialize fetches a catalog-submission token
 * and builds the shared Authorization header, and GetApp and UploadAppToCatalog then both send it.
 * Setup first enables the TeamsBot module for the tenant and uploads only if that succeeds. GetApp
 * decides the upload's path: it creates a new catalog app or adds a new definition to the existing
 * one. Every failure ends with a completed status marked as needing re-setup, not with an
 * exception.
 */
using Zalmevan.Office365.Operations.TeamsBot.Config;
using System;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.TeamsBot.Authenticator;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System.Linq;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Newtonsoft.Json.Linq;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using static Zalmevan.Common.Extensions.ListExtensions;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Office365Microservices.Data;
using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.Operations.TeamsBot.Setup
{
    public class AppCatalogManager
    {
        /// <summary>
        /// Tenant whose catalog is being set up; it is replaced on each Initialize call.
        /// </summary>
        private int tenantId;
        /// <summary>
        /// Bearer Authorization header built in Initialize and reused by every Graph call in this
        /// class.
        /// </summary>
        private Dictionary<string, object> requestHeader;
        /// <summary>
        /// Per-tenant status record that each step updates, so callers can follow progress through
        /// UploadStatus.
        /// </summary>
        private BotTenantConfigStatus botTenantConfigStatus;
        public string UploadStatus => botTenantConfigStatus.UploadStatus;
        /// <summary>
        /// Leaves all fields unset, so Initialize must run before Setup, as SetupAllTenant does.
        /// </summary>
        public AppCatalogManager()
        { }
        public AppCatalogManager(int tenantId)
        {
            Initialize(tenantId);
        }
        /// <summary>
        /// Pre-increment caps the token fetch at three attempts, with a 10-second sleep after each
        /// empty result. If a token arrives the loop stops without counting further. If all three
        /// are empty, the header still gets built, with only "Bearer " as its value.
        /// </summary>
        private void Initialize(int tenantId)
        {
            this.tenantId = tenantId;
            botTenantConfigStatus = new BotTenantConfigStatus(this.tenantId);
            botTenantConfigStatus.UpdateConfigStatus("Preparing to upload " + BotConfiguration.Name, BotConfiguredStatus.Running);
            string accessToken = string.Empty;
            int retryCount = 0;
            while (string.IsNullOrEmpty(accessToken) && ++retryCount <= 3)
            {
                accessToken = BotTokenManager.GetBotAppCatalogSubmissionToken(tenantId);
                if (string.IsNullOrEmpty(accessToken))
                {
                    Thread.Sleep(10000);
                    Log.Info($"BotAppCatalogSubmissionToken return as null. Retry:{retryCount}");
                }
            }
            requestHeader = new Dictionary<string, object>() { { "Authorization", "Bearer " + accessToken } };
        }
        /// <summary>
        /// Holds BotSetupManager.BotSetupLock so this setup runs one at a time with any other code
        /// using that lock.
        /// </summary>
        public static void ExecuteSetup(int tenantId)
        {
            lock (BotSetupManager.BotSetupLock)
            {
                new AppCatalogManager(tenantId).Setup();
            }
        }
        /// <summary>
        /// Reuses this one instance and re-runs Initialize for each tenant whose status is
        /// Completed, so the fields always refer to the tenant currently being processed.
        /// </summary>
        public void SetupAllTenant()
        {
            foreach (BotTenantConfigStatus tenant in BotTenantConfigStatus.GetAll())
            {
                if (tenant.BotConfiguredStatus == BotConfiguredStatus.Completed)
                {
                    Initialize(tenant.TenantId);
                    Setup();
                }
            }
        }
        public void Setup()
        {
            // The catalog upload depends on the module being enabled, so a false result here skips
            // it entirely.
            if (AddTeamsAppInstallationPermissionsInServiceApp(tenantId))
                UploadAppToCatalog();
        }
        /// <summary>
        /// Returns true only when an AppId is known afterwards. GetApp's exceptions and any parsing
        /// errors land in the catch and become a re-setup-required status.
        /// </summary>
        private bool UploadAppToCatalog()
        {
            try
            {
                botTenantConfigStatus.UpdateConfigStatus("Uploading " + BotConfiguration.Name, BotConfiguredStatus.Running);
                bool isInstall = true;
                if (System.IO.File.Exists(BotConfiguration.AppLocation))
                {
                    ProductCore.Utils.FileInfo file = new ProductCore.Utils.FileInfo(BotConfiguration.AppLocation);
                    string uri = string.Empty;
                    // An existing app means the package is posted as a new definition under that
                    // app's id. No match means the package creates a new catalog app.
                    ProductCore.Essentials.TeamsBot.Schema.TeamsApp.TeamsApp teamsApp = GetApp();
                    if (teamsApp != null)
                    {
                        isInstall = false;
                        uri = MicrosoftEndpointUtil.GetTeamApps(tenantId) + "/" + teamsApp.Id + "/appDefinitions";
                    }
                    else
                    {
                        uri = MicrosoftEndpointUtil.GetTeamApps(tenantId);
                    }

                    HttpResponseMessage httpResponse = HttpClientUtil.Post(uri, fileInfo: file, headers: requestHeader);
                    // A missing response or an empty body can't be parsed, so it is reported
                    // before the JSON is read.
                    if (httpResponse == null || httpResponse.Content.ReadAsStringAsync().Result.IsNullOrEmpty())
                    {
                        botTenantConfigStatus.UpdateCompletedConfigStatus("Unexpected error occurred while uploading " + BotConfiguration.Name + ", Received null or empty HTTP response message", isReSetupRequired: true);
                        return false;
                    }
                    string responseResult = httpResponse.Content.ReadAsStringAsync().Result;
                    JObject jsonObject = responseResult.DeserializeFromJson<JObject>();
                    // Shared handler for a JSON body that lacks the expected fields, used on both
                    // the success and the error paths.
                    Func<bool> unexpectedJSONResponse = () =>
                    {
                        botTenantConfigStatus.UpdateCompletedConfigStatus("Unexpected json response received", isReSetupRequired: true);
                        Log.Error($"Unexpected json response received while uploading " + BotConfiguration.Name + ", Json: " + jsonObject.ToString());
                        return false;
                    };

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // A new app reports its id as "id", while a new definition reports it as
                        // "teamsAppId". The field read depends on which endpoint was called.
                        if (isInstall && jsonObject.ContainsKey("id"))
                            botTenantConfigStatus.AppId = jsonObject["id"].ToString();
                        else if (!isInstall && jsonObject.ContainsKey("teamsAppId"))
                            botTenantConfigStatus.AppId = jsonObject["teamsAppId"].ToString();

                        if (botTenantConfigStatus.AppId.IsNotNullOrNonEmpty())
                        {
                            botTenantConfigStatus.UpdateCompletedConfigStatus(isInstall ? BotConfiguration.Name + " successfully uploaded" : BotConfiguration.Name + " successfully updated");
                            return true;
                        }
                        else
                        {
                            //unexpected response
                            return unexpectedJSONResponse();
                        }
                    }
                    else
                    {
                        if (jsonObject.ContainsKey("error"))
                        {
                            Error error = (jsonObject["error"].ToString()).DeserializeFromJson<Error>();
                            // Both inner error codes mean the catalog already holds this manifest
                            // version. That case counts as success, and the existing app's id is
                            // kept.
                            if (error != null && (error.InnerError.Code.Equals("TenantAppDefinitionManifestVersionAlreadyExists", StringComparison.OrdinalIgnoreCase) || error.InnerError.Code.Equals("AppDefinitionAlreadyExists", StringComparison.OrdinalIgnoreCase)))
                            {
                                botTenantConfigStatus.AppId = teamsApp.Id;
                                botTenantConfigStatus.UpdateCompletedConfigStatus(BotConfiguration.Name + " is already up to date");
                                return true;
                            }
                            botTenantConfigStatus.UpdateCompletedConfigStatus($"Unexcepted error occur while uploading " + BotConfiguration.Name + ", Response Error code:" + error?.Code + ", InnerError:" + error?.InnerError?.ToJsonString(), isReSetupRequired: true);
                            return false;
                        }
                        else
                        {
                            //unexpected response
                            return unexpectedJSONResponse();
                        }
                    }
                }
                else
                {
                    botTenantConfigStatus.UpdateCompletedConfigStatus(BotConfiguration.Name + " manifest file not found", isReSetupRequired: true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                botTenantConfigStatus.UpdateCompletedConfigStatus("Unexcepted error, ErrorMessage:" + ex.Message, isReSetupRequired: true);
                return false;
            }
        }
        /// <summary>
        /// Looks the app up by externalId equal to the configured TeamsDevAppId and returns the
        /// first match, or null when none matches. A non-success status throws instead of returning
        /// null.
        /// </summary>
        private ProductCore.Essentials.TeamsBot.Schema.TeamsApp.TeamsApp GetApp()
        {
            HttpResponseMessage httpResponse = HttpClientUtil.Get(MicrosoftEndpointUtil.GetTeamApps(tenantId) + "?$filter=externalId eq '" + BotConfigDetails.Get().TeamsDevAppId + "'", requestHeader);
            if (httpResponse.IsSuccessStatusCode)
            {
                string responseResult = httpResponse.Content.ReadAsStringAsync().Result;
                var teamsAppResponse = responseResult.DeserializeFromJson<GraphResponse<ProductCore.Essentials.TeamsBot.Schema.TeamsApp.TeamsApp>>();
                var teamsApp = teamsAppResponse.value.FirstOrDefault();
                return teamsApp;
            }
            else
            {
                throw new Exception($"Request failed while getting Teams app. status code: {httpResponse.StatusCode}");
            }
        }
        /// <summary>
        /// The tenantId parameter is passed in, rather than read from the field, for the module
        /// call and the cache key.
        /// </summary>
        private bool AddTeamsAppInstallationPermissionsInServiceApp(int tenantId)
        {
            botTenantConfigStatus.UpdateConfigStatus("Adding required permissions in service app", BotConfiguredStatus.Running);
            if (TenantInfo.EnableModule(tenantId, Office365ModuleType.TeamsBot))
            {
                // Drops the tenant's cached service application info so later reads fetch it again
                // after the module change.
                ServiceApplicationInfoCache.ClearCache(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
                return true;
            }
            else
            {
                botTenantConfigStatus.UpdateCompletedConfigStatus("Unexcepted error occured while adding TeamsAppInstallation permission in ZalmeVan Service Application", isReSetupRequired: true);
                return false;
            }
        }
    }
}

/*
 * Exposes the office365/teamsbot HTTP endpoints, guarded by the attributes on the class, for
 * setting up the Teams bot and its app catalog and for keeping them up to date. Setup, re-setup
 * and app-info updates all go through ExecuteBotSetupAndCatalogSetup, which starts app catalog
 * setup for every tenant only after the bot step succeeds. All three then clear the static
 * progress state that GetSetupProgressInfo reads. Other endpoints delete stored bot configuration
 * and conversation records, run MSP consent or catalog setup per tenant, patch the packaged Teams
 * app manifest, and return bot tokens in dev mode.
 */
#region namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;

using Zalmevan.Office365.Operations.TeamsBot.Setup;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Threading.Tasks;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Extensions;
using System.IO.Compression;
using System.IO;
using System.Text.RegularExpressions;
using Zalmevan.Office365.Operations.TeamsBot.Authenticator;
using Zalmevan.Office365.Operations.Auth;

#endregion

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// Every action below is reached under this route prefix and inherits the class-level
    /// attributes.
    /// </summary>
    [Route("office365/teamsbot")]
    [ApiController]
    [AllowSuperAdminOnly]
    [ProductCore.Essentials.Security.BlockOnDemoMode]

    public class TeamsBotController : ControllerBase
    {
        [AcceptVerbs("POST")]
        [Route("setup")]
        public bool Setup(int tenantId)
        {
            // The catalog setup is not awaited here, so the response reports only the bot setup
            // result while catalog work may still be running.
            return ExecuteBotSetupAndCatalogSetup(() => { return new BotSetupManager(tenantId).Setup(); });
        }

        [AcceptVerbs("POST")]
        [Route("reSetup")]
        public bool ReSetup(int tenantId)
        {
            // Works like Setup but calls ReSetup on the manager; the catalog setup is likewise
            // left running in the background.
            return ExecuteBotSetupAndCatalogSetup(() => { return new BotSetupManager(tenantId).ReSetup(); });
        }

        [AcceptVerbs("POST")]
        [Route("updateTeamsAppInfo")]
        public bool UpdateTeamsAppInfo()
        {
            // When the flag is off, nothing is changed and true is returned so callers treat it as
            // success.
            if (Zalmevan.ProductCore.Essentials.TeamsBot.Config.BotConfiguration.UseWhiteLabelInfoOnTeamsBot)
            {
                var botConfig = BotConfigDetails.Get();
                if (botConfig != null)
                {
                    // Passing true makes the helper wait for the all-tenant catalog setup before
                    // the app is pushed to entities below.
                    var isInfoUpdatedForDefaultTenant = ExecuteBotSetupAndCatalogSetup(() => { return new BotSetupManager(botConfig).UpdateTeamsAppInfo(); }, true);
                    // The push to all entities runs only after the default tenant's info was
                    // updated; its own result becomes the response.
                    if (isInfoUpdatedForDefaultTenant)
                        return BotConnectorService.UpdateLatestTeamsAppToAllEntity();
                }
                    
                // Reached when no stored configuration exists or the default-tenant update
                // returned false.
                return false;
            }
            else
            {
                Log.Info("White label info on teams bot was disabled.");
                return true;
            }
        }

        /// <summary>
        /// Returns only the setup function's result; catalog failures never change it. When wait is
        /// false, the task runs on the thread pool and its exceptions are not observed here.
        /// </summary>
        bool ExecuteBotSetupAndCatalogSetup(Func<bool> setupFunction, bool wait = false)
        {
            var isSuccess = setupFunction();
            Task setupTask = null;
            if (isSuccess)
            {
                setupTask = System.Threading.Tasks.Task.Run(() => new AppCatalogManager().SetupAllTenant());
            }
            if (wait && setupTask != null)
            {
                try
                {
                    // Blocks the request thread; a faulted task is only logged, so the caller
                    // still gets true.
                    setupTask.Wait();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            // Runs on success and on failure. When not waiting, it can run before the background
            // catalog task finishes.
            BotSetupManager.DisposeProgressInfo();
            return isSuccess;
        }

        [AcceptVerbs("GET")]
        [Route("getSetupProgressInfo")]
        public Object GetSetupProgressInfo()
        {
            // Any exception while reading the static progress state is logged and reported to the
            // caller as null.
            try
            {
                {
                    return BotSetupManager.ProgressInfo;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        [AcceptVerbs("POST")]
        [Route("disposeSetupProgressInfo")]
        public Object DisposeSetupProgress()
        {
            // Lets a client clear the progress state by hand, for example after a setup that never
            // reached the helper's cleanup.
            BotSetupManager.DisposeProgressInfo();
            return "ProgressInfo disposed";
        }

        [AcceptVerbs("POST")]
        [Route("removeUseLessConversationInfos")]
        public Object RemoveConversationInfos()
        {
            try
            {
                // Selects conversation records whose AppAvailableStatus is false; an empty result
                // still goes to BulkDelete.
                var conversationInfos = DBService.FetchDatabaseItems<BotConversationInfo>(Restrictions.Eq("AppAvailableStatus", false), null, 1000).ToList();
                DBService.BulkDelete<BotConversationInfo>(conversationInfos);
                // A failure in either the fetch or the delete is logged and reported as false
                // instead of surfacing an error.
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

        }

        [AcceptVerbs("POST")]
        [Route("initializeBotConfigFromFile")]
        public Object InitializeBotConfigFromFile()
        {
            return BotConfigDetails.InitializeBotConfigFromFile();
        }

        [AcceptVerbs("POST")]
        [Route("deleteBotConfigDetails")]
        public Object DeleteBotConfigDetails()
        {
            var ConfigFromDb = BotConfigDetails.Get();
            // The audit entry is written first, with the stored configuration attached, so the
            // record still holds it after deletion.
            AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Configurations, SubModulesEnum.TeamsBot, ActionName.DELETE, Zalmevan.ProductCore.Essentials.TeamsBot.Config.BotConfiguration.Name, ConfigFromDb.TenantId, ConfigFromDb, "Teams bot removed from product");


            // Configuration is removed before the conversation records are cleaned up.
            BotConfigDetails.Delete();
            BotConversationInfo.CleanUp();
            return true;
        }

        [AcceptVerbs("POST")]
        [Route("logBasicBotConfigDetails")]
        public Object LogBasicBotConfigDetails()
        {
            var config = BotConfigDetails.GetBasicBotConfigDetails();
            Log.Info("BasicBotConfigDetails: " + config.ToJsonString(true));
            return config;
        }

        [AcceptVerbs("POST")]
        [Route("appCatalogAuthUsingMSPTenant")]
        public void AppCatalogAuthUsingMSPTenant(List<int> tenantIds)
        {
            // Collects tenants whose consent step threw, so they can be reported together once all
            // tenants are tried.
            var failedTenantIds = new List<int>();
            try
            {
                foreach (var tenantId in tenantIds)
                {
                    try
                    {
                    var tenantInfo = ProductCore.Essentials.Caching.ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.Get(tenantId);
                    // Tenants not added by an MSP are skipped silently and are not counted as
                    // failed.
                    if (tenantInfo.isAddedByMsp)
                    {
                        var custTenantGuid = tenantInfo.TenantGuid.ToString();
                        var serviceProvider = Office365.PartnerCenter.PartnerCenterServiceProvider.GetServiceProvider();
                        // Consent is requested only for the app catalog submission module; the
                        // same single module is passed in the parameters below.
                        var acquiredConsent = serviceProvider.ConsentPermissionToCustomerTenant(custTenantGuid, new List<DelegatedServiceApp.Module> { DelegatedServiceApp.Module.TeamsBotAppCatalogSubmission });
                        var @params = new Dictionary<string, object>()
                        {
                            { "tenant", tenantId },
                            { "modules", new List<DelegatedServiceApp.Module> { DelegatedServiceApp.Module.TeamsBotAppCatalogSubmission } }
                        };

                        // Each tenant has its own exception handler, so one failing tenant does not
                        // stop processing for the tenants after it.
                        TokenHandler.ProcessZalmeVanDelegatedServiceAuthFlow(@params, acquiredConsent, Zalmevan.Office365.Operations.LocalCache.ServiceApplicationInfoCache.Get(Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo.mspTenantId, Zalmevan.Office365.PersistentObjects.ServiceApplicationName.ZalmeVanDelegatedService), string.Empty); // msp-tenantId was used, because this APP is registered as MSP application
                        
                    }
                    }
                    catch (Exception ex)
                    {
                        // The loop continues with the next tenant after recording this one.
                        failedTenantIds.Add(tenantId);
                        Log.Exception(ex);
                    }
                }

            }
            catch (Exception ex)
            {
                // Catches errors outside the per-tenant handler, such as a failure while
                // enumerating the list itself.
                Log.Exception(ex);
            }
            // For example, if tenants 5 and 9 fail, the message ends with "5, 9"; successful
            // tenants are not rolled back.
            if (failedTenantIds.Count > 0)
                throw new InvalidOperationException("App catalog consent failed for tenants: " + string.Join(", ", failedTenantIds));
        }


        [AcceptVerbs("POST")]
        [Route("appCatalogSetup")]
        public object AppCatalogSetup(int tenantId)
        {
            try
            {
                var manager = new AppCatalogManager(tenantId);
                manager.Setup();
                // The response is the manager's upload status on success but the boolean false on
                // an exception.
                return manager.UploadStatus;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        [AcceptVerbs("POST")]
        [Route("fixTeamsAppZip")]
        public object FixTeamsAppZip()
        {
            try
            {
                var appLocation = ProductCore.Essentials.TeamsBot.Config.BotConfiguration.AppLocation;
                // Problems are reported as plain message strings in a normal response, not as HTTP
                // error codes.
                if (!System.IO.File.Exists(appLocation))
                {
                    return "ZIP file not found at: " + appLocation;
                }

                // Update mode allows entries to be read, deleted and added in place, and the
                // changes are saved when the archive is disposed.
                using (var archive = System.IO.Compression.ZipFile.Open(appLocation, System.IO.Compression.ZipArchiveMode.Update))
                {
                    var manifestEntry = archive.GetEntry("manifest.json");
                    if (manifestEntry == null)
                    {
                        return "manifest.json not found in ZIP";
                    }

                    string manifestContent;
                    using (var reader = new System.IO.StreamReader(manifestEntry.Open()))
                    {
                        manifestContent = reader.ReadToEnd();
                    }

                    // Any occurrence of the text counts, which makes repeat calls leave the file
                    // alone.
                    if (manifestContent.Contains("supportsChannelFeatures"))
                    {
                        return "supportsChannelFeatures already exists in manifest";
                    }

                    // Appends the new property right after the manifestVersion pair; for example,
                    // "manifestVersion": "1.16" becomes "manifestVersion":
                    // "1.16","supportsChannelFeatures":"tier1". With no match, the text comes back
                    // unchanged.
                    var newManifestContent = System.Text.RegularExpressions.Regex.Replace(
                        manifestContent,
                        @"(""manifestVersion""\s*:\s*""[^""]+"")",
                        @"$1,""supportsChannelFeatures"":""tier1""");

                    // The old entry is deleted and a fresh one created, so the new content fully
                    // replaces the old bytes.
                    manifestEntry.Delete();
                    var newEntry = archive.CreateEntry("manifest.json");
                    using (var writer = new System.IO.StreamWriter(newEntry.Open()))
                    {
                        writer.Write(newManifestContent);
                    }
                }

                // Returned after the archive is disposed, which is when the updated entry is
                // written to disk.
                return "Successfully added supportsChannelFeatures to " + appLocation;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error: " + ex.Message;
            }
        }

        [AcceptVerbs("GET")]
        [Route("getBotAccessToken")]
        public string GetBotAccessToken(bool isGlobal = false)
        {
            // Outside dev mode, both token paths are skipped and null is returned.
            if (AppConfig.IsDevMode == true)
            {
                if (!isGlobal)
                {
                    // Returns the product bot token without forcing a new token.
                    return BotTokenManager.GetProductBotAccessToken(forceNewToken: false);
                }
                else
                {
                    // Fetches the token from the auth host and blocks on .Result, returning the
                    // raw response body as the token string.
                    var result = ProductCore.Utils.HttpClientUtil.Get(Zalmevan.Configurations.WebSiteLink.authHost + "auth/GetTeamsBotAuthToken", null);
                    var response = result.Content.ReadAsStringAsync().Result.ToString();
                    return response;

                }
            }
            else
                return null;

        }
    }
}

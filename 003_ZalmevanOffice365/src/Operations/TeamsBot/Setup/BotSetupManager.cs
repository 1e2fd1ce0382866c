/*
 * Provisions and maintains a Microsoft Teams bot for one tenant by driving three remote services
 * in turn: an Azure AD application, a Bot Framework registration keyed by that application's
 * client id, and a Teams Developer Portal app whose manifest is then downloaded to
 * BotConfiguration.AppLocation. Setup reuses whatever already exists and fills the gaps, ReSetup
 * deletes everything and recreates it, and the remaining public methods patch the live bot or app
 * afterwards. The instance fields appId, appObjectId and teamsDevAppId are filled by the
 * availability checks or by the create calls, and they must be set before the later calls that
 * build URLs from them. Progress goes to a static ProgressInfo shared by all instances, and
 * ExecuteSetup serialises runs on BotSetupLock. Failed responses are passed to
 * exceptionHandler.ThrowSetupException, and results are copied into botConfigDetails and saved
 * with BotConfigDetails.Put.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.TeamsBot.Authenticator;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.SetupTools;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Azure;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Requests;
using DirectoryObject = Microsoft.Graph.Models.DirectoryObject;
using PasswordCredential = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Azure.PasswordCredential;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

namespace Zalmevan.Office365.Operations.TeamsBot.Setup
{
    public class BotSetupManager
    {
        /// <summary>
        /// Static, so every instance in the process shares it; ExecuteSetup holds it for a whole
        /// Setup run, so runs for different tenants also never overlap, while the other public
        /// methods here do not take it.
        /// </summary>
        public static object BotSetupLock = new object();
        /// <summary>
        /// All three endpoints share the same Developer Portal region path; the aadapp one is used
        /// to create the application and manage its passwords, while lookups and deletions of the
        /// application go through ApplicationReq instead.
        /// </summary>
        private string azureAppEndpoint = "https://dev.teams.microsoft.com/emea/api/aadapp";
        private string botFrameworkEndpoint = "https://dev.teams.microsoft.com/emea/api/botframework";
        private string teamsDevAppEndpoint = "https://dev.teams.microsoft.com/emea/api/appdefinitions";
        /// <summary>
        /// Internal tenant number passed to the token manager, ApplicationReq and
        /// ServicePrincipalReq.
        /// </summary>
        private int tenantId;
        /// <summary>
        /// Client id of the Azure application; it doubles as the Bot Framework BotId, so every bot
        /// lookup compares against it.
        /// </summary>
        private string appId = string.Empty;
        /// <summary>
        /// Directory object id of the application, used only in the password URLs;
        /// IsAzureAppAvailable or CreateAzureAppForBot must run before any password call.
        /// </summary>
        private string appObjectId = string.Empty;
        /// <summary>
        /// Developer Portal app id used in every appdefinitions URL once the app is found or
        /// created.
        /// </summary>
        private string teamsDevAppId = string.Empty;
        /// <summary>
        /// Built once in Initialize, so the bearer token is fetched when the manager is constructed
        /// and reused for every call that instance makes.
        /// </summary>
        private Dictionary<string, dynamic> authHeader;
        private BotConfigDetails botConfigDetails;
        /// <summary>
        /// Key ids of existing application secrets collected by IsAzureAppAvailable;
        /// DeleteAzureAppPasswords removes exactly these, so a freshly created application leaves
        /// the list empty and nothing is deleted.
        /// </summary>
        private List<string> appPasswordIds = new List<string>();
        private SetupExceptionHandler exceptionHandler;
        /// <summary>
        /// Working copy of the Developer Portal app; the update calls mutate it and post it whole,
        /// so its fields must reflect the server state before an update.
        /// </summary>
        private TeamsDevApp teamsDevApp = new TeamsDevApp();
        /// <summary>
        /// Static and replaced on every construction; after DisposeProgressInfo it stays null until
        /// the next manager is constructed, and the methods here write to it directly.
        /// </summary>
        public static ProgressInfo<SetupStage> ProgressInfo { get; private set; }

        /// <summary>
        /// Each read of these three properties makes remote calls and updates state (ids,
        /// botConfigDetails, and for this one also appends to appPasswordIds), so read each one
        /// once, at the point its value is needed.
        /// </summary>
        public bool IsBotAzureAppAvailable => IsAzureAppAvailable();

        public bool IsBotRegisteredInFramework => IsAppRegisteredInBotFramework();

        public bool IsTeamsDevAppAvailable => IsTeamsDevPortalAppAvailable();

        /// <summary>
        /// Constructor to initialize inorder to create new bot or to To check if Bot already exists
        /// </summary>
        /// <param name="botConfigDetails"></param>
        public BotSetupManager(BotConfigDetails botConfigDetails)
        {
            // Assigned before Initialize so that the null-coalescing there keeps this object
            // instead of creating a blank one.
            this.botConfigDetails = botConfigDetails;
            Initialize(botConfigDetails.TenantId, botConfigDetails.Id, botConfigDetails.TeamsDevAppId);
        }

        /// <summary>
        /// Constuctor to initialize inorder to Setup Bot
        /// </summary>
        /// <param name="tenantId"></param>
        public BotSetupManager(int tenantId)
        {
            // With no ids, Initialize creates a blank BotConfigDetails for the tenant and skips
            // the Developer Portal lookup; Setup later discovers or creates the ids.
            Initialize(tenantId, null, null);
        }

        /// <summary>
        /// Initializes properties of Bot setup
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="appId"></param>
        /// <param name="teamsDevAppId"></param>
        private void Initialize(int tenantId, string appId, string teamsDevAppId)
        {
            // Resetting the shared progress here means constructing any manager, even for a simple
            // update, clears the stages already reported by a setup.
            ProgressInfo = new ProgressInfo<SetupStage>();
            this.tenantId = tenantId;
            this.appId = appId;
            this.teamsDevAppId = teamsDevAppId;
            appPasswordIds = new List<string>();
            authHeader = new Dictionary<string, dynamic> { { "Authorization", "Bearer " + BotTokenManager.GetBotCreationToken(tenantId) } };
            botConfigDetails = botConfigDetails ?? new BotConfigDetails(tenantId);
            exceptionHandler = new SetupExceptionHandler("Teams Bot");
            // A known id is fetched directly; if the fetch fails, GetTeamsDevApp logs and returns
            // null, which replaces the empty default object.
            if (!teamsDevAppId.IsNullOrEmpty()) teamsDevApp = GetTeamsDevApp(teamsDevAppId);
        }

        /// <summary>
        /// Reset the bot setup process
        /// </summary>
        public static void DisposeProgressInfo() => ProgressInfo = null;

        /// <summary>
        /// Method for starting Setup 
        /// </summary>
        public static void ExecuteSetup(int tenantId)
        {
            // Runs on the thread pool without being awaited, so the defaults may still be filling
            // when Setup starts, and an exception from it is not seen here.
            Task.Run(() => BotTenantConfigStatus.FillWithDefaultData());     //Fill with default data keeping away from wait process
            lock (BotSetupLock)
            {
                // Setup's boolean result is discarded; a failure shows only in the log and in
                // ProgressInfo.
                new BotSetupManager(tenantId).Setup();
            }
        }

        /// <summary>
        /// Setup user Initiated Interactive Process
        /// </summary>
        public bool Setup()
        {
            try
            {
                // Each stage sets its status text before the work and adds its SetupStage only
                // after the work succeeds, so after a failure CompletedStages lists exactly the
                // stages that finished.
                ProgressInfo.ProgressStatus = "Creating Azure application";
                // The availability check also loads appId, appObjectId and the existing secret
                // ids, which the registration and password steps below rely on.
                if (!IsBotAzureAppAvailable)                                                                           //Create Azure app if not in Azure
                {
                    CreateAzureAppForBot();
                }
                ProgressInfo.CompletedStages.Add(SetupStage.AzureApp);

                ProgressInfo.ProgressStatus = "Registering Azure application in bot framework";
                // IsBotRegisteredInFramework also deletes every same-named bot whose BotId differs
                // from appId, so only the bot for the current application survives this check.
                if (!IsBotRegisteredInFramework)
                {
                    RegisterAppInBotFramework();                                                                      //Create Bot in framework
                    botConfigDetails.isSingleTenantBot = true;                                                        //Single as per schema version 1.25
                    botConfigDetails.IsBotTypeVerified = true;                                                        //Type Verified - so no need to recheck for Updation
                }
                // The secrets seen by the availability check are deleted before one is created, so
                // the application is left with the secret whose value is stored in
                // botConfigDetails.
                DeleteAzureAppPasswords();                                                                             //Delete all paswords in bot - we can create only 2 passwords 
                CreateAzureAppPassword();
                ProgressInfo.CompletedStages.Add(SetupStage.BotRegistration);

                ProgressInfo.ProgressStatus = "Creating Teams Agent";
                // For an existing app, UpdateTeamsDevApp bumps its patch version and re-uploads
                // its icons, and UpdateBotInTeamsDevApp replaces its bots with one pointing at
                // appId; a new app goes through the same posts inside CreateTeamsDevApp, without
                // the version bump.
                if (IsTeamsDevAppAvailable)                                                                             //If Agent already exists, update the details of the agent
                {
                    UpdateTeamsDevApp(false);
                    UpdateBotInTeamsDevApp(false);
                }
                else
                {
                    CreateTeamsDevApp();                                                                                //Create new Agent
                }
                ProgressInfo.CompletedStages.Add(SetupStage.TeamsDevApp);

                ProgressInfo.ProgressStatus = "Downloading Teams Agent manifest";
                // Downloaded after the app update, so the manifest reflects the version and bot
                // that were just posted.
                DownloadTeamsDevAppManifest();                                                                          //Download Agent in Workspace
                ProgressInfo.CompletedStages.Add(SetupStage.TeamsDevAppManifestDownload);

                BotConfigDetails.Put(botConfigDetails);                                                                 //Push all changes because it'll be deleted without restart if happens between this process                                                                                        
                ProgressInfo.CompletedStages.Add(SetupStage.UpdateBotCofigDetails);
                ProgressInfo.ProgressStatus = "Teams Agent setup process completed";
                // The acting user is read from DelegationContext.GetCurrentContext, so Setup
                // expects a current delegation context to exist.
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Home, SubModulesEnum.TeamsBot, ActionName.Created, BotConfiguration.Name, tenantId, botConfigDetails, "Teams bot created on " + botConfigDetails.TenantName + " tenant");
                Zalmevan.Common.Utils.Log.Info(ProgressInfo.ProgressStatus);
                return true;
            }
            catch (Exception e)
            {
                // Every failure ends here and is reported as false; remote objects created by
                // earlier stages are left in place, and a later Setup run finds and reuses them by
                // name, appId and search.
                Zalmevan.Common.Utils.Log.Exception(e, "Setup process failed.");
                return false;
            }
        }

        /// <summary>
        /// To ReSetup bot creation process (Delete all the existing bots and recreate it)
        /// </summary>
        public bool ReSetup()
        {
            try
            {
                // Deletion goes by display name and description rather than by stored ids, so
                // every matching application, bot and Developer Portal app in the tenant is
                // removed, not only the ones recorded in botConfigDetails.
                CleanBotEnvironment();                                                                                  //Delete all the bots, agents, app in single call

                // No availability check runs on this path, so appPasswordIds stays empty and there
                // are no old secrets to delete before CreateAzureAppPassword.
                CreateAzureAppForBot();
                ProgressInfo.CompletedStages.Add(SetupStage.AzureApp);

                // No stage entry follows the registration; BotRegistration is added only once the
                // password exists.
                RegisterAppInBotFramework();

                CreateAzureAppPassword();
                ProgressInfo.CompletedStages.Add(SetupStage.BotRegistration);

                CreateTeamsDevApp();                                                                                    //Create new Agent

                ProgressInfo.CompletedStages.Add(SetupStage.TeamsDevApp);

                DownloadTeamsDevAppManifest();                                                                          //Download Agent in Workspace
                ProgressInfo.CompletedStages.Add(SetupStage.TeamsDevAppManifestDownload);

                // The flags are set only after every remote step succeeds, whereas Setup sets them
                // right after registration.
                botConfigDetails.isSingleTenantBot = true;                                                            //Single as per schema version 1.25
                botConfigDetails.IsBotTypeVerified = true;                                                            //Type Verified - so no need to recheck for Updation

                BotConfigDetails.Put(botConfigDetails);                                                                 //Push all changes because it'll be deleted without restart if happens between this process                                                                                        
                ProgressInfo.CompletedStages.Add(SetupStage.UpdateBotCofigDetails);
                // Recorded as Updated rather than Created, although every remote object is new.
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Home, SubModulesEnum.TeamsBot, ActionName.Updated, BotConfiguration.Name, tenantId, botConfigDetails, "Teams bot re-created on " + botConfigDetails.TenantName + " tenant");

                Zalmevan.Common.Utils.Log.Info("ReSetup process completed.");
                return true;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e, "ReSetup process failed.");
                return false;
            }
        }

        /// <summary>
        /// To update Teams app information
        /// </summary>
        public bool UpdateTeamsAppInfo()
        {
            try
            {
                // Relies on teamsDevApp and teamsDevAppId loaded by the BotConfigDetails
                // constructor; the update bumps the patch version, re-uploads the icons and
                // replaces the bot entry before the manifest is downloaded again.
                UpdateTeamsDevApp(false);
                UpdateBotInTeamsDevApp(false);
                DownloadTeamsDevAppManifest();
                return true;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e, "Teams app updation failed");
                return false;
            }
        }

        /// <summary>
        /// Clean the environment - Deletes Azure app, Bot, DevApp of the specified tenant
        /// </summary>
        private void CleanBotEnvironment()
        {
            // Runs in a fixed order: application, then Bot Framework registrations, then Developer
            // Portal apps; an exception in any step stops the deletions after it, and the earlier
            // ones stay done.
            DeleteBotAzureApp();
            DeleteAllBotsInFramework();
            DeleteAllTeamsDevApps();
        }

        /// <summary>
        /// Checks if Azure app already registered with the specified configurations
        /// </summary>
        /// <returns>True/False</returns>
        private bool IsAzureAppAvailable()
        {
            try
            {
                // The lookup uses the display name only, so an application made by
                // CreateAzureAppForBot is found again on the next run without any stored id.
                Microsoft.Graph.Models.Application azureApp = ApplicationReq.Get(tenantId, "ZalmeVan Teams Agent");
                if (azureApp != null)
                {
                    // Each secret key id is appended; the list is not cleared, so reading the
                    // property twice adds the same ids again.
                    foreach (Microsoft.Graph.Models.PasswordCredential password in azureApp.PasswordCredentials)
                        appPasswordIds.Add(password.KeyId.ToString());
                    // AppId is the client id used as BotId; Id is the object id used in the
                    // password URLs.
                    appId = azureApp.AppId;
                    botConfigDetails.Id = appId;
                    appObjectId = azureApp.Id;
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // Any lookup error counts as not available, which makes Setup create another
                // application.
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Posting Azure app with the required details to create new Azure app
        /// </summary>
        private void CreateAzureAppForBot()
        {
            // The application is created with a multi-organisation sign-in audience, while the bot
            // registration below is marked single-tenant.
            Application application = new Application()
            {
                DisplayName = "ZalmeVan Teams Agent",
                SignInAudience = "AzureADMultipleOrgs"
            };

            // Created through the Developer Portal aadapp endpoint with the portal token rather
            // than through ApplicationReq, so creation and lookup use different APIs and meet only
            // on the display name.
            HttpResponseMessage azureAppResult = HttpClientUtil.Post($"{azureAppEndpoint}/v2", application, null, null, authHeader);
            if (azureAppResult.IsSuccessStatusCode)
            {
                string azureAppJson = azureAppResult.Content.ReadAsStringAsync().Result;
                application = azureAppJson.DeserializeFromJson<Application>();
                appId = application.AppId;
                botConfigDetails.Id = appId;
                appObjectId = application.Id;
                // Called only when a new application is created, not when an existing one is
                // reused.
                BotConversationInfo.CleanUp();
            }
            else
            {
                exceptionHandler.ThrowSetupException(nameof(CreateAzureAppForBot), azureAppResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Creates new Azure password credential with the client secret
        /// </summary>
        private void CreateAzureAppPassword()
        {
            // Posts with no body; the response carries the generated secret text, which is
            // encrypted with SecurityHelper before being kept, along with its key id and end date.
            HttpResponseMessage passwordResult = HttpClientUtil.Post($"{azureAppEndpoint}/{appObjectId}/passwords", null, headers: authHeader);
            if (passwordResult.IsSuccessStatusCode)
            {
                string passwordJson = passwordResult.Content.ReadAsStringAsync().Result;
                PasswordCredential password = passwordJson.DeserializeFromJson<PasswordCredential>();
                botConfigDetails.PasswordId = password.KeyId;
                botConfigDetails.Password = SecurityHelper.EncryptToString(password.SecretText);
                botConfigDetails.PasswordExpireTime = (DateTime)password.EndDateTime;
            }
            else
            {
                exceptionHandler.ThrowSetupException(nameof(CreateAzureAppPassword), passwordResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Delete the Azure passwords from Bot Azure app
        /// </summary>
        private void DeleteAzureAppPasswords()
        {
            // Stops at the first failed delete, leaving the later ids in place.
            foreach (string passwordId in appPasswordIds)
            {
                HttpResponseMessage passwordResult = HttpClientUtil.Delete($"{azureAppEndpoint}/{appObjectId}/passwords/{passwordId}", authHeader);
                if (!passwordResult.IsSuccessStatusCode)
                {
                    exceptionHandler.ThrowSetupException(nameof(DeleteAzureAppPasswords), passwordResult, ProgressInfo);
                }
            }
        }

        /// <summary>
        /// Deletes the Azure app in the specified tenant
        /// </summary>
        private void DeleteBotAzureApp()
        {
            // Removes every application with this display name, not just the one in appId.
            List<Microsoft.Graph.Models.Application> applications = ApplicationReq.GetApps(tenantId, "ZalmeVan Teams Agent");
            foreach (Microsoft.Graph.Models.Application application in applications)
            {
                ApplicationReq.Delete(tenantId, application.Id);
            }
        }

        /// <summary>
        /// Checks of the bot is already registered using registered appId in the bot framework
        /// </summary>
        /// <returns></returns>
        private bool IsAppRegisteredInBotFramework()
        {
            try
            {
                // Bots whose BotId is not appId are deleted as a side effect of this check; an
                // exception from a deletion is caught below and reported as not registered.
                BotConfigurationInfo zalmeVanBot = null;
                List<BotConfigurationInfo> bots = GetBotsInFramework();
                if (bots != null)
                {
                    foreach (BotConfigurationInfo bot in bots)
                    {
                        if (bot.BotId == appId)
                        {
                            zalmeVanBot = bot;
                        }
                        else DeleteBotInBotFramework(bot.BotId);
                    }
                }
                // appId must already be set; with appId null no bot matches, every same-named bot
                // is deleted and false is returned.
                return (zalmeVanBot != null);
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Gets all the registered bots in the bot framework
        /// </summary>
        public List<BotConfigurationInfo> GetBotsInFramework()
        {
            // Lists every bot registration visible to the token, then keeps those with the fixed
            // name and drops duplicates by BotId.
            string botConfigJson = HttpClientUtil.Get(botFrameworkEndpoint, authHeader).Content.ReadAsStringAsync().Result;
            List<BotConfigurationInfo> botConfigs = botConfigJson.DeserializeFromJson<List<BotConfigurationInfo>>();

            // Example: entries A, A and B with the fixed name plus C with another name give [A,
            // B]; the key includes Name, but after the filter every entry shares it.
            List<BotConfigurationInfo> bots = botConfigs
                    .Where(bot => bot.Name == "ZalmeVan Teams Agent")
                    .GroupBy(bot => new { Id = bot.BotId, Name = bot.Name })
                    .Select(group => group.First())
                    .ToList();

            return bots;
        }

        /// <summary>
        /// Gets the ZalmeVan bot
        /// </summary>
        public BotConfigurationInfo GetCurrentZalmeVanBot()
        {
            // Fetches the list again on each call; returns null when no bot matches appId,
            // including when appId was never set.
            List<BotConfigurationInfo> bots = GetBotsInFramework();
            foreach (BotConfigurationInfo bot in bots)
            {
                if (bot.BotId == appId)
                {
                    return bot;
                }
            }
            return null;
        }

        /// <summary>
        /// Registers the Bot in bot framework with the given keys
        /// </summary>
        private void RegisterAppInBotFramework()
        {
            // Uses appId as BotId, so the application must exist first.
            BotConfigurationInfo botConfigurationInfo = new BotConfigurationInfo
            {
                BotId = appId,
                Name = "ZalmeVan Teams Agent",
                IsSingleTenant = true
            };

            HttpResponseMessage updateResponse = HttpClientUtil.Post(botFrameworkEndpoint, botConfigurationInfo, null, null, authHeader);
            // The response body is a JSON string, hence the quote trimming; this one name-conflict
            // message is accepted as success, and any other failure goes to the exception handler.
            if (!updateResponse.IsSuccessStatusCode && !"The bot name is already registered to another bot application.".Equals(updateResponse.Content.ReadAsStringAsync().Result.Trim('"')))
            {
                exceptionHandler.ThrowSetupException(nameof(RegisterAppInBotFramework), updateResponse, ProgressInfo);
            }
        }

        /// <summary>
        /// Updates the messaging endoint for the exsiting bot with message-extension like Bot
        /// </summary>
        public bool UpdateBotMessagingEndpoint(string botMessagingEndpoint)
        {
            try
            {
                // Needs appId, which the BotConfigDetails constructor takes from the stored Id; if
                // no bot matches, false is returned without any update.
                BotConfigurationInfo botConfigurationInfo = GetCurrentZalmeVanBot();
                if (botConfigurationInfo != null)
                {
                    // The same endpoint value goes to the remote registration and to the stored
                    // details; the details are saved only after the remote update succeeds.
                    botConfigurationInfo.MessagingEndpoint = botConfigDetails.MessagingEndpoint = botMessagingEndpoint;
                    UpdateBotConfigurationInfo(botConfigurationInfo);

                    BotConfigDetails.Put(botConfigDetails);
                    return true;
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Updates the configuration details of the bot - (Messaging Endpoint, IsSingleTenant)
        /// </summary>
        private void UpdateBotConfigurationInfo(BotConfigurationInfo botConfigurationInfo)
        {
            // Posts the whole registration object, as it came from the listing with the new
            // endpoint, to the bot's own URL under appId.
            HttpResponseMessage updateResponse = HttpClientUtil.Post(botFrameworkEndpoint + "/" + appId, botConfigurationInfo, null, null, authHeader);
            if (!updateResponse.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(UpdateBotConfigurationInfo), updateResponse, ProgressInfo);
            }
        }

        /// <summary>
        /// Delete all the existing bots in the bot framework
        /// </summary>
        private void DeleteAllBotsInFramework()
        {
            // Deletes every same-named registration, whatever its BotId.
            List<BotConfigurationInfo> zalmeVanBots = GetBotsInFramework();
            foreach (BotConfigurationInfo bot in zalmeVanBots)
            {
                DeleteBotInBotFramework(bot.BotId);
            }
        }

        /// <summary>
        /// Delete a bot from bot framework using botId
        /// </summary>
        private void DeleteBotInBotFramework(string botId)
        {
            HttpResponseMessage deleteResponse = HttpClientUtil.Delete($"{botFrameworkEndpoint}/{botId}", authHeader);
            if (!deleteResponse.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(DeleteBotInBotFramework), deleteResponse, ProgressInfo);
            }
        }

        //********** Teams App endpoint details **********
        //Get all Teams Apps
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions -- Method GET

        //Get Teams App
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions/{teamsAppId} -- Method GET

        //Create Teams App
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions -- Method POST

        //Create Teams App Branding Info
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions/{teamsAppId}/image -- Method POST
        //Payload
        //{
        //image : base64String
        //imageType : color/outline
        //}

        //Update Teams App Info
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions/{teamsAppId} -- Method POST

        //Add or Override Teams App bot details
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions/{teamsAppId}/bots -- Method POST
        //https://dev.teams.microsoft.com/{tenant}/api/appdefinitions/{teamsAppId}/override -- Method POST

        /// <summary>
        /// Checks if Teams developer portal app is already created with the given configurations
        /// </summary>
        /// <returns></returns>
        private bool IsTeamsDevPortalAppAvailable()
        {
            try
            {
                // Finds the app by search rather than by the stored id, and overwrites teamsDevApp
                // even with null when nothing is found; on success the id is copied into the field
                // and into the stored details.
                teamsDevApp = GetTeamsDevApp();
                if (teamsDevApp != null)
                {
                    teamsDevAppId = teamsDevApp.TeamsAppId;
                    botConfigDetails.TeamsDevAppId = teamsDevAppId;
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Get the particular ZalmeVan Teams (Dev Portal) app
        /// </summary>
        /// <param name="teamsAppId"></param>
        private TeamsDevApp GetTeamsDevApp(string teamsAppId = null)
        {
            try
            {
                // A null id selects the first app the search returns; an empty result gives a null
                // id and so a null return, and if the search itself returns null, FirstOrDefault
                // throws and the catch below returns null.
                if (teamsAppId == null) teamsAppId = GetAllTeamsDevApps().FirstOrDefault()?.TeamsAppId;
                return teamsAppId.IsNullOrEmpty() ? null : HttpClientUtil.Get($"{teamsDevAppEndpoint}/{teamsAppId}", authHeader).Content.ReadAsStringAsync().Result.DeserializeFromJson<TeamsDevApp>();
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Get all the existing Teams developer portal apps
        /// </summary>
        private List<TeamsDevApp> GetAllTeamsDevApps()
        {
            try
            {
                // Each candidate is fetched again by id because the developer name is checked on
                // the full definition, which costs one extra GET per app whose description
                // matches.
                List<TeamsDevApp> teamsAppList = HttpClientUtil.Get(teamsDevAppEndpoint, authHeader).Content.ReadAsStringAsync().Result.DeserializeFromJson<List<TeamsDevApp>>();
                // An app counts as the agent only when its short description contains this
                // sentence and its developer name is ZalmeVan. Changing the description or
                // developer name in PrepareTeamsDevAppObject would hide existing apps from this
                // search.
                List<TeamsDevApp> newTeamsAppList = teamsAppList
                    .Where(app => app.ShortDescription.Contains("A smart assistant that delivers scheduled reports and reminders to Teams chats.", StringComparison.OrdinalIgnoreCase))
                    .Select(app => HttpClientUtil.Get($"{teamsDevAppEndpoint}/{app.TeamsAppId}", authHeader).Content.ReadAsStringAsync().Result.DeserializeFromJson<TeamsDevApp>())
                    .Where(teamsApp => teamsApp.DeveloperName.Equals("ZalmeVan", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return newTeamsAppList;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                // Returns null rather than an empty list on failure.
                return null;
            }
        }

        /// <summary>
        /// Creates the Teams developer portal app with the given configurations
        /// </summary>
        private void CreateTeamsDevApp()
        {
            // The initial object carries placeholder icons and a package name; the branding upload
            // replaces the icons and PrepareTeamsDevAppObject fills in the descriptive fields.
            teamsDevApp = new TeamsDevApp()
            {
                AppName = BotConfiguration.Name,
                AppStudioVersion = "2.0.0",
                ManifestVersion = "1.25",
                SupportsChannelFeatures = "tier1",
                ColorIcon = "/images/default-app-icons/color_192x192.png",
                OutlineIcon = "/images/default-app-icons/outline_32x32.png",
                PackageName = "com.package.name",
                ShortName = BotConfiguration.Name,
                Version = new Version(1, 0, 0).ToString()
            };

            HttpResponseMessage teamsAppResult = HttpClientUtil.Post(teamsDevAppEndpoint, teamsDevApp, null, null, authHeader);
            if (teamsAppResult.IsSuccessStatusCode)
            {
                teamsDevApp = teamsAppResult.Content.ReadAsStringAsync().Result.DeserializeFromJson<TeamsDevApp>();
                teamsDevAppId = teamsDevApp.TeamsAppId;
                // The id from the create response is copied to AppId as well, since the later
                // posts send this object.
                teamsDevApp.AppId = teamsDevAppId;
                botConfigDetails.TeamsDevAppId = teamsDevAppId;

                // Branding runs before UpdateTeamsDevApp(true) because that update posts
                // teamsDevApp, which must already hold the icon values returned by the uploads;
                // with isNewApp true, the update skips its own branding and version bump, and
                // UpdateBotInTeamsDevApp skips clearing bots.
                UpdateTeamsDevAppBrandingInfo();
                UpdateTeamsDevApp(true);
                UpdateBotInTeamsDevApp(true);
            }
            else
            {
                exceptionHandler.ThrowSetupException(nameof(CreateTeamsDevApp), teamsAppResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Updates the branding and package info of the Newly created developer portal app
        /// </summary>
        private void UpdateTeamsDevAppBrandingInfo()
        {
            // Both icons are uploaded before either result is checked; each response body is the
            // stored icon reference as a JSON string.
            HttpResponseMessage colorIconResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}/image", new { image = ImageUtil.ConvertImageToBase64(BotConfiguration.BotColorIconLocation), imageType = "color" }, null, null, authHeader);
            HttpResponseMessage outlineIconResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}/image", new { image = ImageUtil.ConvertImageToBase64(BotConfiguration.BotOutlineIconLocation), imageType = "outline" }, null, null, authHeader);

            if (!colorIconResult.IsSuccessStatusCode || !outlineIconResult.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(UpdateTeamsDevApp), colorIconResult, ProgressInfo);
            }
            else
            {
                // The quotes are trimmed so that the bare value is sent back in the app
                // definition.
                teamsDevApp.ColorIcon = colorIconResult.Content.ReadAsStringAsync().Result.Trim('"');
                teamsDevApp.OutlineIcon = outlineIconResult.Content.ReadAsStringAsync().Result.Trim('"');
                teamsDevApp.AccentColor = "#07ab0c";
            }
        }

        /// <summary>
        /// Updates the newly created Developer portal app with bot configurations
        /// </summary>
        private void UpdateTeamsDevApp(bool isNewApp)
        {
            // Prepares the object first so the post carries the bumped version, icons and
            // descriptive fields; the whole object is posted to the app's definition URL.
            PrepareTeamsDevAppObject(isNewApp);
            HttpResponseMessage teamsAppResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}", teamsDevApp, null, null, authHeader);
            if (!teamsAppResult.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(UpdateTeamsDevApp), teamsAppResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Updates new bot details in the Teams (DEV portal) app
        /// </summary>
        private void UpdateBotInTeamsDevApp(bool isNewApp)
        {
            // An existing app has its bots cleared first, so after this call it holds only the bot
            // for appId.
            if (!isNewApp) RemoveBotInTeamsDevApp();
            Bot bot = new Bot()
            {
                ObjectId = Guid.NewGuid().ToString(),
                BotId = appId,
                NeedsChannelSelector = false,
                IsNotificationOnly = false,
                Name = "ZalmeVan Teams Agent",
                SupportsFiles = false,
                SupportsCalling = false,
                SupportsVideo = false,
                Scopes = new List<string>() { "personal", "team", "groupChat" },
                TeamCommands = new List<string>(),
                PersonalCommands = new List<string>(),
                GroupChatCommands = new List<string>()
            };

            HttpResponseMessage teamsAppResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}/bots", bot, null, null, authHeader);
            if (!teamsAppResult.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(UpdateBotInTeamsDevApp), teamsAppResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Removes the old bots in the teams app in the tenant
        /// </summary>
        private void RemoveBotInTeamsDevApp()
        {
            // Clears the local list and posts the whole definition to the override endpoint, so
            // the server copy loses its bots and also receives every other field held in
            // teamsDevApp.
            teamsDevApp.Bots.Clear();
            HttpResponseMessage teamsAppResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}/override", teamsDevApp, null, null, authHeader);
            if (!teamsAppResult.IsSuccessStatusCode)
            {
                exceptionHandler.ThrowSetupException(nameof(RemoveBotInTeamsDevApp), teamsAppResult, ProgressInfo);
            }
        }

        /// <summary>
        /// Configures the developer portal app object which will be used to update record in the same
        /// </summary>
        private void PrepareTeamsDevAppObject(bool isNewApp)
        {
            if (!isNewApp)
            {
                // Example of the bump: 1.0.3 becomes 1.0.4; a two-part 1.0 has Build -1 and
                // becomes 1.0.0; an unparsable version is left as it is.
                if (Version.TryParse(teamsDevApp.Version, out var version))
                {
                    teamsDevApp.Version = new Version(version.Major, version.Minor, version.Build + 1).ToString();
                }
                // Existing apps get their icons re-uploaded on every update.
                UpdateTeamsDevAppBrandingInfo();
            }
            teamsDevApp.ManifestVersion = "1.25";
            teamsDevApp.AppStudioVersion = "2.0.0";
            teamsDevApp.SupportsChannelFeatures = "tier1";
            teamsDevApp.PackageName = "com.package.name";
            teamsDevApp.ShortName = BotConfiguration.Name;
            teamsDevApp.LongName = BotConfiguration.FullName;
            // ShortDescription must keep the sentence that GetAllTeamsDevApps searches for, and
            // DeveloperName must keep matching its check, or the app will not be found on the next
            // run.
            teamsDevApp.ShortDescription = BotConfiguration.ShortDescription;
            teamsDevApp.LongDescription = BotConfiguration.LongDescription;
            teamsDevApp.DeveloperName = "ZalmeVan";
            teamsDevApp.WebsiteUrl = BotConfiguration.Website;
            teamsDevApp.TermsOfUseUrl = BotConfiguration.TermsOfUse;
            teamsDevApp.PrivacyUrl = BotConfiguration.PrivacyPolicy;
            // The version stored in the details is the one about to be posted.
            botConfigDetails.Version = teamsDevApp.Version;
        }

        /// <summary>
        /// Deletes all the Teams developer portal apps in the tenant
        /// </summary>
        private void DeleteAllTeamsDevApps()
        {
            // Deletes each matching app and stops at the first failed delete.
            List<TeamsDevApp> teamsApps = GetAllTeamsDevApps();
            foreach (TeamsDevApp teamsApp in teamsApps)
            {
                HttpResponseMessage teamsAppResult = HttpClientUtil.Delete($"{teamsDevAppEndpoint}/{teamsApp.TeamsAppId}", authHeader);
                if (!teamsAppResult.IsSuccessStatusCode)
                {
                    exceptionHandler.ThrowSetupException(nameof(DeleteAllTeamsDevApps), teamsAppResult, ProgressInfo);
                }
            }
        }

        /// <summary>
        /// Downloads the Teams app manifest in workspace source directory
        /// </summary>
        private void DownloadTeamsDevAppManifest()
        {
            // Fetches the generated manifest for teamsDevAppId and saves it to
            // BotConfiguration.AppLocation.
            HttpClientUtil.Download($"{teamsDevAppEndpoint}/{teamsDevAppId}/manifest", BotConfiguration.AppLocation, true, authHeader);
        }

        /// <summary>
        /// Adds a tab with the given name or, if one with that name exists, changes only its URL;
        /// the whole tab list is posted, then the app is updated and its manifest is downloaded
        /// again.
        /// </summary>
        public bool UpdateStaticTabsInTeamsDevApp(string name, string tabUrl, List<string> scope = null)
        {
            try
            {
                // Tabs are read from the first app found by search, while the post below targets
                // teamsDevAppId.
                List<StaticTab> staticTabs = GetTeamsDevApp().StaticTabs;
                StaticTab selectedTab = staticTabs.Where(t => t.Name == name).FirstOrDefault();
                if (selectedTab == null)
                {
                    // The scope defaults to personal only for a new tab; for an existing tab the
                    // scope argument is ignored.
                    scope ??= new List<string> { "personal" };
                    selectedTab = new StaticTab
                    {
                        Name = name,
                        ContentUrl = tabUrl,
                        Scopes = scope,
                        EntityId = name.RemoveSpaces()
                    };
                    staticTabs.Add(selectedTab);
                }
                else
                {
                    selectedTab.ContentUrl = tabUrl;
                }
                HttpResponseMessage tabResult = HttpClientUtil.Post($"{teamsDevAppEndpoint}/{teamsDevAppId}/statictabs", staticTabs, null, null, authHeader);
                if (tabResult.IsSuccessStatusCode)
                {
                    // The name is appended to the stored tab list on every successful post,
                    // whether the tab was added or only its URL changed.
                    botConfigDetails.StaticTabs.Add(name);
                    BotConfigDetails.Put(botConfigDetails);
                    teamsDevApp.StaticTabs = staticTabs;
                    // UpdateTeamsDevApp(false) bumps the patch version and re-uploads the icons
                    // before the manifest is downloaded.
                    UpdateTeamsDevApp(false);
                    DownloadTeamsDevAppManifest();
                }
                else exceptionHandler.ThrowSetupException(nameof(UpdateStaticTabsInTeamsDevApp), tabResult, ProgressInfo);
                return true;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the service principal already exists or has just been created.
        /// </summary>
        public static bool ExecutePrerequisitesProcess(int tenantId)
        {
            return CreateTeamsAppStudioServicePrincipal(tenantId);
        }

        private static bool CreateTeamsAppStudioServicePrincipal(int tenantId)
        { 
                string teamsAppStudioAppId = "e1979c22-8b73-4aed-a4da-572cc4d0b832";
                // Creates the service principal for this fixed application id in the tenant only
                // when the lookup finds none.
                var servicePrincipal = ServicePrincipalReq.GetByAppId(tenantId, teamsAppStudioAppId);
                if (servicePrincipal == null)
                {
                    // A null from Create is the only failure handled here; exceptions from
                    // ServicePrincipalReq propagate to the caller.
                    servicePrincipal = ServicePrincipalReq.Create(tenantId, teamsAppStudioAppId, null);
                    if (servicePrincipal == null)
                    {
                        Zalmevan.Common.Utils.Log.Error("Unexpected error occurred while creating 'Teams App Studio' Service Principal");
                        return false;
                    }
                    return true;
                }
                else
                {
                    Zalmevan.Common.Utils.Log.Info("'Teams App Studio' Service Principal already found");
                    return true;
                }

        }
    }
}

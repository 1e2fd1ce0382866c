/*
 * Installs or upgrades the bot's Teams app for a conversation target, either a person, a channel's
 * team or a chat. The app is found by the configured TeamsDevAppId as its external id.
 * AddBotToConversationIfNotFound handles one recipient, and UpdateLatestTeamsAppToAllEntity walks
 * every stored BotConversationInfo. Both paths compare versions and upgrade when the configured
 * version is newer.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.Office365.Mgmt.Functions.Teams;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.TeamsBot.Setup
{
    public class BotConnectorService : BotConnectorServiceHandler
    {
        /// <summary>
        /// A new install uses the catalog AppId saved in the tenant's BotTenantConfigStatus. An
        /// existing app returns PreInstalled whether or not an upgrade ran. Any exception gives
        /// NotFound with an empty message.
        /// </summary>
        public override BotInstallationResponse AddBotToConversationIfNotFound(RecipientDetail recipientDetail)
        {
            try
            {
                TeamsAppManagement teamsAppManagement = InitializeTeamsAppManagement(recipientDetail.TenantId, recipientDetail.Type, recipientDetail.ObjectId);
                var existingApp = teamsAppManagement.GetAppUsingExternalId(BotConfigDetails.Get().TeamsDevAppId);
                if (existingApp == null)
                {
                    teamsAppManagement.AddApp(teamsAppId: BotTenantConfigStatus.Get(recipientDetail.TenantId).AppId);
                    return teamsAppManagement.Execute() ?
                        new BotInstallationResponse(BotInstallationStatus.Installed, "Successfully Installed") :
                        new BotInstallationResponse(BotInstallationStatus.Failed, teamsAppManagement.errorMessage);
                }
                else
                {
                    if (ShouldUpgradeApp(existingApp.TeamsAppDefinition.Version))
                    {
                        // The upgrade needs the installation's own id, so a second manager is
                        // built with existingApp.Id.
                        teamsAppManagement = InitializeTeamsAppManagement(recipientDetail.TenantId, recipientDetail.Type, recipientDetail.ObjectId, existingApp.Id);
                        UpgradeTeamsApp(teamsAppManagement, recipientDetail.TenantId, recipientDetail.Type, recipientDetail.ObjectId);
                    }

                    return new BotInstallationResponse(BotInstallationStatus.PreInstalled, "Bot has already been installed");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return new BotInstallationResponse(BotInstallationStatus.NotFound, string.Empty);
        }
        /// <summary>
        /// Returns true only if the whole loop finishes. The first exception stops the remaining
        /// entries and returns false.
        /// </summary>
        public static bool UpdateLatestTeamsAppToAllEntity()
        {
            try
            {
                foreach (BotConversationInfo botInfo in DBService.FetchDatabaseItems<BotConversationInfo>())
                {
                    TeamsAppManagement teamsAppManagement = InitializeTeamsAppManagement(botInfo.TenantId, botInfo.RecipientType, botInfo.ObjectId);
                    var existingApp = teamsAppManagement.GetAppUsingExternalId(BotConfigDetails.Get().TeamsDevAppId);
                    if (existingApp != null && ShouldUpgradeApp(existingApp.TeamsAppDefinition.Version))
                    {
                        teamsAppManagement = InitializeTeamsAppManagement(botInfo.TenantId, botInfo.RecipientType, botInfo.ObjectId, existingApp.Id);
                        UpgradeTeamsApp(teamsAppManagement, botInfo.TenantId, botInfo.RecipientType, botInfo.ObjectId);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        /// <summary>
        /// For a channel, the app is installed at team level, so the parent id is the channel's
        /// team id. Other recipients use their own objectId.
        /// </summary>
        private static TeamsAppManagement InitializeTeamsAppManagement(int tenantId, TeamsRecipientType recipientType, string objectId, string appId = null)
        {
            string parentId = recipientType == TeamsRecipientType.Channel
                                ? TeamsChannels.GetTeamsChannel(tenantId, objectId).TeamsId.ToString()
                                : objectId;
            return new TeamsAppManagement(tenantId, parentId, GetAppScope(recipientType), appId);
        }
        /// <summary>
        /// Version compares each part as a number, so configured "1.10.0" beats installed "1.9.0"
        /// and triggers an upgrade. A malformed string throws, and the callers' catch blocks handle
        /// it.
        /// </summary>
        private static bool ShouldUpgradeApp(string existingVersion)
        {
            return Version.Parse(BotConfigDetails.Get().Version) > Version.Parse(existingVersion);
        }
        private static void UpgradeTeamsApp(TeamsAppManagement teamsAppManagement, int tenantId, TeamsRecipientType recipientType, string objectId)
        {
            // The result of Execute is discarded here, so callers can't tell whether the upgrade
            // succeeded.
            teamsAppManagement.UpgradeApp();
            teamsAppManagement.Execute();
        }
        private static TeamsAppScope GetAppScope(TeamsRecipientType appScope)
        {
            // Any recipient type other than Person, Channel or Chat maps to TeamsAppScope.None.
            return appScope switch
            {
                TeamsRecipientType.Person => TeamsAppScope.User,
                TeamsRecipientType.Channel => TeamsAppScope.Team,
                TeamsRecipientType.Chat => TeamsAppScope.Chat,
                _ => TeamsAppScope.None
            };
        }
    }
}

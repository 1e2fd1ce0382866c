/*
 * Builds what the bot sends out: a fixed welcome activity and the conversation parameters used to
 * open a chat with a user or post into a channel. The int-tenant overloads turn the internal
 * tenant number into the tenant GUID through Office365Connector and then call the string overload.
 * SendSchedules passes a notification straight to the registered BotMessengerHandler.
 */
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public class BotHelper
    {

        public static Activity GetWelcomeMessage()
        {
            Activity activity = new Activity();
            // Uses the default bot name constant rather than the white-label Name, so the greeting
            // does not change with that setting.
            activity.Text = "Hello, I am " + BotConfiguration.DefaultBotName + "!";
            activity.Type = "message";
            return activity;
        }

        public static void SendSchedules(TeamsNotifyInfo teamsNotifyInfo)
        {
            BotMessengerHandler.SendMessageInTeamsAsBot(teamsNotifyInfo);
        }

        /// <summary>
        /// A user conversation lists the user as its only member. A channel conversation is marked
        /// as a group and names the channel in Teams channel data instead of in members. Any other
        /// recipient type returns null.
        /// </summary>
        public static ConversationParameters GetConversationParameters(string tenantId, string objectId, TeamsRecipientType appScope)
        {
            if (appScope == TeamsRecipientType.User)
            {
                ConversationParameters parameters = new ConversationParameters();
                parameters.Members = new ChannelAccountInfo[] { new ChannelAccountInfo(objectId) };
                parameters.TenantId = tenantId;
                return parameters;
            }
            else if(appScope == TeamsRecipientType.TeamsChannel)
            {
                return new ConversationParameters()
                {
                    IsGroup = true,
                    TenantId = tenantId,
                    ChannelData = new TeamsChannelData()
                    {
                        Channel = new ChannelAccountInfo(objectId)
                    },
                };
            }

            return null;

        }

        /// <summary>
        /// Builds user-scope parameters only; the user's GUID is passed in its string form to the
        /// shared overload.
        /// </summary>
        public static ConversationParameters GetConversationParametersForUsers(int tenantId, Guid userObjectId)
        {
            var targetTenantId = Office365Connector.GetTenantGuid(tenantId).ToString();
            return GetConversationParameters(targetTenantId, userObjectId.ToString(), TeamsRecipientType.User);
        }

        public static ConversationParameters GetConversationParameters(int tenantId, string objectId, TeamsRecipientType appScope)
        {
            var targetTenantId = Office365Connector.GetTenantGuid(tenantId).ToString();
            return GetConversationParameters(targetTenantId, objectId, appScope);
        }
    }
}

/*
 * Lets core code ask a host-supplied implementation to make sure the bot is in a recipient's
 * conversation. A concrete subclass must be registered before CheckAndAddBotInConversationRoster
 * is called. The registered instance lives in one static field shared by all callers.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public abstract class BotConnectorServiceHandler
    {
        private static BotConnectorServiceHandler teamsBotConnectorServiceHandler = null;

        public abstract BotInstallationResponse AddBotToConversationIfNotFound(RecipientDetail recipientDetail);

        /// <summary>
        /// Replaces any earlier registration; the last call wins.
        /// </summary>
        public static void RegisterBotConnectorServiceHandler(BotConnectorServiceHandler teamsBotConnectorServiceHandler)
        {
            BotConnectorServiceHandler.teamsBotConnectorServiceHandler = teamsBotConnectorServiceHandler;
        }

        public static BotInstallationResponse CheckAndAddBotInConversationRoster(RecipientDetail recipientDetail)
        {
            if (teamsBotConnectorServiceHandler == null)
            {
                Log.Error("ERROR: teamsBotConnectorServiceHandler is not registered. Call BotConnectorServiceHandler.RegisterBotConnectorServiceHandler(teamsBotConnectorServiceHandler) method.");
            }

            return teamsBotConnectorServiceHandler.AddBotToConversationIfNotFound(recipientDetail);
        }
    }
}

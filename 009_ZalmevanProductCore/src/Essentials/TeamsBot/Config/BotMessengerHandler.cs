/*
 * Lets core code send a Teams notification through a host-supplied BotMessengerHandler subclass.
 * Registration must come before SendMessageInTeamsAsBot is used. The static field holds one
 * handler for all callers, and BotHelper.SendSchedules goes through it.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public abstract class BotMessengerHandler
    {
        private static BotMessengerHandler teamsBotMessengerHandler = null;

        public abstract BotMessengerResponse SendTeamsMessage(TeamsNotifyInfo teamsNotifyInfo);

        /// <summary>
        /// Replaces any handler registered earlier.
        /// </summary>
        public static void RegisterBotMessengerHandler(BotMessengerHandler teamsBotMessengerHandler)
        {
            BotMessengerHandler.teamsBotMessengerHandler = teamsBotMessengerHandler;
        }

        public static BotMessengerResponse SendMessageInTeamsAsBot(TeamsNotifyInfo teamsNotifyInfo)
        {
            if (teamsBotMessengerHandler == null)
            {
                Log.Error("ERROR: teamsBotMessengerHandler is not registered. Call BotMessengerHandler.RegisterBotMessengerHandler(teamsBotMessengerHandler) method.");
            }

            return teamsBotMessengerHandler.SendTeamsMessage(teamsNotifyInfo);
        }
    }
}

/*
 * Gives callers one place for bot-related tokens: delegated tenant tokens for bot creation and for
 * app catalog submission, each under its own module, and the product bot's own token from
 * BotTokenGenerator.
 */
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Operations.TeamsBot.Authenticator
{
    public class BotTokenManager
    {
        public static string GetBotCreationToken(int tenantId)
        {
            return DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(tenantId, Module.TeamsBotSetup, true);
        }

        public static string GetBotAppCatalogSubmissionToken(int tenantId)
        {
            return DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(tenantId, Module.TeamsBotAppCatalogSubmission, true);
        }

        public static string GetProductBotAccessToken(bool forceNewToken)
        {
            return BotTokenGenerator.GetAccessTokenForTeamsBot(forceNewToken);
        }
    }
}

/*
 * Gets a bot access token and wraps it in a BotActivityHandler, renewing the token when the
 * handler reports it inactive. Construction connects at once. Global bots ask the auth host for a
 * token and other bot types get one from Office365Connector. A non-empty token sets IsConnected
 * and replaces the handler.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.Office365Handler;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Builder
{
    public class BotConnectorClient
    {       
        private BotType botType;
        private string uri;
        private bool trackAudit;
        private BotActivityHandler activityHandler;

        /// <summary>
        /// Set true on the first non-empty token and never reset.
        /// </summary>
        public bool IsConnected = false;

        public BotConnectorClient()
        {
            botType = BotType.Global;
            uri = BotConfiguration.BotDefaultConnectorClientUri;
            trackAudit = true;
            Initialize();
        }

        public BotConnectorClient(string uri, BotType botType, bool trackAudit = true) 
        {
            this.uri = uri;
            this.botType = botType;
            this.trackAudit = trackAudit;
            Initialize();
        }

        /// <summary>
        /// botType is not assigned here, so it keeps the enum's default value.
        /// </summary>
        public BotConnectorClient(string uri, bool trackAudit = true)
        {
            this.uri = uri;
            this.trackAudit = trackAudit;
            Initialize();
        }

        private void Initialize()
        {
            Connect();
        }

        private void ReInitialize()
        {
            Connect(true);
        }

        /// <summary>
        /// An empty or null token leaves the previous handler and IsConnected unchanged.
        /// </summary>
        private void Connect(bool forceNewToken = false)
        {
            string accessToken = GetBotAccessToken(forceNewToken);
            if (!accessToken.IsNullOrEmpty())
            {
                IsConnected = true;
                activityHandler = new BotActivityHandler(uri, accessToken, trackAudit);
            }
        }

        private string GetBotAccessToken(bool forceNewToken = false)
        {
            if (botType == BotType.Global) {
                string url = $"{WebSiteLink.authHost}auth/GetTeamsBotAuthToken?forceNewToken={forceNewToken}";
                // The response body is used as the token as it is; the bool appears in the query
                // as True or False.
                string token = HttpClientUtil.Get(url, null).Content.ReadAsStringAsync().Result.ToString();
                return token;
            }
            else
                return Office365Connector.GetProductBotToken(forceNewToken);
        }

        /// <summary>
        /// If an earlier call on the handler hit the expired-token error, this fetches a forced new
        /// token and builds a fresh handler first. If that token comes back empty, the old inactive
        /// handler is returned.
        /// </summary>
        public BotActivityHandler ActivityHandler
        {
            get
            {
                if (activityHandler.IsAccessTokenActive)
                    return activityHandler;
                else
                {
                    ReInitialize();
                    return activityHandler;
                }
            }
        }
    }
}

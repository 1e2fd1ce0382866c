/*
 * Obtains and caches one access token for the product's Teams bot, shared process-wide through
 * static fields guarded by a single lock. The cached token is reused until it is within a minute
 * of expiry or a refresh is forced; then the bot configuration is loaded and a new token is
 * requested with the client-credentials grant. While the bot type is not yet verified, a
 * successful fetch is followed by a probe of the bot connector, and if the token is rejected, one
 * for the other tenant type is tried and the configuration corrected when it is accepted.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Utils;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Operations.TeamsBot.Authenticator
{
    public class BotTokenGenerator
    {
        private static string accessToken;
        private static readonly object accessTokenLock = new object();
        /// <summary>
        /// Starts a day in the past so the first call sees an expired token and fetches one.
        /// </summary>
        private static DateTime tokenValidity = DateTime.UtcNow.AddDays(-1);

        /// <summary>
        /// Exceptions are logged and turn into null. When a fetch fails, the token held before the
        /// call is returned, which is null if no fetch has succeeded yet.
        /// </summary>
        public static string GetAccessTokenForTeamsBot(bool forceNewToken = false)
        {
            try
            {
                // VerifyBotType also runs inside this lock, so its save-and-restore of the static
                // token fields cannot interleave with another caller's refresh.
                lock (accessTokenLock)
                {
                    if (forceNewToken || IsAccessTokenExpired())
                    {
                        var botConfigDetails = BotConfigDetails.Get();

                        if (botConfigDetails == null)
                        {
                            Log.Error("BotConfigDetails are empty. Set up the bot first and try again.");
                            return null;
                        }

                        // The first fetch uses the type stored in the configuration; verification
                        // follows only a successful fetch and only while IsBotTypeVerified is
                        // false.
                        if (!TryFetchAccessToken(botConfigDetails, botConfigDetails.isSingleTenantBot, out var failureReason))
                        {
                            Log.Error("Error while getting token for bot, " + failureReason);
                        }
                        else if (!botConfigDetails.IsBotTypeVerified)
                        {
                            VerifyBotType(botConfigDetails);
                        }
                    }

                    return accessToken;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// BadRequest from the probe is taken as the token being accepted and marks the type
        /// verified. Unauthorized triggers a retry with the opposite single-tenant flag. Any other
        /// result, including no response, leaves the type unverified, so the check repeats on the
        /// next refresh.
        /// </summary>
        private static void VerifyBotType(BotConfigDetails botConfigDetails)
        {
            try
            {
                var statusCode = GetBotConnectorStatusCode();

                if (statusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    botConfigDetails.IsBotTypeVerified = true;
                    BotConfigDetails.Put(botConfigDetails);
                }
                else if (statusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // TryFetchAccessToken overwrites the static token and expiry, so the current
                    // pair is kept to be put back if the other bot type is rejected too.
                    var previousAccessToken = accessToken;
                    var previousTokenValidity = tokenValidity;

                    var shouldCorrectBotType = !botConfigDetails.isSingleTenantBot;

                    if (TryFetchAccessToken(botConfigDetails, shouldCorrectBotType, out _) &&
                        GetBotConnectorStatusCode() == System.Net.HttpStatusCode.BadRequest)
                    {
                        botConfigDetails.isSingleTenantBot = shouldCorrectBotType;
                        botConfigDetails.IsBotTypeVerified = true;

                        BotConfigDetails.Put(botConfigDetails);

                        Log.Info($"Bot type mismatch corrected. isSingleTenantBot updated as {shouldCorrectBotType}, BotId:{botConfigDetails.Id}");
                    }
                    else
                    {
                        accessToken = previousAccessToken;
                        tokenValidity = previousTokenValidity;

                        Log.Error($"Bot connector denied the access token for both the bot types. isSingleTenantBot remains as {botConfigDetails.isSingleTenantBot}, BotId:{botConfigDetails.Id}");
                    }
                }
                else
                {
                    Log.Info($"Bot type verification was not conclusive. StatusCode:{statusCode}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error occurred while verifying the bot type with the bot connector.");
            }
        }

        /// <summary>
        /// Asks for the members of a conversation whose id is an empty GUID, using the current
        /// token. Only the status code matters, and null is returned when the helper gives no
        /// response.
        /// </summary>
        private static System.Net.HttpStatusCode? GetBotConnectorStatusCode()
        {
            var requestUri = $"{BotConfiguration.BotDefaultConnectorClientUri}v3/conversations/{Guid.Empty}/members";

            var dict = new Dictionary<string, object>()
            {
                {"Authorization", "Bearer " + accessToken}
            };

            var httpResponse = HttpClientUtil.Get(requestUri, dict);

            return httpResponse?.StatusCode;
        }

        /// <summary>
        /// Sets the static token and expiry only on a success status; otherwise they stay unchanged
        /// and the status and body go into failureReason. The stored password is decrypted only for
        /// this request.
        /// </summary>
        private static bool TryFetchAccessToken(BotConfigDetails botConfigDetails, bool isSingleTenantBot, out string failureReason)
        {
            failureReason = null;
            var url = MicrosoftEndpointUtil.GetMicrosoftBotTokenEndpointV2(botConfigDetails.TenantId, isSingleTenantBot);

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("client_id", botConfigDetails.Id),
                new KeyValuePair<string, string>("client_secret", SecurityHelper.Decrypt(botConfigDetails.Password)),
                new KeyValuePair<string, string>("scope", "https://api.botframework.com/.default")
            });

            using (var client = new HttpClient())
            {
                var response = client.PostAsync(url, content).Result;
                var tokenResponse = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = JObject.Parse(tokenResponse);

                    accessToken = (string)jsonResponse["access_token"];
                    tokenValidity = DateTime.UtcNow.AddSeconds((int)jsonResponse["expires_in"]);

                    return true;
                }
                else
                {
                    failureReason = $"StatusCode:{response.StatusCode}, Response:{tokenResponse}";
                    return false;
                }
            }
        }

        /// <summary>
        /// Treats the token as expired one minute early: expires_in of 3600 fetched at 10:00 UTC
        /// gives a validity of 11:00, and refreshes happen from 10:59 on.
        /// </summary>
        private static bool IsAccessTokenExpired()
        {
            try
            {
                var oneMinuteFromNow = DateTimeOffset.UtcNow.AddMinutes(1);
                var isExpired = tokenValidity < oneMinuteFromNow;

                return isExpired;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}

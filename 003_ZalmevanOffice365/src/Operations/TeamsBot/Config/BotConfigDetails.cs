/*
 * Holds the single configuration of the product's Teams bot and keeps it in the cache under one
 * fixed key, so only one bot configuration exists at a time. It can be seeded from a configuration
 * file, whose plain password is encrypted before it is stored; the token generator decrypts it
 * when requesting a token.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Utils;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Zalmevan.Office365.Operations.TeamsBot.Config
{
    public class BotConfigDetails
    {
        private const string botConfigDetailsKey = "Bot-Config-Details";

        public int TenantId { get; set; }
        /// <summary>
        /// Computed on each read, TenantName from the tenant cache and Name from BotConfiguration;
        /// neither can be set.
        /// </summary>
        public string TenantName => ScopeInfoCache<TenantInfo>.GetFriendlyName(TenantId, false);
        public string Id { get; set; }
        public string Name => BotConfiguration.Name;
        public string Version { get; set; }
        public string PasswordId { get; set; }
        public string Password { get; set; }
        public string TeamsDevAppId { get; set; }
        public DateTime PasswordExpireTime { get; set; }
        public string MessagingEndpoint { get; set; }
        public List<string> StaticTabs { get; set; }
        public bool IsReSetupRequired { get; set; }
        /// <summary>
        /// Chooses the single-tenant or multi-tenant token endpoint; the token generator may flip
        /// it once after probing the bot connector and then sets IsBotTypeVerified.
        /// </summary>
        public bool isSingleTenantBot { get; set; }
        public bool IsBotTypeVerified { get; set; }

        public BotConfigDetails(int tenantId)
        {
            TenantId = tenantId;
            StaticTabs = new List<string>();
        }

        /// <summary>
        /// Returns an anonymous object with only identifying fields, leaving out the password and
        /// endpoint details, or null when no configuration is cached.
        /// </summary>
        public static object GetBasicBotConfigDetails()
        {
            var botConfigDetails = Get();
            if (botConfigDetails != null)
            {
                return new
                {
                    TenantId = botConfigDetails.TenantId,
                    TenantName = botConfigDetails.TenantName,
                    Id = botConfigDetails.Id,
                    Name = botConfigDetails.Name,
                    Version = botConfigDetails.Version
                };
            }
            else
                return null;
        }

        public static bool InitializeBotConfigFromFile()
        {
            BotConfigDetails botConfigDetails = ConfigHelper.Load<BotConfigDetails>(BotConfiguration.BotConfigFileLocation, false);

            if (botConfigDetails != null)
            {
                // The file holds the password as plain text; it is replaced with its encrypted
                // form so only the encrypted value reaches the cache.
                botConfigDetails.Password = SecurityHelper.EncryptToString(botConfigDetails.Password);
                Put(botConfigDetails);
                return true;
            }
            else
                return false;
        }

        public static BotConfigDetails Get()
        {
            return CacheManager.Get<BotConfigDetails>(botConfigDetailsKey);
        }

        public static void Put(BotConfigDetails botConfigDetails)
        {
            CacheManager.Put(botConfigDetailsKey, botConfigDetails, true);
        }

        public static void Delete()
        {
            CacheManager.Delete(botConfigDetailsKey, true);
        }
    }
}

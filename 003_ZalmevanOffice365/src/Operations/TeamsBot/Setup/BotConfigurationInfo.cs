using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.TeamsBot.Setup
{
    /// <summary>
    /// A bot registration as listed, posted and updated through the Teams developer portal bot
    /// framework endpoint (BotSetupManager).
    /// </summary>
    public class BotConfigurationInfo
    {
        [JsonProperty("botId")]
        public string BotId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isSingleTenant")]
        public bool IsSingleTenant { get; set; }

        [JsonProperty("messagingEndpoint")]
        public string MessagingEndpoint { get; set; }
    }
}

/*
 * Maps four camelCase JSON keys onto string properties through Newtonsoft attributes, so the C#
 * names differ in casing from the wire names.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp
{
    public class TeamsApp
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("distributionMethod")]
        public string DistributionMethod { get; set; }
    }
}

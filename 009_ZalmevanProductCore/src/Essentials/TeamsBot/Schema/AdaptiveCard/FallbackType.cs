using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// What a renderer does with an element it cannot show. Written as its camel-case name, as the card schema reads it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum FallbackType
    {
        Drop,
    }
}

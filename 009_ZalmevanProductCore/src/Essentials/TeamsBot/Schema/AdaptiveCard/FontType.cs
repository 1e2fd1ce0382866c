using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// Font family of a text block. Written as its camel-case name, as the card schema reads it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum FontType
    {
        Default,
        Monospace,
    }
}

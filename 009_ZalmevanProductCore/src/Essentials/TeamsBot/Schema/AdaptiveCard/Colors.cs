using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// Text colour of a text block. Written as its camel-case name, as the card schema reads it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Colors
    {
        Default,
        Dark,
        Light,
        Accent,
        Good,
        Warning,
        WarningText,
        Attention,
    }
}

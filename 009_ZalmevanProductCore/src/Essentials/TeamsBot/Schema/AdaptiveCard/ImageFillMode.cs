using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// How a background image fills its area. Written as its camel-case name, as the card schema reads it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum ImageFillMode
    {
        Cover,
        RepeatHorizontally,
        RepeatVertically,
        Repeat,
    }
}

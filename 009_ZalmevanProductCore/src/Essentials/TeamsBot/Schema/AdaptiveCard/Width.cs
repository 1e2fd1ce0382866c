using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    /// <summary>
    /// Width of a column: Auto takes the content's width, Stretch the remaining space. Written as its camel-case name, as the card schema reads it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum Width
    {
        Auto,
        Stretch,
    }
}

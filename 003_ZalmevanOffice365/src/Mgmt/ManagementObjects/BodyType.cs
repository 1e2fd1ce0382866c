using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    /// <summary>
    /// Represents the internet message text types.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BodyType
    {
        /// <summary>
        /// StringEnumConverter writes the names "Text" and "Html" rather than 0 and 1.
        /// </summary>
        Text,
        Html
    }
}

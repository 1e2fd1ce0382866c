/*
 * Toggle input for a card. Type starts as Input.Toggle, and the on, off and starting values are
 * strings, not bools.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    public class InputToggle : Input
    {
        public string Type { get; set; } = "Input.Toggle";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// With no DefaultValue attribute, IgnoreAndPopulate compares to null, so the starting
        /// false string is written and only a null value is dropped.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string Value { get; set; } = "false";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string ValueOff { get; set; } = "false";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public string ValueOn { get; set; } = "true";

        /// <summary>
        /// A plain bool, so NullValueHandling has no effect and Wrap is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool Wrap { get; set; }
    }
}

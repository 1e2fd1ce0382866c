using Newtonsoft.Json;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    /// <summary>
    /// Displays a text box that accepts input from the user.
    /// </summary>
    public class InputText : Input
    {
        /// <summary>
        /// Type is written under the name "Type" as declared, since no naming strategy is shown
        /// here.
        /// </summary>
        public string Type { get; set; } = "Input.Text";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// IsMultiline and MaxLength are value types, so the null rule never drops them; false and
        /// 0 are always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool IsMultiline { get; set; }

        /// <summary>
        /// Hint of maximum value length in characters
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int MaxLength { get; set; }

        /// <summary>
        /// Placeholder and Regex are left out when null, so an unset value adds no key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Placeholder { get; set; }

        /// <summary>
        /// Regular expression indicating the required format of this text input.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Regex { get; set; }

        /// <summary>
        /// Style hint for text input
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TextInputStyle Style { get; set; }

        /// <summary>
        /// action show when the text input is displayed in compact style. If you specify an action for a text input and text input is not displayed in compact style, text input will show up with the action button to the right text input
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Actions.Action InlineAction { get; set; }

        /// <summary>
        /// Initial value for the text input.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

    }
}

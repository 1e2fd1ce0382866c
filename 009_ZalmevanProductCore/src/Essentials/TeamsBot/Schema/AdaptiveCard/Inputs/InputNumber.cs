using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    /// <summary>
    /// Number input for a card. Max and Min are written only when set; NullValueHandling has no
    /// effect on the double Value, so it is always written, as 0 when unset.
    /// </summary>
    public class InputNumber : Input
    {
        public string Type { get; set; } = "Input.Number";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// The number input becomes invalid when its value exceeds this value
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Max { get; set; }

        /// <summary>
        /// Unset Min is left out, so the input has no lower bound.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Min { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Placeholder { get; set; }

        /// <summary>
        /// Initial value for the number input.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double Value { get; set; }
    }
}

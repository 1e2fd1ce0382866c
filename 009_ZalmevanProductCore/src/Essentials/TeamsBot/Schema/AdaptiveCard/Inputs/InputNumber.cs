using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    /// <summary>
    /// Number input for a card. NullValueHandling has no effect on the double members, so Max, Min
    /// and Value are always written, as 0 when unset.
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
        public double Max { get; set; }

        /// <summary>
        /// Unset Min serializes as 0, which with an unset Max of 0 gives a range of 0 to 0.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double Min { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Placeholder { get; set; }

        /// <summary>
        /// Initial value for the number input.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double Value { get; set; }
    }
}

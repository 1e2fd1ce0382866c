/*
 * Time input for a card, with Type starting as Input.Time. Id, Max, Min, Placeholder and Value are
 * plain strings, each left out of JSON while null, and none is parsed or range-checked here.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    public class InputTime : Input
    {
        public string Type { get; set; } = "Input.Time";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Max { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Min { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Placeholder { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }
    }
}

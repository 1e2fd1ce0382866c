/*
 * Card action whose Type starts as Action.Submit. Data is any object, serialized as given and left
 * out when null, and AssociatedInputs starts at Auto.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    public class ActionSubmit : Action
    {
        public string Type { get; set; } = "Action.Submit";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public AssociatedInputs AssociatedInputs { get; set; } = AssociatedInputs.Auto;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Data { get; set; }
    }
}

using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    /// <summary>
    /// Defines an Action.ShowCard, which represents an action that should display an inline card. The attachment in the Show Card action does not support actions of its own.
    /// </summary>
    public class ActionShowCard : Action
    {
        public string Type { get; set; } = "Action.ShowCard";

        /// <summary>
        /// A nested card shown inline. It is left out when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AdaptiveCard Card { get; set; }
    }
}

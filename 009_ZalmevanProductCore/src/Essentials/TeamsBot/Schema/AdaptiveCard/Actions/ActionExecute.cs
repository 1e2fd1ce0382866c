using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    /// <summary>
    /// Defines an Action.Execute which represents an action that gathers up input fields, merges with optional data field, and sends event to the client.
    /// </summary>
    public class ActionExecute : Action
    {
        /// <summary>
        /// Execute action. AssociatedInputs drops out only when it equals the enum's zero value,
        /// not Auto.
        /// </summary>
        public string Type { get; set; } = "Action.Execute";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public AssociatedInputs AssociatedInputs { get; set; } = AssociatedInputs.Auto;

        /// <summary>
        /// Initial data that input fields will be combined with. These are essentially 'hidden' properties.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Data { get; set; }

        /// <summary>
        /// Verb to agree for the action.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Verb { get; set; }
    }
}

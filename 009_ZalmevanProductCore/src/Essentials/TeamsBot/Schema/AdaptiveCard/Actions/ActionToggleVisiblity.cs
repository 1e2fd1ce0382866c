/*
 * Card action typed Action.ToggleVisibility that names the elements to show or hide; a null target
 * list is left out of JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    public class ActionToggleVisiblity : Action
    {
        public string Type { get; set; } = "Action.ToggleVisibility";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<TargetElement> TargetElements { get; set; }
    }
}

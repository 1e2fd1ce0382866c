/*
 * Card element holding a group of actions, with Type starting as ActionSet.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class ActionSet : Element
    {
        public string Type { get; set; } = "ActionSet";

        /// <summary>
        /// Items are written by their runtime type, so subclass fields such as Url appear; a null
        /// list is left out.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public List<Action> Actions { get; set; }
    }
}

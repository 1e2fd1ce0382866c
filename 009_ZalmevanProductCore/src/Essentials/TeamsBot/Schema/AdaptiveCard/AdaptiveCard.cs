/*
 * Adaptive Card payload built on Content, adding a list of actions and card defaults; body
 * elements are plain objects, so any element type can be added.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types;
using System.Collections.Generic;
using Newtonsoft.Json;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard
{
    public class AdaptiveCard: Content
    {
        /// <summary>
        /// Declared with new, hiding Content's members; code typed as Content reads the base
        /// properties, not these defaults.
        /// </summary>
        new public string Type { get; set; } = "AdaptiveCard";
        [JsonProperty("$schema")]
        new public string Schema { get; set; } = "http://adaptivecards.io/schemas/adaptive-card.json";
        new public string Version { get; set; } = "1.4";
        new public List<object> Body { get; set; }=new List<object>();
        public List<Action> Actions { get; set; }= new List<Action>();
    }
}

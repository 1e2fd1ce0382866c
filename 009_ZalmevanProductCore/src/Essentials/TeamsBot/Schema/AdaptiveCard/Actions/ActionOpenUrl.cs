/*
 * Card action that opens a link. Type starts as Action.OpenUrl, and Title and Url are left out of
 * JSON while null.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    /// <summary>
    /// Opens a url in the browser
    /// </summary>
    public class ActionOpenUrl : Action
    {
        public string Type { get; set; } = "Action.OpenUrl";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Uri Url { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    /// <summary>
    /// Base source of action in action set.
    /// </summary>
    public class Action
    {
        /// <summary>
        /// Base action. Its optional strings are left out when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Speak { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Uri IconUrl { get; set; }

        /// <summary>
        /// This is interpreted by Action.ShowCard as hints about the presentation of the action: default: button color is based on theme positive: button color indicates primary action negative: button color indicates destructive action
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Style { get; set; }

        /// <summary>
        /// IsEnabled is left out when true, because true is its default value.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Mode is left out when it equals the enum's zero value.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public ActionMode Mode { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Tooltip { get; set; }

        /// <summary>
        /// Requires is left out when the dictionary is null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, Version> Requires { get; set; }
    }
}

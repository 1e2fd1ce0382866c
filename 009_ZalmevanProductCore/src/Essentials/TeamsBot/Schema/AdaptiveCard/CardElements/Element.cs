using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// Base type for every card element. Spacing is left out at its enum zero value and Separator
    /// when false.
    /// </summary>
    public class Element
    {
        /// <summary> Controls the amount of spacing between this element and the preceding element, </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Spacing Spacing { get; set; }

        /// <summary>
        /// When true, draw a separating line between this element and the next element.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Separator { get; set; }

        /// <summary>
        /// Specifies what should be spoken for this entire element. This is simple text or SSML fragment.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Speak { get; set; }

        /// <summary>
        /// Fallback, Requires and IsVisible use default-value rules, so a null reference is left
        /// out.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public FallbackElement Fallback { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BlockElementHeight Height { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, Version> Requires { get; set; }

        /// <summary>
        /// IsVisible starts true, which equals its declared default and is dropped, so only false
        /// is written.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsVisible { get; set; } = true;
    }
}

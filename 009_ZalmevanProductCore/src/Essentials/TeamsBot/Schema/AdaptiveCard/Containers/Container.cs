/*
 * Card element that groups other elements. Type starts as Container, and each optional setting is
 * left out of JSON while null or, for Bleed, false.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class Container : Element
    {
        public string Type { get; set; } = "Container";

        /// <summary>
        /// Typed as the Element base, so any element subclass, including another Container, can be
        /// nested; a null list is left out.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public List<Element> Items { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Action SelectAction { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ContainerStyle? Style { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public VerticalContentAlignment? VerticalContentAlignment { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Bleed { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BackgroundImage BackgroundImage { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MinHeight { get; set; }

        /// <summary>
        /// Nullable, so once set both false and true are written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Rtl { get; set; }
    }
}

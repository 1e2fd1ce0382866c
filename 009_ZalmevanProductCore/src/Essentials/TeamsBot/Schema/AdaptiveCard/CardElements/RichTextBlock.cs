using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// Renders an array of inline elements with rich text formatting.
    /// </summary>
    public class RichTextBlock : Element
    {
        /// <summary>
        /// Rich text block. Inlines is left out when the list is null.
        /// </summary>
        public string Type { get; set; } = "RichTextBlock";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Inline> Inlines { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public HorizontalAlignment? HorizontalAlignment { get; set; }

    }
}

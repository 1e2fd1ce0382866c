/*
 * Text element of a card. Type starts as TextBlock, and the nullable style settings are written
 * only when set, so unset ones are absent from the JSON.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    public class TextBlock : Element
    {
        public string Type { get; set; } = "TextBlock";

        /// <summary>
        /// Controls the text appearance
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public TextBlockStyle Style { get; set; } = TextBlockStyle.Default;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Colors? Color { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FontType? FontType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public HorizontalAlignment? HorizontalAlignment { get; set; }

        /// <summary>
        /// Because it is nullable, IsSubtle writes false as well as true once set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSubtle { get; set; }

        /// <summary>
        /// Null means no line limit is sent; any set number is written as is.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxLines { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FontSize? Size { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FontWeight? Weight { get; set; }

        /// <summary>
        /// NullValueHandling has no effect on a plain bool. DefaultValueHandling.Ignore drops
        /// false, so only Wrap = true appears.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Wrap { get; set; }
    }
}

/*
 * Media card element. Type starts as Media, and Sources, Poster, AltText and CaptionSources are
 * each left out of JSON while null.
 */
using Newtonsoft.Json;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    public class Media : Element
    {
        public string Type { get; set; } = "Media";

        /// <summary>
        /// With IgnoreAndPopulate a null array is skipped on write, and a missing one reads back as
        /// null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public MediaSource[] Sources { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Uri Poster { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AltText { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CaptionSource[] CaptionSources { get; set; }
    }
}

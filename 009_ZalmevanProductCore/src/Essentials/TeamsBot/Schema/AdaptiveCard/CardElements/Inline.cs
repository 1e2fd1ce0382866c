/*
 * A text run inside a rich text block. The lowercase names give lowercase JSON keys, and null text
 * is left out.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    public class Inline
    {
        public string type { get; set; } = "TextRun";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string text { get; set; }
    }
}

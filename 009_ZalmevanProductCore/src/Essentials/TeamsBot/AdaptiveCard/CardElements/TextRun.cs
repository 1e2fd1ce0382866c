/*
 * Describes one run of styled text with an optional select action, and unlike Image it does not
 * derive from Element. The nullable color, font, size, weight and subtlety members can stay null,
 * the plain bool flags default to false, and Type starts as "TextRun".
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.CardElements
{
    public class TextRun
    {
        public string Text { get; set; }

        public Colors? Color { get; set; }
        public FontType? FontType { get; set; }
        public bool Highlight { get; set; }
        public bool? IsSubtle { get; set; }
        public bool Italic { get; set; }
        public Action SelectAction { get; set; }
        public FontSize? Size { get; set; }
        public bool Strikethrough { get; set; }
        public bool Underline { get; set; }
        public FontWeight? Weight { get; set; }
        public string Type { get; set; } = "TextRun";
    }
}

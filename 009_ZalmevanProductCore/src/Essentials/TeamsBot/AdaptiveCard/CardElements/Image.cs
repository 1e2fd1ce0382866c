/*
 * Holds the settings of one Adaptive Card image element: its source URL, alternate text,
 * background color, sizing, style and an optional select action. Type starts as "Image" and Height
 * as "auto". Every other member stays null or default until assigned, and HorizontalAlignment is
 * nullable, so null stays distinct from any alignment value.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.CardElements
{
    public class Image : Element
    {
        public System.Uri Url { get; set; }
        public string AltText { get; set; }

        public string BackgroundColor { get; set; }

        public HorizontalAlignment? HorizontalAlignment { get; set; }        
        public string Height { get; set; } = "auto";
        public Action SelectAction { get; set; }
        public ImageSize Size { get; set; }
        public ImageStyle Style { get; set; }
        public string Type { get; set; } = "Image";
        public string Width { get; set; }
    }
}

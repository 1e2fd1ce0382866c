/*
 * Background image settings: its Uri, how it fills the area, and its horizontal and vertical
 * alignment.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    public class BackgroundImage
    {
        public Uri Url { get; set; }
        public ImageFillMode FillMode { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }
}

using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// Source for the caption track of a media element.
    /// </summary>
    public class CaptionSource
    {
        /// <summary>
        /// MIME type for the caption file. Supported formats are .vtt and .srt.
        /// </summary>
        public string MimeType { get; set; }

        /// <summary>
        /// URL to the caption file
        /// </summary>
        public Uri Url { get; set; }


        /// <summary>
        ///  Label to display for this captions source. System may use this to present end users with menus to choose their preferred captions source. If left omitted, the host name is inferred from origin url.
        /// </summary>
        public string Label { get; set; }
    }
}

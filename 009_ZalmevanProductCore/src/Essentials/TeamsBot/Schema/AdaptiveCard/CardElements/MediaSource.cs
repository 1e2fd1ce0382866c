using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// One media source, a URL and a MIME type.
    /// </summary>
    public class MediaSource
    {
        /// <summary>
        /// URL to media source
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// MIME type of the media. Supports only mp4 and youtube links
        /// </summary>
        public string MimeType { get; set; }
    }
}

/*
 * Card element showing a group of images at one shared size, with Type starting as ImageSet.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Image = Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.CardElements.Image;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class ImageSet : Element
    {
        public string Type { get; set; } = "ImageSet";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Image> Images { get; set; }

        /// <summary>
        /// Starts at Medium. Ignore drops it only when it equals the enum's default value, since no
        /// DefaultValue attribute is given.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ImageSize ImageSize { get; set; } = ImageSize.Medium;
    }

    
}

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// Used to determine the height of a block element
    /// </summary>
    public class BlockElementHeight
    {
        /// <summary>
        /// How should height be determined
        /// </summary>
        public HeightType HeightType { get; set; }

        /// <summary>
        /// The number of pixels the element should occupy. Valid only at time of serialization and is valid only when the HeightType property is set to HeightType.Pixel.
        /// </summary>
        public uint? Unit { get; set; }
    }
}

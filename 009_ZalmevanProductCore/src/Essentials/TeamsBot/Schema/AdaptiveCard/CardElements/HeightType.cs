namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    /// <summary>
    /// Strect fills the available space, and Pixels uses BlockElementHeight.Unit.
    /// </summary>
    public enum HeightType
    {
        // fit the available space to current element
        Strect,
        // uses the Unit property to set the number of pixels
        Pixels,
    }
}

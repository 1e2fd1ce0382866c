/*
 * Wraps a single FallbackType value for use as an element's Fallback.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements
{
    public class FallbackElement
    {
        public FallbackType Type { get; set; }
    }
}

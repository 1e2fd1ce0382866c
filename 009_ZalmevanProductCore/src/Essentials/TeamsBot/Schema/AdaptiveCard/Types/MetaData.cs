/*
 * Carries a single web URL string as card metadata.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    public class MetaData
    {
        public string WebUrl { get; set; }
    }
}

/*
 * Identifies a token exchange resource by Id, Uri and ProviderId, all kept as strings.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    public class TokenExchangeResource
    {
        public string Id { get; set; }
        public string Uri { get; set; }
        public string ProviderId { get; set; }

    }
}

/*
 * Holds sign-in card data: prompt text, connection name, a token exchange resource and the buttons
 * to show.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    public class Authentication
    {
        public string Text { get; set; }
        public string ConnectionName { get; set; }
        public TokenExchangeResource TokenExchangeResource { get; set; }
        public List<AuthCardButton> Buttons { get; set; }
    }
}

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types
{
    /// <summary>
    /// A sign-in button of a card's authentication prompt.
    /// </summary>
    public class AuthCardButton
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public string Image { get; set; }
        public string Value { get; set; }
    }
}

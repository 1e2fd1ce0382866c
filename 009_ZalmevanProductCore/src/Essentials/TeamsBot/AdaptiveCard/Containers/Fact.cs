/*
 * Pairs a title with a value as two plain strings.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.Containers
{
    public class Fact
    {
        public string Title { get; set; }
        public string Value { get; set; }
    }
}

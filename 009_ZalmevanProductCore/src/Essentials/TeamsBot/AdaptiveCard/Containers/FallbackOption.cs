/*
 * Wraps one Column, and Column's own Fallback property has this type.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.Containers
{
    public class FallbackOption
    {
        public Column FallbackColumn { get; set; }
    }
}

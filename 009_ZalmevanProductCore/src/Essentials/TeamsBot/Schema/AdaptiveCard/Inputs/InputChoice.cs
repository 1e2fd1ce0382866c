/*
 * One choice of a choice-set input: the shown Title and the submitted Value.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    public class InputChoice
    {
        public string Title { get; set; }
        public string Value { get; set; }
    }
}

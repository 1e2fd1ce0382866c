/*
 * Choice-set input extending the shared input settings with an id, static Choices or a ChoicesData
 * query, selection style and a single string Value.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    public class InputChoiceSet : Input
    {
        public string Type { get; set; } = "Input.ChoiceSet";

        public string Id { get; set; }
        public List<InputChoice> Choices { get; set; }
        public DataQuery ChoicesData { get; set; }
        public bool IsMultiSelect { get; set; }
        public ChoiceInputStyle Style { get; set; }
        public string Value { get; set; }
        public string Placeholder { get; set; }
        public bool Wrap { get; set; }
    }
}

/*
 * Per-column alignment for a table. The const TypeName is not a property and never reaches JSON,
 * while both enum values are always written.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class TableColumnDefinition
    {
        public const string TypeName = "TableColumnDefinition";

        public VerticalContentAlignment VerticalContentAlignment { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
    }
}

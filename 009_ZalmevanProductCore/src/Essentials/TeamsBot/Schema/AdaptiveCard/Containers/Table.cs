/*
 * Card table element made of column definitions, rows of cells, header and grid-line flags, and
 * alignment for cell content. Type starts as Table.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class Table : Element
    {
        public string Type { get; set; } = "Table";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<TableColumnDefinition> Columns { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<TableRow> Rows { get; set; }

        /// <summary>
        /// These bools start true and are always written, whether true or false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool FirstRowAsHeader { get; set; } = true;

        /// <summary>
        /// Always written, true or false; NullValueHandling has no effect on a plain bool.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Ignore)]
        public bool ShowGridLines { get; set; } = true;

        /// <summary>
        /// Ignore compares to null, the default of a nullable enum, so the starting Default is
        /// written and only a null GridStyle is dropped.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public ContainerStyle? GridStyle { get; set; } = ContainerStyle.Default;

        /// <summary>
        /// Left out while null, like the vertical alignment below.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public HorizontalAlignment? HorizontalCellContentAlignment { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public VerticalAlignment? VerticalCellContentAlignment { get; set; }
    }
}

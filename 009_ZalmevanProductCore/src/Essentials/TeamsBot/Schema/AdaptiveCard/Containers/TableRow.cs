/*
 * A table row of cells with optional style and direction. TypeName, a public field that Newtonsoft
 * also writes, and Type both hold TableRow.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class TableRow
    {
        public string TypeName = "TableRow";

        public string Type { get; set; } = "TableRow";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public List<TableCell> Cells { get; set; }

        /// <summary>
        /// Null is the default of a nullable enum, so Ignore leaves an unset Style out.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ContainerStyle? Style { get; set; }

        public bool ShouldSerializeStyleXml()
        {
            return Style != null;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Rtl { get; set; }
    }
}

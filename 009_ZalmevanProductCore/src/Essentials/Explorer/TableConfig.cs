using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Explorer
{
    /// <summary>
    /// A table row of an explorer config sheet: the item (configType 1001 a report, 1002 a
    /// dashboard, configTypeId its id) a table is fed from, and the attribute-specific mapping keyed
    /// by report id.
    /// </summary>
    public class TableConfig
    {
        public int id { get; set; }
        public int configType { get; set; }
        public int configTypeId { get; set; }
        public Dictionary<string, object> attributeSpecificReportMapping { get; set; }
    }
}

using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    // This class, in turn, holds the rule configuration for this chart. 
    public class CustomChartRule
    {
        /// <summary>
        /// Index 1 of attributes is read for aggregation and sort order, so a rule needs at least
        /// key and value attributes.
        /// </summary>
        public ChartType chartType { get; set; }
        
        // The value here will be in the order of [keyAttribute, subKeyAttribute, valueAttribute]
        public List<ChartAttribute> attributes { get; set; }

        // The result nuber of the list to limit the top 'n' results based on the sort order
        public int limit { get; set; }

        public CustomChartRule()
        {
            attributes = new List<ChartAttribute>();
        }
    }

    public class ChartAttribute
    {
        public string aggregationType { get; set; }
        public string attributeName { get; set; }
        public SortOrder sortValue { get; set; }

        /// <summary>
        /// Object with an aggregation type such as "groupBy", "select", "count" or "sum", compared
        /// case-sensitively elsewhere.
        /// </summary>
        public ChartAttribute(string aggregationType, string attributeName, SortOrder sortValue)
        {
            this.aggregationType = aggregationType;
            this.attributeName = attributeName;
            this.sortValue = sortValue;
        }

        public ChartAttribute(string aggregationType, string attributeName)
        {
            this.aggregationType = aggregationType;
            this.attributeName = attributeName;
            this.sortValue = SortOrder.NA;
        }

        public ChartAttribute()
        {
            this.sortValue = SortOrder.NA;
        }
    }
}

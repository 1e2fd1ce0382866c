/*
 * Carries one column request into a mapper's getALternativeColumn: the column name, aggregation
 * type, and aggregate and filter flags set at construction. An optional value and Filter can be
 * attached through setters that return the same instance, so calls can be chained. The value and
 * Filter stay null unless set.
 */
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class AlternativeColumnInput : IAlternativeColumnInput
    {
        public string columnName;
        public AggregationType aggregationType;
        public bool isAggregation;
        public bool isFilter;
        public object value;
        public Filter filter;
        public AlternativeColumnInput(string columnName,AggregationType aggregationType,bool isAggregate,bool isFilter,string functionName = "")
        {
            this.columnName = columnName;
            this.aggregationType = aggregationType;
            this.isAggregation = isAggregate;
            this.isFilter = isFilter;
        }

        public AggregationType getAggregationType()
        {
            return this.aggregationType;
        }

        public string getColumnName()
        {
            return this.columnName;
        }

        public bool isAggregate()
        {
            return this.isAggregation;
        }

        public bool isFitler()
        {
            return this.isFilter;
        }
        /// <summary>
        /// Returns null unless setValue was called.
        /// </summary>
        public object getValue()
        {
            return this.value;
        }
        public AlternativeColumnInput setFilter(Filter filter)
        {
            this.filter = filter;
            return this;
        }

        public AlternativeColumnInput setValue(object value)
        {
            this.value = value;
            return this;
        }
        /// <summary>
        /// Returns null unless setFilter was called.
        /// </summary>
        public Filter getFilter()
        {
            return this.filter;
        }
    }
}

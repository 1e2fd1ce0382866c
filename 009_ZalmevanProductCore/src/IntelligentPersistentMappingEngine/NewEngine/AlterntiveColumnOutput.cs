
/*
 * Holds a mapped column's class type, target column name and two aggregation types, and answers
 * the IAlterntiveColumn getters from them, falling back to the source aggregation when no
 * alternative is set.
 */
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{


    public class AlterntiveColumnOutput : IAlterntiveColumn
    {
        public Type baseClassType;
        public string sourceColumnName;
        public string targetColumnName;
        public AggregationType sourceAggregationType;
        public AggregationType alternativeAggregationType;


        public string getActualClassType()
        {
           return this.baseClassType.Name;
        }

        public string getActualColumnClassType()
        {
            return this.baseClassType.Name;
        }

        public AggregationType getAltenativeAggregationType()
        {
            // Example: alternative None with source Sum returns Sum; any other alternative value
            // is returned as it is.
            return this.alternativeAggregationType == AggregationType.None? sourceAggregationType : alternativeAggregationType;
        }

        public string getALtenativeColumnName()
        {
            return this.targetColumnName;
        }
    }
}

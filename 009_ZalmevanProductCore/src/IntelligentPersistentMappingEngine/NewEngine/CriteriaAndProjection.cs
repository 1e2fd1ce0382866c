/*
 * Carriers passed into and out of criterion transformer functions: the input holds the original
 * NHibernate criterion, value and operator, and the output the rewritten criterion with property
 * names and aggregations.
 */
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class CriterionInput
    {
        public NHibernate.Criterion.ICriterion criterion;
        public object value;
        public string @operator;
        public ICriteriaTransFormer criteriaTransformer;
    }

    public class CriterionOutput
    {
        public NHibernate.Criterion.ICriterion alternativeCriteiron;
        public string actualPropertyName;
        public string alternativePropertyName;
        /// <summary>
        /// Stays false unless a transformer sets it.
        /// </summary>
        public bool isSucess = false;
        public string Operator;
        public object value;
        public bool canConvertToFilter = true;
        public string actualAggregation;
        public string alternativeAggregation;



        public Type CriteiornType;
    }
}

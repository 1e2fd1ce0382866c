/*
 * Data holders passed between mappers and transformers. ProjectionDetails pairs a property with an
 * aggregation. ProjectionInput bundles a projection with the mapper, the transformer and an
 * optional filter or value. ProjectionOutput carries the alternative projection, the names and the
 * aggregations, with a success flag.
 */
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Linq;
namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    public class ProjectionDetails
    {
        public String propertyName { set; get; }
        public AggregationType aggregationType { set; get; }
    }
    public class ProjectionInput
    {

        /// <summary>
        /// The mapper that supplies the alternative column for this projection.
        /// </summary>
        public AbstractSourceMapper abstractSourceMapper;

        public bool isFromCriteria;/// if projection comes from criteria(where)
        public NHibernate.Criterion.IProjection projection;
        public ICriteriaTransFormer criteriaTransformer;
        public AggregationType aggreationType;
        public String functionName;/// functon name(count ,max etc)
        public Object value;
        public Filter filter;

    }
    public class ProjectionOutput
    {
        public NHibernate.Criterion.IProjection? alternativeProjection;
        public String? aliasColumnName;
        public string? propertyName;
        public AggregationType aggregationType;
        public AggregationType alternativeAggregation;
        public String? alternativePropertyName;
        /// <summary>
        /// Stays false unless the producer sets it, so a default ProjectionOutput reads as a failed
        /// mapping.
        /// </summary>
        public bool isSucess = false;

    }
}

using Zalmevan.Common.Constants;
using System;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByConfig
{
    /// <summary>
    /// Fluent aggregation config; each method returns the builder so calls chain.
    /// </summary>
    public interface IPeriodicAggregationConfigurationBuilder : IPeriodicDataCruncher
    {
        void Map(Action<IPeriodicAggregationConfigurationBuilder> p);

        /// <summary>
        /// Takes one or more period types to aggregate.
        /// </summary>
        IPeriodicAggregationConfigurationBuilder PeriodTypes(params PeriodType[] _periodTypes);

        /// <summary>
        /// When fromTableDate is null, the source column name is left to the implementation.
        /// </summary>
        IPeriodicAggregationConfigurationBuilder Date(string toTableDate, string fromTableDate = null);

        IPeriodicAggregationConfigurationBuilder PeriodProperty(string toTableDate, string fromTableDate = null);

        /// <summary>
        /// Scope value that links a target property to a source property.
        /// </summary>
        IPeriodicAggregationConfigurationBuilder Scope(dynamic scopeValue, string toTableProperty, string fromTableProperty = null);

        /// <summary>
        /// Adds a projection of the given type from a source property into a target property.
        /// </summary>
        IPeriodicAggregationConfigurationBuilder AddProjection(ProjectionType projType, string toTableProperty, string fromTableProperty = null);
    }
}

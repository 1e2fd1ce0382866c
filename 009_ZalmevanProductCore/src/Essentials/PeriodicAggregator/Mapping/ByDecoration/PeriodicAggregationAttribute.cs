/*
 * Declares three attributes that describe periodic aggregation: one pairs a ProjectionType with an
 * optional target property name, one lists the PeriodTypes a class aggregates over with an
 * optional key and target property, and one carries an optional scope name.
 */
using Zalmevan.Common.Constants;
using NHibernate.Criterion;
using System;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration
{
    public sealed class PeriodicAggregationAttribute : Attribute
    {
        public ProjectionType Method { get; set; }
        //@TargetProperty -> TargetProperties of Aggregated Data name changed for picking by classMapping Builder
        public string TargetProperty { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public IProjection projection { get; set; }

        public PeriodicAggregationAttribute(ProjectionType _method, string _TargetProperty = null)
        {
            this.Method =  _method;
            this.TargetProperty = _TargetProperty;
        }
    }

    /// <summary>
    /// Restricted to classes; params lets callers list any number of period types, and passing none
    /// leaves an empty array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AggregationPeriodTypesAttribute : Attribute
    {
        public string Key { get; set; }
        public string TargetProperty { get; set; }
        public PeriodType[] PeriodTypes { get; set; }
        public AggregationPeriodTypesAttribute(params PeriodType[] _PeriodTypes)
        {
            this.PeriodTypes = _PeriodTypes;
        }
    }

    public class ScopeAttribute : Attribute
    {
        public string targetScope;
        public ScopeAttribute(string targetScope = null)
        {
            this.targetScope = targetScope;
        }

    }
}

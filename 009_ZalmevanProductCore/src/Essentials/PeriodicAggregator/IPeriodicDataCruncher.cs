using Zalmevan.Common.Constants;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator
{
    /// <summary>
    /// Aggregates stats over a period, limited by scope conditions.
    /// </summary>
    public interface IPeriodicDataCruncher
    {
        /// <summary>
        /// Scope conditions added here limit the rows that are aggregated.
        /// </summary>
        void AddScopeCondition(string propertyName, dynamic value);

        /// <summary>
        /// endTime defaults to DateTime's default value when it is not given.
        /// </summary>
        void AggregateStats(DateTime startTime, DateTime endTime = default);

        /// <summary>
        /// Custom restrictions are keyed by entity type; the bypass flag selects a fetch straight
        /// from the table.
        /// </summary>
        void AggregateStats(PeriodType periodtype, Dictionary<Type, List<ICriterion>> customRestrictions = null, bool BypassToDirectFromTableFetch = false, DateTime startTime = default, DateTime endTime = default);

        /// <summary>
        /// The stale stat restrictions pick out earlier stats to handle in this run.
        /// </summary>
        void AggregateStats(Dictionary<Type, List<ICriterion>> customRestrictions = null, bool ByPassToDirectFromTableFetch = false,
            DateTime startTime = default, DateTime endTime = default, List<ICriterion> staleStatRestrictions = null);
    }
}

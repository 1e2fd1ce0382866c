/*
 * Holds the inputs for applying a report filter: rule lists, column views, grouping, aggregate
 * columns, persistent model names and a query rule, all as settable properties with no logic.
 */
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class AnonymousFilterParams
    {
        public List<ReportRule> filters { get; set; }
        public List<Dictionary<string, object>> viewColumns { get; set; }
        /// <summary>
        /// From here on the properties are virtual, so a subclass can override them; filters and
        /// viewColumns cannot be overridden.
        /// </summary>
        public virtual List<string> groupBy { get; set; }
        public virtual Dictionary<string, string> aggreagateColumns { get; set; }
        public virtual List<string> parentPersistentModels { get; set; }
        public virtual string persistentModel { get; set; }
        public virtual string currentContextPersistentModel { get; set; }
        public virtual QueryRule queryRule { get; set; }
    }
}

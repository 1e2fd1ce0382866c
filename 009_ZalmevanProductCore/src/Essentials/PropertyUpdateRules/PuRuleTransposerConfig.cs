/*
 * Holds transposer settings: report rules, one property name and aggregation operations, all
 * settable and initially null.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

public class PuRuleTransposerConfig
{
    public List<ReportRule> reportRule { get; set; }
    public string propertyName { get; set;}
    public List<AggregationOperation> aggregationOperations { get; set; }
}

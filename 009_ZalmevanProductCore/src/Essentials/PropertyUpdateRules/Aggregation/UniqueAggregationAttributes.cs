/*
 * Aggregation attribute type that inherits PuRuleTableAttributes and adds no members.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation
{
    public class UniqueAggregationAttributes : PuRuleTableAttributes
    {
    }
}

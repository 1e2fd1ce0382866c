/*
 * Declares an empty class with no members in the aggregation namespace.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation
{
    public class AggregationCombinationsAttributes
    {
    }
}

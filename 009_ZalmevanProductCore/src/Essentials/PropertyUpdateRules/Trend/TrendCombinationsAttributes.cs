/*
 * Declares an empty public class with no fields or methods.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    public class TrendCombinationsAttributes
    {
    }
}

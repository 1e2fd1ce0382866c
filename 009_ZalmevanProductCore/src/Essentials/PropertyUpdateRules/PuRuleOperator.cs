using Zalmevan.Common.Constants;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// Operators a property update rule is set up with. A rule stores its condition as a
    /// ComparisonOperator, so each operator carries that code; PuRulesCache remaps it per input type.
    /// </summary>
    public enum PuRuleOperator
    {
        EQUALS = (int)ComparisonOperator.Equal,
        NOT_EQUAL = (int)ComparisonOperator.NotEqual,
        GTE = (int)ComparisonOperator.GreaterThanEqual,
        LT = (int)ComparisonOperator.LessThan,
        BITWISE_ADDITION = (int)ComparisonOperator.ContainsAllBitwise,
        BITWISE_EXCLUDE = (int)ComparisonOperator.NotContainsAllBitwise
    }
}

/*
 * Session risk grades run from None 0 to High 3, in rising order.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum SessionRiskLevel
    {
        None,
        Low,
        Medium,
        High
    }
}

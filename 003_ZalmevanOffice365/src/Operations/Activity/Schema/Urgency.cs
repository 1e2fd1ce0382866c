/*
 * Urgency grades run from None 0 to Critical 4, in rising order.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum Urgency
    {
        None,
        Low,
        Medium,
        High,
        Critical
    }
}

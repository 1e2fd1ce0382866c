/*
 * Categories for a service update; UnknownFutureValue is pinned at int.MaxValue.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public enum ServiceUpdateCategory
    {
        PreventOrFixIssue,
        PlanForChange,
        StayInformed,
        UnknownFutureValue = int.MaxValue
    }
}

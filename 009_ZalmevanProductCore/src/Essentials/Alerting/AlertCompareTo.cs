/*
 * Earlier periods that an alert value can be compared with; None is 0, the default.
 */
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public enum AlertCompareTo
    {
        None,
        Yesterday,
        SameDayInPreviousWeek,
        LastWeek,
        LastMonth,
        pastTimeSLoT,
        pastWeek,
    }
}

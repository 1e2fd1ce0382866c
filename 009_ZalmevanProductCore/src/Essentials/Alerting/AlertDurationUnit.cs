/*
 * Units for alert durations; NotSet is -1, so Minutes is 0 and the default.
 */
namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public enum AlertDurationUnit
    {
        NotSet = -1,
        Minutes,
        Hours,
        Day
    }
}

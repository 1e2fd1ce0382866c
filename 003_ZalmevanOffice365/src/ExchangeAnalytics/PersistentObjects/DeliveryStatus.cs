/*
 * Draft = 1, Sent = 2, Received = 3; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum DeliveryStatus
    {
        Draft = 1,
        Sent,
        Received
    }
}

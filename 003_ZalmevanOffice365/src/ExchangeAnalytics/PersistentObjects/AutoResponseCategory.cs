/*
 * Its only member is 1, so the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum AutoResponseCategory
    {
        NonDeliveryReport = 1,
    }
}

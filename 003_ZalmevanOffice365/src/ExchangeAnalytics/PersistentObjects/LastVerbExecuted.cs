/*
 * reply = 1, replyAll = 2, forward = 3; 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum LastVerbExecuted
    {
        reply = 1,
        replyAll,
        forward
    }
}

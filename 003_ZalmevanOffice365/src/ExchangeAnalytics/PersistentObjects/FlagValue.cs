/*
 * notFlagged is implicitly 2 and completed is 3; Completed = 2 equals notFlagged.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum FlagValue
    {
        flagged = 1,
        notFlagged,
        completed,
        Completed = 2,
    }
}

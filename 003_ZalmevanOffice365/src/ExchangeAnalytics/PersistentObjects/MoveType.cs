/*
 * RestoreMoveId is implicitly 1 and FullChangeId 2; ManuallyDeleted = 1 equals RestoreMoveId.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum MoveType
    {
        None = 0,
        RestoreMoveId,
        FullChangeId,
        ManuallyDeleted = 1,
    }
}

/*
 * Explicit values 1 to 6; the default 0 names no member.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum FolderActivityType
    {
        Added = 1,
        Deleted = 2,
        Renamed = 3,
        Moved = 4,
        PermanentlyDeleted = 5,
        Restored = 6
    }
}

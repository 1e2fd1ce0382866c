/*
 * Explicit values 0 to 5, so Purges is the default value.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum FolderEnum
    {
        Purges = 0,
        Deletions = 1,
        DeletedItems = 2,
        Archive = 3,
        OtherFolder = 4,
        DiscoveryHolds = 5
    }
}

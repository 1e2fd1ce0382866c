/*
 * Viewable = 1, Hidden = 2; the default 0 is unnamed.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum FolderVisibility
    {
        Viewable = 1,
        Hidden
    }
}

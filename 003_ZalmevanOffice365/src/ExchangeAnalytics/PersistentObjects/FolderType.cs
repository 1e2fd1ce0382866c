/*
 * Implicit values run 1 to 5; IncludeSubFolder = 2 equals SystemFolder and OnlyThisFolder = 3
 * equals UserFolder.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum FolderType
    {
        DefaultFolder = 1,
        SystemFolder,
        UserFolder,
        HiddenFolder,
        RecoverableFolder,
        IncludeSubFolder = 2,
        OnlyThisFolder = 3,
    }
}

/*
 * Status labels for directory objects, numbered from 0 with Enabled first.
 */
namespace Zalmevan.Office365.Constants
{
    public enum DirectoryObjectStatus
    {
        Enabled,
        Disabled,
        Licensed,
        DirSyncEnabled,
        Deleted
    }
}

/*
 * Implicitly numbered 0 to 2, with Private as the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum StoreMailboxType
    {
        Private,
        PublicFolderPrimary,
        PublicFolderSecondary
    }
}

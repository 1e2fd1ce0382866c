/*
 * Numbered from Added = 1 up to EmailFlagModifications = 12; value 0, the default, has no name.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public enum ActivityTypeMessage
    {
        Added = 1,
        Delete,
        Softdelete,
        HardDelete,
        Archive,
        Move,
        ReadUnRead,
        Restore,
        Others,
        MFARemove,
        Sent,
        EmailFlagModifications,
    }
}

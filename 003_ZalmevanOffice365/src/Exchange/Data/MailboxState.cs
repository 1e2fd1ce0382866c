/*
 * Undefined = -1 is kept apart from Unknown = 0, which uninitialized fields hold.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum MailboxState
    {
        Undefined = -1,
        Unknown = 0,
        Active = 1,
        Disabled = 2,
        SoftDeleted = 3
    }
}

/*
 * Implicitly numbered from None = 0 to AuditLogMailbox = 6; None is the default.
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum StoreMailboxTypeDetail
    {
        None,
        UserMailbox,
        SharedMailbox,
        TeamMailbox,
        GroupMailbox,
        AuxArchiveMailbox,
        AuditLogMailbox
    }
}

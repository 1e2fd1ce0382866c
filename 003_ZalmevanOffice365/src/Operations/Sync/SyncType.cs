/*
 * Sync targets are numbered 0 to 11 in order, with unknown 0 as the default; o365 is -1.
 */
namespace Zalmevan.Office365.Operations.Sync
{
    public enum SyncType
    {
        unknown,
        azure,
        exch,
        audit,
        spo,
        lync,
        teams,
        yammer,
        odb,
        exch_mailbox,
        email, 
        messagecenter,
        o365=-1
    }
}

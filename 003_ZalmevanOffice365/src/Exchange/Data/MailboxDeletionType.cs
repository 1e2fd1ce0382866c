namespace Zalmevan.Office365.Exchange.Data
{
    /// <summary>
    /// Stored as an int in Mailbox.MailboxDeletionType; None (0) is a mailbox that is not soft
    /// deleted, which is also what a default-initialized field holds.
    /// </summary>
    public enum MailboxDeletionType
    {
        None = 0,
        SoftDeletedByDisable = 1,
        SoftDeletedByRemove = 2
    }
}

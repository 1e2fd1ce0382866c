namespace Zalmevan.Office365.Exchange.Data
{
    /// <summary>
    /// Explicit values start at 1, so a default-initialized field holds 0, which matches no named
    /// member.
    /// </summary>
    public enum MailboxDeletionType
    {
        SoftDeletedByDisable = 1,
        SoftDeletedByRemove = 2
    }
}

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The flag values (stored in flagStatus) under the names MailboxMessages and ComputeFolderStat use; Active is a flag still open; each member is the FlagValue value of that name, so both read the same stored numbers.
    /// </summary>
    public enum FlagStatus
    {
        flagged = FlagValue.flagged,
        Active = FlagValue.flagged,
        notFlagged = FlagValue.notFlagged,
        NotFlagged = FlagValue.notFlagged,
        complete = FlagValue.completed,
        Complete = FlagValue.completed
    }
}

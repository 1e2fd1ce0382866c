namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    /// <summary>
    /// The kind of a group as Group works it out from groupTypes and the security and mail flags
    /// (Group.groupType).
    /// </summary>
    public enum GroupType
    {
        Office365,
        Security,
        MailEnabledSecurity,
        Distribution
    }
}

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The X-MS-Exchange-ATPMessageProperties values (stored in headerATP) under the names MailboxMessages uses; each member is the MessageATP value of that name.
    /// </summary>
    public enum HeaderATP
    {
        SafeAttachments = MessageATP.SA,
        SafeLinks = MessageATP.SL,
        Both = MessageATP.SA | MessageATP.SL
    }
}

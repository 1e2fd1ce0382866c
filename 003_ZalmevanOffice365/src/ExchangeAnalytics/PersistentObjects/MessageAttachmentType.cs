namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The Graph attachment kinds (stored in attachmentType and OR-ed into messageAttachmentType) under the names MailboxMessages uses; each member is the AttachmentType bit of that kind.
    /// </summary>
    public enum MessageAttachmentType
    {
        FileAttachment = AttachmentType.file,
        ItemAttachment = AttachmentType.item,
        ReferenceAttachment = AttachmentType.reference
    }
}

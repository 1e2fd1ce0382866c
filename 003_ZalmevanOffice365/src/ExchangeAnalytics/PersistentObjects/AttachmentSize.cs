namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The attachment size buckets (stored in MessageAttachements.sizeRange, an int) under the names MailboxMessages uses; each is the SizeRange value of that bucket.
    /// </summary>
    public static class AttachmentSize
    {
        public const int R1MB = (int)SizeRange.Small;
        public const int R1To5MB = (int)SizeRange.Medium;
        public const int R5To10MB = (int)SizeRange.Large;
        public const int R10To20MB = (int)SizeRange.VeryLarge;
        public const int R20MB = (int)SizeRange.Huge;
    }
}

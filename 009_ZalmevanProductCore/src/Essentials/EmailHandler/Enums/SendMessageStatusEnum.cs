namespace Zalmevan.ProductCore.Essentials.EmailHandler.Enums
{
    /// <summary>
    /// NotSent is the zero value, so a new status reads as not sent.
    /// </summary>
    public enum SendMessageStatusEnum
    {
        NotSent = 0,
        Sent = 1,
        Fail = 2
    }
}

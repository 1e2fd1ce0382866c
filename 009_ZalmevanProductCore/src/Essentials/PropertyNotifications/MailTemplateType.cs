namespace Zalmevan.ProductCore.Essentials.PropertyNotifications
{
    /// <summary>
    /// user is the zero value.
    /// </summary>
    public enum MailTemplateType
    {
        user=0,
        recipient=1,
        followup=2,
        recipientFollowup=3,
        execution=4,
        executionFollowup=5
    }
}

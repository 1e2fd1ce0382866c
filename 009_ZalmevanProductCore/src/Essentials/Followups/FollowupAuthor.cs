namespace Zalmevan.ProductCore.Essentials.Followups
{
    /// <summary>
    /// Notification is the only author and the zero value.
    /// </summary>
    public enum FollowupAuthor
    {
        Notification=0
    }
}

namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// Priority of the approval.
    /// </summary>
    public enum ApprovalPriority
    {
        /// <summary>
        /// Normal is 0 and comes before Low, so the numbers do not follow priority order.
        /// </summary>
        Normal,
        Low,
        High,
        Urgent
    }
}

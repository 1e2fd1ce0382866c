namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// Deadline action after timeout of the approval.
    /// </summary>
    public enum ApprovalDeadLineResponse
    {
        /// <summary>
        /// DoNothing is 0, which makes it the default.
        /// </summary>
        DoNothing,
        Approve,
        Reject
    }
}

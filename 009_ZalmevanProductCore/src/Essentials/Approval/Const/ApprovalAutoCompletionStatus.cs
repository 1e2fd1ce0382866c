namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// 0 while a request row is open. A row closed without the approver's answer (dismissed or
    /// withdrawn) holds the CompletionStatus it was closed with.
    /// </summary>
    public static class ApprovalAutoCompletionStatus
    {
        public const int Pending = 0;
    }
}

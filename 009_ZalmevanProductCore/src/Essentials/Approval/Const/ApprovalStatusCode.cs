namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// An approver's answer to a request: 1 approves, 0 rejects, -1 until the approver answers.
    /// </summary>
    public static class ApprovalStatusCode
    {
        public const int NotResponded = -1;
        public const int Rejected = 0;
        public const int Approved = 1;
    }
}

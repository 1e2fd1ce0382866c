namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// Codes of an approver's logged response, and the deadline setting that takes no action.
    /// </summary>
    public static class ResponseType
    {
        public const int APPROVE = ApprovalStatusCode.Approved;
        public const int REJECT = ApprovalStatusCode.Rejected;
        // An approver log starts at -1 until the approver answers.
        public const int APPROVAL_IN_PROGRESS = ApprovalStatusCode.NotResponded;
        // Set on logs still unanswered when the request is withdrawn or the stage closes.
        public const int APPROVAL_WITHDRAWAL = -2;
        // ApprovalStageConfig.responseAfterDeadline value for no action at the deadline.
        public const int NOAUTORESPONSE = (int)ApprovalDeadLineResponse.DoNothing;
    }
}

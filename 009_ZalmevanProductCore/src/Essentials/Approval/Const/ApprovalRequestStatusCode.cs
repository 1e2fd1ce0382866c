using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.Approval.Const
{
    /// <summary>
    /// Completion status of one approver's request row. The values are those of CompletionStatus,
    /// which the pending filters and lists query by number (1 pending, 2 approved, 3 rejected).
    /// </summary>
    public static class ApprovalRequestStatusCode
    {
        public const int Pending = (int)CompletionStatus.Pending;
        public const int Approved = (int)CompletionStatus.Succeeded;
        public const int Rejected = (int)CompletionStatus.Failed;
    }
}

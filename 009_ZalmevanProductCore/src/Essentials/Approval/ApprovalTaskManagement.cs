/*
 * Wraps one approval request, identified by its Guid, as a management function over
 * ApprovalStatus. The constructor loads the status through Get. Withdraw asks that loaded status
 * to withdraw and keeps the result. Execute only reports that kept result, so it returns false
 * until Withdraw has run.
 */
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;

namespace Zalmevan.ProductCore.Essentials.Approval
{
    internal class ApprovalTaskManagement : IManagementFunction<ApprovalStatus>
    {
        public ApprovalStatus? objectToUpdate { get; set; }
        public ApprovalStatus? targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, dynamic>? propertiesToBeUpdated { get; set; }
        private Guid approvalReqId { get; set; }
        private bool response { get; set; }

        public ApprovalTaskManagement(Guid approvalReqId)
        {
            this.approvalReqId = approvalReqId;
            Get();
        }

        public ApprovalStatus Get()
        {
            this.targetObject = ApprovalStatus.Get(this.approvalReqId);
            return this.targetObject;
        }

        public bool Withdraw()
        {
            response = this.targetObject.Withdraw();
            return response;
        }

        public bool Execute()
        {
            return response;
        }
    }
}

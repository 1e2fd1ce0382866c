/*
 * Builds a two-stage approval configuration with three approvers per stage and marks the stages as
 * parallel, then logs it as JSON, inserts it and raises an approval request from it.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.Approval
{
    public class ApprovalTest
    {
        public static void Create()
        {
            ApprovalConfig approvalConfig = new ApprovalConfig();
            // The two stage configs differ only in their first two constructor arguments, (true,
            // 0) here and (false, 2) below; both use Normal priority.
            ApprovalStageConfig approvalStageConfig1 = new ApprovalStageConfig(true, 0, ApprovalPriority.Normal);
            approvalStageConfig1.AddApprover("Sample Approver A", "approver.a@tenant-one.example", default);
            approvalStageConfig1.AddApprover("Sample Approver B", "approver.b@tenant-two.example", default);
            approvalStageConfig1.AddApprover("Sample Approver C", "approver.c@tenant-two.example", default);
            approvalConfig.AddStage(approvalStageConfig1);
            ApprovalStageConfig approvalStageConfig2 = new ApprovalStageConfig(false, 2, ApprovalPriority.Normal);
            approvalStageConfig2.AddApprover("Sample Approver D", "approver.d@tenant-one.example", default);
            approvalStageConfig2.AddApprover("Sample Approver E", "approver.e@tenant-two.example", default);
            approvalStageConfig2.AddApprover("Sample Approver F", "approver.f@tenant-two.example", default);
            approvalConfig.AddStage(approvalStageConfig2);
            // Set after both stages are added and before logging and insert, so both the logged
            // JSON and the inserted row carry the flag.
            approvalConfig.isParallelStage = true;
            Log.Info("ApprovalCOnfig: " + approvalConfig.ToJsonString());
            // The configuration is inserted before GenerateApprovalRequest is called on it.
            DBService.Insert(approvalConfig, false);
            ApproverInfo approverInfo1 = new ApproverInfo(2);
            // The casts give the two trailing null arguments a declared type for overload
            // resolution.
            approvalConfig.GenerateApprovalRequest(approverInfo1, "Approve this", ApprovalUnit.CallbackHook, "", "{}", "Test-Template", 1, "0", (Dictionary<string, string>)null, (string)null);
        }

        public static void EmailTest()
        {
        }

        public static bool Approve()
        {
            return true;
        }
    }
}

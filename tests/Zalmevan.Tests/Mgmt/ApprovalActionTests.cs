using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Mgmt
{
    [Collection("Product start")]
    public class ApprovalActionTests
    {
        // The approval request list (ApprovalManager's report 110050) and its Approve action (1000102) as the
        // configuration workbooks define them (settingsObjects.xls, management/managementFunctions.xls).
        const int ReportId = 110050, ApproveActionId = 1000102;

        public ApprovalActionTests(ProductStart start) { }

        // An account asks; a stage that everyone of its two approvers must answer guards a callback hook. The Approve action sent
        // through api/management/action/selective for the first approver records the answer and the request
        // keeps waiting; the second approver's Approve completes the request and runs the hook with "approved".
        // The approvers are mail recipients without a product account, who answer in the application's context
        // as the link route does.
        [Fact]
        public void ApproveActionOfEveryStageApproverReleasesTheGuardedCallback()
        {
            ReportConfigCache.Put(new ReportConfig { reportId = ReportId, reportName = "Approval requests", packName = "Free", persistentModel = typeof(ApprovalRequestsInfo).FullName });
            var released = new TaskCompletionSource<int>();
            var hook = "Tests.Mgmt.Approval." + Guid.NewGuid().ToString("N");
            ApprovalEngine.Register(hook, (status, data, response) => released.TrySetResult(response));

            var requester = new Account
            {
                id = 7121, objectId = Guid.NewGuid(), displayName = "Requester", loginName = "requester@example.com", mail = "requester@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(requester));
            var config = new ApprovalConfig();
            var stage = new ApprovalStageConfig(true);
            stage.AddApprover("First Approver", "first.approver@example.com");
            stage.AddApprover("Second Approver", "second.approver@example.com");
            config.AddStage(stage);
            ApprovalStatus request;
            List<ApprovalRequestsInfo> rows;
            using (DelegationContext.App)
            {
                using (new ManagementTaskContext(0, 0))
                {
                    DBService.Insert(config, false);
                    request = config.GenerateApprovalRequest(new ApproverInfo(requester.id), "Guarded action", hook, "{}", null, null, 0, "0", new Dictionary<string, string>());
                }
                Assert.NotNull(request);
                rows = new List<ApprovalRequestsInfo>(DBService.FetchDatabaseItems<ApprovalRequestsInfo>(Restrictions.Eq("approvalReqId", request.approvalReqId)));
            }
            Assert.Equal(2, rows.Count);

            Approve(rows[0]);
            Assert.False(released.Task.Wait(3000));
            using (DelegationContext.App)
            {
                var waiting = ApprovalStatus.Get(request.approvalReqId);
                Assert.False(waiting.isExecuted);
                Assert.Equal(1, waiting.responsedApproversOfStages[0]);
            }

            Approve(rows[1]);
            Assert.True(released.Task.Wait(20000));
            Assert.Equal(1, released.Task.Result);
            using (DelegationContext.App)
            {
                Assert.True(ApprovalStatus.Get(request.approvalReqId).isExecuted);
                Assert.Equal("approved", DBService.FetchDatabaseFirstItem<ApprovalRequestsInfo>(Restrictions.Eq("approvalResponseId", rows[1].approvalResponseId)).approverComment);
            }
        }

        static void Approve(ApprovalRequestsInfo row)
        {
            var details = new Dictionary<string, object>
            {
                ["droid.approvalrequest:approvalreqid"] = row.approvalReqId,
                ["droid.approvalrequest:approvalstageid"] = row.approvalStageId,
                ["droid.approvalrequest:approvalresponseid"] = row.approvalResponseId
            };
            var body = JObject.FromObject(new
            {
                objectDetails = new[] { details },
                toUpdate = new Dictionary<string, object> { ["droid.approvalrequest:approvercomment"] = "approved" }
            });
            using (DelegationContext.App)
                Assert.NotEqual(false, (object)new ManagementActionController().ActionOnSelectiveObjects(ApproveActionId, ReportId, body));
        }
    }
}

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

        // A one-stage request waits; the Approve action sent through api/management/action/selective by someone
        // who is not the stage's approver is refused, the approver's own completes the request and runs the
        // callback hook that the request guards.
        [Fact]
        public void ApproveActionOfTheStageApproverReleasesTheGuardedCallback()
        {
            Account approver = StoreAccount(7101, "approver"), requester = StoreAccount(7102, "requester");
            ReportConfigCache.Put(new ReportConfig { reportId = ReportId, reportName = "Approval requests", packName = "Free", persistentModel = typeof(ApprovalRequestsInfo).FullName });
            var released = new TaskCompletionSource<int>();
            var hook = "Tests.Mgmt.Approval." + Guid.NewGuid().ToString("N");
            ApprovalEngine.Register(hook, (status, data, response) => released.TrySetResult(response));

            var config = new ApprovalConfig();
            var stage = new ApprovalStageConfig(true);
            stage.approvers.Add(new ApproverInfo(approver.id));
            config.AddStage(stage);
            ApprovalStatus request;
            using (DelegationContext.User(requester.id))
            using (new ManagementTaskContext(0, 0))
            {
                DBService.Insert(config, false);
                request = config.GenerateApprovalRequest(new ApproverInfo(requester.id), "Guarded action", hook, "{}", null, null, 0, "0");
            }
            Assert.NotNull(request);
            ApprovalRequestsInfo row;
            using (DelegationContext.App)
                row = DBService.FetchDatabaseFirstItem<ApprovalRequestsInfo>(Restrictions.Eq("approvalReqId", request.approvalReqId));

            Approve(requester.id, row);
            Assert.False(released.Task.Wait(2000));
            using (DelegationContext.App)
                Assert.False(ApprovalStatus.Get(request.approvalReqId).isExecuted);

            Approve(approver.id, row);
            Assert.True(released.Task.Wait(20000));
            Assert.Equal(1, released.Task.Result);
            using (DelegationContext.App)
            {
                var done = ApprovalStatus.Get(request.approvalReqId);
                Assert.True(done.isExecuted);
                Assert.Equal(1, done.responsedApproversOfStages[0]);
                Assert.Equal("approved", DBService.FetchDatabaseFirstItem<ApprovalRequestsInfo>(Restrictions.Eq("approvalResponseId", row.approvalResponseId)).approverComment);
            }
        }

        static void Approve(long userId, ApprovalRequestsInfo row)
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
            using (DelegationContext.User(userId))
                Assert.NotEqual(false, (object)new ManagementActionController().ActionOnSelectiveObjects(ApproveActionId, ReportId, body));
        }

        static Account StoreAccount(long id, string name)
        {
            var account = new Account
            {
                id = id, objectId = Guid.NewGuid(), displayName = name, loginName = name + "@example.com", mail = name + "@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(account));
            return account;
        }
    }
}

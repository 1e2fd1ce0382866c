using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Mgmt
{
    [Collection("Product start")]
    public class ApprovalActionTests
    {
        // The approval request list (ApprovalManager's report 110050) and its Approve action (1000102) as the
        // configuration workbooks define them (reportConfig.xls, settingsObjects.xls, management/managementFunctions.xls).
        const int ReportId = 110050, ApproveActionId = 1000102;

        public ApprovalActionTests(ProductStart start) { }

        // The lists of api/approval: a new request's two pending approver rows are in the super admin's list of others'
        // pending requests (requests/list/others/1, report 110050), and the request itself in its requester's initiated
        // list (initiated/list/me/0, report 110060).
        [Fact]
        public void NewRequestIsListedForItsApproversAndItsRequester()
        {
            var (request, _) = Request();
            long Count(ReportRule rule, Func<ReportDetails, object> list)
            {
                using (DelegationContext.User(7121))
                {
                    var paged = ((ReportsResult)list(new ReportDetails { unSavedFilterRules = new List<ReportRule> { rule } })).pagedList;
                    return (long)paged.GetType().GetProperty("TotalCount").GetValue(paged);
                }
            }
            var controller = new ApprovalController();
            Assert.Equal(2, Count(ReportRule.Create<ApprovalRequestsInfo>("approvalReqId", ComparisonOperator.EQ, request.approvalReqId),
                details => controller.ListApprovalRequests("others", 1, 0, details)));
            Assert.Equal(1, Count(ReportRule.Create<ApprovalStatus>("approvalReqId", ComparisonOperator.EQ, request.approvalReqId),
                details => controller.ListApprovalInitiated("me", 0, 0, details)));
        }

        // An account asks; a stage that both of its approvers must answer guards a callback hook. The Approve
        // action sent through api/management/action/selective for the first approver records the answer and the
        // request keeps waiting; the second approver's Approve completes the request and runs the hook with
        // "approved". The approvers are mail recipients without a product account, who answer in the
        // application's context as the link route does.
        [Fact]
        public void ApproveActionOfEveryStageApproverReleasesTheGuardedCallback()
        {
            var (request, released) = Request();
            List<ApprovalRequestsInfo> rows;
            using (DelegationContext.App)
                rows = DBService.FetchDatabaseItems<ApprovalRequestsInfo>(Restrictions.Eq("approvalReqId", request.approvalReqId)).ToList();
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

        // The first approver's Approve sent a second time counts once: the stage that both approvers must answer
        // keeps waiting with one approval, and the hook does not run.
        [Fact]
        public void RepeatedApproveOfOneApproverCountsOnce()
        {
            var (request, released) = Request();
            List<ApprovalRequestsInfo> rows;
            using (DelegationContext.App)
                rows = DBService.FetchDatabaseItems<ApprovalRequestsInfo>(Restrictions.Eq("approvalReqId", request.approvalReqId)).ToList();

            Approve(rows[0]);
            Approve(rows[0]);
            Assert.False(released.Task.Wait(3000));
            using (DelegationContext.App)
            {
                var waiting = ApprovalStatus.Get(request.approvalReqId);
                Assert.False(waiting.isExecuted);
                Assert.Equal(1, waiting.approvalStatusOfStages[0]);
            }
        }

        // One rejection through the mailed link (api/approval/approveById) ends the request at once, though the
        // other approver has not answered: the hook runs with "rejected" and the other approver's link is gone.
        [Fact]
        public void RejectThroughTheMailedLinkEndsTheRequestAndExpiresTheOtherLink()
        {
            var (request, released) = Request();
            List<ApprovalLinks> links;
            using (DelegationContext.App)
                links = DBService.FetchDatabaseItems<ApprovalLinks>(Restrictions.Eq("approvalReqId", request.approvalReqId)).ToList();
            Assert.Equal(2, links.Count);

            using (DelegationContext.App)
                Assert.IsType<Dictionary<string, Guid>>(new ApprovalController().Approve(links[0].linkId, 0, "rejected"));
            Assert.True(released.Task.Wait(20000));
            Assert.Equal(0, released.Task.Result);
            using (DelegationContext.App)
            {
                Assert.True(ApprovalStatus.Get(request.approvalReqId).isExecuted);
                var late = Assert.IsType<Dictionary<string, string>>(new ApprovalController().Approve(links[1].linkId, 1, "approved"));
                Assert.Contains("already been addressed", late["errorMessage"]);
            }
        }

        static (ApprovalStatus, TaskCompletionSource<int>) Request()
        {
            var released = new TaskCompletionSource<int>();
            var hook = "Tests.Mgmt.Approval." + Guid.NewGuid().ToString("N");
            ApprovalEngine.Register(hook, (status, data, response) => released.TrySetResult(response));
            var requester = new Account
            {
                id = 7121, objectId = Guid.NewGuid(), displayName = "Requester", loginName = "requester@example.com", mail = "requester@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            var config = new ApprovalConfig();
            var stage = new ApprovalStageConfig(true);
            stage.AddApprover("First Approver", "first.approver@example.com");
            stage.AddApprover("Second Approver", "second.approver@example.com");
            config.AddStage(stage);
            ApprovalStatus request;
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(requester));
                using (new ManagementTaskContext(0, 0))
                {
                    DBService.Insert(config, false);
                    request = config.GenerateApprovalRequest(new ApproverInfo(requester.id), "Guarded action", hook, "{}", null, null, 0, "0", new Dictionary<string, string>());
                }
            }
            Assert.NotNull(request);
            return (request, released);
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

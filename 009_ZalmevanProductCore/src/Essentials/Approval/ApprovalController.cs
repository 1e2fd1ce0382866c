using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Zalmevan.ProductCore.Essentials.Delegation;
namespace Zalmevan.ProductCore.Essentials.Approval
{
    /// <summary>  
    /// Approval Controller.  
    /// </summary>  
    [Route("api/approval")]
    [ApiController]
    public class ApprovalController : ControllerBase
    {
        /// <summary>
        /// Http Responde to new session.
        /// </summary>
        /// <param name="approvalReqId"></param>
        /// <param name="approvalStageId"></param>
        /// <param name="approvalResponseId"></param>
        /// <param name="response">1 for approved, 0 for rejected, 2 for In Progress.
        /// If In Progress any approver responded, the request will be closed.
        /// </param>
        /// <param name="comment"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("approve")]
        public bool Approve(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId, int response, string comment)
        {
            // The final true asks the manager to check that the caller is the assigned approver;
            // the emailed-link route passes false because it has already compared the link's user
            // itself.
            return ApprovalManager.Approve(approvalReqId, approvalStageId, approvalResponseId, response, comment, true);
        }


        /// <summary>
        /// Approve by link
        /// </summary>
        /// <param name="id">approvalLinkId</param>
        /// <returns></returns>
        [HttpGet]
        [Route("verify")]
        public bool ApproveByLink(Guid id)
        {
            // Only reports whether the link is visible under the caller's context; nothing is
            // recorded, so it can be called before showing the response form.
            return ApprovalLinks.Get(id) != null;
        }

        /// <summary>
        /// Approve by link
        /// </summary>
        /// <param name="approvalLinkId">approvalLinkId</param>
        /// <param name="approvalResponse">approvalResponse</param>
        /// <param name="approvalComment">approvalComment</param>
        /// <returns></returns>
        [HttpGet]
        [Route("approveById")]
        [AllowAnonymous]
        public object Approve(Guid approvalLinkId, int approvalResponse, string approvalComment)
        {
            
            ApprovalLinks linkInfo = ApprovalLinks.Get(approvalLinkId);
            if (linkInfo != null)
            {
                // The link identifies one approver, so a link forwarded to or opened by another
                // signed-in user is refused here before any response is recorded.
                if(linkInfo.userId != DelegationContext.GetCurrentContext().userId) {
                    return new Dictionary<string, string>(){
                        { "errorMessage", "You don’t have access to this approval. Please ensure you're logged into the correct account."}
                    };
                }
                // The requester id is returned only when the manager applied the response.
                if (!ApprovalManager.Approve(linkInfo.approvalReqId, linkInfo.approvalStageId, linkInfo.approvalResponseId, approvalResponse, approvalComment, false)) {
                    return new Dictionary<string, string>(){
                        { "errorMessage", "This response could not be recorded."}
                    };
                }
                return new Dictionary<string, System.Guid>(){
                    { "approvalReqId", linkInfo.approvalReqId }
                };
            }

            // Reached when the link is not visible to the caller; the same lookup in the
            // application context separates a link that exists but belongs to someone else from
            // one that no longer exists.
            using(DelegationContext.App) {
                linkInfo = ApprovalLinks.Get(approvalLinkId);
                // Still found under the application context means the link exists but is outside
                // the caller's reach, which gets the access message.
                if (linkInfo != null) {
                    return new Dictionary<string, string>(){
                        { "errorMessage", "You don’t have access to this approval. Please ensure you're logged into the correct account."}
                    };
                }
                // Missing even to the application context is taken to mean the request was already
                // answered and its link removed.
                return new Dictionary<string, string>(){
                    { "errorMessage", "Oops! This request has already been addressed and cannot be processed again. "}
                };
            }
           
        }

        /// <summary>
        /// Get status of given approval
        /// </summary>
        /// <param name="approvalReqId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("requesterStatus")]
        public ApprovalStatus GetRequesterStatus(Guid approvalReqId)
        {
            // Returns null when the request is not found or not visible to the caller, which the
            // framework sends as an empty result.
            ApprovalStatus status = ApprovalStatus.Get(approvalReqId);
            return status;
        }

        /// <summary>
        /// Get status of given approval
        /// </summary>
        /// <param name="approvalReqId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("approverStatus")]
        public ApprovalStatus GetApproverStatus(Guid approvalReqId)
        {
            // Same lookup as the requester view, but resolved through the current user as an
            // approver.
            ApprovalStatus status = ApprovalStatus.GetUsingUserId(approvalReqId);
            return status;
        }

        /// <summary>
        /// Withdraw a given approval request
        /// </summary>
        /// <param name="approvalReqId"></param>
        /// <returns>True if successful withdraw.</returns>
        [HttpGet]
        [Route("withdraw")]
        public bool Withdraw(Guid approvalReqId)
        {
            ApprovalStatus status = ApprovalStatus.Get(approvalReqId);
            // A missing request is reported as false rather than as an error, so callers cannot
            // tell "not found" from "withdraw refused".
            return status != null && status.Withdraw();
        }

        /// <summary>
        /// Get approvals based on given criteria.
        /// </summary>
        /// <param name="forWhom">1-requester, 2-approver</param>
        /// <param name="status">0-rejected, 1-approved, 2-inProgress</param>
        /// <param name="pageIndex">default:0</param>
        /// <param name="reportDetails">filter and pagination information to be specified.</param>
        /// <returns></returns>
        [HttpGet, HttpPost]
        [Route("requests/list/{forWhom}/{status}/{pageIndex}")]
        public object ListApprovalRequests(string forWhom, int status, int pageIndex, Reporting.Configuration.ReportDetails reportDetails)
        {
            // Answers both GET and POST so that report filters can be sent in a body.
            return ApprovalManager.GetApprovalRequests(forWhom,  status,  pageIndex, reportDetails);

        }

        /// <summary>
        /// Get approvals based on given criteria.
        /// </summary>
        /// <param name="forWhom">1-requester, 2-approver</param>
        /// <param name="status">0-rejected, 1-approved, 2-inProgress</param>
        /// <param name="pageIndex">default:0</param>
        /// <param name="reportDetails">filter and pagination information to be specified.</param>
        /// <returns></returns>
        [HttpGet]
        [Route("initiated/list/{forWhom}/{status}/{pageIndex}")]
        public object ListApprovalInitiated(string forWhom, int status, int pageIndex, Reporting.Configuration.ReportDetails reportDetails)
        {
            return ApprovalManager.GetApprovalInitiated(forWhom,  status,  pageIndex, reportDetails);

        }

        /// <summary>
        /// Group aggregated pending requests
        /// </summary>
        /// <param name="workflowId"></param>
        /// <param name="approvalUnitId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("requests/aggregated/")]
        public object GetAggregated(int workflowId, int approvalUnitId)
        {
            // Arguments come from the query string; omitted values bind as 0.
            return ApprovalManager.AggregatePendingRequests(workflowId, approvalUnitId);
        }
    }
}

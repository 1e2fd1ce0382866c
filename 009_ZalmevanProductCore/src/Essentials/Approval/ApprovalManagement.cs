using System;
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Approval
{

    /// <summary>
    /// Manage an approval.
    /// </summary>
    class ApprovalManagement : IManagementFunction<ApprovalRequestsInfo>
    {

        Dictionary<string, Guid> query;

        bool verifyResponder;

        /// <summary>
        /// Shared by every instance and by the timer path, so responses and timeouts for the same
        /// request id run one at a time.
        /// </summary>
        readonly static KeyedLocker<string> SyncLocks = new KeyedLocker<string>();

        private Guid approvalReqId { get; set; }

        /// <summary>
        /// Custom comment that needs to be updated.
        /// </summary>
        private string comment { get; set; }

        /// <summary>
        /// Response - Approved (1)/Rejected (0).
        /// </summary>
        private int response { get; set; }

        /// <summary>
        /// Additional data which need to be persisted in request
        /// </summary>
        private Dictionary<string, object> toUpdate {get;set;}

        /// <summary>
        /// AR_REQUEST_INFO
        /// </summary>
        public ApprovalRequestsInfo objectToUpdate { get; set; }

        /// <summary>
        /// AR_REQUEST_INFO
        /// </summary>
        public ApprovalRequestsInfo targetObject { get; set; }

        /// <summary>
        /// Declared for the management-function contract; not used in this class.
        /// </summary>
        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public ApprovalManagement(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId)
        {
            // This constructor always checks the responder.
            Initialize(approvalReqId, approvalStageId, approvalResponseId, true);
        }

        public ApprovalManagement(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId, bool verifyResponder)
        {
            Initialize(approvalReqId, approvalStageId, approvalResponseId, verifyResponder);
        }

        private void Initialize(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId, bool verifyResponder = true)
        {
            // All three ids must match the same stored row, so a response is tied to one stage and
            // one approver entry.
            query = new Dictionary<string, Guid>(){
                {"approvalReqId", approvalReqId},{"approvalStageId", approvalStageId},{ "approvalResponseId", approvalResponseId}};
            this.verifyResponder = verifyResponder;
            this.approvalReqId = approvalReqId;
        }
        /// <summary>  
        /// Get an approval.  
        /// </summary>  
        ///  
        /// <remarks>  
        /// This function retrieves approval data based on request time. 
        /// </remarks>  
        /// <returns>AR_REQUEST_INFO</returns>  
        public ApprovalRequestsInfo Get()
        {

            // Fetch the respective entry
            targetObject = DBService.FetchDatabaseFirstItem<ApprovalRequestsInfo>(Restrictions.AllEq(query));

            // The copy receives the new response while targetObject keeps the stored values.
            objectToUpdate = targetObject.DeepCopy();

            return targetObject;
        }

        /// <summary>
        /// Respond to an approval
        /// </summary>
        /// <param name="response">1-approved, 0-rejected</param>
        /// <param name="comment"></param>
        /// <param name="toUpdate">Additonal info</param>
        public void Respond(int response, string comment, Dictionary<string, object> toUpdate = null)
        {
            // Only stores the values; nothing is written until Execute runs.
            this.response = response;
            this.comment = comment;
            this.toUpdate = toUpdate;
        }

        /// <summary>
        /// Approve an approval
        /// </summary>
        /// <param name="comment"></param>
        public void Approve(string comment)
        {
            Respond(1, comment);
        }

        /// <summary>
        /// Reject an approval
        /// </summary>
        /// <param name="comment"></param>
        public void Reject(string comment)
        {
            Respond(0, comment);
        }

        /// <summary>  
        /// Responde to an approval.  
        /// </summary>  
        ///
        /// <remarks>  
        /// This function responde to an approval.
        /// </remarks>  
        public bool Execute()
        {
            // The request id is the lock key, so two approvers on the same request cannot add
            // responses at the same time.
            using (SyncLocks.Lock(approvalReqId.ToString()))
            {
                return UpdateApprovalResponse();
            }
        }

        /// <summary>  
        /// Responde to an approval.  
        /// </summary>  
        ///
        /// <remarks>  
        /// This function responde to an approval request.
        /// </remarks>  
        public bool UpdateApprovalResponse()
        {
            // Loaded inside the lock so the row reflects responses already recorded by earlier
            // callers.
            Get();

            //Ar_request_info
            targetObject.additionalData = toUpdate;
            // Get throws if no row matches the three ids, because DeepCopy would then be called on
            // nothing.
            objectToUpdate.response = response;
            objectToUpdate.approverComment = comment;

            // Filter approval with specified stage. Incase other parties out respond, update will not be made.
            if (verifyResponder)
            {
                //While updating from quick action link, userId will not be present.
                if (objectToUpdate.userId != 0)
                {
                    // The stored approver id is compared with the effective user in the current
                    // delegation context.
                    long currentUser = DelegationContext.GetCurrentContext().userId;
                    if (objectToUpdate.userId != currentUser)
                    {
                        Log.Info($"Incorrect user trying to respond for approval request. CurrentUser:{currentUser} ExpectedUser:{objectToUpdate.userId}");
                        return false;
                    }

                }
            }

            //!Verification done, now respond. that

            //Initialize an ApprovalStatus instance
            ApprovalStatus status;
            // Loaded under the application context so that a status the responder cannot see on
            // their own can still be updated.
            using (DelegationContext.App)
            {
                status = ApprovalStatus.Get(targetObject.approvalReqId);
            }
            if (status == null)
            {
                Log.Info("Unable to load respective approval status info: " + query.ToJsonString());
                return false;
            }

            // The original row is passed together with the new response and comment taken from the
            // copy.
            status.AddResponse(targetObject, objectToUpdate.response, objectToUpdate.approverComment);
            return true;

        }

        /// <summary>
        /// Respond given approval using timer.
        /// </summary>
        /// <param name="approvalDetails"></param>
        public static object ExecuteByTimer(Dictionary<string, object> approvalDetails)
        {
            // Round-tripping through JSON turns the loose timer dictionary into a typed config;
            // keys must match ApprovalTimerConfig property names.
            string jsonApprovalDetails = JsonConvert.SerializeObject(approvalDetails);
            ApprovalTimerConfig approvalTimerConfig = JsonConvert.DeserializeObject<ApprovalTimerConfig>(jsonApprovalDetails);

            // Takes the same per-request lock as Execute, so a timeout and a manual response never
            // interleave.
            using (SyncLocks.Lock(approvalTimerConfig.approvalReqId.ToString()))
            {
                //Initialize an ApprovalStatus instance
                ApprovalStatus status;
                using (DelegationContext.App)
                {
                    status = ApprovalStatus.Get(approvalTimerConfig.approvalReqId);
                }

                if (status == null)
                {
                    Log.Info("Unable to load respective approval status info: " + approvalTimerConfig.approvalReqId.ToString());
                    return false;
                }
                
                // The timeout acts on a whole stage, with the configured response standing in for
                // an approver.
                status.AddTimerResponse(approvalTimerConfig.approvalStageId, approvalTimerConfig.response);
            }
            return true;
        }

    }
}

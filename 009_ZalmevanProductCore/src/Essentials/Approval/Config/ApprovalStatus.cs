/*
 * Tracks one multi-stage approval request: a set of per-stage lists that share one index per
 * stage, running totals for the whole request, and a log keyed by stage id and then by response
 * id. The config constructor creates the request and AddStage appends stages. AddResponse handles
 * user responses and AddTimerResponse forces a stage outcome. Both decide whether a stage is
 * approved or rejected, save the entity through DBService, and run the callback once isExecuted is
 * set. Approving a stage dismisses its remaining pending requests; in sequential mode it also asks
 * the config for the next stage's requests. Withdraw and the static helpers cancel pending request
 * rows and delete their links.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Essentials.Approval.Logs;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Approval.Config;

public class ApprovalStatus
{
    /// <summary>
    /// Created with Guid.NewGuid in the config constructor; it is the key used to find the request
    /// rows and link rows that belong to this status.
    /// </summary>
    public virtual Guid approvalReqId { get; set; }
    public virtual Guid approvalConfigId { get; set; }
    public virtual DateTime creationTime { get; set; }
    public virtual DateTime updateTime { get; set; }
    //Holds the number of stages in the workflow
    public virtual int noOfStages { get; set; }
    //Holds the number of stages that are overall approved
    public virtual int stagesCompleted { get; set; }

    /// <summary>
    /// Counts stages that have at least one approval but have not reached their requirement. It
    /// goes up when a stage's approval count moves from 0 to 1, and down when the count falls back
    /// to 0 or the stage completes.
    /// </summary>
    public virtual int stagesPartial { get; set; }
    //It'll hold guids of all the stages in the workflow in the order of stages
    public virtual List<Guid> stages { get; set; }
    //Holds the requirement for each stage.
    public virtual List<int> requirementStatusOfStages { get; set; }
    //Holds the completion status for each stage.
    public virtual List<int> completionStatusOfStages { get; set; }
    //Holds the number of approvers who have responded to the approval request.
    public virtual List<int> responsedApproversOfStages { get; set; }
    //Holds the positive response count of the approval request.
    public virtual List<int> approvalStatusOfStages { get; set; }

    /// <summary>
    /// Number of approvers assigned to each stage. A rejection uses it to work out how many
    /// approvals are still possible.
    /// </summary>
    public virtual List<int> totalApproversOfStages { get; set; }
    /// <summary>
    /// Each stage's percentage of required approvals. completionPercentage holds the sum of these
    /// values, each divided by noOfStages with integer division.
    /// </summary>
    public virtual List<int> completionPercentOfStages { get; set; }

    public virtual string callbackHook { get; set; }
    public virtual string callbackData { get; set; }


    // for Approval engine use
    //flag to check if the callback is executed
    public virtual bool isExecuted { get; set; }
    //Holds the current status of the approval.
    public virtual int completionStatus { get; set; }
    //Holds the completion percentage of the approval.
    public virtual int completionPercentage { get; set; }
    //Holds the number of approvals required for all the stages.
    public virtual int noOfApprovalsRequired { get; set; }
    //Holds the number of responses counted so far.
    public virtual int totalApprovals { get; set; }

    // From Approval config
    public virtual string notificationMessage { get; set; }
    public virtual string notificationData { get; set; }
    public virtual string notificationTemplate { get; set; }

    //Holds the name of the approval initiator
    public virtual string requesterName { get; set; }
    public virtual string requesterEmail { get; set; }

    // Approval Request Info attributes
    // Title of the Approval Request
    public virtual string requestTitle { get; set; }

    public virtual long requesterId { get; set; }
    public virtual Guid requesterGuid { get; set; }
    public virtual int requesterObjectType { get; set; }
    public virtual int requesterDataSourceType { get; set; }
    public virtual int requesterDataSourceTypeId { get; set; }

    //Reference object for the ApprovalConfig to which it is linked to
    public virtual ApprovalConfig approvalConfig { get; set; }

    /// <summary>
    /// Outer key is the stage id and inner key is approvalResponseId. AddResponse reads both keys
    /// with the indexer, so the entry must exist before a response arrives.
    /// </summary>
    public virtual Dictionary<Guid, Dictionary<Guid, ApprovalLog>> log { get; set; }


    // Added attributes
    //output params configured while generating approvals
    public virtual Dictionary<string, string> outputParams { get; set; }

    public virtual Dictionary<string, object>? additionalData { get; set; }

    //These fields are just to have a quick reference to the properties

    public virtual int workflowId { get; set; }
    public virtual int approvalUnitId { get; set; }
    public virtual string workflowName { get; set; }

    #region Entity Feilds
    public virtual int serviceId { get; set; }
    public virtual int executionId { get; set; } // Executed by
    public virtual int subTaskId { get; set; } // record created in workflow 
    #endregion
    /// <summary>
    /// Leaves the log and every per-stage list null until they are assigned, so AddStage and
    /// AddResponse need an instance built by the other constructor or filled in afterwards.
    /// </summary>
    public ApprovalStatus()
    {

    }
    /// <summary>
    /// noOfStages starts at 0 and grows only through AddStage. The status starts as Pending, and
    /// serviceId comes from the current microservice context.
    /// </summary>
    public ApprovalStatus(ApprovalConfig approvalConfig)
    {
        approvalReqId = Guid.NewGuid();
        log = new Dictionary<Guid, Dictionary<Guid, ApprovalLog>>();

        stages = new List<Guid>();
        requirementStatusOfStages = new List<int>();
        completionStatusOfStages = new List<int>();
        responsedApproversOfStages = new List<int>();
        approvalStatusOfStages = new List<int>();
        totalApproversOfStages = new List<int>();
        completionPercentOfStages = new List<int>();

        this.approvalConfig = approvalConfig;
        approvalConfigId = approvalConfig.approvalConfigId;
        creationTime = DateTime.UtcNow;
        // Copies creationTime instead of reading the clock again, so a new request has identical
        // creation and update times.
        updateTime = creationTime;
        completionStatus = (int)CompletionStatus.Pending;
        serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
    }

    /// <summary>
    /// With a null requesterInfo the requester identity fields keep their values, but the title is
    /// still set.
    /// </summary>
    public virtual void UpdateRequesterInfo(ApproverInfo requesterInfo, string title)
    {
        if (requesterInfo != null)
        {
            requesterName = requesterInfo.approverName;
            requesterEmail = requesterInfo.approverEmail;
            requesterId = requesterInfo.userId;
            requesterGuid = requesterInfo.approverGuid;
            requesterObjectType = requesterInfo.approverObjectType;
            requesterDataSourceType = requesterInfo.approverDataSourceType;
            requesterDataSourceTypeId = requesterInfo.approverDataSourceTypeId;
        }

        requestTitle = title;
    }

    /// <summary>
    /// Appends exactly one entry to each of the seven per-stage lists so they stay aligned by
    /// index; the response, approval and percent counters start at 0. Requirements add up across
    /// stages: stages needing 2 and 1 approvals give noOfApprovalsRequired 3.
    /// </summary>
    public virtual void AddStage(Guid approvalStageId, int noOfApprovalsRequired, int totalApprovers, int completionStatusOfStage)
    {
        stages.Add(approvalStageId);
        requirementStatusOfStages.Add(noOfApprovalsRequired);
        totalApproversOfStages.Add(totalApprovers);
        completionStatusOfStages.Add(completionStatusOfStage);
        responsedApproversOfStages.Add(0);
        approvalStatusOfStages.Add(0);
        completionPercentOfStages.Add(0);
        noOfStages++;
        this.noOfApprovalsRequired += noOfApprovalsRequired;
    }

    public virtual void ComputeProgress()
    {
        var i = 0;
        while (i < stages.Count)
        {
            i++;
        }
    }

    public virtual void AddResponse(ApprovalRequestsInfo approvalRequestsInfo, int response, string comment)
    {
        Guid approvalStageId = approvalRequestsInfo.approvalStageId;
        Guid approvalResponseId = approvalRequestsInfo.approvalResponseId;
        // IndexOf returns -1 for a stage id that is not in the list.
        var stageIndex = stages.IndexOf(approvalStageId);

        // Approval Log for stage (Aggregate Object)
        ApprovalLog logStage = log[approvalStageId][approvalResponseId];

        // additionalData is replaced even when one of the branches below ignores the response.
        additionalData = approvalRequestsInfo.additionalData;
        if (isExecuted)
        {
            Log.Info("Already Executed");
        }
        else if (approvalRequestsInfo.autoCompletionStatus != 0)
        {
            Log.Info("The request is either dismissed or withdrawn");
        }
        else
        {

            // True when a user who already approved approves again. It stops the stage from being
            // counted as newly completed a second time. Trace with requirement 1: the first
            // approval moves the count 0→1 and approves the stage. A repeat approval undoes it to
            // 0 and redoes it to 1, and this flag skips ApprovalApproved.
            bool isRepeatedApproval = (logStage.noOfResponses != 0) && (logStage.response == response) && (response != 0);
            // user has not responded yet.
            if (logStage.noOfResponses == 0)
            {
                // Only a user's first response raises the responded count; later changes of mind
                // do not.
                responsedApproversOfStages[stageIndex]++;
            }
            // user has updated the response
            else if (logStage.response != 0)
            {
                // The earlier response was an approval, so its counts are undone before the new
                // response is applied. An earlier rejection (0) left no approval count to undo.
                approvalStatusOfStages[stageIndex]--;
                totalApprovals--;
                if (approvalStatusOfStages[stageIndex] == 0)
                {
                    stagesPartial--;
                }
            }
            logStage.Update(response, comment);

            //response = 1 -> Approval Approved
            if (response != 0)
            {
                approvalStatusOfStages[stageIndex]++;
                totalApprovals++;
                if (approvalStatusOfStages[stageIndex] == 1)
                {
                    stagesPartial++;
                }
                //the following statements update the progress of the approval request before and after user response

                completionPercentage -= completionPercentOfStages[stageIndex] / noOfStages;
                completionPercentOfStages[stageIndex] = (int)((double)approvalStatusOfStages[stageIndex] / requirementStatusOfStages[stageIndex] * 100);
                completionPercentage += completionPercentOfStages[stageIndex] / noOfStages;
                // Fires only when the approval count exactly reaches the stage's requirement.
                if (approvalStatusOfStages[stageIndex] == requirementStatusOfStages[stageIndex] && !isRepeatedApproval)
                {
                    stagesPartial--;
                    ApprovalApproved(approvalStageId, stageIndex);
                }
            }
            // response = 0 -> Approval Rejected
            else
            {
                // r is the number of approvers who have not responded yet. Adding the approvals
                // already given gives the most approvals the stage can still reach. Example with 4
                // approvers, requirement 3, 2 responses and 1 approval: r=2, the maximum is 3, so
                // the stage stays open. If a third approver rejects, the maximum becomes 2, which
                // is below 3, so the stage is rejected.
                var r = (totalApproversOfStages[stageIndex] - responsedApproversOfStages[stageIndex]);
                var requireReponseCount = r + approvalStatusOfStages[stageIndex];
                totalApprovals++;
                // All the approvers should not be rejected. And atleast one approver should approve
                if (requireReponseCount < requirementStatusOfStages[stageIndex] || responsedApproversOfStages[stageIndex] == totalApproversOfStages[stageIndex])
                {
                    ApprovalRejected(approvalStageId, stageIndex);
                }
                else
                {
                    // The stage is not failed and can still reach its requirement.
                    completionStatusOfStages[stageIndex] = 1;
                }
            }

            // Compares the required approvals with the approvals given, so a stage counts as
            // completed here once enough users have approved.
            bool isStageCompleted = (requirementStatusOfStages[stageIndex] == approvalStatusOfStages[stageIndex]);
            // Both operands are plain bools, so the non-short-circuit & gives the same result as
            // &&.
            if ((response == (int)ResponseType.APPROVE) & isStageCompleted) // Response = Approved 
            {
                updateSuccessStatusofStage(stageIndex);
            }
            // Incremented only after the checks above, so those checks see the count from before
            // this response.
            logStage.noOfResponses++;
            // Saving the approval log of each user
            ApprovalLogDetail logData = new ApprovalLogDetail(this, approvalStageId, logStage);
            // Each response adds its own detail row, while the aggregate log entry is updated in
            // place.
            DBService.Insert(logData);

            // Approval Request is updated with the response
            approvalRequestsInfo.UpdateResponse(response, comment);
            // Other links are dismissed
            DBService.DeleteDatabaseItems<ApprovalLinks>(Restrictions.And(
                    Restrictions.Eq("approvalReqId", approvalRequestsInfo.approvalReqId),
                    Restrictions.Eq("approvalResponseId", approvalRequestsInfo.approvalResponseId)));

            ManagementTaskContext.GetCurrentContext().setOutputValues(approvalRequestsInfo, outputParams);
            updateTime = DateTime.UtcNow;
            // The entity is saved before the callback runs, so the stored state already shows the
            // outcome.
            DBService.Update(this);
            // isExecuted may have just been set by ApprovalApproved on the last stage or by
            // ApprovalRejected. Later calls stop at the isExecuted check above, so the callback
            // runs once.
            if (isExecuted)
            {
                ApprovalEngine.Callback(this, callbackHook, callbackData, response);
            }
        }

    }

    /// <summary>
    /// Forces a stage outcome without a user: a nonzero response approves the stage at 100%, and
    /// zero rejects it. No log detail is written, and the responded and approval counts stay
    /// unchanged.
    /// </summary>
    public virtual void AddTimerResponse(Guid approvalStageId, int response)
    {
        var stageIndex = stages.IndexOf(approvalStageId);

        // A timer response is ignored once the request has been executed.
        if (isExecuted)
        {
            Log.Info("Already Executed");
            return;
        }
        // response = 1 -> Approval Approved
        if (response != 0) // Response = Approved 
        {
            // Check if stage is NOT just started
            if (approvalStatusOfStages[stageIndex] > 0)
            {
                // A stage with some approvals leaves the partial count; a stage with none was
                // never counted there.
                stagesPartial--;
            }
            // Same subtract, recompute, add step as in AddResponse, with the stage fixed at 100.
            completionPercentage -= completionPercentOfStages[stageIndex] / noOfStages;
            completionPercentOfStages[stageIndex] = 100;
            completionPercentage += completionPercentOfStages[stageIndex] / noOfStages;

            ApprovalApproved(approvalStageId, stageIndex);
            updateSuccessStatusofStage(stageIndex);
        }
        // Request is Timeout / Rejected
        else
        {
            ApprovalRejected(approvalStageId, stageIndex);
        }
        updateTime = DateTime.UtcNow;
        DBService.Update(this);
        if (isExecuted)
        {
            ApprovalEngine.Callback(this, callbackHook, callbackData, response);
        }
    }

    /// <summary>
    /// Dismisses the stage's remaining pending requests and marks its in-progress log entries as
    /// withdrawn. When the last stage completes, the request is executed as Succeeded at 100%. This
    /// also makes up for integer shares such as 3×33=99. In sequential mode, requests are generated
    /// from the config entry after stageIndex.
    /// </summary>
    public virtual void ApprovalApproved(Guid approvalStageId, int stageIndex)
    {
        stagesCompleted++;
        DismissPendingRequests(approvalReqId, approvalStageId, CompletionStatus.Dismissed);
        UpdateWithdrawalStatus(log[approvalStageId]);

        if (noOfStages == stagesCompleted)
        {
            Log.Info("Approval is completed");
            isExecuted = true;
            completionStatus = (int)CompletionStatus.Succeeded;
            completionPercentage = 100;
        }
        else if (!approvalConfig.isParallelStage)
        {
            Log.Info("Current approval Stage is completed.");
            var nextStageConfig = approvalConfig.stageConfig[stageIndex + 1];
            approvalConfig.GenerateApprovalRequestForStage(this, nextStageConfig);
        }

    }

    /// <summary>
    /// The bound check keeps the last stage from indexing past the list. In parallel mode the next
    /// stage's status is left unchanged.
    /// </summary>
    public virtual void updateSuccessStatusofStage(int stageIndex)
    {
        completionStatusOfStages[stageIndex] = (int)CompletionStatus.Succeeded;
        if (stageIndex + 1 < stages.Count && !approvalConfig.isParallelStage)
        {
            completionStatusOfStages[stageIndex + 1] = (int)CompletionStatus.Pending;
        }
    }

    /// <summary>
    /// Any rejected stage ends the whole request: it is marked executed at 100% and the final
    /// status is Failed.
    /// </summary>
    public virtual void ApprovalRejected(Guid approvalStageId, int stageIndex)
    {
        Log.Info("Approval is failed");
        isExecuted = true;
        completionPercentage = 100;
        completionStatusOfStages[stageIndex] = (int)CompletionStatus.Failed;
        //Expected to abandon the approval if any single stage is failed in AnyoneApprove.
        //For AllApprove all the stages should complete.
        //If any single approval fails abandon the approval.
        if (approvalConfig.isParallelStage)
        {
            // Set to Dismissed first because DismissAllPendingRequests writes the current
            // completionStatus into autoCompletionStatus. The line after the branch then replaces
            // it with Failed.
            completionStatus = (int)CompletionStatus.Dismissed;
            DismissAllPendingRequests();
            foreach (var item in log)
            {
                UpdateWithdrawalStatus(item.Value);
                // Stages still pending become Withdrawn, and every stage is shown at 100%.
                if (completionStatusOfStages[stages.IndexOf(item.Key)] == (int)CompletionStatus.Pending)
                {
                    completionStatusOfStages[stages.IndexOf(item.Key)] = (int)CompletionStatus.Withdrawn;
                }
                completionPercentOfStages[stages.IndexOf(item.Key)] = 100;
            }
        }
        else
        {
            // In sequential mode only the rejected stage's pending requests are dismissed.
            DismissPendingRequests(approvalReqId, approvalStageId, CompletionStatus.Dismissed);
            UpdateWithdrawalStatus(log[approvalStageId]);
            completionPercentOfStages[stageIndex] = 100;
        }
        completionStatus = (int)CompletionStatus.Failed;
    }

    /// <summary>
    /// Changes only in-memory entries still in progress, stamping them with the current UTC time.
    /// Returns true once the loop ends.
    /// </summary>
    public virtual bool UpdateWithdrawalStatus(Dictionary<Guid, ApprovalLog> logStageDetails)
    {
        foreach (var log in logStageDetails.Values)
        {
            if (log.response == (int)ResponseType.APPROVAL_IN_PROGRESS)
            {
                log.approvalTime = DateTime.UtcNow;
                log.response = (int)ResponseType.APPROVAL_WITHDRAWAL;
            }
        }
        return true;
    }

    /// <summary>
    /// Allowed only for the requester or a super admin, and only while the request is not executed
    /// and still Pending. Every other path, including a logged exception, returns false.
    /// </summary>
    public virtual bool Withdraw()
    {
        try
        {
            Account user = DelegationContext.GetCurrentContext().user;
            if (!user.isSuperAdmin && requesterId != user.id)
            {
                Log.Info("User access check failed");
                return false;
            }
            if (!isExecuted)
            {
                if (completionStatus != (int)CompletionStatus.Pending)
                {
                    Log.Error($"The approval request {approvalReqId} is not in pending state. So can't withdraw");
                }
                else
                {
                    // Set before DismissAllPendingRequests, which writes this Withdrawn value into
                    // autoCompletionStatus on the pending rows.
                    completionStatus = (int)CompletionStatus.Withdrawn;
                    foreach (var logStageDetails in log.Values)
                    {
                        UpdateWithdrawalStatus(logStageDetails);
                    }
                    DBService.Update(this);
                    // Update AbandonRequests
                    DismissAllPendingRequests();
                    return true;
                }
            }
            else
            {
                Log.Error($"The approval request {approvalReqId} is already executed. So can't withdraw");
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
        return false;
    }

    /// <summary>
    /// Guid.Empty turns off the stage filter, so pending rows of every stage are updated.
    /// </summary>
    private bool DismissAllPendingRequests()
    {
        return DismissPendingRequests(approvalReqId, Guid.Empty, (CompletionStatus)completionStatus);
    }

    /// <summary>
    /// Bulk-updates the request's Pending rows, for one stage when approvalStageId is not
    /// Guid.Empty. Each row gets the given status in autoCompletionStatus, a withdrawal response
    /// and the current UTC time, and then the matching links are deleted. Returns false after
    /// logging any exception.
    /// </summary>
    public static bool DismissPendingRequests(Guid approvalReqId, Guid approvalStageId, CompletionStatus completionStatus)
    {
        try
        {
            using (var session = DBService.GetSession())
            {
                var criteria = session.CreateCriteria<ApprovalRequestsInfo>();
                criteria.Add(Restrictions.Eq("approvalReqId", approvalReqId));
                if (approvalStageId != Guid.Empty)
                    criteria.Add(Restrictions.Eq("approvalStageId", approvalStageId));
                criteria.Add(Restrictions.Eq("completionStatus", (int)CompletionStatus.Pending));

                // Column names come from converting the camelCase property names to underscore
                // form. The time is written as a quoted UTC value with milliseconds.
                string query = StringUtil.CamelCaseToUnderscroreCase("autoCompletionStatus") + " = " + (int)completionStatus
                    + ", " + StringUtil.CamelCaseToUnderscroreCase("response") + " = " + (int)ResponseType.APPROVAL_WITHDRAWAL
                    + ", " + StringUtil.CamelCaseToUnderscroreCase("approvalTime") + " = " + $"'{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}'";

                int result = criteria.Update(query);
                Log.Info($"Response: {result}");
            }

            //Delete Approval links / Expire all emails
            DBService.DeleteDatabaseItems<ApprovalLinks>(Restrictions.And(
                        Restrictions.Eq("approvalReqId", approvalReqId),
                        Restrictions.Eq("approvalStageId", approvalStageId)));
            return true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            return false;
        }
    }
    public static ApprovalStatus Get(Guid approvalReqId)
    {
        return DBService.FetchDatabaseFirstItem<ApprovalStatus>(Restrictions.Eq("approvalReqId", approvalReqId));
    }
    /// <summary>
    /// Super admins can load any request. Other users can load it only if a request row links them
    /// by userId; the load then runs inside the DelegationContext.App scope. In every other case
    /// the method returns null.
    /// </summary>
    public static ApprovalStatus? GetUsingUserId(Guid approvalReqId)
    {
        Account user = DelegationContext.GetCurrentContext().user;
        if (user.isSuperAdmin)
        {
            return Get(approvalReqId);
        }
        else
        {
            ApprovalRequestsInfo? item = DBService.FetchDatabaseFirstItem<ApprovalRequestsInfo>(Restrictions.And(
                Restrictions.Eq("approvalReqId", approvalReqId),
                Restrictions.Eq("userId", user.id)));

            if (item != null)
            {
                using (DelegationContext.App)
                {
                    return Get(approvalReqId);
                }
            }
        }
        return null;
    }
}

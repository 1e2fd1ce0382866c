/*
 * Holds one approver's copy of an approval request: stage, deadline, priority, approver and
 * requester details, notification text, and the approver's response. ApprovalConfig creates one
 * per approver per stage with the constructor. It then fills in requester data, the allowed
 * options and the notification text through the Update methods before bulk-inserting.
 * UpdateResponse later records the approver's decision and saves the row. Identity is the triple
 * of request, stage and response ids.
 */
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;


namespace Zalmevan.ProductCore.Essentials.Approval.Config
{
    public class ApprovalRequestsInfo
    {
        #region APPROVAL REQUEST AND APPROVER INFORMATION
        public virtual Guid approvalReqId { get; set; }
        public virtual Guid approvalStageId { get; set; }
        public virtual Guid approvalResponseId { get; set; }
        public virtual DateTime creationTime { get; set; }
        /// <summary>
        /// Stays at default(DateTime) when the stage has no deadline or an unrecognised unit. The
        /// approval card shows "Never" in that case.
        /// </summary>
        public virtual DateTime dueTime { get; set; }
        public virtual int priority { get; set; }
        public virtual string requestCategory { get; set; }
        /// <summary>
        /// Keys are the response codes that UpdateResponse accepts.
        /// </summary>
        public virtual Dictionary<int, string> approvalOptions { get; set; }
        public virtual long userId { get; set; }

        // Generic properties
        public virtual Guid approverGuid { get; set; }
        public virtual int approverObjectType { get; set; }
        public virtual int approverDataSourceType { get; set; }
        public virtual int approverDataSourceTypeId { get; set; }

        // Approver information
        public virtual string approverName { get; set; }
        public virtual string approverEmail { get; set; }
        public virtual string approverComment { get; set; }
        public virtual DateTime approvalTime { get; set; }
        public virtual int response { get; set; }
        public virtual int completionStatus { get; set; }
        public virtual int autoCompletionStatus { get; set; }

        // notification information
        public virtual string notificationMessage { get; set; }
        public virtual string notificationData { get; set; }
        public virtual string notificationTemplate { get; set; }
        public virtual string linkToDetail { get; set; }
        
        // Requester Information
        public virtual string requesterName { get; set; }
        public virtual string requesterEmail { get; set; }
        public virtual string requestTitle { get; set; }
        public virtual long requesterId { get; set; }
        
        // Generic properties
        public virtual Guid requesterGuid { get; set; }
        public virtual int requesterObjectType { get; set; }
        public virtual int requesterDataSourceType { get; set; }
        public virtual int requesterDataSourceTypeId { get; set; }
        public virtual int workflowId { get; set; }
        public virtual int approvalUnitId { get; set; }
        public virtual string workflowName { get; set; }
        public virtual int serviceId { get; set; }
        public virtual Guid approvalLinkId { get; set; }
        public virtual Dictionary<string, object> additionalData { get; set; }
        
        #endregion

        public ApprovalRequestsInfo()
        {
        }

        /// <summary>
        /// Two instances are equal when request, stage and response ids all match; the other fields
        /// are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is ApprovalRequestsInfo)) return false;
            ApprovalRequestsInfo api = (ApprovalRequestsInfo)obj;
            if (api.approvalReqId == this.approvalReqId && api.approvalStageId == this.approvalStageId && api.approvalResponseId == this.approvalResponseId) return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same three ids that Equals compares, joined with "|", so equal objects
            // always produce equal hash codes.
            return (this.approvalReqId.ToString() + "|" + this.approvalStageId.ToString() + "|" + this.approvalResponseId.ToString()).GetHashCode();
        }

        /// <summary>
        /// Every call generates a fresh approvalResponseId, so each approver entry is distinct
        /// under Equals even within the same request and stage.
        /// </summary>
        public ApprovalRequestsInfo(Guid approvalReqId, ApprovalStageConfig approvalStageConfig, ApproverInfo approverInfo,int serviceId)
        {
            this.approvalReqId = approvalReqId;
            this.approvalStageId = approvalStageConfig.approvalStageId;
            this.serviceId = serviceId;//Requesters Service ID
            this.approvalResponseId = Guid.NewGuid();
            this.creationTime = DateTime.UtcNow;
            this.userId = approverInfo.userId;
            this.approverGuid = approverInfo.approverGuid;
            this.approverObjectType = approverInfo.approverObjectType;
            this.approverDataSourceType = approverInfo.approverDataSourceType;
            this.approverDataSourceTypeId = approverInfo.approverDataSourceTypeId;
            this.approverName = approverInfo.approverName;
            this.approverEmail = approverInfo.approverEmail;
            completionStatus = ApprovalRequestStatusCode.Pending;
            autoCompletionStatus = ApprovalAutoCompletionStatus.Pending;
            this.response = ApprovalStatusCode.NotResponded;
            // dueTime is computed from the UTC creation time. For example, a unit of Hours with a
            // deadline of 4 gives a dueTime four hours from now. A unit of -1 skips this block.
            if (approvalStageConfig.deadlineUnit != -1)
            {
                if (approvalStageConfig.deadlineUnit == (int) ApprovalDurationUnit.Day)
                    dueTime = DateTime.UtcNow.AddDays(approvalStageConfig.deadline);
                else if (approvalStageConfig.deadlineUnit == (int) ApprovalDurationUnit.Hours)
                    dueTime = DateTime.UtcNow.AddHours(approvalStageConfig.deadline);
                else if (approvalStageConfig.deadlineUnit == (int) ApprovalDurationUnit.Minutes)
                    dueTime = DateTime.UtcNow.AddMinutes(approvalStageConfig.deadline);
            }
            // Priority is taken from the stage, not from the config, and it selects the label and
            // colours on the approval card.
            this.priority = approvalStageConfig.priority;
        }

        public virtual void UpdateApprovalConfig(ApprovalConfig approvalConfig)
        {
            // Assigns the config's dictionary object itself, so the request and the config share
            // one options dictionary.
            this.approvalOptions = approvalConfig.approvalOptions;
        }

        /// <summary>
        /// Copies requester and workflow fields from the status. The caller supplies the title,
        /// which ApprovalConfig builds as the request title plus the stage name.
        /// </summary>
        public virtual void UpdateRequesterInfo(ApprovalStatus approvalStatus, string title)
        {
            this.requesterName = approvalStatus.requesterName;
            this.requesterEmail = approvalStatus.requesterEmail;
            this.requesterId = approvalStatus.requesterId;
            this.requesterGuid = approvalStatus.requesterGuid;
            this.requesterObjectType = approvalStatus.requesterObjectType;
            this.requesterDataSourceType = approvalStatus.requesterDataSourceType;
            this.requesterDataSourceTypeId = approvalStatus.requesterDataSourceTypeId;
            this.workflowId = approvalStatus.workflowId;
            this.approvalUnitId = approvalStatus.approvalUnitId;
            this.workflowName = approvalStatus.workflowName;
            this.requestTitle = title;
        }

        public virtual void UpdateNotificationInfo(string notificationMessage, string notificationData, string notificationTemplate)
        {
            this.notificationMessage = notificationMessage;
            this.notificationData = notificationData;
            this.notificationTemplate = notificationTemplate;
        }
        public virtual void CreateLink()
        {
            ApprovalLinks approvalLinks=new ApprovalLinks();
        }

        /// <summary>
        /// Records a response only when its code is a key in approvalOptions. Rejected becomes
        /// completion status Rejected, and every other accepted code becomes Approved. For example,
        /// with the default options a response of 1 is stored as Approved and 5 changes nothing.
        /// </summary>
        public virtual void UpdateResponse(int response, string comment)
        {
            if (this.approvalOptions.ContainsKey(response))
            {
                this.response = response;
                this.completionStatus = response == ApprovalStatusCode.Rejected ? ApprovalRequestStatusCode.Rejected : ApprovalRequestStatusCode.Approved;
                this.approverComment = comment;
                this.approvalTime = DateTime.UtcNow;

            }
            // The row is written on every call, including when the response was not accepted and
            // no field changed.
            DBService.Update(this, true);
        }
    }
}

/*
 * ApprovalLog records one approver's notification and answer. It copies the approver fields of an
 * ApproverInfo and stamps sentTime when created, and Update later fills in approvalTime, response
 * and comment. ApprovalLogDetail adds the request and stage Guids so that an entry can be stored
 * per request, stage and response id. ApprovalLogDetailMap maps it through NHibernate with those
 * three as a composite key, and Equals and GetHashCode use the same three fields.
 */
using Zalmevan.ProductCore.Essentials.Approval.Config;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Approval.Logs
{
    public class ApprovalLog : ApproverInfo
    {
        public virtual DateTime sentTime { get; set; }
        public virtual DateTime approvalTime { get; set; }
        public virtual int response { get; set; }
        public virtual int noOfResponses { get; set; }
        public virtual string? comment { get; set; }
        public virtual bool notificationSuccess { get; set; } 

        /// <summary>
        /// Copies only the approver identity fields. response starts at -1, and only Update changes
        /// it.
        /// </summary>
        public ApprovalLog(ApproverInfo approverInfo, bool notificationSuccess)
        {
            this.notificationSuccess = notificationSuccess;
            this.approvalResponseId = approverInfo.approvalResponseId;
            this.userId = approverInfo.userId;
            this.approverGuid = approverInfo.approverGuid;    
            this.approverObjectType = approverInfo.approverObjectType;
            this.approverDataSourceType = approverInfo.approverDataSourceType;
            this.approverDataSourceTypeId = approverInfo.approverDataSourceTypeId;
            this.approverName = approverInfo.approverName;
            this.approverEmail = approverInfo.approverEmail;
            this.response = -1;
            sentTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Also stamps sentTime, so every instance has one even when it is built without an
        /// ApproverInfo.
        /// </summary>
        public ApprovalLog()
        {
            sentTime = DateTime.UtcNow;
        }

        /// <summary>
        /// approvalTime is taken when the answer is recorded. A second call overwrites the
        /// response, the comment and the time.
        /// </summary>
        public virtual void Update(int response, string comment)
        {
            approvalTime = DateTime.UtcNow;
            this.response = response;
            this.comment = comment;
        }

    }

    public class ApprovalLogDetail : ApprovalLog
    {
        public virtual Guid approvalReqId { get; set; }
        public virtual Guid approvalStageId { get; set; }
        public ApprovalLogDetail() { }// Empty constructor required for dynamic creation of instance.

        /// <summary>
        /// The implicit base() call runs the parameterless ApprovalLog constructor, so sentTime
        /// becomes the time of this copy, not the source's. notificationSuccess is not copied.
        /// </summary>
        public ApprovalLogDetail(ApprovalStatus approvalStatus, Guid approvalStageId, ApprovalLog approvalLog)
        {
            this.approvalResponseId = approvalLog.approvalResponseId;
            this.userId = approvalLog.userId;
            this.approverGuid = approvalLog.approverGuid;
            this.approverObjectType = approvalLog.approverObjectType;
            this.approverDataSourceType = approvalLog.approverDataSourceType;
            this.approverDataSourceTypeId = approvalLog.approverDataSourceTypeId;
            this.approverName = approvalLog.approverName;
            this.approverEmail = approvalLog.approverEmail;
            this.approvalReqId = approvalStatus.approvalReqId;
            this.approvalStageId = approvalStageId;
            this.approvalTime = approvalLog.approvalTime;
            this.response = approvalLog.response;
            this.comment = approvalLog.comment;
            this.noOfResponses = approvalLog.noOfResponses;
        }

        /// <summary>
        /// Equality looks only at the composite key. Two details with the same request, stage and
        /// response id are equal even if their response or comment differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            ApprovalLogDetail? approvalLogDetailTemp = obj as ApprovalLogDetail;
            if (approvalLogDetailTemp == null)
                return false;
            if (approvalLogDetailTemp.approvalReqId == approvalReqId && approvalLogDetailTemp.approvalStageId == approvalStageId && approvalLogDetailTemp.approvalResponseId == approvalResponseId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// The hash is built from the same three key fields, joined with '|', so objects that are
        /// equal under Equals hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (approvalReqId.ToString() + '|' + approvalStageId.ToString() + '|' + approvalResponseId.ToString()).GetHashCode();
        }
    }

    public class ApprovalLogDetailMap : ClassMapping<ApprovalLogDetail>
    {
        public ApprovalLogDetailMap()
        {
            // The three key properties must together be unique per row, which matches Equals
            // above.
            ComposedId(map =>
            {
                map.Property(x => x.approvalReqId);
                map.Property(x => x.approvalStageId);
                map.Property(x => x.approvalResponseId);
            });
            // Only the properties listed here are mapped. sentTime and notificationSuccess are
            // absent, so they are not stored.
            Property(x => x.userId);
            Property(x => x.approverGuid);
            Property(x => x.approverObjectType);
            Property(x => x.approverDataSourceType);
            Property(x => x.approverDataSourceTypeId);
            Property(x => x.approverName);
            Property(x => x.approverEmail);
            Property(x => x.approvalTime);
            Property(x => x.response);
            Property(x => x.noOfResponses);
            Property(x => x.comment);
        }
    }
}

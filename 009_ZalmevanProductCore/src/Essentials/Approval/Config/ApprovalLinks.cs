/*
 * Persists one emailed approval link per approver request and builds the URLs placed in approval
 * mails. The link id is the token in those URLs, and Get resolves it back to the request, stage,
 * response id and user.
 */
using System;

using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Approval.Config
{
    public class ApprovalLinks
    {
        #region LINK PROPERTIES
        
        public virtual Guid linkId { get; set; }
        public virtual Guid approvalReqId { get; set; }
        public virtual Guid approvalStageId { get; set; }
        public virtual Guid approvalResponseId { get; set; }
        public virtual DateTime creationTime { get; set; }
        public virtual long userId { get; set; }
        #endregion
        /// <summary>
        /// Parameterless constructor used by NHibernate when it loads rows.
        /// </summary>
        public ApprovalLinks()
        {
        }

        public ApprovalLinks(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId, long userId)
        {
            // A new Guid per link means each approver's mail carries its own token.
            linkId = Guid.NewGuid();
            this.approvalReqId = approvalReqId;
            this.approvalStageId = approvalStageId;
            this.approvalResponseId = approvalResponseId;
            this.creationTime = DateTime.UtcNow;
            this.userId = userId;
        }

        public virtual string GetLink(int approvalStatus)
        {
            // The link id and status appear both in the query string sent to Login/Approval and
            // again after the # for the client-side route.
            return $"{ProductInfo.GetConfiguredEndpoint()}Login/Approval?approvalLinkId={linkId}&approvalResponse={approvalStatus}#/?approvalLinkId={linkId}&approvalResponse={approvalStatus}";
        }
        public virtual string GetPendingApprovalPageLink(Guid approvalReqId)
        {
            // The approval request id is passed as filterValue, so the pending-approvals page
            // opens filtered to this request.
            return $"{ProductInfo.GetConfiguredEndpoint()}#/approvals/pending-approvals?filterId=&filterValue={approvalReqId}";
        }
        public static ApprovalLinks Get(Guid linkId)
        {
            return DBService.FetchDatabaseFirstItem<ApprovalLinks>(Restrictions.Eq("linkId", linkId), null);
        }
    }

    public class ApprovalLinksMap : ClassMapping<ApprovalLinks>
    {
        public ApprovalLinksMap()
        {
            Id(x => x.linkId);
            Property(x => x.approvalReqId);
            Property(x => x.approvalStageId);
            Property(x => x.approvalResponseId);
            Property(x => x.creationTime);
            Property(x => x.userId);
        }
    }
}

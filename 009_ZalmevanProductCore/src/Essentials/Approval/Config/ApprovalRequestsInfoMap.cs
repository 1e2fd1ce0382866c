/*
 * Maps the approval request entity to its table with NHibernate's by-code mapping, set up entirely
 * in the constructor. Each row is keyed by the request, stage and response ids together, and two
 * dictionary fields are stored as JSON columns.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Approval.Config;

/// <summary>
/// Provides the entity mapping for ApprovalRequestsInfo.
/// </summary>
public class ApprovalRequestsInfoMap : ClassMapping<ApprovalRequestsInfo>
{
  /// <summary>
  /// Initializes a new instance of the ApprovalRequestsInfoMap class.
  /// </summary>
  public ApprovalRequestsInfoMap()
  {
    // The three ids form the key only together, so one request can have several rows, one for each
    // pair of stage and response ids.
    ComposedId(map =>
    {
      map.Property(x => x.approvalReqId);
      map.Property(x => x.approvalStageId);
      map.Property(x => x.approvalResponseId);
    });

    Property(x => x.creationTime);
    Property(x => x.dueTime);
    Property(x => x.priority);
    Property(x => x.requestCategory);
    Property(x => x.approvalOptions, map =>
    {
      // The dictionary is serialized as JSON into a column declared with the SQL type json, so the
      // database must support that type.
      map.Type<JsonType<Dictionary<int, string>>>();
      map.Column(col => col.SqlType("json"));
    });

    Property(x => x.userId);
    Property(x => x.approverGuid);
    Property(x => x.approverObjectType);
    Property(x => x.approverDataSourceType);
    Property(x => x.approverDataSourceTypeId);
    Property(x => x.approverName);
    Property(x => x.approverEmail);
    // A length of 4001 rather than the default string length lets long comments fit, and the same
    // holds for the other 4001 fields below.
    Property(x => x.approverComment, mapping => { mapping.Length(4001); });
    Property(x => x.approvalTime);
    Property(x => x.response);
    Property(x => x.completionStatus);
    Property(x => x.autoCompletionStatus);
    Property(x => x.notificationMessage, mapping => { mapping.Length(4001); });
    Property(x => x.notificationData, mapping => { mapping.Length(4001); });
    Property(x => x.notificationTemplate);
    Property(x => x.linkToDetail);
    Property(x => x.requesterName);
    Property(x => x.requesterEmail);
    Property(x => x.requestTitle, mapping => { mapping.Length(4001); });
    Property(x => x.requesterId);
    Property(x => x.requesterGuid);
    Property(x => x.requesterObjectType);
    Property(x => x.requesterDataSourceType);
    Property(x => x.requesterDataSourceTypeId);
    Property(x => x.additionalData, map =>
    {
      // Stored as JSON like approvalOptions, but with string keys.
      map.Type<JsonType<Dictionary<string, object>>>();
      map.Column(col => col.SqlType("json"));
    });

    Property(x => x.workflowId);
    Property(x => x.approvalUnitId);
    Property(x => x.workflowName);
    Property(x => x.serviceId);
  }
}

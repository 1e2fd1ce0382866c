/*
 * Maps ApprovalStatus onto its table with NHibernate's by-code ClassMapping, keyed by
 * approvalReqId. Scalar properties use NHibernate's default mapping for their CLR type. The
 * per-stage lists, output parameters, embedded configuration and log are each stored whole as JSON
 * in a json-typed column through JsonType, so they are read and written as single values rather
 * than as child tables.
 */
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using System.Collections.Generic;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Approval.Logs;

namespace Zalmevan.ProductCore.Essentials.Approval.Config
{
    public class ApprovalStatusMap : ClassMapping<ApprovalStatus>
    {
        public ApprovalStatusMap()
        {
            // approvalReqId is the identifier. No generator is named here, so NHibernate's default
            // generator choice applies.
            Id(x => x.approvalReqId);
            Property(x => x.approvalConfigId);
            Property(x => x.creationTime);
            Property(x => x.updateTime);

            Property(x => x.stagesCompleted);
            Property(x => x.stagesPartial);
            // The stage Guid list goes into one json column. Changing an element means the whole
            // array is serialized and written back.
            Property(x => x.stages, map => { map.Type<JsonType<List<Guid>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.noOfStages);
            // Each per-stage integer list (requirement, completion, responses, percent, approval,
            // total approvers) is its own JSON array column. Nothing in this mapping ties their
            // lengths to noOfStages or to one another.
            Property(x => x.requirementStatusOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.completionStatusOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.responsedApproversOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.completionPercentOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.approvalStatusOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });
            Property(x => x.totalApproversOfStages, map => { map.Type<JsonType<List<int>>>(); map.Column(col => col.SqlType("json")); });

            Property(x => x.callbackHook);
            // The declared length of 4001 applies to callbackData, notificationMessage and
            // notificationData. It sets the length NHibernate uses for these string columns.
            Property(x => x.callbackData, mapping => mapping.Length(4001));
            Property(x => x.isExecuted);
            Property(x => x.completionStatus);
            Property(x => x.completionPercentage);
            Property(x => x.noOfApprovalsRequired);
            Property(x => x.totalApprovals);
            Property(x => x.notificationMessage, mapping => mapping.Length(4001));
            Property(x => x.notificationData, mapping => mapping.Length(4001));
            Property(x => x.notificationTemplate);

            Property(x => x.requesterName);
            Property(x => x.requesterEmail);
            Property(x => x.requestTitle);
            Property(x => x.requesterId);
            Property(x => x.requesterGuid);
            Property(x => x.requesterObjectType);
            Property(x => x.requesterDataSourceType);
            Property(x => x.requesterDataSourceTypeId);
            Property(x => x.outputParams, map => { map.Type<JsonType<Dictionary<string, string>>>(); map.Column(col => col.SqlType("json")); });
            // A full ApprovalConfig object is serialized into this column alongside
            // approvalConfigId, so the status row carries its own copy of the configuration.
            Property(x => x.approvalConfig, map => { map.Type<JsonType<ApprovalConfig>>(); map.Column(col => col.SqlType("json")); });
            // The log is a two-level dictionary keyed by Guid and then by Guid, with ApprovalLog
            // values, stored as one JSON document.
            Property(x => x.log, map => { map.Type<JsonType<Dictionary<Guid, Dictionary<Guid, ApprovalLog>>>>(); map.Column(col => col.SqlType("json")); });

            // The workflow and execution identifiers use default column mappings named after their
            // properties.
            Property(x => x.workflowId);
            Property(x => x.approvalUnitId);
            Property(x => x.workflowName);
            Property(x => x.serviceId);
            Property(x => x.executionId);
            Property(x => x.subTaskId);

        }
    }
}

/*
 * Describes an aggregated audit record: a Count alongside integer ids for tenant, user, workload,
 * operation, record type and result status, plus period and creation time.
 */
using System;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public interface IAggregatedAuditOperation
    {
         int TenantId { get; set; }
         int ResultStatusId { get; set; }
         int UserId { get; set; }
         int Period { get; set; }
         DateTime CreationTime { get; set; }
         int WorkloadId { get; set; }
         int OperationId { get; set; }
         int RecordType { get; set; }
         int Count { get; set; }
    }
}

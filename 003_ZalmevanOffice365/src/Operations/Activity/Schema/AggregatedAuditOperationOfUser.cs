/*
 * Holds one aggregated audit-operation row tied to a user. The constructor copies the numeric and
 * time fields from an AggregatedAuditOperation, sets Name, and resolves UserGuid through
 * UserIdCache by tenant and name. Equals and GetHashCode use the same eleven fields and leave out
 * Count and groupByColumn, so rows that differ only in those compare equal and share a hash.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;

namespace Zalmevan.Office365.Operations.Activity.Schema;
    
public class AggregatedAuditOperationOfUser : IAggregatedAuditOperation
{
    public virtual int TenantId { get; set; }
    public virtual Guid UserGuid { get; set; }
    public virtual int ResultStatusId { get; set; }
    public virtual int UserId { get; set; }
    public virtual int Period { get; set; }
    public virtual DateTime CreationTime { get; set; }
    public virtual int WorkloadId { get; set; }
    public virtual int CategoryId { get; set; }
    public virtual int OperationId { get; set; }
    public virtual int RecordType { get; set; }
    public virtual int Count { get; set; }
    public virtual string Name { get; set; }
    public virtual int groupByColumn { get; set; }
    
    public AggregatedAuditOperationOfUser() { }
    
    public AggregatedAuditOperationOfUser(AggregatedAuditOperation aggregatedInfo, string name, Guid id)
    {
        CopyFromAggregatedAuditOperation(aggregatedInfo);
        Name = name;

        // try to get user guid from cache, otherwise use the guid sent from api during sync.
        Guid cacheGuid = UserIdCache.Get(aggregatedInfo.TenantId, name);
        // The name SecurityComplianceAlerts always gets the fixed guid below, whatever the cache
        // returned or the caller passed; for other names an empty cache result means no entry, so
        // the passed id is used.
        if (name is "SecurityComplianceAlerts")
            UserGuid = Guid.Parse("7228f07f-efee-4159-9393-000000000001");
        else 
            UserGuid = !cacheGuid.Equals(Guid.Empty) ? cacheGuid : id;
    }

    /// <summary>
    /// Copies every field except Name, UserGuid and groupByColumn; groupByColumn keeps its default
    /// of 0.
    /// </summary>
    private void CopyFromAggregatedAuditOperation(AggregatedAuditOperation aggregatedAuditOperation)
    {
        TenantId = aggregatedAuditOperation.TenantId;
        ResultStatusId = aggregatedAuditOperation.ResultStatusId;
        UserId = aggregatedAuditOperation.UserId;
        Period = aggregatedAuditOperation.Period;
        CreationTime = aggregatedAuditOperation.CreationTime;
        WorkloadId = aggregatedAuditOperation.WorkloadId;
        CategoryId = aggregatedAuditOperation.CategoryId;
        OperationId = aggregatedAuditOperation.OperationId;
        RecordType = aggregatedAuditOperation.RecordType;
        Count = aggregatedAuditOperation.Count;
    }

    /// <summary>
    /// Count and groupByColumn are left out, so two rows for the same key with different
    /// counts compare equal. The cast throws InvalidCastException for a non-null object of another
    /// type. A null argument returns false.
    /// </summary>
    public override bool Equals(object obj)
    {
        AggregatedAuditOperationOfUser p = (AggregatedAuditOperationOfUser)obj;
        
        if (p?.TenantId == TenantId
            && p.ResultStatusId == ResultStatusId 
            && p.UserId == UserId 
            && p.Period == Period
            && p.CreationTime == CreationTime
            && p.WorkloadId == WorkloadId 
            && p.CategoryId == CategoryId 
            && p.OperationId == OperationId
            && p.Name == Name 
            && p.UserGuid == UserGuid
            && p.RecordType == RecordType
           )
               return true;
        
        return false;
    }
    
    public override int GetHashCode()
    {
        List<object> values = new()
        {
            TenantId, ResultStatusId, UserId, Period, CreationTime, WorkloadId, CategoryId, OperationId, Name, UserGuid, RecordType
        };
        // Joining with "|" gives a key such as "5|0|12|…", and a null Name joins as an empty
        // segment. String hash codes are randomized per process in modern .NET, so this value
        // holds only within one run and must not be stored.
        return string.Join("|", values).GetHashCode();
    }
}

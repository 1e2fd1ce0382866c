/*
 * Holds one aggregated audit row per tenant, keyed by nine columns, along with its NHibernate
 * mapping. Create builds the row from a positional object array, choosing CreationTime and
 * ResultStatusId by period and type code. For types 3 and 4 it wraps the row in
 * AggregatedAuditOperationOfUser. Equals and GetHashCode cover exactly the nine columns the map
 * declares as composite id, so the three must change together. UpdateTempOperationId rewrites
 * operation ids in both entity tables, and CreateIndexes adds two indexes while its tracker has
 * pending tasks.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AggregatedAuditOperation : IAggregatedAuditOperation
    {
        /// <summary>
        /// These nine properties form the row's identity: the map declares them as the composite
        /// id, and Equals and GetHashCode compare exactly them, so adding or dropping one means
        /// changing all three places.
        /// </summary>
        public virtual int TenantId { get; set; }
        public virtual int ResultStatusId { get; set; }
        public virtual int UserId { get; set; }
        public virtual int Period { get; set; }
        public virtual DateTime CreationTime { get; set; }
        public virtual int WorkloadId { get; set; }
        public virtual int CategoryId { get; set; }
        public virtual int OperationId { get; set; }
        public virtual int RecordType { get; set; }

        /// <summary>
        /// Operation and Count are outside the identity, so two records that differ only in them
        /// are equal.
        /// </summary>
        public virtual string Operation { get; set; }
        public virtual int Count { get; set; }

        public AggregatedAuditOperation()
        {
        }

        /// <summary>
        /// Reads data by position: [0] count, [1] or [2] a date, [3] workload, then [4] to [6] as
        /// the type code dictates. A short array or an unconvertible value ends in the catch with a
        /// partly filled record.
        /// </summary>
        public static IAggregatedAuditOperation Create(int type, int profileId, PeriodType datePeriod, int recordType, int tenantId, object[] data)
        {
            var record = new AggregatedAuditOperation();

            try
            {
                record.TenantId = tenantId;
                record.UserId = profileId;
                record.Period = (int)datePeriod;
                record.Count = Convert.ToInt32(data[0]);

                // Monthly and weekly rows are moved back to the first day of the month or week of
                // data[1]. Daily rows take their date from data[2] instead, and any other period
                // uses data[1] unchanged.
                if (datePeriod == PeriodType.THIS_MONTH)
                    record.CreationTime = DateRangeUtil.Compute(Convert.ToDateTime(data[1]), default ,true).firstDayOfThisMonth;
                else if (datePeriod == PeriodType.DAILY)
                    record.CreationTime = Convert.ToDateTime(data[2]);
                else if (datePeriod == PeriodType.THIS_WEEK)
                    record.CreationTime = DateRangeUtil.Compute(Convert.ToDateTime(data[1]), default ,true).firstDayOfThisWeek;
                else
                    record.CreationTime = Convert.ToDateTime(data[1]);

                record.WorkloadId = Convert.ToInt32(data[3]);

                // Type 2 rows carry no operation: OperationId is 0, RecordType is 999, and the
                // result status comes from data[4].
                if(type == 2)
                {
                    record.OperationId = 0;
                    record.RecordType = 999;
                    record.ResultStatusId = Convert.ToInt32(data[4]);
                }
                else
                {
                    record.OperationId = Convert.ToInt32(data[4]);
                    
                    // An id missing from AuditOperationInfo leaves CategoryId at 0, which still
                    // fills the not-nullable key column.
                    if (AuditOperationInfo.ItemsById.ContainsKey(record.OperationId))                    
                        record.CategoryId = AuditOperationInfo.ItemsById[record.OperationId].categoryId;
                    
                    record.RecordType = recordType;

                    // Daily rows of types 0, 1, 3 and 4 read no status here: type 1 gets 1 and
                    // type 0 gets 0, while 3 and 4 are set below. For example, a weekly type 5 row
                    // reads its status from data[5].
                    if (!type.EqualsAnyOf(new[] { 1, 0, 4, 3 }) || datePeriod != PeriodType.DAILY)
                        record.ResultStatusId = Convert.ToInt32(data[5]);
                    else if (type.EqualsAnyOf(new[] { 1, 0 }))
                        record.ResultStatusId = type == 1 ? 1 : 0;
                }

                // Types 3 and 4 become per-object-user rows. Daily, type 3 gives status 1 and type
                // 4 gives 0, with the object user id in data[5]; for other periods the status is
                // data[5] and the id is data[6].
                if (type.EqualsAnyOf(new[] { 4, 3 }))
                {
                    string object_user_id;
                    if (datePeriod == PeriodType.DAILY)
                    {
                        record.ResultStatusId = type == 3 ? 1 : 0;
                        object_user_id = (string)data[5];
                    }
                    else
                    {
                        record.ResultStatusId = Convert.ToInt32(data[5]);
                        object_user_id = (string)data[6];
                    }
                    // UserId ends as a flag, 1 for these per-user rows and 0 for the rest,
                    // replacing profileId. It keeps profileId only if an exception is thrown
                    // before this point.
                    record.UserId = 1;

                    return new AggregatedAuditOperationOfUser(record, object_user_id, Guid.Empty);
                }
                else
                {
                    record.UserId = 0;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so callers always get a record back, possibly
                // with default fields.
                Log.Exception(ex);
            }

            return record;
        }

        /// <summary>
        /// Compares every key column; a non-AggregatedAuditOperation argument throws
        /// on the cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null argument makes each lifted comparison false, so Equals returns false.
            var obj_record = (AggregatedAuditOperation)obj;
            if (obj_record?.TenantId == this.TenantId && obj_record?.ResultStatusId == ResultStatusId && obj_record?.UserId == UserId && obj_record?.Period == Period && obj_record?.CreationTime == CreationTime
                && obj_record?.WorkloadId == WorkloadId && obj_record?.CategoryId == CategoryId && obj_record?.OperationId == OperationId && obj_record?.RecordType == RecordType)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same nine fields as Equals, joined with "|", so equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // The nine values are joined into one string and that string is hashed, so records
            // equal under Equals produce the same string and the same hash.
            return string.Join("|", new List<object>() { TenantId, ResultStatusId, UserId, Period, CreationTime, WorkloadId, CategoryId, OperationId, RecordType }).GetHashCode();
        }

        /// <summary>
        /// Returns the total number of rows updated across both tables, or -1 if the first update
        /// throws. If only the second update throws, the first count is returned.
        /// </summary>
        public static int UpdateTempOperationId(int tempOperationId, int newOperationId, int categoryId)
        {
            var result = -1;
            try
            {
                using (var session = DBService.GetSession())
                {
                    // The ids are ints interpolated straight into the HQL, and each table is
                    // updated in its own session.
                    String hql = $"update {typeof(AggregatedAuditOperation).Name} set {nameof(AggregatedAuditOperation.OperationId)}={newOperationId}, {nameof(AggregatedAuditOperation.CategoryId)}={categoryId} where {nameof(AggregatedAuditOperation.OperationId)}={tempOperationId}";
                    var query = session.CreateQuery(hql);
                    result = query.ExecuteUpdate();
                }
                using (var session = DBService.GetSession())
                {
                    String hql = $"update {typeof(AggregatedAuditOperationOfUser).Name} set {nameof(AggregatedAuditOperation.OperationId)}={newOperationId}, {nameof(AggregatedAuditOperation.CategoryId)}={categoryId} where {nameof(AggregatedAuditOperation.OperationId)}={tempOperationId}";
                    var query = session.CreateQuery(hql);
                    // Adds onto the first count; for example, 3 rows in the first table and 2 in
                    // the second return 5.
                    result += query.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }
    }

    public class AggregatedAuditOperationMap : ClassMapping<AggregatedAuditOperation>
    {
        /// <summary>
        /// The table name is the prefix plus the class name run through CamelCaseToUnderscroreCase,
        /// and CreateIndexes reuses this field.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(AggregatedAuditOperation).Name);

        public AggregatedAuditOperationMap()
        {
            Table(tableName);

            ComposedId(map =>
            {

                map.Property(x => x.TenantId);
                map.Property(x => x.UserId);
                map.Property(x => x.ResultStatusId);
                map.Property(x => x.Period);
                map.Property(x => x.CreationTime);
                map.Property(x => x.WorkloadId);
                // CategoryId is explicitly marked not nullable inside the key.
                map.Property(x => x.CategoryId, nullable => nullable.NotNullable(true));
                map.Property(x => x.OperationId);
                map.Property(x => x.RecordType);
            });

            // Count is the only mapped non-key column.
            Property(x => x.Count);
        }

        /// <summary>
        /// Returns true at once when the DBIndex_AggregatedAuditOperation tracker has nothing
        /// pending. Otherwise it runs both index tasks, marks the batch done, logs the outcome and
        /// reports whether nothing remains pending.
        /// </summary>
        public static bool CreateIndexes()
        {
            BatchExecutionTracker executionTracker = new BatchExecutionTracker("DBIndex_AggregatedAuditOperation");
            if (!executionTracker.HasAnyPendingTask())
                return true;
            
            // Column names go through the same underscore conversion as the table name, and each
            // task key is the table name plus a suffix.
            executionTracker.Execute(tableName + "_tenantid_creationtime_period_operationid", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation.TenantId)), StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation.CreationTime)), StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation.Period)), StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation.OperationId))}, indexType: "BTree"));
            executionTracker.Execute(tableName + "_creation_time", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation.CreationTime)) }, indexType: "BTree"));

            executionTracker.Done();
            var status = !executionTracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {status}");
            return status;
        }
    }
}

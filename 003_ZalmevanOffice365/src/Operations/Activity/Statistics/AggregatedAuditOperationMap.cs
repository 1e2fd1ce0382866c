/*
 * Maps AggregatedAuditOperation to a table named O365Audit_ followed by the underscore form of the
 * class name. Seven properties together form the composite key, so each distinct combination of
 * tenant, user, result status, period, creation time, workload and operation has exactly one row.
 * RecordType and Count are mapped as plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class AggregatedAuditOperationMap : ClassMapping<AggregatedAuditOperation>
    {
        /// <summary>
        /// The name is computed once, when the type is initialized, and is public so other code can
        /// refer to the same table.
        /// </summary>
        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedAuditOperation))}";

        public AggregatedAuditOperationMap()
        {
            Table(tableName);

            this.ComposedId(
                map =>
                {
                    map.Property(x => x.TenantId);
                    map.Property(x => x.UserId);
                    map.Property(x => x.ResultStatusId);
                    map.Property(x => x.Period);
                    map.Property(x => x.CreationTime);
                    map.Property(x => x.WorkloadId);
                    map.Property(x => x.OperationId);

                });

            Property(x => x.RecordType);
            Property(x => x.Count);
        }
    }
}

/*
 * Maps the AggregatedAuditOperationOfUser entity onto an NHibernate table whose name comes from
 * the entity type name, and builds that table's creation-time index once. The mapping constructor
 * sets the table, an eleven-property composite key and two plain columns. CreateIndexes uses a
 * batch execution tracker, so the index step runs only while the tracker still reports pending
 * work.
 */
#nullable enable
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Collections.Generic;
using NPOI.SS.Formula.Functions;
using static Zalmevan.Common.Utils.StringUtil;
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AggregatedAuditOperationOfUserMap : ClassMapping<AggregatedAuditOperationOfUser>
    {
        /// <summary>
        /// Static and shared by the mapping and CreateIndexes, so the index is built on the same
        /// table the mapping writes; the name is "O365Audit_" followed by the type name passed
        /// through CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = $"O365Audit_{typeof(AggregatedAuditOperationOfUser).Name.CamelCaseToUnderscroreCase()}";
        public AggregatedAuditOperationOfUserMap()
        {
            Table(tableName);

            // All eleven properties form the identity, so two rows that match everywhere but
            // OperationId are distinct entities; Count and groupByColumn stay outside the key.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.UserId);
                map.Property(x => x.ResultStatusId);
                map.Property(x => x.Period);
                map.Property(x => x.CreationTime);
                map.Property(x => x.WorkloadId);
                map.Property(x => x.CategoryId);
                map.Property(x => x.OperationId);
                map.Property(x => x.Name);
                map.Property(x => x.UserGuid);
                map.Property(x => x.RecordType);
            });

            Property(x => x.Count);


            Property(x => x.groupByColumn);
        }

        /// <summary>
        /// Create Indexes
        /// On Store
        /// </summary>
        /// <returns>Creation Status</returns>
        public static bool CreateIndexes()
        {
            var indexTracker = new BatchExecutionTracker("DBIndex_AggregatedAuditOperationOfUser");

            if (!indexTracker.HasAnyPendingTask())
                return true; //already index created

            // The task key is the table name plus "_creation_time", and the tracker is given the
            // index-creation action under that key.
            indexTracker.Execute(tableName + "_creation_time",
                () => Zalmevan.ProductCore.Persistence.DBService.CreateIndex(tableName, new List<string> { "CreationTime".CamelCaseToUnderscroreCase() }));

            // Done(false) closes the batch; the status returned below is true only if no task is
            // still pending afterwards.
            indexTracker.Done(false);

            bool DBIndexStatus = !indexTracker.HasAnyPendingTask();

            Log.Info($"DBIndex Status: {DBIndexStatus}");

            return DBIndexStatus;
        }
    }
}

/*
 * Defines the NHibernate mapping that stores AdministrativeUnitMember rows in a table named
 * through DirectoryObject.GetTableName, keyed by tenant, administrative unit and member.
 * CreateIndexes adds a tenant-and-member index through a BatchExecutionTracker.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AdministrativeUnitMemberMap : ClassMapping<AdministrativeUnitMember>
    {
        /// <summary>
        /// Static so CreateIndexes can name the table and its index without building a mapping
        /// instance.
        /// </summary>
        public static readonly string tableName = DirectoryObject.GetTableName(typeof(AdministrativeUnitMember));

        public AdministrativeUnitMemberMap()
        {
            Table(tableName);

            // Implementing Composite Index 
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.administrativeUnitId);
                map.Property(x => x.memberId);
            });

            Property(x => x.memberType);
            Property(x => x.isDeleted);
        }

        public static bool CreateIndexes()
        {
            BatchExecutionTracker batchActionTracker = new BatchExecutionTracker("DBIndex_AdministrativeUnitMember", false);

            // Returns true at once when the tracker reports no pending task, so a finished index
            // run is not repeated.
            if (!batchActionTracker.HasAnyPendingTask()) return true;

            // Column names come from the property names through CamelCaseToUnderscroreCase rather
            // than being written out.
            batchActionTracker.Execute(tableName + "_tenant_id_member_id", () =>
                DBService.CreateIndex(tableName, new List<string>
                {
                    "tenantId".CamelCaseToUnderscroreCase(),
                    "memberId".CamelCaseToUnderscroreCase()
                }, tableName + "_tenant_id_member_id", false), 0);

            batchActionTracker.Done(false);
            // Success means the tracker has no pending task left after Done, which is also the
            // condition that makes later calls return early.
            var indexStatus = !batchActionTracker.HasAnyPendingTask();
            Log.Info("DBIndex Status: {0}", indexStatus);
            return indexStatus;
        }
    }
}

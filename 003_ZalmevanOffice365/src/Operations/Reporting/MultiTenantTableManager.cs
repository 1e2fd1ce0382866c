/*
 * Wraps PartitionRecordManager for per-tenant partitioned tables by turning a tenant id into a
 * sub-partition id before each create, delete or lookup call. CreateNewPartitionForType and
 * DeleteOldPartitionForType accept a runtime Type and call the matching generic method through
 * reflection, using MethodInfo objects cached once when the class is initialized.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Reflection;

namespace Zalmevan.Office365.Operations.Reporting
{
    public class MultiTenantTableManager
    {
        /// <summary>
        /// These are looked up by name among the public static methods. The ForType wrappers close
        /// them over the requested type at each call.
        /// </summary>
        static MethodInfo CreateNewPartitionMethodInfo = typeof(MultiTenantTableManager).GetMethod(nameof(CreateNewPartition), BindingFlags.Public | BindingFlags.Static);
        static MethodInfo DeleteOldPartitionMethodInfo = typeof(MultiTenantTableManager).GetMethod(nameof(DeleteOldPartition), BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// Reports a multi-tenant setup only when more than one tenant has been added, so a single
        /// tenant gives false.
        /// </summary>
        static bool IsMultiTenantSetup()
        {
            return ScopeInfoCache<TenantInfo>.GetAddedCount() > 1;
        }

        /// <summary>
        /// The sub-partition id is the tenant id itself, so tenant 7 maps to sub-partition 7.
        /// </summary>
        static int GetSubPartitionId(int tenantId)
        {
            return tenantId;
        }

        public static bool CreateNewPartitionForType(Type type, int subPartitionId = -1)
        {
            // The instance argument is null because the target is static. The default of -1 is
            // passed through as the tenant id, so -1 reaches PartitionRecordManager unchanged. The
            // boxed result is cast back to bool.
            return (bool)GenericUtil.InvokeGenericMethod(CreateNewPartitionMethodInfo, type, null, subPartitionId);
        }

        public static bool CreateNewPartition<T>(int tenantId) where T : IPartitionRecord
        {
            return PartitionRecordManager.CreateNewPartition<T>(GetSubPartitionId(tenantId));
        }

        public static bool DeleteOldPartitionForType(Type type, int subPartitionId = -1)
        {
            return (bool)GenericUtil.InvokeGenericMethod(DeleteOldPartitionMethodInfo, type, null, subPartitionId);
        }

        public static bool DeleteOldPartition<T>(int tenantId) where T : IPartitionRecord
        {
            return PartitionRecordManager.DeleteOldPartition<T>(GetSubPartitionId(tenantId));
        }

        public static bool DeleteCurrentPartition<T>(int tenantId) where T : IPartitionRecord
        {
            return PartitionRecordManager.DeleteCurrentPartition<T>(GetSubPartitionId(tenantId));
        }

        public static long GetUpdatingPartitionId<T>(int tenantId) where T : IPartitionRecord
        {
            return PartitionRecordManager.GetUpdatingPartitionId<T>(GetSubPartitionId(tenantId));
        }

        /// <summary>
        /// Inserts go straight to DBService with no tenant mapping; the record itself must carry
        /// its partition data.
        /// </summary>
        public static bool Insert<T>(T obj) where T : IPartitionRecord
        {
            return DBService.InsertPartitionRecord<T>(obj);
        }
    }
}

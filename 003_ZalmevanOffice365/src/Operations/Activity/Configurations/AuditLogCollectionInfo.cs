/*
 * Reads and writes, per tenant and audit record type, the last data collection information in the
 * tenant cache. Get and Put each build the same key from the record type and are synchronized on
 * the type.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using System;
using System.Runtime.CompilerServices;


namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditLogCollectionInfo
    {
        public int tenantId;
        public int recordType;
        /// <summary>
        /// Not set by the constructor; it is stored and loaded together with the rest of the
        /// object.
        /// </summary>
        public DateTime recentDataTime;

        /// <summary>
        /// The record type is zero-padded to three digits, so type 7 gives
        /// "Audit-LastDataCollection-007", while 1234 keeps all four digits.
        /// </summary>
        private static readonly string UpdateKeyFormat = "Audit-LastDataCollection-{0}";

        public AuditLogCollectionInfo(int tenantId,int recordType)
        {
            this.tenantId = tenantId;
            this.recordType = recordType;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static AuditLogCollectionInfo Get(int tenantId, int recordType)
        {
            var keyName = UpdateKeyFormat.FormatWith(recordType.ToString("D3"));
            return ProfileTypeTenantManager.Get<AuditLogCollectionInfo>(keyName, ModulesEnum.OFFICE_365_RELATED, tenantId);
        }

        /// <summary>
        /// The instance itself is the cached value, stored under its own tenantId and record type.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Put(AuditLogCollectionInfo info)
        {
            var keyName = UpdateKeyFormat.FormatWith(info.recordType.ToString("D3"));
            ProfileTypeTenantManager.Put(keyName, ModulesEnum.OFFICE_365_RELATED, info, info.tenantId, true,"AuditLastDataCollection");
        }
    }


}

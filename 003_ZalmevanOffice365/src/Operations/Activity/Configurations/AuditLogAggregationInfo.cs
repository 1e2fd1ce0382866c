/*
 * Stores and reloads, per tenant, the time up to which audit logs have been aggregated, as a small
 * dictionary in the tenant cache. Put saves an instance's endTime as aggregatedUpto. Get turns
 * that stored time into the startTime of a new instance, so each aggregation window starts where
 * the last saved one ended.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zalmevan.Configurations.Enums;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditLogAggregationInfo
    {
        public int tenantId;
        public DateTime startTime;
        public DateTime endTime;

        /// <summary>
        /// endTime defaults to DateTime's default value; Get always builds instances this way,
        /// leaving the end for the caller to set before Put.
        /// </summary>
        public AuditLogAggregationInfo(int tenantId, DateTime startTime, DateTime endTime = default)
        {
            this.tenantId = tenantId;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        private static readonly string keyName = "AuditLogAggregation";

        private static readonly string aggregatedUptoKey = "aggregatedUpto";

        /// <summary>
        /// Synchronized on a static method locks on the type, so Get and Put run one at a time
        /// within the process.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static AuditLogAggregationInfo Get(int tenantId)
        {
            var keyName = AuditLogAggregationInfo.keyName;
            Dictionary<string, object> dict = ProfileTypeTenantManager.Get<Dictionary<string, object>>(keyName, ModulesEnum.OFFICE_365_RELATED, tenantId);
            if (dict != null)
            {
                // The stored end time becomes the start of the next window; the stored tenantId is
                // not read back.
                var aggregatedUpto = (DateTime)dict[aggregatedUptoKey];
                var info = new AuditLogAggregationInfo(tenantId, aggregatedUpto);
                return info;
            }

            // Null means no aggregation has been recorded for this tenant yet.
            return null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Put(AuditLogAggregationInfo auditLogAggregationInfo)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("tenantId", auditLogAggregationInfo.tenantId);
            dict.Add(aggregatedUptoKey, auditLogAggregationInfo.endTime);
            var keyName = AuditLogAggregationInfo.keyName;
            ProfileTypeTenantManager.Put(keyName, ModulesEnum.OFFICE_365_RELATED, dict, auditLogAggregationInfo.tenantId, true);
        }

    }
}

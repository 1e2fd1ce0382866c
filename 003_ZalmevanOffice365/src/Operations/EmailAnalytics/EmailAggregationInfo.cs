/*
 * Tracks per-tenant progress of email aggregation in a record stored through
 * ProfileTypeTenantManager under one fixed key in the Search module. Get and Put read and write
 * the record. UpdateBatchCompletion reads it, advances its times and writes it back.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using System;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class EmailAggregationInfo
    {
        /// <summary>
        /// The same key serves every tenant; records are kept apart only by the tenant id passed
        /// along with it.
        /// </summary>
        private static readonly string UpdateKeyFormat = "Email-AggregationInfo";
        public int tenantId;
        public DateTime recentAggregationCompleted, currentAggregation, dailyStatsUpdated, monthlyStatsUpdated;

        public static string GetKey()
        {
            return UpdateKeyFormat;
        }

        public EmailAggregationInfo(int tenantId)
        {
            this.tenantId = tenantId;
            // The other DateTime fields already default to DateTime.MinValue, so a new record
            // starts with all four times at that value.
            this.dailyStatsUpdated = DateTime.MinValue;
        }

        public static EmailAggregationInfo Get(int tenantId)
        {
            string key = UpdateKeyFormat;
            return ProfileTypeTenantManager.Get<EmailAggregationInfo>(key, ModulesEnum.Search, tenantId);
        }

        public static void Put(EmailAggregationInfo info)
        {
            string key = UpdateKeyFormat;
            ProfileTypeTenantManager.Put(key, ModulesEnum.Search, info, info.tenantId);
        }

        public static void UpdateBatchCompletion(int tenantId, DateTime current)
        {
            var update = EmailAggregationInfo.Get(tenantId) ?? new EmailAggregationInfo(tenantId);
            // When recentAggregationCompleted is earlier than current, it takes the previous
            // currentAggregation. For example, with currentAggregation T1 and a call at T2, the
            // record ends with recentAggregationCompleted T1 and currentAggregation T2. On a new
            // record, recentAggregationCompleted stays at DateTime.MinValue.
            if(update.recentAggregationCompleted < current) update.recentAggregationCompleted = update.currentAggregation;
            update.currentAggregation = current;
            EmailAggregationInfo.Put(update);
        }
    }
}

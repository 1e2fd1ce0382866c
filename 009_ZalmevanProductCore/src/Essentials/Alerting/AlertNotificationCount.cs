/*
 * Records how many notifications one alert policy produced on a given date and whether that count
 * reached the policy's daily limit. The rows are persisted in a table keyed by policy id and date.
 * The constructor derives every field from the policy and the supplied count. Equals and
 * GetHashCode give the value semantics NHibernate needs for a composed id.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertNotificationCount
    {
        /// <summary>
        /// Property names, for criteria and projections.
        /// </summary>
        public static class Fields
        {
            public const string generatedDate = nameof(AlertNotificationCount.generatedDate);
            public const string isLimitReached = nameof(AlertNotificationCount.isLimitReached);
        }

        public virtual int policyPortalId { get; set; }
        public virtual long policyId { get; set; }

        public virtual DateTime generatedDate { get; set; }
        public virtual int count { get; set; }
        public virtual bool isLimitReached { get; set; }
        public virtual int configuredDailyLimit { get; set; }
        public AlertNotificationCount() { }
        public AlertNotificationCount(AlertPolicy alertPolicy, int count, DateTime generatedDate)
        {
            this.policyId = alertPolicy.id;
            this.count = count;
            this.generatedDate = generatedDate;
            this.policyPortalId = alertPolicy.addedFromPortal;
            // The limit counts as reached once the count equals it. With a limit of 5, a count of
            // 5 sets true and 4 sets false; a limit of 0 makes any non-negative count reached.
            this.isLimitReached = count >= alertPolicy.dailyNotificationLimit;
            this.configuredDailyLimit = alertPolicy.dailyNotificationLimit;
        }

        public override bool Equals(object obj)
        {
            AlertNotificationCount anc = obj as AlertNotificationCount;
            // Equality covers policyId, generatedDate and count; the mapping's composed id uses
            // only the first two.
            if(anc != null && anc.policyId == this.policyId && anc.generatedDate == this.generatedDate && anc.count == this.count)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode() 
        {
            // Hashes the same three fields joined with "|" as one string, so equal objects hash
            // alike.
            return (policyId.ToString() + "|" + generatedDate.ToString() + "|" + count.ToString()).GetHashCode();             
        }
    }

    public class AlertNotificationCountMap : ClassMapping<AlertNotificationCount>
    {
        /// <summary>
        /// The table name is "productcore_" followed by StringUtil's underscore form of the class
        /// name.
        /// </summary>
        public static string tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(AlertNotificationCount));
        public AlertNotificationCountMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.policyId);
                map.Property(x => x.generatedDate);
            });
            Property(x => x.policyPortalId);
            Property(x => x.count);
            Property(x => x.isLimitReached);
            Property(x => x.configuredDailyLimit);
        }



    }
}

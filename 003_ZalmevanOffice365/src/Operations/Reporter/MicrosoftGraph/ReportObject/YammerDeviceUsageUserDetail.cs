/*
 * Holds one user's Yammer device usage row, with a flag per client type, and its NHibernate
 * mapping. Equality and hashing use tenant, refresh date and principal name. The mapped key also
 * includes userId, which Transform looks up from the tenant and principal name.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class YammerDeviceUsageUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual string userState { get; set; }
        public virtual DateTime? stateChangeDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual bool usedWeb { get; set; }
        public virtual bool usedWindowsPhone { get; set; }
        public virtual bool usedAndroidPhone { get; set; }
        public virtual bool usediPhone { get; set; }
        public virtual bool usediPad { get; set; }
        public virtual bool usedOthers { get; set; }
        public virtual string reportPeriod { get; set; }

        public virtual Guid userId { get; set; }

        /// <summary>
        /// Any non-matching type ends in a caught InvalidCastException and returns false, and a
        /// null obj returns false through the null-conditional checks. Principal names are compared
        /// with ==, so names that differ only in case make rows unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                YammerDeviceUsageUserDetail other = (YammerDeviceUsageUserDetail)obj;
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate && other?.userPrincipalName == userPrincipalName) return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the Equals fields with bars, so tenant 3 and name x give a string starting
            // "3|" and ending "|x". It then hashes that string, which keeps equal rows in the same
            // bucket.
            List<object> hashKeys = new() { tenantId, reportRefreshDate, userPrincipalName };
            return string.Join("|", hashKeys).GetHashCode();
        }
        public override void Transform()
        {
            // userId is a key column in the mapping below and is assigned only here in this class,
            // so a row saved before Transform carries the default Guid in its key.
            userId = UserIdCache.Get(tenantId, userPrincipalName);
        }
    }

    public class YammerDeviceUsageUserDetailMap : ClassMapping<YammerDeviceUsageUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + typeof(YammerDeviceUsageUserDetail).Name.CamelCaseToUnderscroreCase();
        public YammerDeviceUsageUserDetailMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });
            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.displayName);
            Property(x => x.userState);
            Property(x => x.stateChangeDate);
            Property(x => x.lastActivityDate);
            Property(x => x.usedWeb);
            Property(x => x.usedWindowsPhone);
            Property(x => x.usedAndroidPhone);
            Property(x => x.usediPhone);
            Property(x => x.usediPad);
            Property(x => x.usedOthers);
        }
    }
}

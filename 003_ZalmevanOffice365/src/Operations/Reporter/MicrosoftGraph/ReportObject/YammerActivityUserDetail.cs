/*
 * Holds one user's Yammer activity row and its NHibernate mapping. Transform fills the derived
 * fields that the mapping stores: userId and the JSON text of assignedProducts. Equals and
 * GetHashCode agree on tenant, refresh date and principal name as the identity.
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
    public class YammerActivityUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual string userState { get; set; }
        public virtual DateTime? stateChangeDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int postedCount { get; set; }
        public virtual int readCount { get; set; }
        public virtual int likedCount { get; set; }
        public virtual List<string> assignedProducts { get; set; }
        public virtual string reportPeriod { get; set; }

        public virtual Guid userId { get; set; }
        public virtual string T_assignedProducts { get; set; }

        /// <summary>
        /// A cast to a different type throws and is caught, giving false. A null obj casts to null,
        /// so the null-conditional comparisons fail and also give false. userId is not compared,
        /// although the mapped key includes it.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                YammerActivityUserDetail other = (YammerActivityUserDetail)obj;
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate && other?.userPrincipalName == userPrincipalName) return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, joined with bars; for example,
            // tenant 7 and name a give a string starting "7|" and ending "|a". Equal rows
            // therefore hash alike.
            List<object> hashKeys = new() { tenantId, reportRefreshDate, userPrincipalName };
            return string.Join("|", hashKeys).GetHashCode();
        }
        public override void Transform()
        {
            userId = UserIdCache.Get(tenantId, userPrincipalName);
            // A null assignedProducts leaves T_assignedProducts null rather than producing an
            // empty JSON list.
            T_assignedProducts = assignedProducts?.ToJsonString();
        }
    }
    /// <summary>
    /// Uses the same composite key and 4001-length product text as the Teams mapping. reportPeriod
    /// and the assignedProducts list have no column here.
    /// </summary>
    public class YammerActivityUserDetailMap : ClassMapping<YammerActivityUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + typeof(YammerActivityUserDetail).Name.CamelCaseToUnderscroreCase();
        public YammerActivityUserDetailMap()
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
            Property(x => x.postedCount);
            Property(x => x.readCount);
            Property(x => x.likedCount);
            Property(x => x.T_assignedProducts, mapping => mapping.Length(4001));
        }
    }
}

/*
 * Defines a SharePoint site file-count record per tenant and site type, with its NHibernate
 * mapping. Transform fills nulls and, when a total is present, derives the inactive count and both
 * percentages from total and active. Equals and GetHashCode compare tenantId, reportRefreshDate
 * and siteType, and the mapping keys rows on tenantId, reportDate and siteType.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointSiteUsageFileCounts : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual int? total { get; set; }
        public virtual int? active { get; set; }
        public virtual int? inactive { get; set; }
        public virtual double? activePercent { get; set; }
        public virtual double? inactivePercent { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                SharePointSiteUsageFileCounts item = (SharePointSiteUsageFileCounts)obj;
                if (item?.tenantId == tenantId && item.reportRefreshDate == reportRefreshDate && item.siteType == siteType)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
            
        public override int GetHashCode()
        {
            return (string.Join("|", new List<Object>() { tenantId, reportRefreshDate,siteType })).GetHashCode();

        }

        /// <summary>
        /// Values are first defaulted to zero, so when total is zero or missing, inactive and the
        /// percentages keep their incoming values, or zero.
        /// </summary>
        public override void Transform()
        {
            siteType = siteType ?? "";

            total = total ?? 0;
            
            active = active ?? 0;

            inactive = inactive ?? 0;

            activePercent = activePercent ?? 0;

            inactivePercent = inactivePercent ?? 0;

            var totalFileCount = total ?? 0;

            // Only a positive total is used as a divisor, which rules out division by zero. For
            // example, total 200 and active 50 give inactive 150, activePercent 25 and
            // inactivePercent 75.
            if (totalFileCount > 0)
            {
                var activeFileCount = active ?? 0;

                inactive = total - activeFileCount;

                // The cast to double avoids integer division, which would turn 50/200 into 0.
                // Rounding keeps two decimals, so total 3 and active 1 give 33.33 and 66.67.
                activePercent = Math.Round(((double)activeFileCount / totalFileCount) * 100, 2);
                inactivePercent = Math.Round(((double)(inactive ?? 0) / totalFileCount) * 100, 2);
            }
        }
    }

    public class SharePointSiteUsageFileCountsMap : ClassMapping<SharePointSiteUsageFileCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointSiteUsageFileCounts).Name);

        public SharePointSiteUsageFileCountsMap()
        {
            Table(tableName);
            // siteType is part of the key, so Transform's empty-string default keeps that key
            // column non-null.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.siteType);
            });
            this.Property(x => x.total);
            this.Property(x => x.active);
            this.Property(x => x.inactive);
            this.Property(x => x.activePercent);
            this.Property(x => x.inactivePercent);
        }
    }
}

/*
 * Defines a SharePoint page-view record per tenant and site type, with its NHibernate mapping.
 * Transform defaults siteType and the view count. Equals and GetHashCode compare tenantId,
 * reportRefreshDate and siteType.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointSiteUsagePages : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual int? pageViewCount { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A failed cast or a null argument ends in false: the exception is caught, or the
                // tenant comparison fails.
                SharePointSiteUsagePages item = (SharePointSiteUsagePages)obj;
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
            // A null siteType adds an empty segment, so before Transform a null and an empty
            // siteType hash alike.
            return (string.Join("|", new List<Object>() { tenantId, reportRefreshDate,siteType })).GetHashCode();

        }

        public override void Transform()
        {
            siteType = siteType ?? "";

            pageViewCount = pageViewCount ?? 0;
        }
    }

    public class SharePointSiteUsagePagesMap : ClassMapping<SharePointSiteUsagePages>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointSiteUsagePages).Name);

        public SharePointSiteUsagePagesMap()
        {
            Table(tableName);
            // Rows are keyed on tenant, report date and site type; pageViewCount is the only
            // stored value, and reportPeriod is not mapped.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.siteType);
            });
            this.Property(x => x.pageViewCount);
        }
    }
}

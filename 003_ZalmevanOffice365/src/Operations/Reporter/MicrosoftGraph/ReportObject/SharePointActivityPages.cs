/*
 * Defines a SharePoint page-activity record per tenant and site type, with its NHibernate mapping.
 * Transform replaces nulls before storage. Equals and GetHashCode compare tenantId,
 * reportRefreshDate and siteType, and the mapping keys rows on tenantId, reportDate and siteType.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointActivityPages : UsageReport
    {
        public virtual string siteType { get; set; }
        public virtual int? storageUsedInBytes { get; set; }
        public virtual int? visitedPageCount { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A failed cast, or a null argument reaching a member access, is caught and ends
                // in false.
                SharePointActivityPages item = (SharePointActivityPages)obj;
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
            // The string is built from the same three fields that Equals compares, so equal
            // objects hash alike.
            return (string.Join("|", new List<Object>() { tenantId, reportRefreshDate,siteType })).GetHashCode();
        }

        public override void Transform()
        {
            // siteType is a key column, so a null becomes an empty string; the two counts default
            // to zero.
            siteType = siteType ?? "";

            storageUsedInBytes = storageUsedInBytes ?? 0;

            visitedPageCount = visitedPageCount ?? 0;
        }
    }

    public class SharePointActivityPagesMap : ClassMapping<SharePointActivityPages>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointActivityPages).Name);

        public SharePointActivityPagesMap()
        {
            Table(tableName);
            // reportPeriod has no mapping here, so it is not stored.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
                map.Property(x => x.siteType);
            });
            this.Property(x => x.storageUsedInBytes);
            this.Property(x => x.visitedPageCount);
        }
    }
}

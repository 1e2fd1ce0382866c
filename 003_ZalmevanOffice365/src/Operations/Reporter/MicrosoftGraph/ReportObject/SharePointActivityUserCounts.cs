/*
 * Defines a SharePoint user-activity count record per tenant and its NHibernate mapping. Transform
 * turns every null count into zero before storage. Equals and GetHashCode both read tenantId and
 * reportRefreshDate, and the mapping keys rows on tenantId and reportDate.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointActivityUserCounts : UsageReport
    {
        public virtual int? viewedOrEdited { get; set; }
        public virtual int? synced { get; set; }
        public virtual int? sharedInternally { get; set; }
        public virtual int? sharedExternally { get; set; }
        public virtual int? visitedPage { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // An argument of another type makes the cast throw, and a null argument either
                // fails the tenant check or throws on the date access; both exceptions are caught,
                // so the method returns false.
                SharePointActivityUserCounts item = (SharePointActivityUserCounts)obj;
                if (item?.tenantId == tenantId && item.reportRefreshDate == reportRefreshDate)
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
            // The hash comes from the bar-joined text of the fields that Equals compares. For
            // example, a null tenant and a null date give the string "|".
            return (string.Join("|", new List<Object>() { tenantId, reportRefreshDate })).GetHashCode();

        }

        /// <summary>
        /// Each of the five mapped counts ends up non-null, so the count columns never get a null
        /// from a transformed record.
        /// </summary>
        public override void Transform()
        {
            viewedOrEdited = viewedOrEdited ?? 0;

            synced = synced ?? 0;

            sharedInternally = sharedInternally ?? 0;

            sharedExternally = sharedExternally ?? 0;

            visitedPage = visitedPage ?? 0;
        }
    }

    public class SharePointActivityUserCountsMap : ClassMapping<SharePointActivityUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointActivityUserCounts).Name);

        public SharePointActivityUserCountsMap()
        {
            Table(tableName);
            // The key has no site type, so there is at most one row per tenant and report date;
            // reportPeriod is not mapped.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            this.Property(x => x.viewedOrEdited);
            this.Property(x => x.synced);
            this.Property(x => x.sharedInternally);
            this.Property(x => x.sharedExternally);
            this.Property(x => x.visitedPage);
        }
    }
}

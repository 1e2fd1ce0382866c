/*
 * Holds one tenant's per-device user counts from a usage report and maps them to a table keyed by
 * tenant and report date. Transform readies an object for storage: it fills a missing report date
 * from the refresh date and turns null device counts into zero. Equals and GetHashCode work
 * together on tenant and refresh date, so two objects that compare equal also hash alike.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessDeviceUsageDistributionUserCounts : UsageReport
    {
        public virtual int? windows { get; set; }
        public virtual int? windowsPhone { get; set; }
        public virtual int? androidPhone { get; set; }
        public virtual int? iPhone { get; set; }
        public virtual int? iPad { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Returns true only when tenant and refresh date both match. An argument of another type
        /// throws on the cast, and a null argument also ends at false; any exception is caught and
        /// logged, and the method then falls through to false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var item = (SkypeForBusinessDeviceUsageDistributionUserCounts)obj;
                if (item?.tenantId == tenantId && item.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Both values are joined into one string, such as "tenant|date", and that string is
            // hashed, so objects that Equals treats as equal produce the same hash.
            List<object> fieldValuesList = new List<object>() { tenantId, reportRefreshDate };
            return string.Join("|", fieldValuesList).GetHashCode();
        }

        public override void Transform()
        {
            // reportDate is half of the table key, so it is filled here before the row is stored.
            reportDate = reportDate ?? reportRefreshDate;
            windows = windows ?? 0;
            windowsPhone = windowsPhone ?? 0;
            androidPhone = androidPhone ?? 0;
            iPhone = iPhone ?? 0;
            iPad = iPad ?? 0;
        }
    }
    public class SkypeForBusinessDeviceUsageDistributionUserCountsMap : ClassMapping<SkypeForBusinessDeviceUsageDistributionUserCounts>
    {
        public static string tableName = $"{UsageReport.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessDeviceUsageDistributionUserCounts).Name)}";
        public SkypeForBusinessDeviceUsageDistributionUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.windows);
            Property(x => x.windowsPhone);
            Property(x => x.androidPhone);
            Property(x => x.iPhone);
            Property(x => x.iPad);
        }

    }
}

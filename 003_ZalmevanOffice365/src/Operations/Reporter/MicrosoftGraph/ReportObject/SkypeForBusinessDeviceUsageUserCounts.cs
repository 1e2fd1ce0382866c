/*
 * Holds one tenant's per-device user counts from a usage report and maps them to a table keyed by
 * tenant and report date. Transform replaces null device counts with zero and leaves reportDate as
 * it was set. Equals and GetHashCode both use tenant and refresh date, not the report date in the
 * key.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessDeviceUsageUserCounts : UsageReport
    {

        public virtual int? windows { get; set; }
        public virtual int? windowsPhone { get; set; }
        public virtual int? androidPhone { get; set; }
        public virtual int? iPhone { get; set; }
        public virtual int? iPad { get; set; }
        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure on a different type is caught and logged, so the result is false
                // rather than an exception.
                var item = (SkypeForBusinessDeviceUsageUserCounts)obj;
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
            // Joins the same two values Equals compares, for example "tenant|date", and hashes
            // that string.
            List<object> fieldValuesList = new List<object>() { tenantId, reportRefreshDate };
            return string.Join("|", fieldValuesList).GetHashCode();
        }

        public override void Transform()
        {
            // Turns each missing count into 0, so the stored columns hold zero instead of NULL.
            windows = windows ?? 0;
            windowsPhone = windowsPhone ?? 0;
            androidPhone = androidPhone ?? 0;
            iPhone = iPhone ?? 0;
            iPad = iPad ?? 0;
        }
    }

    public class SkypeForBusinessDeviceUsageUserCountsMap : ClassMapping<SkypeForBusinessDeviceUsageUserCounts>
    {
        /// <summary>
        /// The table name is the shared prefix followed by the class name in underscore case, so
        /// renaming the class changes the table it maps to.
        /// </summary>
        public static string tableName = $"{UsageReport.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessDeviceUsageUserCounts).Name)}";
        public SkypeForBusinessDeviceUsageUserCountsMap()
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

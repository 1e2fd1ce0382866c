using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Provides details on the distribution of users who have used Yammer on each platform or device.
    /// </summary>
    public class YammerDeviceUsageDistributionUserCounts : UsageReport
    {
        /// <summary>
        /// The platform or device of distribution as Web.
        /// </summary>
        public virtual int? web { get; set; }

        /// <summary>
        /// The platform or device of distribution as Windows Phone.
        /// </summary>
        public virtual int? windowsPhone { get; set; }

        /// <summary>
        /// The platform or device of distribution as Android Phone.
        /// </summary>
        public virtual int? androidPhone { get; set; }

        /// <summary>
        /// The platform or device of distribution as iPhone.
        /// </summary>
        public virtual int? iPhone { get; set; }

        /// <summary>
        /// The platform or device of distribution as iPad.
        /// </summary>
        public virtual int? iPad { get; set; }

        /// <summary>
        /// The platform or device of distribution as others.
        /// </summary>
        public virtual int? other { get; set; }

        /// <summary>
        /// The report period.
        /// </summary>
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Equality uses tenantId and reportRefreshDate, matching GetHashCode, so equal records
        /// always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A null or non-matching argument becomes null here; it then either fails the
                // tenant comparison or throws on the dereference and is caught as false.
                YammerDeviceUsageDistributionUserCounts objYammerDeviceUsageDistributionUserCounts = obj as YammerDeviceUsageDistributionUserCounts;
                if (tenantId == objYammerDeviceUsageDistributionUserCounts?.tenantId && reportRefreshDate == objYammerDeviceUsageDistributionUserCounts.reportRefreshDate)
                    return true;
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Hashes the joined key "tenant|refreshDate"; a null key contributes an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            List<Object> keys = new List<Object> { tenantId, reportRefreshDate };
            string cacheKey = string.Join("|", keys);

            // String hash codes vary between process runs on .NET 6, so this value is only valid
            // in memory.
            return cacheKey.GetHashCode();
        }

        /// <summary>
        /// Fills the key date first, then turns every absent device count into 0 so each column
        /// holds a number.
        /// </summary>
        public override void Transform()
        {
            // reportDate is half of the persisted key and must be set before saving; the refresh
            // date stands in when it is missing.
            if (reportDate == null)
                reportDate = reportRefreshDate;

            web = web ?? 0;
            windowsPhone = windowsPhone ?? 0;
            androidPhone = androidPhone ?? 0;
            iPhone = iPhone ?? 0;
            iPad = iPad ?? 0;
            other = other ?? 0;
        }
    }

    public class YammerDeviceUsageDistributionUserCountsMap : ClassMapping<YammerDeviceUsageDistributionUserCounts>
    {
        /// <summary>
        /// Prefix plus underscore-cased class name; renaming the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(YammerDeviceUsageDistributionUserCounts).Name.CamelCaseToUnderscroreCase();

        public YammerDeviceUsageDistributionUserCountsMap()
        {
            Table(tableName);
            // Rows are keyed by tenant and report date, so one row per tenant per day.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });

            // The six device columns are stored as read; reportPeriod is not mapped and is never
            // persisted.
            Property(x => x.web);
            Property(x => x.windowsPhone);
            Property(x => x.androidPhone);
            Property(x => x.iPhone);
            Property(x => x.iPad);
            Property(x => x.other);
        }
    }
}

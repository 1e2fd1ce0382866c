using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Provides details on the total number of messages in Yammer groups that were liked, posted and read.
    /// </summary> 
    public class YammerGroupsActivityCounts : UsageReport
    {
    /// <summary>
    /// The total number of messages in yammer groups that were liked.
    /// </summary> 
    public virtual int? liked { get; set; }

    /// <summary>
    /// The total number of messages in yammer groups that were posted.
    /// </summary>
    public virtual int? posted { get; set; }

    /// <summary>
    /// The total number of messages in yammer groups that were read.
    /// </summary>
    public virtual int? read { get; set; }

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
                YammerGroupsActivityCounts objYammerGroupsActivityCounts = obj as YammerGroupsActivityCounts;
                if (tenantId == objYammerGroupsActivityCounts?.tenantId
                    && reportRefreshDate == objYammerGroupsActivityCounts.reportRefreshDate)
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
        /// Absent counts become 0, and a missing reportDate takes the refresh date so the key is
        /// complete.
        /// </summary>
        public override void Transform()
        {
            liked = liked ?? 0;
            posted = posted ?? 0;
            read = read ?? 0;

            if (reportDate == null)
                reportDate = reportRefreshDate;
        }
    }

    public class YammerGroupsActivityCountsMap : ClassMapping<YammerGroupsActivityCounts>
    {
        /// <summary>
        /// Prefix plus underscore-cased class name; renaming the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(YammerGroupsActivityCounts).Name.CamelCaseToUnderscroreCase();

        public YammerGroupsActivityCountsMap()
        {
            Table(tableName);

            // Rows are keyed by tenant and report date.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });
            
            // reportPeriod is not mapped and is never persisted.
            Property(x => x.liked);
            Property(x => x.posted);
            Property(x => x.read);
        }
    }
}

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
    /// Provides details on the number of Yammer users, and provides insights of how Yammer is being used.
    /// </summary> 
    public class YammerActivityUserCounts : UsageReport
    {
        /// <summary>
        /// The total number of messages liked.
        /// </summary>
        public virtual int? liked { get; set; }

        /// <summary>
        /// The total number of messages posted.
        /// </summary>
        public virtual int? posted { get; set; }

        /// <summary>
        /// The total number of messages read.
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
                YammerActivityUserCounts objYammerActivityUserCounts = obj as YammerActivityUserCounts;
                if (tenantId == objYammerActivityUserCounts?.tenantId && reportRefreshDate == objYammerActivityUserCounts.reportRefreshDate)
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
        /// Absent counts become 0. reportDate is left as received here.
        /// </summary>
        public override void Transform()
        {
            liked = liked ?? 0;
            posted = posted ?? 0;
            read = read ?? 0;
        }
    }

    public class YammerActivityUserCountsMap : ClassMapping<YammerActivityUserCounts>
    {
        /// <summary>
        /// Prefix plus underscore-cased class name; renaming the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(YammerActivityUserCounts).Name.CamelCaseToUnderscroreCase();

        public YammerActivityUserCountsMap()
        {
            Table(tableName);

            // Rows are keyed by tenant and report date.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });

            // reportPeriod is not mapped, so it is never persisted.
            Property(x => x.liked);
            Property(x => x.posted);
            Property(x => x.read);
        }
    }
}

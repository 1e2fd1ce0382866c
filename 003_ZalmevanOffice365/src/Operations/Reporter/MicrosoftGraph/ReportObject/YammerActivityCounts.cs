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
    /// Provides details on the total number of Yammer messages liked, posted and read.
    /// </summary> 
    public class YammerActivityCounts : UsageReport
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
        /// Equality uses tenantId and reportDate, matching GetHashCode, so equal records
        /// always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A null or non-matching argument becomes null here; it then either fails the
                // tenant comparison or throws on the dereference and is caught as false.
                YammerActivityCounts objYammerActivityCounts = obj as YammerActivityCounts;
                if (tenantId == objYammerActivityCounts?.tenantId && reportDate == objYammerActivityCounts.reportDate)
                    return true;
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Hashes the same two fields Equals compares. Example: tenant "t1" with date 2021-05-01
        /// hashes the string "t1|2021-05-01 ..." (a null key joins as an empty segment).
        /// </summary>
        public override int GetHashCode()
        {
            List<Object> keys = new List<Object> { tenantId, reportDate };
            string cacheKey = string.Join("|", keys);

            // String hash codes vary between process runs on .NET 6, so this value must not be
            // stored or compared across runs.
            return cacheKey.GetHashCode();
        }

        /// <summary>
        /// Normalises a freshly read record before it is saved: absent counts become 0.
        /// </summary>
        public override void Transform()
        {
            liked = liked ?? 0;
            posted = posted ?? 0;
            read = read ?? 0;

            // reportDate is half of the persisted key, so it must not stay null; the refresh date
            // stands in.
            if (reportDate == null)
                reportDate = reportRefreshDate;
        }
    }

    public class YammerActivitySummaryMap : ClassMapping<YammerActivityCounts>
    {
        /// <summary>
        /// The table name is the shared prefix plus the class name in underscore case, so renaming
        /// the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + typeof(YammerActivityCounts).Name.CamelCaseToUnderscroreCase();

        public YammerActivitySummaryMap()
        {
            Table(tableName);

            // Rows are keyed by tenant and report date; a second record with the same pair maps to
            // the same row.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });

            // reportPeriod is not mapped, so it is never persisted.
            Property(x => x.liked);
            Property(x => x.posted);
            Property(x => x.read);
        }
    }
}

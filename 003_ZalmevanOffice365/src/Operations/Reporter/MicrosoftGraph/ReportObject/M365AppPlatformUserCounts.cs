/*
 * Parses the Graph response for Microsoft 365 app users by platform into one row per day and maps
 * those rows to a table. The static constructor registers ParsingHandler with GraphClient under
 * "M365AppPlatformUserCounts", and it runs only once the type is first touched. The handler
 * unwraps the nested userCounts list and stamps each daily row with the envelope's refresh date
 * and period. Rows are equal when tenantId and reportDate match.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using Polly;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class M365AppPlatformUserCounts: UsageReport
    {
        public virtual string reportPeriod { get; set; }
        public virtual int windows { get; set; }
        public virtual int mac { get; set; }
        public virtual int mobile { get; set; }
        public virtual int web { get; set; }
        /// <summary>
        /// Holds the nested daily entries of the response envelope; the mapping below does not
        /// store this list.
        /// </summary>
        public virtual List<M365AppPlatformUserCounts> userCounts { get; set; }

        static M365AppPlatformUserCounts()
        {
            GraphClient.RegisterParsingFunction("M365AppPlatformUserCounts", ParsingHandler);
        }

        public override bool Equals(object obj)
        {
            try
            {
                // Exact type check: a null argument or an instance of a derived type compares
                // unequal.
                if (obj?.GetType() != typeof(M365AppPlatformUserCounts))
                {
                    return false;
                }
                var objToCompare = (M365AppPlatformUserCounts)obj;
                return (objToCompare?.tenantId == this.tenantId && objToCompare?.reportDate == this.reportDate)
                ? true : false;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<dynamic> {
                this.tenantId,
                this.reportDate,
            }).GetHashCode();
        }

        /// <summary>
        /// Nothing needs filling here, because the counts are non-nullable ints and a missing value
        /// already defaults to 0.
        /// </summary>
        public override void Transform()
        {
        }

        public static object ParsingHandler(object value)
        {
            try
            {
                List<M365AppPlatformUserCounts> responseResult = (List<M365AppPlatformUserCounts>)value;
                // Round-trips the first list item through JSON to read it as a dictionary, which
                // exposes the raw userCounts and the envelope fields; an empty list throws here
                // and the handler returns null.
                Dictionary<string, object> dynObj = responseResult[0].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                object dailyCounts = dynObj["userCounts"];
                List<M365AppPlatformUserCounts> results = dailyCounts.ToJsonString().DeserializeFromJson<List<M365AppPlatformUserCounts>>();
                foreach (var emailAppUsageVersionsUserCounts in results)
                {
                    // Each daily row takes the envelope's refresh date and period; if
                    // reportRefreshDate is not a boxed DateTime, the cast throws and the whole
                    // parse yields null.
                    emailAppUsageVersionsUserCounts.reportRefreshDate = ((DateTime)dynObj["reportRefreshDate"]);
                    emailAppUsageVersionsUserCounts.reportPeriod = dynObj["reportPeriod"].ToString();
                }
                return results;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class M365AppPlatformUserCountsMap : ClassMapping<M365AppPlatformUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(M365AppPlatformUserCounts).Name);
        public M365AppPlatformUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.reportPeriod);
            Property(x => x.reportRefreshDate);
            Property(x => x.windows);
            Property(x => x.mac);
            Property(x => x.mobile);
            Property(x => x.web);
        }
    }
}

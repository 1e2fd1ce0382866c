/*
 * Turns the Graph response for Microsoft 365 app users per application into one row per day and
 * stores those rows with NHibernate, keyed on tenantId and reportDate. Registering ParsingHandler
 * with GraphClient under "M365AppUserCounts" happens in the static constructor, so it takes effect
 * only after the type is first used. The handler reads the first item of the response as a
 * dictionary, deserializes its userCounts into rows, and copies the refresh date and period onto
 * each row.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Polly;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class M365AppUserCounts : UsageReport
    {
        public virtual string reportPeriod { get; set; }
        public virtual int outlook { get; set; }
        public virtual int word { get; set; }
        public virtual int excel { get; set; }
        public virtual int powerpoint { get; set; }
        public virtual int oneNote { get; set; }
        public virtual int teams { get; set; }
        /// <summary>
        /// Carries the nested per-day entries while the response is parsed; it is not mapped to a
        /// column.
        /// </summary>
        public virtual List<M365AppUserCounts> userCounts { get; set; }

        static M365AppUserCounts()
        {
            GraphClient.RegisterParsingFunction("M365AppUserCounts", ParsingHandler);
        }

        public override bool Equals(object obj)
        {
            try
            {
                // Requires the exact same runtime type, so null or a subclass instance returns
                // false before any field is compared.
                if (obj?.GetType() != typeof(M365AppUserCounts))
                {
                    return false;
                }
                var objToCompare = (M365AppUserCounts)obj;
                return (objToCompare?.tenantId == this.tenantId && objToCompare?.reportDate == this.reportDate)
                ? true : false;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins tenantId and reportDate with "|" and hashes the string, which matches the
            // fields Equals compares.
            return string.Join("|", new List<dynamic> {
                this.tenantId,
                this.reportDate,
            }).GetHashCode();
        }

        /// <summary>
        /// The per-app counts are non-nullable ints that already default to 0, so no row needs
        /// filling.
        /// </summary>
        public override void Transform()
        {
        }

        public static object ParsingHandler(object value)
        {
            try
            {
                List<M365AppUserCounts> responseResult = (List<M365AppUserCounts>)value;
                // The list is expected to hold the single response envelope at index 0;
                // serializing it and reading it back as a dictionary gives access to userCounts,
                // reportRefreshDate and reportPeriod by key.
                Dictionary<string, object> dynObj = responseResult[0].ToJsonString().DeserializeFromJson<Dictionary<string, object>>();
                object dailyCounts = dynObj["userCounts"];
                List<M365AppUserCounts> results = dailyCounts.ToJsonString().DeserializeFromJson<List<M365AppUserCounts>>();
                foreach (var emailAppUsageVersionsUserCounts in results)
                {
                    // The daily entries lack the envelope fields, so each entry gets them here; a
                    // missing key or a reportRefreshDate that is not a boxed DateTime throws, and
                    // the catch returns null for the whole response.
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

    public class M365AppUserCountsMap : ClassMapping<M365AppUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(M365AppUserCounts).Name);
        public M365AppUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            // reportRefreshDate and reportPeriod are stored as plain columns next to the composed
            // key, which uses reportDate and tenantId only.
            Property(x => x.reportRefreshDate);
            Property(x => x.reportPeriod);
            Property(x => x.outlook);
            Property(x => x.word);
            Property(x => x.excel);
            Property(x => x.powerpoint);
            Property(x => x.teams);
            Property(x => x.oneNote);
            Property(x => x.reportPeriod);
        }
    }
}

/*
 * Describes one tenant's Skype for Business activity-count report row and maps it to a database
 * table through NHibernate. Equality and hashing use tenantId and reportRefreshDate, while the
 * mapped composite key uses tenantId and reportDate. Transform fills missing counts with zero
 * before the row is used.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessActivityCounts : UsageReport
    {
        public virtual int? peerToPeer { get; set; }
        public virtual int? organized { get; set; }
        public virtual int? participated { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// An argument of another type makes the cast throw; that exception is caught, logged
        /// through Log.Dev and turned into false instead of being thrown.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                SkypeForBusinessActivityCounts objToCompare = (SkypeForBusinessActivityCounts)obj;
                if (objToCompare?.tenantId == tenantId && objToCompare.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }

        /// <summary>
        /// Builds the hash from the same two fields Equals compares, joined by "|": tenant 5 gives
        /// "5|" followed by the date's text. Rows that are equal under Equals therefore hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|", new List<object> { tenantId, reportRefreshDate}).GetHashCode();
        }

        /// <summary>
        /// Only the three counts are zero-filled; reportPeriod stays null if it was null.
        /// </summary>
        public override void Transform()
        {
            peerToPeer = peerToPeer ?? 0;
            organized = organized ?? 0;
            participated = participated ?? 0;
        }
    }

    public class SkypeForBusinessActivityCountsMap : ClassMapping<SkypeForBusinessActivityCounts>
    {
        /// <summary>
        /// The table name is the shared UsageReport prefix followed by the class name, which
        /// StringUtil converts from camel case to underscore form.
        /// </summary>
        public static String tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(SkypeForBusinessActivityCounts));

        public SkypeForBusinessActivityCountsMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.peerToPeer);
            Property(x => x.organized);
            Property(x => x.participated);
        }
    }
}

/*
 * Defines per-date peer-to-peer audio and video minute totals for a tenant and the NHibernate
 * mapping that stores them. Transform replaces null minutes with 0, and the mapping keys rows by
 * tenantId and reportDate.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessPeerToPeerActivityMinuteCounts : UsageReport
    {
        public virtual int? audio { get; set; }
        public virtual int? video { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Matches on tenant and report date only; the minute values play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure from another type is logged and yields false, as does a null
                // argument.
                var toCompare = (SkypeForBusinessPeerToPeerActivityMinuteCounts)obj;
                if (toCompare?.tenantId == tenantId && toCompare.reportDate == reportDate)
                    return true;
            }
            catch (Exception)
            {
                Log.Dev("Exception while Equal comparison");
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Builds "T|D" from tenant T and date D and hashes that string, so objects equal under
            // Equals hash alike.
            return string.Join("|", new List<object> { tenantId, reportDate }).GetHashCode();
        }

        public override void Transform()
        {
            // A missing minute value becomes 0, while a present one is left unchanged.
            audio = audio ?? 0;
            video = video ?? 0;
        }
    }

    public class SkypeForBusinessPeerToPeerActivityMinuteCountsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SkypeForBusinessPeerToPeerActivityMinuteCounts>
    {
        /// <summary>
        /// The table name is the shared prefix plus the type name passed through
        /// StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessPeerToPeerActivityMinuteCounts).Name);

        public SkypeForBusinessPeerToPeerActivityMinuteCountsMap()
        {
            Table(tableName);
            // The stored key is tenant and report date, the same fields used by Equals.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });
            this.Property(x => x.audio);
            this.Property(x => x.video);
        }
    }
}

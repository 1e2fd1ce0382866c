/*
 * Defines per-date Skype for Business participant activity counts for a tenant, together with
 * their NHibernate mapping. Transform turns missing counts into zero, and the mapping stores the
 * five counts under a key of tenantId and reportDate, the same fields Equals and GetHashCode
 * compare.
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
    public class SkypeForBusinessParticipantActivityUserCounts : UsageReport
    {
        public virtual int? im { get; set; }
        public virtual int? audioVideo { get; set; }
        public virtual int? appSharing { get; set; }
        public virtual int? web { get; set; }
        public virtual int? dialInOut3rdParty { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Equality uses tenant and report date, the same fields as the mapped key,
        /// so two equal objects always map to the same row.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // An argument of another type throws here and the catch returns false; a null
                // argument also ends in false.
                var toCompare = (SkypeForBusinessParticipantActivityUserCounts)obj;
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
            // Hashes a joined string such as "T|D" for tenant T and date D, which agrees with
            // Equals.
            return string.Join("|", new List<object> { tenantId, reportDate }).GetHashCode();
        }

        public override void Transform()
        {
            // Each count the report left null becomes 0; a count that is already set is kept as it
            // is.
            im = im ?? 0;
            audioVideo = audioVideo ?? 0;
            appSharing = appSharing ?? 0;
            web = web ?? 0;
            dialInOut3rdParty = dialInOut3rdParty ?? 0;
        }
    }

    public class SkypeForBusinessParticipantActivityUserCountsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SkypeForBusinessParticipantActivityUserCounts>
    {
        /// <summary>
        /// Computed in the static initializer from the shared prefix and the type name passed
        /// through StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessParticipantActivityUserCounts).Name);

        public SkypeForBusinessParticipantActivityUserCountsMap()
        {
            Table(tableName);
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });
            this.Property(x => x.im);
            this.Property(x => x.audioVideo);
            this.Property(x => x.appSharing);
            this.Property(x => x.web);
            this.Property(x => x.dialInOut3rdParty);
        }
    }
}

/*
 * Holds one tenant's organizer minute counts for audio/video and Microsoft dial-in and dial-out,
 * and maps them to a table keyed by tenant and report date. Transform turns the three null counts
 * into zero before storage. Equals and GetHashCode both rest on tenant and refresh date, so they
 * agree with each other.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessOrganizerActivityMinuteCounts : UsageReport
    {
        public virtual int? audioVideo { get; set; }
        public virtual int? dialInMicrosoft { get; set; }
        public virtual int? dialOutMicrosoft { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // Casting an unrelated type throws; the catch logs it and the method returns
                // false.
                var item = (SkypeForBusinessOrganizerActivityMinuteCounts)obj;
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
            // Hashes the tenant and refresh date joined with "|", matching the fields Equals
            // compares.
            List<object> fieldValuesList = new List<object>() { tenantId, reportRefreshDate };
            return string.Join("|", fieldValuesList).GetHashCode();
        }

        public override void Transform()
        {
            // A null minute count becomes 0, so missing report values are stored as zero.
            audioVideo = audioVideo ?? 0;
            dialInMicrosoft = dialInMicrosoft ?? 0;
            dialOutMicrosoft = dialOutMicrosoft ?? 0;
        }
    }

    public class SkypeForBusinessOrganizerActivityMinuteCountsMap : ClassMapping<SkypeForBusinessOrganizerActivityMinuteCounts>
    {
        public static string tableName = $"{UsageReport.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessOrganizerActivityMinuteCounts).Name)}";
        public SkypeForBusinessOrganizerActivityMinuteCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.audioVideo);
            Property(x => x.dialInMicrosoft);
            Property(x => x.dialOutMicrosoft);
        }

    }
}

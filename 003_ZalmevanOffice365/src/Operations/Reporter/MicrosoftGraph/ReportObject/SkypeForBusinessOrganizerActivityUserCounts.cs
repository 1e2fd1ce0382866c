/*
 * Holds one tenant's counts of organizers per activity kind from a usage report and maps them to a
 * table keyed by tenant and report date. Transform replaces null counts with zero for five of the
 * six counters before storage. Equals and GetHashCode both use tenant and refresh date, so equal
 * objects hash alike.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SkypeForBusinessOrganizerActivityUserCounts : UsageReport
    {
        public virtual int? im { get; set; }
        public virtual int? audioVideo { get; set; }
        public virtual int? appSharing { get; set; }
        public virtual int? web { get; set; }
        public virtual int? dialInOut3rdParty { get; set; }
        public virtual int? dialInOutMicrosoft { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // An object of another type fails the cast, and a null argument also ends at
                // false; the exception is caught and logged.
                var item = (SkypeForBusinessOrganizerActivityUserCounts)obj;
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
            // Tenant and refresh date are joined as "tenant|date" and that string's hash is
            // returned.
            List<object> fieldValuesList = new List<object>() { tenantId, reportRefreshDate };
            return string.Join("|", fieldValuesList).GetHashCode();
        }

        public override void Transform()
        {
            // im is not among these, so a null im remains null while the other five counts become
            // 0.
            audioVideo = audioVideo ?? 0;
            appSharing = appSharing ?? 0;
            web = web ?? 0;
            dialInOut3rdParty = dialInOut3rdParty ?? 0;
            dialInOutMicrosoft = dialInOutMicrosoft ?? 0;
        }
    }

    public class SkypeForBusinessOrganizerActivityUserCountsMap : ClassMapping<SkypeForBusinessOrganizerActivityUserCounts>
    {
        public static string tableName = $"{UsageReport.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessOrganizerActivityUserCounts).Name)}";
        public SkypeForBusinessOrganizerActivityUserCountsMap()
        {
            Table(tableName);

            // Tenant and report date together form the key, so each tenant gets one row per report
            // date.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.im);
            Property(x => x.audioVideo);
            Property(x => x.appSharing);
            Property(x => x.web);
            Property(x => x.dialInOut3rdParty);
            Property(x => x.dialInOutMicrosoft);
        }

    }
}

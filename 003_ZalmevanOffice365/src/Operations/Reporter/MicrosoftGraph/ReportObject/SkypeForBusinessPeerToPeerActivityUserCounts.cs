/*
 * Defines per-date peer-to-peer activity counts for a tenant, covering IM, audio, video, app
 * sharing and file transfer, together with their NHibernate mapping. Transform fills null counts
 * with 0, and the mapping stores the five counts under a composed key of tenantId and reportDate,
 * the same pair that Equals and GetHashCode use.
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
    public class SkypeForBusinessPeerToPeerActivityUserCounts : UsageReport
    {
        public virtual int? im { get; set; }
        public virtual int? audio { get; set; }
        public virtual int? video { get; set; }
        public virtual int? appSharing { get; set; }
        public virtual int? fileTransfer { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // Casting an object of another type throws and is caught, so the result is false;
                // null also yields false.
                var toCompare = (SkypeForBusinessPeerToPeerActivityUserCounts)obj;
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
            // Follows the same pattern as Equals: tenant and date are joined with a bar, as in
            // "T|D", and then hashed.
            return string.Join("|", new List<object> { tenantId, reportDate }).GetHashCode();
        }

        public override void Transform()
        {
            // Null counts become 0, so after Transform each of the five mapped count columns gets
            // a number.
            im = im ?? 0;
            audio = audio ?? 0;
            video = video ?? 0;
            appSharing = appSharing ?? 0;
            fileTransfer = fileTransfer ?? 0;
        }
    }

    public class SkypeForBusinessPeerToPeerActivityUserCountsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<SkypeForBusinessPeerToPeerActivityUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SkypeForBusinessPeerToPeerActivityUserCounts).Name);

        public SkypeForBusinessPeerToPeerActivityUserCountsMap()
        {
            Table(tableName);
            // NHibernate compares composed ids through Equals and GetHashCode, which here use the
            // same two fields.
            ComposedId(map => { map.Property(x => x.tenantId); map.Property(x => x.reportDate); });
            this.Property(x => x.im);
            this.Property(x => x.audio);
            this.Property(x => x.video);
            this.Property(x => x.appSharing);
            this.Property(x => x.fileTransfer);
        }
    }
}

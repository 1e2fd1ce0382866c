/*
 * Defines a SharePoint file-activity record and its NHibernate table mapping. Transform fills in
 * missing counts before the record is stored. Equals and GetHashCode read the same two fields that
 * the mapping uses as its composite key, so a collection and the session see the same identity.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointActivityFileCounts : UsageReport
    {
        public virtual int? viewedOrEdited { get; set; }
        public virtual int? synced { get; set; }
        public virtual int? sharedInternally { get; set; }
        public virtual int? sharedExternally { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A null argument or an object of another type returns false: a failed cast throws
                // and is caught, and a null item either fails the tenant check or throws on the
                // date access, which is also caught.
                SharePointActivityFileCounts item = (SharePointActivityFileCounts)obj;
                // Equality uses tenant and report date, matching the mapped key; reportPeriod is
                // ignored in both.
                if (item?.tenantId == tenantId && item.reportDate == reportDate)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Joins tenantId and reportDate with a bar and hashes the string, so objects that
            // Equals treats as equal get the same hash; a null value becomes an empty segment.
            return (string.Join("|", new List<Object>() { tenantId, reportDate })).GetHashCode();

        }

        /// <summary>
        /// Every mapped count column gets a value, because each null count becomes zero.
        /// </summary>
        public override void Transform()
        {
            viewedOrEdited = viewedOrEdited ?? 0;

            synced = synced ?? 0;

            sharedInternally = sharedInternally ?? 0;

            sharedExternally = sharedExternally ?? 0;
        }
    }

    public class SharePointActivityFileCountsMap : ClassMapping<SharePointActivityFileCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointActivityFileCounts).Name);

        public SharePointActivityFileCountsMap()
        {
            Table(tableName);
            // The composite key is tenant plus report date, so loading or saving a second record
            // with the same pair refers to the same row.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            this.Property(x => x.viewedOrEdited);
            this.Property(x => x.synced);
            this.Property(x => x.sharedInternally);
            this.Property(x => x.sharedExternally);
        }
    }
}

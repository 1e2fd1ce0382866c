/*
 * Holds one OneDrive account row of a usage report and maps it to a database table. Identity rests
 * on tenant, refresh date, site id and owner display name, and Equals, GetHashCode and the
 * composed key all use these four fields. Transform derives the two percentage fields from the raw
 * byte and file counts, so it only gives useful results once those counts have been filled.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class OneDriveUsageAccountDetail : UsageReport
    {
        public virtual string? siteUrl { get; set; }
        public virtual string ownerDisplayName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int? fileCount { get; set; }
        public virtual int? activeFileCount { get; set; }
        public virtual long? storageUsedInBytes { get; set; }
        public virtual long? storageAllocatedInBytes { get; set; }
        public virtual double? storageUsedPercent { get; set; }
        public virtual double? activeFilePercent { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual string ownerPrincipalName { get; set; }

        /// <summary>
        /// Equality uses tenant, refresh date, siteId and owner display name, the same fields as
        /// the mapped key.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A foreign type makes the cast throw, and the empty catch turns that into false.
                // A null argument also ends in false, either through the null-conditional
                // comparison or through the caught exception.
                var other = (OneDriveUsageAccountDetail)obj;

                return other?.tenantId == this.tenantId
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.siteId == this.siteId
                    && other.ownerDisplayName == this.ownerDisplayName;
            }
            catch (Exception ex) { }

            return false;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same four fields that Equals compares, so equal objects
            // always hash alike.
            return String.Join("|", new List<object>
            {
                this.tenantId,
                this.reportRefreshDate,
                this.siteId,
                this.ownerDisplayName,
            }).GetHashCode();
        }

        public override void Transform()
        {
            // A null percentage becomes 0 here, so after Transform neither field is null, even
            // when the counts below are missing or zero.
            this.storageUsedPercent = this.storageUsedPercent ?? 0;
            this.activeFilePercent = this.activeFilePercent ?? 0;

            // Comparisons on nullable values are false when either side is null, so a missing
            // count skips the calculation and keeps the 0 set above. For example, 2,500,000 bytes
            // used of 10,000,000 allocated gives 0.25, which is stored as 25.
            if (this.storageAllocatedInBytes > 0 && this.storageUsedInBytes > 0)
            {
                var storagePercent = this.storageUsedInBytes / (double?)this.storageAllocatedInBytes;
                this.storageUsedPercent = Math.Round((double)storagePercent * 100, 2);
            }

            // activeFileCount may be 0, which gives 0%, but fileCount must be positive so the
            // ratio is finite. For example, 3 active of 8 files gives 0.375, stored as 37.5, and 1
            // of 3 gives 33.33 after rounding to two places. Casting to double? avoids integer
            // division.
            if (this.activeFileCount >= 0 && this.fileCount > 0)
            {
                var activeFilePercent = this.activeFileCount / (double?)this.fileCount;
                this.activeFilePercent = Math.Round((double)activeFilePercent * 100, 2);
            }

        }
    }

    public class OneDriveUsageAccountDetailMap : ClassMapping<OneDriveUsageAccountDetail>
    {
        /// <summary>
        /// Public and static, so other code can read the table name without creating a mapping
        /// instance.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(OneDriveUsageAccountDetail));

        public OneDriveUsageAccountDetailMap()
        {
            Table(tableName);
            // siteId is part of the database key, as it is in Equals and GetHashCode.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.siteId);
                map.Property(x => x.ownerDisplayName);
            });
            Property(x => x.reportRefreshDate);
            Property(x => x.siteUrl);
            Property(x => x.isDeleted);
            Property(x => x.lastActivityDate);
            Property(x => x.fileCount);
            Property(x => x.activeFileCount);
            Property(x => x.storageUsedInBytes);
            Property(x => x.storageAllocatedInBytes);
            Property(x => x.storageUsedPercent);
            Property(x => x.activeFilePercent);
            Property(x => x.ownerPrincipalName);
        }
    }
}

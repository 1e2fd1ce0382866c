/*
 * Holds one SharePoint site row of a usage report and maps it to a table keyed on tenant, refresh
 * date, site id and site URL. Equals and GetHashCode use those same four fields, so two rows count
 * as equal in memory when their keys match. Transform derives storagePercent from the byte counts
 * when both are usable and otherwise leaves it untouched.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Microsoft.Graph;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointSiteUsageDetail : UsageReport
    {
        public virtual Guid siteId { get; set; }
        public virtual string siteUrl { get; set; }
        public virtual string ownerDisplayName { get; set; }
        public virtual Guid? ownerId { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int? fileCount { get; set; }
        public virtual int? activeFileCount { get; set; }
        public virtual int? pageViewCount { get; set; }
        public virtual int? visitedPageCount { get; set; }
        public virtual long? storageUsedInBytes { get; set; }
        public virtual long? storageAllocatedInBytes { get; set; }
        public virtual double? storagePercent { get; set; }
        public virtual string rootWebTemplate { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual bool externalSharing { get; set; }
        public virtual string geolocation { get; set; }
        /// <summary>
        /// Starts as null, so the column stays null unless the report supplies an owner principal
        /// name.
        /// </summary>
        public virtual string ownerPrincipalName { get; set; } = null;
        public virtual Guid siteSensitivityLabelId { get; set; }
        public virtual string unmanagedDevicePolicy { get; set; }
        public virtual int anonymousLinkCount { get; set; }
        public virtual int companyLinkCount { get; set; }
        public virtual int secureLinkForGuestCount { get; set; }
        public virtual int secureLinkForMemberCount { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A foreign type makes the cast throw, and the catch returns false. A null
                // argument also ends in false.
                var other = (SharePointSiteUsageDetail)obj;

                return other?.tenantId == this.tenantId
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.siteId == this.siteId
                    && other.siteUrl == this.siteUrl;
            }
            catch (Exception ex) { }

            return false;
        }

        public override int GetHashCode()
        {
            // The fields are joined with "|" into one string before hashing, and a null field adds
            // an empty segment rather than throwing.
            return String.Join("|", new List<object>
            {
                this.tenantId,
                this.reportRefreshDate,
                this.siteId,
                this.siteUrl
            }).GetHashCode();
        }

        public override void Transform()
        {
            // Both the allocation and the used storage are checked, so the ratio below is never
            // null when it is cast to double.
            if (storageAllocatedInBytes > 0 && storageUsedInBytes.HasValue)
            {
                // Unlike the OneDrive rows, a null storagePercent is not defaulted to 0, so a site
                // without an allocation keeps whatever value it had, possibly null. For example, 0
                // bytes used of 1,000 allocated gives 0, and 750 of 1,000 gives 75. The local
                // variable shadows the property, which is why the assignment needs this.
                var storagePercent = storageUsedInBytes / (double?)storageAllocatedInBytes;
                // Math.Round with no MidpointRounding argument rounds halfway cases to the even
                // digit.
                this.storagePercent = Math.Round((double)storagePercent * 100, 2);
            }
        }
    }

    public class SharePointSiteUsageDetailMap : ClassMapping<SharePointSiteUsageDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointSiteUsageDetail));

        public SharePointSiteUsageDetailMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.siteId);
                map.Property(x => x.siteUrl);
            });
            Property(x => x.ownerDisplayName);
            Property(x => x.isDeleted);
            Property(x => x.lastActivityDate);
            Property(x => x.fileCount);
            Property(x => x.activeFileCount);
            Property(x => x.pageViewCount);
            Property(x => x.visitedPageCount);
            Property(x => x.storageUsedInBytes);
            Property(x => x.storageAllocatedInBytes);
            Property(x => x.storagePercent);
            Property(x => x.rootWebTemplate);
            Property(x => x.ownerId);

            Property(x => x.externalSharing);
            Property(x => x.geolocation);
            Property(x => x.ownerPrincipalName);
            Property(x => x.siteSensitivityLabelId);
            Property(x => x.unmanagedDevicePolicy);
            Property(x => x.anonymousLinkCount);
            Property(x => x.companyLinkCount);
            Property(x => x.secureLinkForGuestCount);
            Property(x => x.secureLinkForMemberCount);
        }
    }

}

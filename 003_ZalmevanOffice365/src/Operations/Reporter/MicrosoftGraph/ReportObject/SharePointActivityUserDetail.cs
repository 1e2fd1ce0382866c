/*
 * Holds one user's SharePoint activity row of a usage report and maps it to a table. Transform
 * sets userId from UserIdCache.Get for the tenant and principal name, and it serializes the
 * assigned product list into a string column. Transform therefore has to run before the row is
 * saved: userId is part of the composed key, and the list itself is not mapped, only its text
 * copy.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using Microsoft.Graph;
using Newtonsoft.Json;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointActivityUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual int? viewedOrEditedFileCount { get; set; }
        public virtual int? syncedFileCount { get; set; }
        public virtual int? sharedInternallyFileCount { get; set; }
        public virtual int? sharedExternallyFileCount { get; set; }
        public virtual int? visitedPageCount { get; set; }
        /// <summary>
        /// Kept only in memory. Transform copies it as JSON text into T_assignedProducts, which is
        /// the column that gets mapped.
        /// </summary>
        public virtual List<string>? assignedProducts { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual Guid userId { get; set; }
        public virtual string T_assignedProducts { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure on a foreign type is caught below and yields false, and a null
                // argument yields false as well.
                var other = (SharePointActivityUserDetail)obj;

                return other?.tenantId == this.tenantId
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.userPrincipalName == this.userPrincipalName;
            }
            catch (Exception ex) { }

            return false;
        }

        public override int GetHashCode()
        {
            // String.Join writes a null field as an empty string, so a missing userPrincipalName
            // still yields a hash instead of an exception.
            return String.Join("|", new List<object>
            {
                this.tenantId,
                this.reportRefreshDate,
                this.userPrincipalName,
            }).GetHashCode();
        }

        public override void Transform()
        {
            this.userId = UserIdCache.Get(tenantId, userPrincipalName);
            // The null-conditional operator leaves T_assignedProducts null when no list was read,
            // instead of throwing.
            T_assignedProducts = assignedProducts?.ToJsonString(false);
        }
    }

    public class SharePointActivityUserDetailMap : ClassMapping<SharePointActivityUserDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointActivityUserDetail));

        public SharePointActivityUserDetailMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.userId);
                map.Property(x => x.userPrincipalName);
            });
            Property(x => x.reportRefreshDate);
            Property(x => x.userPrincipalName);
            Property(x => x.isDeleted);
            Property(x => x.deletedDate);
            Property(x => x.lastActivityDate);
            Property(x => x.viewedOrEditedFileCount);
            Property(x => x.syncedFileCount);
            Property(x => x.sharedInternallyFileCount);
            Property(x => x.sharedExternallyFileCount);
            Property(x => x.visitedPageCount);
            // The length of 4001 lets the serialized product list run past 4000 characters.
            Property(x => x.T_assignedProducts, mapping => mapping.Length(4001));
        }
    }
}

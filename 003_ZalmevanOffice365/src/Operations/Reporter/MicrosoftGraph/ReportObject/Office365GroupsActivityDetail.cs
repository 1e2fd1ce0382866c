/*
 * Holds one row of a Microsoft 365 groups activity report and maps it to its own table. Transform
 * normalizes a row: it resolves the owner's principal name to an id through UserIdCache, replaces
 * missing counts with zero, and fills an empty group name by looking up the group id. Equals and
 * GetHashCode use the same four fields that the map declares as the composite key, so two rows
 * compare equal exactly when their keys match.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365GroupsActivityDetail : UsageReport
    {
        public virtual string groupDisplayName { get; set; }

        public virtual bool isDeleted { get; set; }

        public virtual string ownerPrincipalName { get; set; }

        public virtual DateTime? lastActivityDate { get; set; }

        public virtual string groupType { get; set; }

        public virtual int? memberCount { get; set; }

        public virtual int? externalMemberCount { get; set; }

        public virtual int? exchangeReceivedEmailCount { get; set; }

        public virtual int? sharePointActiveFileCount { get; set; }

        public virtual int? yammerPostedMessageCount { get; set; }

        public virtual int? yammerReadMessageCount { get; set; }

        public virtual int? yammerLikedMessageCount { get; set; }

        public virtual long? exchangeMailboxTotalItemCount { get; set; }

        public virtual long? exchangeMailboxStorageUsedInBytes { get; set; }

        public virtual int? sharePointTotalFileCount { get; set; }

        public virtual long? sharePointSiteStorageUsedInBytes { get; set; }

        public virtual string reportPeriod { get; set; }

        public virtual Guid groupId { get; set; }

        public virtual Guid groupOwnerId { get; set; }

        public virtual long? teamsChannelMessagesCount { get; set; }

        public virtual long? teamsMeetingsOrganizedCount { get; set; }

        /// <summary>
        /// A null argument casts to null, and the null-conditional check then fails, so the method
        /// returns false. An object of another type makes the cast throw, and the catch also
        /// returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var AUD = (Office365GroupsActivityDetail)obj;
                if (AUD?.tenantId == tenantId && AUD.reportRefreshDate == reportRefreshDate && AUD.groupId == groupId && AUD.groupDisplayName == groupDisplayName)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes a string built by joining the key values with '|', so objects that Equals
            // treats as equal produce the same string and the same hash, for example
            // "7|<date>|<guid>|Sales" for tenant 7 and group "Sales".
            return string.Join('|', new List<dynamic> { tenantId, reportRefreshDate, groupId, groupDisplayName }).GetHashCode();
        }

        /// <summary>
        /// Fills groupOwnerId from the cache, keyed by tenant and owner principal name, before
        /// normalizing the counts. Because groupDisplayName can change here, the result of Equals
        /// and GetHashCode for the same object can differ before and after this call.
        /// </summary>
        public override void Transform()
        {
            // ownerPrincipalName -> groupOwnerId
            groupOwnerId = UserIdCache.Get(tenantId, ownerPrincipalName);

            // Initialize Integer vlaues with Zero instead of NULL
            memberCount = memberCount == null ? 0 : memberCount;
            // After this block none of the count or size fields is null, although the mapping
            // still declares them as nullable columns.
            externalMemberCount = externalMemberCount == null ? 0 : externalMemberCount;
            exchangeReceivedEmailCount = exchangeReceivedEmailCount == null ? 0 : exchangeReceivedEmailCount;
            sharePointActiveFileCount = sharePointActiveFileCount == null ? 0 : sharePointActiveFileCount;
            yammerPostedMessageCount = yammerPostedMessageCount == null ? 0 : yammerPostedMessageCount;
            yammerReadMessageCount = yammerReadMessageCount == null ? 0 : yammerReadMessageCount;
            yammerLikedMessageCount = yammerLikedMessageCount == null ? 0 : yammerLikedMessageCount;
            exchangeMailboxTotalItemCount = exchangeMailboxTotalItemCount == null ? 0 : exchangeMailboxTotalItemCount;
            exchangeMailboxStorageUsedInBytes = exchangeMailboxStorageUsedInBytes == null ? 0 : exchangeMailboxStorageUsedInBytes;
            sharePointTotalFileCount = sharePointTotalFileCount == null ? 0 : sharePointTotalFileCount;
            sharePointSiteStorageUsedInBytes = sharePointSiteStorageUsedInBytes == null ? 0 : sharePointSiteStorageUsedInBytes;
            teamsChannelMessagesCount = teamsChannelMessagesCount == null ? 0 : teamsChannelMessagesCount;
            teamsMeetingsOrganizedCount = teamsMeetingsOrganizedCount == null ? 0 : teamsMeetingsOrganizedCount;

            try
            {
                // Only a missing or empty name triggers the lookup. The lookup reads the name from
                // UserIdCache by tenant and group id.
                if (groupDisplayName.IsNullOrEmpty())
                {
                    groupDisplayName = UserIdCache.getUpn(tenantId, groupId);
                }
            }
            catch (Exception)
            {
                // A failed lookup is only logged as a warning. The name stays as it was and
                // Transform still returns normally.
                Log.Warn("Excpetion occurred in parsing the groupDisplayName in Office365GroupsActivityDetail");
            }
        }
    }

    /// <summary>
    /// Maps the groups activity entity. Its composite key matches the four fields compared in
    /// Equals.
    /// </summary>
    public class Office365GroupsActivityDetailMap : ClassMapping<Office365GroupsActivityDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365GroupsActivityDetail).Name);

        public Office365GroupsActivityDetailMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property<int>(x => x.tenantId);
                map.Property<DateTime>(x => x.reportRefreshDate);
                map.Property<Guid>(x => x.groupId);
                map.Property<string>(x => x.groupDisplayName);
            });
            Property<bool>(x => x.isDeleted);
            Property<string>(x => x.ownerPrincipalName);
            // This column receives the id that Transform resolves from ownerPrincipalName.
            Property<Guid>(x => x.groupOwnerId);
            Property<DateTime?>(x => x.lastActivityDate);
            Property<string>(x => x.groupType);
            Property<int?>(x => x.memberCount);
            Property<int?>(x => x.externalMemberCount);
            Property<int?>(x => x.exchangeReceivedEmailCount);
            Property<int?>(x => x.sharePointActiveFileCount);
            Property<int?>(x => x.yammerPostedMessageCount);
            Property<int?>(x => x.yammerReadMessageCount);
            Property<int?>(x => x.yammerLikedMessageCount);
            Property<long?>(x => x.exchangeMailboxTotalItemCount);
            Property<long?>(x => x.exchangeMailboxStorageUsedInBytes);
            Property<int?>(x => x.sharePointTotalFileCount);
            Property<long?>(x => x.sharePointSiteStorageUsedInBytes);
            Property<long?>(x => x.teamsChannelMessagesCount);
            Property<long?>(x => x.teamsMeetingsOrganizedCount);
        }
    }
}

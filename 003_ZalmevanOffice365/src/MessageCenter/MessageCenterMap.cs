/*
 * Maps the MessageCenter entity to its database table and builds its one secondary index. The
 * constructor declares a composite key and the column mappings, with a fixed length on the
 * free-text columns. CreateIndexes is a separate static step that creates the start-date index
 * through a batch tracker. The tracker lets a run skip index work once nothing is pending. Both
 * parts share tableName, so the index always targets the mapped table.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Activity.Schema;

namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterMap : ClassMapping<MessageCenter>
    {
        /// <summary>
        /// The name is built from the entity type's name by the camel-to-underscore helper.
        /// Renaming the class therefore renames the table, and CreateIndexes follows automatically.
        /// </summary>
        public static string tableName = StringUtil.CamelCaseToUnderscroreCase(typeof(MessageCenter).Name);

        public MessageCenterMap()
        {
            Table(tableName);
            // Rows are keyed by the pair TenantId plus MessageId. The same message id can exist
            // once per tenant. MessageCenterService sets TenantId on each record before saving so
            // that this key is complete.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.MessageId);
            });

            Property(x => x.StartDateTime);
            Property(x => x.EndDateTime);
            Property(x => x.ActBy);
            // Text properties given a mapping lambda all receive the same length of 4001.
            // Properties listed without a lambda keep NHibernate's default type and length for
            // their CLR type.
            Property(x => x.Title, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.Services, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.PlatformsServices, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.TargetedRelease, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.TimingOfChange, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.Platform, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.LastUpdated);
            Property(x => x.Severity);
            Property(x => x.StatusForOrg, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnAndroid, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnDesktop, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnIOS, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnLinux, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnMac, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.StatusForOrgOnWeb, mapping
                =>
            {
                mapping.Length(4001);
            });
            Property(x => x.LastUpdateTimeOnAndroid);
            Property(x => x.LastUpdateTimeOnDesktop);
            Property(x => x.LastUpdateTimeOnIOS);
            Property(x => x.LastUpdateTimeOnLinux);
            Property(x => x.LastUpdateTimeOnMac);
            Property(x => x.LastUpdateTimeOnWeb);
            Property(x => x.LastUpdateTimeOnAll);
            Property(x => x.ServiceCount);
            Property(x => x.AffectsMultipleServices);
            Property(x => x.Tags, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.Category, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.CategoryCode);
            Property(x => x.Summary, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.HasRoadmapLink);
            Property(x => x.IsMajorChange);
            Property(x => x.HasAttachments);
            Property(x => x.IsRead);
            Property(x => x.IsArchived);
            Property(x => x.IsFavorited);
            Property(x => x.RoadmapCount);
            Property(x => x.TagCount);
            Property(x => x.DaysSinceLastUpdated);
            Property(x => x.DaysUntilActionRequired);
            Property(x => x.UrgencyLevel);
            Property(x => x.RequiresImmediateAttention);
            Property(x => x.IsOverdue);
            Property(x => x.RoadmapIds, mapping =>
            {
                mapping.Length(4001);
            });
        }

        /// <summary>
        /// Returns true when no index task is pending, either before any work or after running it.
        /// It returns false when the tracker still reports pending work after Done.
        /// </summary>
        public static bool CreateIndexes()
        {
            var tracker = new BatchExecutionTracker("DBIndex_MessageCenter", false);
            // When the tracker has nothing pending, the method skips the index creation entirely.
            if (!tracker.HasAnyPendingTask())
                return true;

            // The task is registered under a key made from the table name. It creates a descending
            // BTree index on the start date column. The column name is produced with the same
            // camel-to-underscore conversion used for the table name.
            tracker.Execute(tableName + "_startDateTime", () => DBService.CreateIndex(tableName,
                new List<string>() { "StartDateTime".CamelCaseToUnderscroreCase() + " DESC" }, null, false,
                indexType: "BTree"));

            tracker.Done(false, false);

            // The pending state is read again after Done. The returned status therefore reflects
            // whether the index task was recorded as completed.
            var indexStatus = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {indexStatus}");

            return indexStatus;
        }
    }
}

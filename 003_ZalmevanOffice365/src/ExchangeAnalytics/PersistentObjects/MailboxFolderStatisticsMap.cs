/*
 * Maps the MailboxFolderStatistics entity onto a relational table through NHibernate's
 * mapping-by-code API. A static field builds the table name once, and the constructor applies that
 * name, declares a four-part composite key, and registers the remaining properties as columns.
 * Many properties get an explicit length of 4001, while the others keep the type and size
 * NHibernate infers from the property. A ModelMapper picks up this class and compiles these calls
 * into the configuration used to build the session factory.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// Deriving from ClassMapping lets a ModelMapper find this class and apply each call made in
    /// the constructor to the entity named by the generic argument.
    /// </summary>
    public class MailboxFolderStatisticsMap : ClassMapping<MailboxFolderStatistics>
    {
        /// <summary>
        /// The static initializer sets this once, before the first constructor call, from the
        /// "Email_" prefix plus the converted type name. The field is public and writable, so a
        /// reassignment only changes the table if it happens before this map is constructed.
        /// </summary>
        public static string tableName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxFolderStatistics).Name);

        public MailboxFolderStatisticsMap()
        {
            // The table name is read at construction time, so the map uses whatever value
            // tableName holds at that moment.
            Table(tableName);
            // A row is identified by all four values together. Loads, updates and deletes by id
            // must supply partitionId, TenantId, MailboxId and FolderId, and two objects with the
            // same four values refer to the same row.
            ComposedId(map =>
                {
                    // With the partition identifier in the key, the same tenant, mailbox and
                    // folder can be stored once per partition. For example, one folder saved under
                    // two different partitionId values gives two separate rows.
                    map.Property(x => x.partitionId);
                    map.Property(x => x.TenantId);
                    map.Property(x => x.MailboxId);
                    map.Property(x => x.FolderId);
                }

            );
            // Properties mapped without a customizer take their column name and type from
            // NHibernate's defaults for that property.
            Property(x => x.Date);
            Property(x => x.CreationTime);
            Property(x => x.LastModifiedTime);
            // The 4001 length is the column size NHibernate declares when it generates the schema
            // and sizes string parameters. Every customized property below repeats the same value.
            Property(x => x.Name, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.FolderPath, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ParentFolderId, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.FolderType, mapping =>
            {
            mapping.Length(4001);
            });
            // ContentFolder has no customizer, so it keeps its inferred type and size, unlike the
            // string-length columns around it.
            Property(x => x.ContentFolder);
            Property(x => x.ContentMailboxGuid, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.RawContentMailboxGuid);
            Property(x => x.Movable);
            Property(x => x.RecoverableItemsFolder);
            Property(x => x.AssociatedIPMFolderPath, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ContainerClass, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.Flags, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TargetQuota, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.StorageQuota, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.StorageWarningQuota, mapping =>
            {
            mapping.Length(4001);
            });
            // The item counts are mapped without a length, so each keeps the default mapping for
            // its property type.
            Property(x => x.VisibleItemsInFolder);
            Property(x => x.HiddenItemsInFolder);
            Property(x => x.ItemsInFolder);
            Property(x => x.DeletedItemsInFolder);
            Property(x => x.FolderSize, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ItemsInFolderAndSubfolders);
            Property(x => x.DeletedItemsInFolderAndSubfolders);
            Property(x => x.FolderAndSubfolderSize, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.CurrentSchemaVersion, mapping =>
            {
            mapping.Length(4001);
            });
            // The eight oldest and newest received and modified dates, for live and deleted items,
            // are mapped one-to-one to their own columns with default types.
            Property(x => x.OldestItemReceivedDate);
            Property(x => x.NewestItemReceivedDate);
            Property(x => x.OldestDeletedItemReceivedDate);
            Property(x => x.NewestDeletedItemReceivedDate);
            Property(x => x.OldestItemLastModifiedDate);
            Property(x => x.NewestItemLastModifiedDate);
            Property(x => x.OldestDeletedItemLastModifiedDate);
            Property(x => x.NewestDeletedItemLastModifiedDate);
            Property(x => x.ManagedFolder, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.DeletePolicy, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ArchivePolicy, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.CompliancePolicy, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.RetentionFlags, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopSubject, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopSubjectSize, mapping =>
            {
            mapping.Length(4001);
            });
            // TopSubjectCount is mapped plainly, while the other TopSubject fields beside it get
            // the 4001 length.
            Property(x => x.TopSubjectCount);
            Property(x => x.TopSubjectClass, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopSubjectPath, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopSubjectReceivedTime);
            Property(x => x.TopSubjectFrom, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopClientInfoForSubject, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.TopClientInfoCountForSubject);
            Property(x => x.SearchFolders, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.AuditAuxMailboxGuid, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.AuditFolderStubSize, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.LastMovedTimeStamp);
            Property(x => x.LowLatencyContainerId, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.LowLatencyContainerFlags, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.LowLatencyContainerQuota, mapping =>
            {
            mapping.Length(4001);
            });
            // SearchFolder has default mapping, while the similarly named SearchFolders and
            // SearchFolderState get the explicit length.
            Property(x => x.SearchFolder);
            Property(x => x.Identity, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ConversationNamespace, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.IsFailedMovedFolder, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.Diagnostics, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.DiagnosticInfo, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.IsValid, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ObjectState, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.LastScannedDocumentId, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ElcRecrawlState, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ElcRecrawlStateReadMode, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.ElcTeamsScanCompleted, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.WhenLabeled, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.SearchFolderState, mapping =>
            {
            mapping.Length(4001);
            });
            // The two percentages and FolderSizeInBytes are stored as separate plain columns, next
            // to the size columns that carry a length.
            Property(x => x.PercentageToParentFolder);
            Property(x => x.PercentageToRootFolder);
            Property(x => x.FolderSizeInBytes);
            Property(x => x.FolderSizeAggregated, mapping =>
            {
            mapping.Length(4001);
            });
            Property(x => x.FolderSizeAndSubfolderSizeInBytes);
            // FolderSizeAndSubfolderSizeAggregated has no length, while FolderSizeAggregated just
            // above it does.
            Property(x => x.FolderSizeAndSubfolderSizeAggregated);
            // The entry and REST identifiers, raw and encoded, use default mapping. Any of them
            // that is a string therefore gets NHibernate's default string length, not the 4001
            // used above.
            Property(x => x.EntryId);
            Property(x => x.ParentEntryId);
            Property(x => x.RestId);
            Property(x => x.ParentRestId);
            Property(x => x.RestIdEncoded);
            Property(x => x.ParentRestIdEncoded);
        }
    }
}

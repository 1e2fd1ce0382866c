/*
 * Holds one mailbox's statistics as a flat set of settable properties. The archive mailbox's
 * figures sit in ArchiveMailbox_-prefixed properties beside the primary ones. Nothing here
 * computes or validates a value: counts, sizes, quotas, flags and timestamps are whatever a caller
 * assigns. The only logic is in two places. The crawl-version dictionary's getter falls back to a
 * second, JSON-ignored dictionary while its own backing field is null. A copy constructor
 * duplicates a fixed subset of the primary-mailbox properties. Every property is virtual, so a
 * subclass or proxy can override its accessors.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MailboxStatistics
    {
        /// <summary>
        /// Guid.Empty until assigned. The copy constructor copies it, but not
        /// ArchiveMailbox_MailboxGuid, which is stored separately.
        /// </summary>
        public virtual Guid MailboxGuid { get; set; }
        public virtual string CurrentSchemaVersion { get; set; }
        public virtual int AssociatedItemCount { get; set; }
        public virtual int DeletedItemCount { get; set; }
        /// <summary>
        /// Every DateTime property here is DateTime.MinValue when never set, so an unset time
        /// cannot be told apart from an explicit MinValue. No time-zone conversion happens in this
        /// class, and the Kind is kept as assigned.
        /// </summary>
        public virtual DateTime DisconnectDate { get; set; }
        /// <summary>
        /// DisconnectReason, MailboxType and StorageLimitStatus are raw ints. This class attaches
        /// no meaning or range to them and accepts any int, including negatives.
        /// </summary>
        public virtual int DisconnectReason { get; set; }
        public virtual int ItemCount { get; set; }
        public virtual string LastLoggedOnUserAccount { get; set; }
        public virtual DateTime LastLogoffTime { get; set; }
        public virtual DateTime LastLogonTime { get; set; }
        public virtual string LegacyDN { get; set; }
        public virtual int MailboxType { get; set; }
        public virtual int StorageLimitStatus { get; set; }
        /// <summary>
        /// Sizes are long, so totals above int.MaxValue fit. Nothing checks that they are
        /// non-negative or consistent with each other.
        /// </summary>
        public virtual long TotalDeletedItemSize { get; set; }
        public virtual long TotalItemSize { get; set; }
        public virtual string MailboxTableIdentifier { get; set; }
        public virtual string DatabaseName { get; set; }
        public virtual bool IsDatabaseCopyActive { get; set; }
        public virtual bool IsQuarantined { get; set; }
        public virtual string QuarantineClients { get; set; }
        public virtual string QuarantineDescription { get; set; }
        public virtual DateTime QuarantineLastCrash { get; set; }
        public virtual DateTime QuarantineEnd { get; set; }
        public virtual string QuarantineFileVersion { get; set; }
        public virtual Guid ExternalDirectoryOrganizationId { get; set; }
        /// <summary>
        /// IsArchiveMailbox and IsMoveDestination are ints, not bools like IsQuarantined. Any int
        /// is kept as is, so code testing them must compare numbers rather than use them as
        /// conditions.
        /// </summary>
        public virtual int IsArchiveMailbox { get; set; }
        public virtual int IsMoveDestination { get; set; }
        /// <summary>
        /// These per-folder and hierarchy quotas are plain ints with no link to the counts above.
        /// Nothing here compares a count with its warning or receive quota.
        /// </summary>
        public virtual int MailboxMessagesPerFolderCountWarningQuota { get; set; }
        public virtual int MailboxMessagesPerFolderCountReceiveQuota { get; set; }
        public virtual int DumpsterMessagesPerFolderCountWarningQuota { get; set; }
        public virtual int DumpsterMessagesPerFolderCountReceiveQuota { get; set; }
        public virtual int FolderHierarchyChildrenCountWarningQuota { get; set; }
        public virtual int FolderHierarchyChildrenCountReceiveQuota { get; set; }
        public virtual int FolderHierarchyDepthWarningQuota { get; set; }
        public virtual int FolderHierarchyDepthReceiveQuota { get; set; }
        public virtual int FoldersCountWarningQuota { get; set; }
        public virtual int FoldersCountReceiveQuota { get; set; }
        public virtual int NamedPropertiesCountQuota { get; set; }
        public virtual long MessageTableTotalSize { get; set; }
        public virtual long MessageTableAvailableSize { get; set; }
        public virtual long AttachmentTableTotalSize { get; set; }
        public virtual long AttachmentTableAvailableSize { get; set; }
        public virtual long OtherTablesTotalSize { get; set; }
        public virtual long OtherTablesAvailableSize { get; set; }
        public virtual long DatabaseIssueWarningQuota { get; set; }
        public virtual long DatabaseProhibitSendQuota { get; set; }
        public virtual long DatabaseProhibitSendReceiveQuota { get; set; }
        public virtual string MapiIdentity { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual int ObjectClass { get; set; }
        public virtual string Database { get; set; }
        public virtual string ServerName { get; set; }
        public virtual string Identity { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual bool IsEncrypted { get; set; }
        public virtual Guid OwnerADGuid { get; set; }
        public virtual string MailboxTypeDetail { get; set; }
        public virtual bool IsClutterEnabled { get; set; }
        public virtual bool IsAbandonedMoveDestination { get; set; }
        public virtual long SystemMessageSize { get; set; }
        public virtual long SystemMessageCount { get; set; }
        public virtual long SystemMessageSizeWarningQuota { get; set; }
        public virtual long SystemMessageSizeShutoffQuota { get; set; }
        public virtual bool FastIsEnabled { get; set; }
        public virtual bool BigFunnelIsEnabled { get; set; }
        public virtual int ResourceUsageRollingAvgRop { get; set; }
        public virtual int ResourceUsageRollingAvgDatabaseReads { get; set; }
        public virtual long ResourceUsageRollingClientTypes { get; set; }
        public virtual int InactiveDays { get; set; }
        /// <summary>
        /// InactiveDays, UsedPercentage, the IsOver flags, IsNeverLoggedIn and MailboxSize are
        /// stored values, not computed from TotalItemSize or the quotas. They stay consistent only
        /// if the caller sets them together, and the copy constructor leaves them at 0 and false.
        /// </summary>
        public virtual double UsedPercentage { get; set; }
        public virtual bool IsOverQuota { get; set; }
        public virtual bool IsOverWarningQuota { get; set; }
        public virtual bool IsOverRecoverableItemsQuota { get; set; }
        public virtual bool IsOverRecoverableItemsWarningQuota { get; set; }
        public virtual bool IsNeverLoggedIn { get; set; }
        public virtual long MailboxSize { get; set; }
        public virtual int ArchiveMailbox_InactiveDays { get; set; }
        public virtual bool ArchiveMailbox_IsNeverLoggedIn { get; set; }
        public virtual long ArchiveMailbox_MailboxSize { get; set; }
        public virtual bool ArchiveMailbox_IsOverWarningQuota { get; set; }
        /// <summary>
        /// The activity timestamps from here to LastUserActionWorkloadAggregateTime are not copied
        /// by the copy constructor and stay at DateTime.MinValue in a copy.
        /// </summary>
        public virtual DateTime LastInteractionTime { get; set; }
        public virtual DateTime LastUserAccessTime { get; set; }
        public virtual DateTime LastUserActionTime { get; set; }
        public virtual DateTime LastEmailTime { get; set; }
        public virtual DateTime LastContactsTime { get; set; }
        public virtual DateTime LastCalendarTime { get; set; }
        public virtual DateTime LastTasksTime { get; set; }
        public virtual DateTime LastFileTime { get; set; }
        public virtual DateTime LastProfileTime { get; set; }
        public virtual DateTime LastUserActionUpdateTime { get; set; }
        public virtual DateTime LastUserActionWorkloadAggregateTime { get; set; }
        /// <summary>
        /// Properties typed as object accept any value with no conversion or checks, including null
        /// and boxed numbers. Code reading them must test the runtime type before casting. The copy
        /// constructor copies none of them.
        /// </summary>
        public virtual object MoveHistory { get; set; }
        public virtual object DataEncryptionPolicyId { get; set; }
        public virtual object KeyVersionIDs { get; set; }
        public virtual object AdvancedDataEncryptionDetails { get; set; }
        public virtual object BigFunnelFilterTableTotalSize { get; set; }
        public virtual object BigFunnelFilterTableAvailableSize { get; set; }
        public virtual object BigFunnelPostingListTableTotalSize { get; set; }
        public virtual object BigFunnelPostingListTableAvailableSize { get; set; }
        public virtual object BigFunnelLargePOITableTotalSize { get; set; }
        public virtual object BigFunnelLargePOITableAvailableSize { get; set; }
        public virtual object BigFunnelTotalPOISize { get; set; }
        public virtual object BigFunnelMessageCount { get; set; }
        public virtual object BigFunnelIndexedSize { get; set; }
        public virtual object BigFunnelPartiallyIndexedSize { get; set; }
        public virtual object BigFunnelNotIndexedSize { get; set; }
        public virtual object BigFunnelCorruptedSize { get; set; }
        public virtual object BigFunnelStaleSize { get; set; }
        public virtual object BigFunnelShouldNotBeIndexedSize { get; set; }
        public virtual object BigFunnelIndexedCount { get; set; }
        public virtual object BigFunnelPartiallyIndexedCount { get; set; }
        public virtual object BigFunnelNotIndexedCount { get; set; }
        public virtual object BigFunnelCorruptedCount { get; set; }
        public virtual object BigFunnelStaleCount { get; set; }
        public virtual object BigFunnelShouldNotBeIndexedCount { get; set; }
        public virtual object BigFunnelMailboxCreationVersion { get; set; }
        public virtual object NeedsToMove { get; set; }
        public virtual object MCDBMessageTablePercentReplicated { get; set; }
        public virtual object MCDBBigFunnelFilterTablePercentReplicated { get; set; }
        public virtual object MCDBBigFunnelLargePOITablePercentReplicated { get; set; }
        public virtual object MCDBBigFunnelPostingListTablePercentReplicated { get; set; }
        public virtual object BigFunnelMaintainRefiners { get; set; }
        public virtual object MCDBMessageTableTotalSize { get; set; }
        public virtual object MCDBMessageTableAvailableSize { get; set; }
        public virtual object MCDBOtherTablesTotalSize { get; set; }
        public virtual object MCDBOtherTablesAvailableSize { get; set; }
        public virtual object MCDBBigFunnelFilterTableTotalSize { get; set; }
        public virtual object MCDBBigFunnelFilterTableAvailableSize { get; set; }
        public virtual object MCDBBigFunnelLargePOITableTotalSize { get; set; }
        public virtual object MCDBBigFunnelLargePOITableAvailableSize { get; set; }
        public virtual object MCDBBigFunnelPostingListTableTotalSize { get; set; }
        public virtual object MCDBBigFunnelPostingListTableAvailableSize { get; set; }
        /// <summary>
        /// ObjectState through ResourceUsageTopEdgeEnvironments are likewise left at their defaults
        /// by the copy constructor.
        /// </summary>
        public virtual string ObjectState { get; set; }
        public virtual long TablesTotalSize { get; set; }
        public virtual long TablesTotalAvailableSize { get; set; }
        public virtual string DynamicCrawlersTasksBlob { get; set; }
        public virtual DateTime LastTableSizeStatisticsUpdate { get; set; }
        public virtual int ResourceUsageRollingAvgPagesDirtied { get; set; }
        public virtual DateTime ResourceUsageMinDateTime { get; set; }
        public virtual DateTime ResourceUsageMaxDateTime { get; set; }
        public virtual DateTime ResourceUsageLastInteractiveClientTime { get; set; }
        public virtual string ResourceUsageTopEdgeEnvironments { get; set; }

        /// <summary>
        /// Newtonsoft.Json skips this property both when writing and when reading. On a JSON round
        /// trip its contents survive only through ItemAssistantCrawlVersionBlob, whose getter
        /// returns this dictionary while its own backing field is null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual Dictionary<Guid, int> ItemAssistantCrawlVersionLegacyBlob { get; set; }

        /// <summary>
        /// Null until ItemAssistantCrawlVersionBlob is assigned. While it is null, the property
        /// reads the legacy dictionary instead.
        /// </summary>
        private Dictionary<Guid, int> _itemAssistantCrawlVersionBlob;

        /// <summary>
        /// Example: if the legacy dictionary holds one entry and nothing has been assigned, the
        /// getter returns that same legacy instance, so adding to the result changes the legacy
        /// dictionary. After a non-null assignment, the getter returns the assigned dictionary and
        /// the legacy one is no longer reachable through it. The getter returns null only when both
        /// are null.
        /// </summary>
        public virtual Dictionary<Guid, int> ItemAssistantCrawlVersionBlob
        {
            get => _itemAssistantCrawlVersionBlob ?? ItemAssistantCrawlVersionLegacyBlob;
            // Assigning null clears the field and brings the fallback back. The legacy property is
            // never written here.
            set => _itemAssistantCrawlVersionBlob = value;
        }
        /// <summary>
        /// The ArchiveMailbox_ properties mirror many primary properties for the archive mailbox,
        /// but they are independent storage. Setting a primary value never updates its archive
        /// counterpart, and the copy constructor copies none of them.
        /// </summary>
        public virtual int ArchiveMailbox_AssociatedItemCount { get; set; }
        public virtual int ArchiveMailbox_DeletedItemCount { get; set; }
        public virtual int ArchiveMailbox_ItemCount { get; set; }
        public virtual long ArchiveMailbox_TotalDeletedItemSize { get; set; }
        public virtual long ArchiveMailbox_TotalItemSize { get; set; }
        public virtual long ArchiveMailbox_MessageTableTotalSize { get; set; }
        public virtual long ArchiveMailbox_MessageTableAvailableSize { get; set; }
        public virtual long ArchiveMailbox_AttachmentTableTotalSize { get; set; }
        public virtual long ArchiveMailbox_AttachmentTableAvailableSize { get; set; }
        public virtual long ArchiveMailbox_OtherTablesTotalSize { get; set; }
        public virtual long ArchiveMailbox_OtherTablesAvailableSize { get; set; }
        public virtual long ArchiveMailbox_TablesTotalSize { get; set; }
        public virtual long ArchiveMailbox_TablesTotalAvailableSize { get; set; }
        public virtual string ArchiveMailbox_MailboxFeatureStorageProperty { get; set; }
        /// <summary>
        /// Unlike the primary ItemAssistantCrawlVersionBlob dictionary, this archive counterpart is
        /// a plain string with no legacy fallback.
        /// </summary>
        public virtual string ArchiveMailbox_ItemAssistantCrawlVersionBlob { get; set; }
        public virtual string ArchiveMailbox_DynamicCrawlersTasksBlob { get; set; }
        public virtual string ArchiveMailbox_DisplayName { get; set; }
        public virtual DateTime ArchiveMailbox_LastInteractionTime { get; set; }
        public virtual DateTime ArchiveMailbox_LastLogoffTime { get; set; }
        public virtual DateTime ArchiveMailbox_LastLogonTime { get; set; }
        public virtual DateTime ArchiveMailbox_LastTableSizeStatisticsUpdate { get; set; }
        public virtual DateTime ArchiveMailbox_LastUserActionTime { get; set; }
        public virtual Guid ArchiveMailbox_MailboxGuid { get; set; }
        public virtual long ArchiveMailbox_SystemMessageSize { get; set; }
        public virtual long ArchiveMailbox_SystemMessageCount { get; set; }
        public virtual int ArchiveMailbox_ResourceUsageRollingAvgRop { get; set; }
        public virtual int ArchiveMailbox_ResourceUsageRollingAvgDatabaseReads { get; set; }
        public virtual int ArchiveMailbox_ResourceUsageRollingAvgPagesDirtied { get; set; }
        public virtual long ArchiveMailbox_ResourceUsageRollingClientTypes { get; set; }
        public virtual DateTime ArchiveMailbox_ResourceUsageMinDateTime { get; set; }
        public virtual DateTime ArchiveMailbox_ResourceUsageMaxDateTime { get; set; }
        public virtual DateTime ArchiveMailbox_ResourceUsageLastInteractiveClientTime { get; set; }
        public virtual string ArchiveMailbox_ResourceUsageTopEdgeEnvironments { get; set; }
        public virtual string ArchiveMailbox_Identity { get; set; }
        public virtual string ArchiveMailbox_MapiIdentity { get; set; }

        /// <summary>
        /// Leaves every property at its type default: null strings, objects and dictionaries; zero
        /// numbers; false flags; Guid.Empty; and DateTime.MinValue.
        /// </summary>
        public MailboxStatistics() { }

        /// <summary>
        /// Copies only the properties assigned below, all of them primary-mailbox values. Each
        /// copied property is a string or value type, so the new instance shares no mutable object
        /// with source.
        /// </summary>
        public MailboxStatistics(MailboxStatistics source)
        {
            // A null source throws NullReferenceException on this first read, before any property
            // of the new instance is set.
            CurrentSchemaVersion = source.CurrentSchemaVersion;
            AssociatedItemCount = source.AssociatedItemCount;
            DeletedItemCount = source.DeletedItemCount;
            DisconnectDate = source.DisconnectDate;
            DisconnectReason = source.DisconnectReason;
            ItemCount = source.ItemCount;
            LastLoggedOnUserAccount = source.LastLoggedOnUserAccount;
            LastLogoffTime = source.LastLogoffTime;
            LastLogonTime = source.LastLogonTime;
            LegacyDN = source.LegacyDN;
            // MailboxGuid is assigned out of declaration order. This has no effect, because each
            // assignment only reads source.
            MailboxGuid = source.MailboxGuid;
            MailboxType = source.MailboxType;
            StorageLimitStatus = source.StorageLimitStatus;
            TotalDeletedItemSize = source.TotalDeletedItemSize;
            TotalItemSize = source.TotalItemSize;
            MailboxTableIdentifier = source.MailboxTableIdentifier;
            DatabaseName = source.DatabaseName;
            IsDatabaseCopyActive = source.IsDatabaseCopyActive;
            IsQuarantined = source.IsQuarantined;
            QuarantineClients = source.QuarantineClients;
            QuarantineDescription = source.QuarantineDescription;
            QuarantineLastCrash = source.QuarantineLastCrash;
            QuarantineEnd = source.QuarantineEnd;
            QuarantineFileVersion = source.QuarantineFileVersion;
            ExternalDirectoryOrganizationId = source.ExternalDirectoryOrganizationId;
            IsArchiveMailbox = source.IsArchiveMailbox;
            IsMoveDestination = source.IsMoveDestination;
            MailboxMessagesPerFolderCountWarningQuota = source.MailboxMessagesPerFolderCountWarningQuota;
            MailboxMessagesPerFolderCountReceiveQuota = source.MailboxMessagesPerFolderCountReceiveQuota;
            DumpsterMessagesPerFolderCountWarningQuota = source.DumpsterMessagesPerFolderCountWarningQuota;
            DumpsterMessagesPerFolderCountReceiveQuota = source.DumpsterMessagesPerFolderCountReceiveQuota;
            FolderHierarchyChildrenCountWarningQuota = source.FolderHierarchyChildrenCountWarningQuota;
            FolderHierarchyChildrenCountReceiveQuota = source.FolderHierarchyChildrenCountReceiveQuota;
            FolderHierarchyDepthWarningQuota = source.FolderHierarchyDepthWarningQuota;
            FolderHierarchyDepthReceiveQuota = source.FolderHierarchyDepthReceiveQuota;
            FoldersCountWarningQuota = source.FoldersCountWarningQuota;
            FoldersCountReceiveQuota = source.FoldersCountReceiveQuota;
            NamedPropertiesCountQuota = source.NamedPropertiesCountQuota;
            MessageTableTotalSize = source.MessageTableTotalSize;
            MessageTableAvailableSize = source.MessageTableAvailableSize;
            AttachmentTableTotalSize = source.AttachmentTableTotalSize;
            AttachmentTableAvailableSize = source.AttachmentTableAvailableSize;
            OtherTablesTotalSize = source.OtherTablesTotalSize;
            OtherTablesAvailableSize = source.OtherTablesAvailableSize;
            DatabaseIssueWarningQuota = source.DatabaseIssueWarningQuota;
            DatabaseProhibitSendQuota = source.DatabaseProhibitSendQuota;
            DatabaseProhibitSendReceiveQuota = source.DatabaseProhibitSendReceiveQuota;
            MapiIdentity = source.MapiIdentity;
            // Copying resumes here after MapiIdentity. DisplayName, ObjectClass, Database,
            // ServerName, Identity and OriginatingServer are skipped and stay null or zero in the
            // copy.
            IsValid = source.IsValid;
            IsEncrypted = source.IsEncrypted;
            OwnerADGuid = source.OwnerADGuid;
            MailboxTypeDetail = source.MailboxTypeDetail;
            IsClutterEnabled = source.IsClutterEnabled;
            IsAbandonedMoveDestination = source.IsAbandonedMoveDestination;
            SystemMessageSize = source.SystemMessageSize;
            SystemMessageCount = source.SystemMessageCount;
            SystemMessageSizeWarningQuota = source.SystemMessageSizeWarningQuota;
            SystemMessageSizeShutoffQuota = source.SystemMessageSizeShutoffQuota;
            FastIsEnabled = source.FastIsEnabled;
            BigFunnelIsEnabled = source.BigFunnelIsEnabled;
            ResourceUsageRollingAvgRop = source.ResourceUsageRollingAvgRop;
            ResourceUsageRollingAvgDatabaseReads = source.ResourceUsageRollingAvgDatabaseReads;
            // Copying stops here. The stored flags, activity times, object-typed values,
            // table-size totals, crawl dictionaries and all ArchiveMailbox_ properties keep their
            // defaults in the new instance.
            ResourceUsageRollingClientTypes = source.ResourceUsageRollingClientTypes;
        }
    }
}

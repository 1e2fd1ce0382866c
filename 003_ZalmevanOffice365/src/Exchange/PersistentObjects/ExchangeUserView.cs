/*
 * Holds one flat record per mailbox user, combining Exchange mailbox settings, mailbox and archive
 * statistics, directory user attributes, MFA and password state, subscription details and
 * delegated-permission summaries. The type is registered once, at type initialisation, as an alias
 * of Mailbox with the partition record manager. Apart from the stored properties, the class has
 * little logic. Identity is the pair of tenantId and Guid, and Equals and GetHashCode agree on it.
 * ScopeType and ScopeId are computed from tenantId alone and ignore writes. GetTableName returns
 * the view name that ExchangeUserViewMap exposes.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    
    /// <summary>
    /// Implements IPartitionRecord and IEntity. Only a few members have logic: the computed scope
    /// properties, Ids, the Equals and GetHashCode pair, and GetTableName. Every member is declared
    /// virtual, so a derived type can override any of them, including the computed ones.
    /// </summary>
    public class  ExchangeUserView : IPartitionRecord,IEntity
    {
        /// <summary>
        /// The runtime runs a static constructor at most once, before the first instance is created
        /// or any static member is touched. So the Mailbox alias below is registered before any
        /// ExchangeUserView exists in the process. Moving this call into ordinary code would make
        /// the registration depend on that code having run first.
        /// </summary>
        static ExchangeUserView()
        {
            // Registers this view under the Mailbox alias with the shared partition record info.
            // The generic argument order puts Mailbox first and ExchangeUserView second.
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<Mailbox, ExchangeUserView>();
        }
        

        /// <summary>
        /// Nullable tenant key. It is one half of the identity used by Equals and GetHashCode, and
        /// the only input to ScopeType and ScopeId. Null, zero and positive values each give
        /// different scope results, as traced at ScopeType.
        /// </summary>
        public virtual int? tenantId { get; set; }
        /// <summary>
        /// Second half of the identity. Two views with the same tenantId and Guid compare equal
        /// whatever their other properties hold. Being a non-nullable Guid, it always has a value,
        /// so null never enters this half of the comparison.
        /// </summary>
        public virtual Guid Guid { get; set; }   
        /// <summary>
        /// Non-nullable partition key. No member of this class reads it; its meaning comes from the
        /// code that fills and queries partitions.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Three role bit sets typed by DirectoryRoleTemplatesInfo. The class stores each one on
        /// its own and derives none from the others, so the code that assigns them must keep
        /// roleFlags consistent with the management and non-management sets.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        /// <summary>
        /// From here most properties are nullable values or strings. A null means no value was
        /// stored, which differs from false or zero, so readers need HasValue or ?? rather than
        /// assuming a default.
        /// </summary>
        public virtual string Database { get; set; }
        public virtual string MailboxProvisioningConstraint { get; set; }
        public virtual bool? MessageCopyForSentAsEnabled { get; set; }
        public virtual bool? MessageCopyForSendOnBehalfEnabled { get; set; }
        public virtual string MailboxProvisioningPreferences { get; set; }
        public virtual bool? UseDatabaseRetentionDefaults { get; set; }
        public virtual bool? RetainDeletedItemsUntilBackup { get; set; }
        public virtual bool? DeliverToMailboxAndForward { get; set; }
        public virtual bool? IsExcludedFromServingHierarchy { get; set; }
        public virtual bool? IsHierarchyReady { get; set; }
        public virtual bool? HasSnackyAppData { get; set; }
        public virtual bool? LitigationHoldEnabled { get; set; }
        public virtual bool? SingleItemRecoveryEnabled { get; set; }
        public virtual bool? RetentionHoldEnabled { get; set; }
        /// <summary>
        /// The start and end of the retention hold are independent nullable dates. The class
        /// enforces no ordering between them, and either one can be set without the other.
        /// </summary>
        public virtual DateTime? EndDateForRetentionHold { get; set; }
        public virtual DateTime? StartDateForRetentionHold { get; set; }
        public virtual string RetentionComment { get; set; }
        public virtual string RetentionUrl { get; set; }
        public virtual DateTime? LitigationHoldDate { get; set; }
        public virtual string LitigationHoldOwner { get; set; }
        public virtual long? LitigationHoldDuration { get; set; }
        public virtual string ManagedFolderMailboxPolicy { get; set; }
        public virtual string RetentionPolicy { get; set; }
        public virtual string AddressBookPolicy { get; set; }
        public virtual bool? CalendarRepairDisabled { get; set; }
        /// <summary>
        /// Non-nullable and separate from Guid. Equality looks only at Guid, so two views that
        /// differ only in ExchangeGuid still compare equal.
        /// </summary>
        public virtual Guid ExchangeGuid { get; set; }
        public virtual Guid? MailboxContainerGuid { get; set; }
        public virtual string UnifiedMailbox { get; set; }
        /// <summary>
        /// Plural-named values such as these are typed as plain strings. Any splitting into
        /// separate items has to happen in the code that reads them.
        /// </summary>
        public virtual string MailboxLocations { get; set; }
        public virtual string AggregatedMailboxGuids { get; set; }
        public virtual string ExchangeSecurityDescriptor { get; set; }
        public virtual int? ExchangeUserAccountControl { get; set; }
        public virtual string AdminDisplayVersion { get; set; }
        public virtual bool? MessageTrackingReadStatusEnabled { get; set; }
        public virtual int? ExternalOofOptions { get; set; }
        public virtual string ForwardingAddress { get; set; }
        public virtual string ForwardingSmtpAddress { get; set; }
        public virtual long? RetainDeletedItemsFor { get; set; }
        public virtual bool? IsMailboxEnabled { get; set; }
        public virtual string Languages { get; set; }
        public virtual string OfflineAddressBook { get; set; }
        /// <summary>
        /// Quota limits are nullable longs. A null quota is distinct from 0, so comparing a size
        /// such as TotalItemSize with ProhibitSendQuota must handle null on either side.
        /// </summary>
        public virtual long? ProhibitSendQuota { get; set; }
        public virtual long? ProhibitSendReceiveQuota { get; set; }
        public virtual long? RecoverableItemsQuota { get; set; }
        public virtual long? RecoverableItemsWarningQuota { get; set; }
        public virtual long? CalendarLoggingQuota { get; set; }
        public virtual bool? DowngradeHighPriorityMessagesEnabled { get; set; }
        public virtual string ProtocolSettings { get; set; }
        public virtual string RecipientLimits { get; set; }
        public virtual bool? ImListMigrationCompleted { get; set; }
        public virtual bool? IsResource { get; set; }
        public virtual bool? IsLinked { get; set; }
        public virtual bool? IsShared { get; set; }
        public virtual bool? IsRootPublicFolderMailbox { get; set; }
        public virtual string LinkedMasterAccount { get; set; }
        public virtual bool? ResetPasswordOnNextLogon { get; set; }
        public virtual int? ResourceCapacity { get; set; }
        public virtual string ResourceCustom { get; set; }
        public virtual int? ResourceType { get; set; }
        public virtual string RoomMailboxAccountEnabled { get; set; }
        public virtual string SamAccountName { get; set; }
        /// <summary>
        /// Each SCL threshold and its Enabled companion are stored as separate nullable ints. The
        /// class does not tie a threshold to its flag, so either can be null while the other holds
        /// a value.
        /// </summary>
        public virtual int? SCLDeleteThreshold { get; set; }
        public virtual int? SCLDeleteEnabled { get; set; }
        public virtual int? SCLRejectThreshold { get; set; }
        public virtual int? SCLRejectEnabled { get; set; }
        public virtual int? SCLQuarantineThreshold { get; set; }
        public virtual int? SCLQuarantineEnabled { get; set; }
        public virtual int? SCLJunkThreshold { get; set; }
        public virtual int? SCLJunkEnabled { get; set; }
        public virtual bool? AntispamBypassEnabled { get; set; }
        public virtual string ServerLegacyDN { get; set; }
        public virtual string ServerName { get; set; }
        public virtual int? UseDatabaseQuotaDefaults { get; set; }
        public virtual long? IssueWarningQuota { get; set; }
        public virtual long? RulesQuota { get; set; }
        public virtual string Office { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual bool? UMEnabled { get; set; }        
        public virtual int? MaxSafeSenders { get; set; }
        public virtual int? MaxBlockedSenders { get; set; }
        public virtual string NetID { get; set; }
        public virtual string ReconciliationId { get; set; }
        public virtual string WindowsLiveID { get; set; }
        public virtual string MicrosoftOnlineServicesID { get; set; }
        public virtual string ThrottlingPolicy { get; set; }
        public virtual string RoleAssignmentPolicy { get; set; }
        public virtual string DefaultPublicFolderMailbox { get; set; }
        public virtual string EffectivePublicFolderMailbox { get; set; }
        public virtual string SharingPolicy { get; set; }
        public virtual string RemoteAccountPolicy { get; set; }
        public virtual string MailboxPlan { get; set; }
        public virtual string ArchiveDatabase { get; set; }
        public virtual Guid? ArchiveGuid { get; set; }
        public virtual string ArchiveName { get; set; }
        public virtual string JournalArchiveAddress { get; set; }
        public virtual long? ArchiveQuota { get; set; }
        public virtual long? ArchiveWarningQuota { get; set; }
        public virtual string ArchiveDomain { get; set; }
        public virtual int? ArchiveStatus { get; set; }
        public virtual int? ArchiveState { get; set; }
        public virtual bool? DisabledMailboxLocations { get; set; }
        public virtual long? RemoteRecipientType { get; set; }
        public virtual string DisabledArchiveDatabase { get; set; }
        public virtual Guid? DisabledArchiveGuid { get; set; }
        public virtual string QueryBaseDN { get; set; }
        public virtual bool? QueryBaseDNRestrictionEnabled { get; set; }
        public virtual string MailboxMoveTargetMDB { get; set; }
        public virtual string MailboxMoveSourceMDB { get; set; }
        public virtual int? MailboxMoveFlags { get; set; }
        public virtual string MailboxMoveRemoteHostName { get; set; }
        public virtual string MailboxMoveBatchName { get; set; }
        public virtual int? MailboxMoveStatus { get; set; }
        public virtual string MailboxRelease { get; set; }
        public virtual string ArchiveRelease { get; set; }
        public virtual bool? IsPersonToPersonTextMessagingEnabled { get; set; }
        public virtual bool? IsMachineToPersonTextMessagingEnabled { get; set; }
        public virtual string UserSMimeCertificate { get; set; }
        public virtual string UserCertificate { get; set; }
        public virtual bool? CalendarVersionStoreDisabled { get; set; }
        public virtual string ImmutableId { get; set; }
        public virtual string PersistedCapabilities { get; set; }
        public virtual int? SKUAssigned { get; set; }
        public virtual bool? AuditEnabled { get; set; }
        public virtual long? AuditLogAgeLimit { get; set; }
        public virtual int? AuditAdmin { get; set; }
        public virtual int? AuditDelegate { get; set; }
        public virtual int? AuditOwner { get; set; }
        public virtual DateTime? WhenMailboxCreated { get; set; }
        public virtual string SourceAnchor { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual bool? IsSoftDeletedByRemove { get; set; }
        public virtual bool? IsSoftDeletedByDisable { get; set; }
        public virtual bool? IsInactiveMailbox { get; set; }
        public virtual bool? IncludeInGarbageCollection { get; set; }
        /// <summary>
        /// Unlike the nullable dates around it, this is a non-nullable DateTime. An unset value
        /// reads as DateTime.MinValue, not null, so checks must compare against that value instead
        /// of using HasValue.
        /// </summary>
        public virtual DateTime WhenSoftDeleted { get; set; }
        public virtual string InPlaceHolds { get; set; }
        public virtual string GeneratedOfflineAddressBooks { get; set; }
        public virtual bool? AccountDisabled { get; set; }
        public virtual DateTime? StsRefreshTokensValidFrom { get; set; }
        public virtual string Extensions { get; set; }
        public virtual bool? HasPicture { get; set; }
        public virtual bool? HasSpokenName { get; set; }
        public virtual string AcceptMessagesOnlyFrom { get; set; }
        public virtual string AcceptMessagesOnlyFromDLMembers { get; set; }
        public virtual string AcceptMessagesOnlyFromSendersOrMembers { get; set; }
        public virtual string AddressListMembership { get; set; }
        public virtual string Alias { get; set; }
        public virtual string ArbitrationMailbox { get; set; }
        public virtual string BypassModerationFromSendersOrMembers { get; set; }
        public virtual string OrganizationalUnit { get; set; }
        public virtual string CustomAttribute1 { get; set; }
        public virtual string CustomAttribute10 { get; set; }
        public virtual string CustomAttribute11 { get; set; }
        public virtual string CustomAttribute12 { get; set; }
        public virtual string CustomAttribute13 { get; set; }
        public virtual string CustomAttribute14 { get; set; }
        public virtual string CustomAttribute15 { get; set; }
        public virtual string CustomAttribute2 { get; set; }
        public virtual string CustomAttribute3 { get; set; }
        public virtual string CustomAttribute4 { get; set; }
        public virtual string CustomAttribute5 { get; set; }
        public virtual string CustomAttribute6 { get; set; }
        public virtual string CustomAttribute7 { get; set; }
        public virtual string CustomAttribute8 { get; set; }
        public virtual string CustomAttribute9 { get; set; }
        public virtual string ExtensionCustomAttribute1 { get; set; }
        public virtual string ExtensionCustomAttribute2 { get; set; }
        public virtual string ExtensionCustomAttribute3 { get; set; }
        public virtual string ExtensionCustomAttribute4 { get; set; }
        public virtual string ExtensionCustomAttribute5 { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string GrantSendOnBehalfTo { get; set; }
        public virtual string ExternalDirectoryObjectId { get; set; }
        /// <summary>
        /// A plain bool, unlike most flags here. It defaults to false, so a view whose source had
        /// no value for it cannot be told apart from one where the value really was false.
        /// </summary>
        public virtual bool HiddenFromAddressListsEnabled { get; set; }
        public virtual DateTime? LastExchangeChangedTime { get; set; }
        public virtual string LegacyExchangeDN { get; set; }
        public virtual long? MaxSendSize { get; set; }
        public virtual long? MaxReceiveSize { get; set; }
        public virtual string ModeratedBy { get; set; }
        public virtual bool? ModerationEnabled { get; set; }
        public virtual string PoliciesIncluded { get; set; }
        public virtual string PoliciesExcluded { get; set; }
        public virtual bool? EmailAddressPolicyEnabled { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual int? RecipientType { get; set; }
        public virtual long? RecipientTypeDetails { get; set; }
        public virtual string RejectMessagesFrom { get; set; }
        public virtual string RejectMessagesFromDLMembers { get; set; }
        public virtual string RejectMessagesFromSendersOrMembers { get; set; }
        public virtual bool? RequireSenderAuthenticationEnabled { get; set; }
        public virtual string SimpleDisplayName { get; set; }
        public virtual int? SendModerationNotifications { get; set; }
        public virtual string UMDtmfMap { get; set; }
        public virtual string WindowsEmailAddress { get; set; }
        public virtual string MailTip { get; set; }
        public virtual string MailTipTranslations { get; set; }
        /// <summary>
        /// Identity, Id and the computed Ids are three separate members. Only Ids is computed, and
        /// none of the three takes part in Equals or GetHashCode.
        /// </summary>
        public virtual string Identity { get; set; }
        public virtual bool? IsValid { get; set; }
        public virtual string ExchangeVersion { get; set; }
        public virtual string Name { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual DateTime? WhenChanged { get; set; }
        /// <summary>
        /// mailboxWhenCreated, WhenCreatedUTC and the later WhenCreated are stored independently.
        /// WhenCreated is non-nullable while these two are nullable, so the same missing creation
        /// time shows as null here but as DateTime.MinValue there.
        /// </summary>
        public virtual DateTime? mailboxWhenCreated { get; set; }
        public virtual DateTime? WhenChangedUTC { get; set; }
        public virtual DateTime? WhenCreatedUTC { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual bool? IsMonitoringMailbox { get; set; }
        /// <summary>
        /// A plain bool kept next to the nullable hold flags. The class does not derive it from
        /// LitigationHoldEnabled, RetentionHoldEnabled or the other hold properties.
        /// </summary>
        public virtual bool OnHold { get; set; }
        public virtual string MailboxRegion { get; set; }
        public virtual string MailboxRegionLastUpdateTime { get; set; }
        public virtual bool? IsHierarchySyncEnabled { get; set; }
        public virtual bool? ElcProcessingDisabled { get; set; }
        public virtual bool? ComplianceTagHoldApplied { get; set; }
        public virtual bool? WasInactiveMailbox { get; set; }
        public virtual bool? DelayHoldApplied { get; set; }
        public virtual string InactiveMailboxRetireTime { get; set; }
        public virtual string OrphanSoftDeleteTrackingTime { get; set; }
        public virtual string SiloName { get; set; }
        public virtual bool? AutoExpandingArchiveEnabled { get; set; }
        public virtual string DataEncryptionPolicy { get; set; }        
        public virtual bool? IsDirSynced { get; set; }        
        public virtual string AdministrativeUnits { get; set; }
        public virtual bool? HasMailboxStatistics { get; set; }
        /// <summary>
        /// HasDonePostDataCollection is nullable, while HasDonePostDataCollectionJob just below is
        /// a plain bool. They are separate fields, and nothing in this class copies one into the
        /// other.
        /// </summary>
        public virtual bool? HasDonePostDataCollection { get; set; }
        public virtual bool HasDonePostDataCollectionJob { get; set; }
        public virtual int? TotalInboxRules { get; set; }
        public virtual int? ForwardingSet { get; set; }
        public virtual int? TotalForwardingRules { get; set; }
        public virtual int? TotalExternalForwardingRules { get; set; }
        public virtual int? TotalInternalForwardingRules { get; set; }
        /// <summary>
        /// Each forwarding list is held twice, once as a string and once as a
        /// HashSet&lt;string&gt;. The two forms are not kept in sync here. The set properties are
        /// null until assigned, so callers must create a set before adding to it.
        /// </summary>
        public virtual string ForwardingEmails { get; set; }
        public virtual HashSet<string> ForwardingEmailsSet { get; set; }
        public virtual string ExtForwardingEmails { get; set; }
        public virtual HashSet<string> ExtForwardingEmailsSet { get; set; }
        /// <summary>
        /// Each delegated right has an int count here and a string of holders below, such as
        /// SendAsRights. The two are stored separately, and the class does not check that a count
        /// matches its string.
        /// </summary>
        public virtual int SendAs { get; set; }
        public virtual int SendOnBehalfOf { get; set; }
        public virtual int DeleteItem { get; set; }
        public virtual int ReadPermission { get; set; }
        public virtual int ChangePermission { get; set; }
        public virtual int ChangeOwner { get; set; }
        public virtual int FullAccess { get; set; }
        public virtual int ExternalAccount { get; set; }
        /// <summary>
        /// AllUsersWithRightsCount and AllUsersWithRights are a further stored count and string
        /// pair. Neither is computed from the per-right counts or strings above.
        /// </summary>
        public virtual int AllUsersWithRightsCount { get; set; }
        public virtual string SendAsRights { get; set; }
        public virtual string SendOnBehalfOfRights { get; set; }
        public virtual string DeleteItemRights { get; set; }
        public virtual string ReadPermissionRights { get; set; }
        public virtual string ChangePermissionRights { get; set; }
        public virtual string ChangeOwnerRights { get; set; }
        public virtual string FullAccessRights { get; set; }
        public virtual string ExternalAccountRights { get; set; }
        public virtual string AllUsersWithRights { get; set; }
        /// <summary>
        /// A plain bool set independently of the permission counts. A view with non-zero counts can
        /// still hold false unless the code that fills it sets both.
        /// </summary>
        public virtual bool isMailboxHaveDelegatedPermission { get; set; }
        public virtual int? ActiveSyncCount { get; set; }
        /// <summary>
        /// ActiveSync devices appear three ways: the nullable count above, this List&lt;string&gt;,
        /// and the string below. None is derived from another, and the list stays null until
        /// assigned.
        /// </summary>
        public virtual List<string> ActiveSyncDeviceList { get; set; }
        public virtual string ActiveSyncDevices { get; set; }
        public virtual int? MailboxDeletionType { get; set; }
        public virtual string NonCompliantDevices { get; set; }
        public virtual string CurrentSchemaVersion { get; set; }
        /// <summary>
        /// Mailbox statistics. Sizes are nullable longs and counts nullable ints, so a missing
        /// statistic stays null rather than becoming zero.
        /// </summary>
        public virtual int? AssociatedItemCount { get; set; }
        public virtual int? DeletedItemCount { get; set; }
        public virtual DateTime? DisconnectDate { get; set; }
        public virtual int? DisconnectReason { get; set; }
        public virtual int? ItemCount { get; set; }
        public virtual string LastLoggedOnUserAccount { get; set; }
        public virtual DateTime? LastLogoffTime { get; set; }
        public virtual DateTime? LastLogonTime { get; set; }
        public virtual string LegacyDN { get; set; }
        public virtual int? Type { get; set; }
        public virtual int? MailboxType { get; set; }
        public virtual Guid? MailboxGuid { get; set; }
        public virtual int? StorageLimitStatus { get; set; }
        public virtual long? TotalDeletedItemSize { get; set; }
        public virtual long? TotalItemSize { get; set; }
        public virtual string MailboxTableIdentifier { get; set; }
        public virtual string DatabaseName { get; set; }
        public virtual bool? IsDatabaseCopyActive { get; set; }
        public virtual bool? IsQuarantined { get; set; }
        public virtual string QuarantineClients { get; set; }
        public virtual string QuarantineDescription { get; set; }
        public virtual DateTime? QuarantineLastCrash { get; set; }
        public virtual DateTime? QuarantineEnd { get; set; }
        public virtual string QuarantineFileVersion { get; set; }
        public virtual Guid? ExternalDirectoryOrganizationId { get; set; }
        /// <summary>
        /// A nullable int, while isArchiveMailboxInternal just below is a plain bool. The two are
        /// stored separately and neither is computed from the other.
        /// </summary>
        public virtual int? IsArchiveMailbox { get; set; }
        public virtual bool isArchiveMailboxInternal { get; set; }
        public virtual int? IsMoveDestination { get; set; }
        public virtual int? MailboxMessagesPerFolderCountWarningQuota { get; set; }
        public virtual int? MailboxMessagesPerFolderCountReceiveQuota { get; set; }
        public virtual int? DumpsterMessagesPerFolderCountWarningQuota { get; set; }
        public virtual int? DumpsterMessagesPerFolderCountReceiveQuota { get; set; }
        public virtual int? FolderHierarchyChildrenCountWarningQuota { get; set; }
        public virtual int? FolderHierarchyChildrenCountReceiveQuota { get; set; }
        public virtual int? FolderHierarchyDepthWarningQuota { get; set; }
        public virtual int? FolderHierarchyDepthReceiveQuota { get; set; }
        public virtual int? FoldersCountWarningQuota { get; set; }
        public virtual int? FoldersCountReceiveQuota { get; set; }
        public virtual int? NamedPropertiesCountQuota { get; set; }
        public virtual long? MessageTableTotalSize { get; set; }
        public virtual long? MessageTableAvailableSize { get; set; }
        public virtual long? AttachmentTableTotalSize { get; set; }
        public virtual long? AttachmentTableAvailableSize { get; set; }
        public virtual long? OtherTablesTotalSize { get; set; }
        public virtual long? OtherTablesAvailableSize { get; set; }
        public virtual long? DatabaseIssueWarningQuota { get; set; }
        public virtual long? DatabaseProhibitSendQuota { get; set; }
        public virtual long? DatabaseProhibitSendReceiveQuota { get; set; }
        public virtual string MapiIdentity { get; set; }
        public virtual bool? IsEncrypted { get; set; }
        public virtual Guid? OwnerADGuid { get; set; }
        public virtual string MailboxTypeDetail { get; set; }
        public virtual bool? IsClutterEnabled { get; set; }
        public virtual bool? IsAbandonedMoveDestination { get; set; }
        public virtual long? SystemMessageSize { get; set; }
        public virtual long? SystemMessageCount { get; set; }
        public virtual long? SystemMessageSizeWarningQuota { get; set; }
        public virtual long? SystemMessageSizeShutoffQuota { get; set; }
        public virtual bool? FastIsEnabled { get; set; }
        public virtual bool? BigFunnelIsEnabled { get; set; }
        public virtual int? ResourceUsageRollingAvgRop { get; set; }
        public virtual int? ResourceUsageRollingAvgDatabaseReads { get; set; }
        public virtual long? ResourceUsageRollingClientTypes { get; set; }
        public virtual int? InactiveDays { get; set; }
        /// <summary>
        /// Stored, not computed. The class does not derive it from MailboxSize or the quota
        /// properties, so it holds whatever value was assigned.
        /// </summary>
        public virtual double? UsedPercentage { get; set; }
        /// <summary>
        /// The over-quota and never-logged-in flags are stored values too. Nothing here recomputes
        /// them when sizes, quotas or logon times change.
        /// </summary>
        public virtual bool? IsOverQuota { get; set; }
        public virtual bool? IsOverWarningQuota { get; set; }
        public virtual bool? IsOverRecoverableItemsQuota { get; set; }
        public virtual bool? IsOverRecoverableItemsWarningQuota { get; set; }
        public virtual bool? IsNeverLoggedIn { get; set; }
        public virtual long? MailboxSize { get; set; }
        public virtual DateTime? LastInteractionTime { get; set; }
        public virtual DateTime? LastUserAccessTime { get; set; }
        public virtual DateTime? LastUserActionTime { get; set; }
        public virtual DateTime? LastEmailTime { get; set; }
        public virtual DateTime? LastContactsTime { get; set; }
        public virtual DateTime? LastCalendarTime { get; set; }
        public virtual DateTime? LastTasksTime { get; set; }
        public virtual DateTime? LastFileTime { get; set; }
        public virtual DateTime? LastProfileTime { get; set; }
        public virtual DateTime? LastUserActionUpdateTime { get; set; }
        public virtual DateTime? LastUserActionWorkloadAggregateTime { get; set; }        
        /// <summary>
        /// These members are typed as object. Any value type assigned to them is boxed, and readers
        /// must cast or convert it, because the class fixes no concrete type for them.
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
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// The directory user attributes start here, with lower-case names. objectId is a nullable
        /// Guid separate from Guid, and equality ignores it.
        /// </summary>
        public virtual Guid? objectId { get; set; }
        public virtual bool? accountEnabled { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// A non-nullable DateTime, like userLastDirSyncTime below. Unset values read as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public virtual DateTime userDeletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string userImmutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime userLastDirSyncTime { get; set; }
        public virtual string userMail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string userOnPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string provisionedPlans { get; set; }
        public virtual string provisioningErrors { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        /// <summary>
        /// C# names are case-sensitive, so usageLocation, UsageLocation and userUsageLocation are
        /// three distinct properties. Assigning one leaves the others unchanged.
        /// </summary>
        public virtual string usageLocation { get; set; }
        /// <summary>
        /// A plain int, so an unset user type reads as 0 and cannot be told apart from a stored 0.
        /// </summary>
        public virtual int userType { get; set; }
        public virtual int? manager { get; set; }
        public virtual int? directReports { get; set; }
        public virtual int? members { get; set; }
        public virtual int? memberOf { get; set; }
        /// <summary>
        /// Three license bit sets typed by LicenseHoldingType: held, disabled and suspended. They
        /// are independent, so a bit can be set in more than one unless the code that fills them
        /// prevents it.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        /// <summary>
        /// Stored separately from licenseMask. The class does not count set bits to produce it, so
        /// it can disagree with the mask if the two are assigned from different data.
        /// </summary>
        public virtual int? licenseCount { get; set; }
        public virtual bool? noPasswordExpiry { get; set; }
        public virtual bool? weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual bool? isLicensed { get; set; }
        public virtual bool? hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual string AlternateMobilePhones { get; set; }        
        public virtual string AlternativeSecurityIds { get; set; }
        public virtual int? CloudExchangeRecipientDisplayType { get; set; }
        public virtual string DirSyncProvisioningErrors { get; set; }
        public virtual string Errors { get; set; }
        public virtual string IndirectLicenseErrors { get; set; }
        public virtual int? IsBlackberryUser { get; set; }
        public virtual DateTime? LastPasswordChangeTimestamp { get; set; }
        public virtual string LiveId { get; set; }
        public virtual long? MSExchRecipientTypeDetails { get; set; }
        public virtual string MSRtcSipDeploymentLocator { get; set; }
        public virtual string MSRtcSipPrimaryUserAddress { get; set; }
        public virtual int? OverallProvisioningStatus { get; set; }
        public virtual string PreferredDataLocation { get; set; }
        public virtual int? ValidationStatus { get; set; }
        /// <summary>
        /// Non-nullable, unlike the other creation times. An unset value reads as
        /// DateTime.MinValue.
        /// </summary>
        public virtual DateTime WhenCreated { get; set; }
        public virtual string StrongAuthenticationMethods { get; set; }
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        public virtual long? StrongAuthenticationProofupTime { get; set; }
        public virtual string StrongAuthenticationRequirements { get; set; }
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual int? StrongPasswordRequired { get; set; }
        public virtual int? DefaultMFAMethod { get; set; }
        public virtual int? AllMFAMethods { get; set; }
        public virtual bool? MFAActivated { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual int? MFANoOfDevices { get; set; }
        public virtual int? MFADeviceAuthTypes { get; set; }
        public virtual int? MFAStatus { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        public virtual bool? PasswordNeverChanged { get; set; }
        /// <summary>
        /// These day counters are stored values, like PasswordExpired below. Nothing here
        /// recomputes them from LastPasswordChangeTimestamp or PasswordExpiryDate, so they stay as
        /// they were when the view was filled.
        /// </summary>
        public virtual int? DaysSincePasswordLastChanged { get; set; }
        public virtual DateTime? PasswordExpiryDate { get; set; }
        public virtual int? DaysToPasswordExpiry { get; set; }
        public virtual int? PasswordExpired { get; set; }
        public virtual bool? RealPasswordNeverExpires { get; set; }
        public virtual int? PasswordNeverExpiresSource { get; set; }
        public virtual string DomainName { get; set; }
        public virtual string ProductSubscriptions { get; set; }
        /// <summary>
        /// NoOfSubscriptions is stored, not counted from ProductSubscriptions. Of the Has... flags
        /// that follow, some are nullable and some are plain bools, so a missing value shows as
        /// null for the former and false for the latter.
        /// </summary>
        public virtual int? NoOfSubscriptions { get; set; }
        public virtual string ExpiredSubscriptions { get; set; }
        public virtual bool? HasWarningSubscriptions { get; set; }
        public virtual string SoonToExpireSubscription { get; set; }
        public virtual DateTime? EarliestSubscriptionExpiry { get; set; }
        public virtual string FreeSubscriptions { get; set; }
        public virtual bool? HasFreeSubscriptions { get; set; }
        public virtual string TrialSubscriptions { get; set; }
        public virtual DateTime? EarliestTrialExpiry { get; set; }
        public virtual bool HasTrialSubscriptions { get; set; }
        public virtual bool HasExpiringSubscriptions { get; set; }
        public virtual string SoonToExpireTrial { get; set; }
        public virtual bool isAdmin { get; set; }
        public virtual string SuspendedSubscriptions { get; set; }
        public virtual DateTime? SuspendedSubscriptionAction { get; set; }
        public virtual string SoonToBeRemovedSubscriptionName { get; set; }
        public virtual bool HasSuspendedSubscriptions { get; set; }
        public virtual string PurchasedSubscriptionDetails { get; set; }
        public virtual string TrialSubscriptionsDetails { get; set; }
        public virtual string FreeSubscriptionDetails { get; set; }
        public virtual DateTime? EarlyExpiredSubscriptionAction { get; set; }
        public virtual string EarlyExpiredSubscriptionActionInfo { get; set; }
        public virtual int? ReleaseTrack { get; set; }
        public virtual string DetailedProvisioningStatus { get; set; }
        public virtual int? ErrorTypes { get; set; }
        public virtual int UserSource { get; set; }
        /// <summary>
        /// userAadIsDeleted is a plain bool, while userAadIsSoftDeleted is nullable. They are
        /// separate fields with no link between them in this class.
        /// </summary>
        public virtual bool userAadIsDeleted { get; set; }        
        public virtual string userProvisioningErrors { get; set; }
        public virtual string userProxyAddresses { get; set; }
        public virtual string userUsageLocation { get; set; }
        public virtual bool? userAadIsSoftDeleted { get; set; }        
        public virtual int? objectType { get; set; }
        /// <summary>
        /// isExternalUser and isGuestUser are independent plain bools. externalDomain is stored on
        /// its own and is not derived from either flag.
        /// </summary>
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual string ExpiredPurchasedSubscriptions { get; set; }
        public virtual string ExpiredTrialSubscriptions { get; set; }


        /// <summary>
        /// The archive-mailbox statistics are all non-nullable. Unset values read as 0, false or
        /// DateTime.MinValue, so these fields alone cannot tell a missing archive from an empty
        /// one.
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
        /// <summary>
        /// Stored totals. They are not summed here from the message, attachment and other table
        /// sizes above, so they can differ from that sum.
        /// </summary>
        public virtual long ArchiveMailbox_TablesTotalSize { get; set; }
        public virtual long ArchiveMailbox_TablesTotalAvailableSize { get; set; }
        public virtual string ArchiveMailbox_MailboxFeatureStorageProperty { get; set; }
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
        public virtual int ArchiveMailbox_InactiveDays { get; set; }
        public virtual bool ArchiveMailbox_IsOverWarningQuota { get; set; }
        public virtual bool ArchiveMailbox_IsNeverLoggedIn { get; set; }
        public virtual long ArchiveMailbox_MailboxSize { get; set; }
        public virtual long ArchiveMailbox_IssueWarningQuota { get; set; }
        public virtual long ArchiveMailbox_ProhibitSendQuota { get; set; }


        /// <summary>
        /// Service fields. hasConcurrentServices is a plain bool and is not derived from whether
        /// concurrentServices holds a value.
        /// </summary>
        public virtual string ActiveExchangeService { get; set; }
        public virtual string concurrentServices { get; set; }
        public virtual bool hasConcurrentServices { get; set; }

        /// <summary>
        /// Derived from tenantId alone. For tenantId 0 it returns 0. For tenantId 5 it returns
        /// Office365DelegationControl.Tenant.id. A null tenantId compares unequal to 0 under lifted
        /// nullable comparison, so it too returns Tenant.id.
        /// </summary>
        public virtual int ScopeType
        {
            get
            {
                return tenantId != 0 ? Office365DelegationControl.Tenant.id : 0;
            }
            // The setter discards any assigned value, so the property always reflects tenantId.
            // Writing to it raises no error but has no effect.
            set { }
        }
        /// <summary>
        /// Built on ScopeType. For tenantId 5, ScopeType is Tenant.id, so the result is 5. For
        /// tenantId null, ScopeType is also Tenant.id, but the null branch returns 0. For tenantId
        /// 0, ScopeType is 0, so the result is 0. Assigned values are discarded.
        /// </summary>
        public virtual int ScopeId
        {
            get
            {
                return ScopeType == Office365DelegationControl.Tenant.id ? (tenantId == null ? 0 : tenantId.Value) : 0;
            }
            set { }
        }

        /// <summary>
        /// Computed on every read by EntityExtension.Ids from this instance. The empty setter
        /// ignores assignments, so the value cannot be overridden by writing to it.
        /// </summary>
        public virtual string Ids { get => EntityExtension.Ids(this); set { } }

        /// <summary>
        /// Equality rests only on tenantId and Guid, matching GetHashCode. Every other property is
        /// ignored, so two views of the same mailbox with different statistics still compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Requires the exact runtime type. A null argument yields a null type and fails the
            // check. An instance of a derived type also fails, even if its keys match.
            if (obj?.GetType() == typeof(ExchangeUserView))
            {
                ExchangeUserView c = (ExchangeUserView)obj;
                // tenantId is compared with lifted nullable equality. Two nulls count as equal,
                // while null against any number does not. Both keys must match for the result to
                // be true.
                if (c?.tenantId == tenantId && c.Guid == Guid)
                    return true;
                else return false;

            }
            else return false;
        }


        /// <summary>
        /// Joins tenantId and Guid with a pipe and hashes the resulting string. tenantId 5 with a
        /// given Guid gives "5|" followed by that Guid's text. A null tenantId becomes an empty
        /// segment, giving "|" plus the Guid. Views that are equal have the same two keys, so they
        /// produce the same string and hash.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, Guid }).GetHashCode();
        }
        /// <summary>
        /// Returns the static viewName that ExchangeUserViewMap exposes, so every instance reports
        /// the same table name whatever its data.
        /// </summary>
        public virtual string GetTableName()
        {
            return ExchangeUserViewMap.viewName;
        }      

    }



}

/*
 * Stores one mailbox's settings and usage as a persisted, partitioned record, and merges fetched
 * statistics into it. Mailbox extends MailboxStatistics with directory, quota, retention,
 * forwarding and permission properties. UpdateMailboxStatistics takes a MailboxStatistics instance
 * and copies it into either the primary fields or the ArchiveMailbox_ fields. Along the way it
 * derives inactivity days, quota usage and over-quota flags. Transform fills UserId from
 * ExternalDirectoryObjectId, and FormattedEmailAddresses rebuilds a lowercased address list from
 * the JSON in EmailAddresses on every read. Equals and GetHashCode identify a record by
 * partitionId, TenantId and Guid, and table names come either from MailboxMap or from tablePrefix
 * plus a converted type name.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Persisted mailbox record. Members used below but not declared here, such as InactiveDays,
    /// MailboxSize, UsedPercentage, IsOverQuota and the ArchiveMailbox_ properties, are inherited
    /// from MailboxStatistics, so UpdateMailboxStatistics writes statistics straight into inherited
    /// state.
    /// </summary>
    public class Mailbox : MailboxStatistics, IPartitionRecord, ITransformRecord, IChangeTrack
    {
        /// <summary>
        /// Read once from ValueTransformer.DefaultDate when the type initializes.
        /// UpdateMailboxStatistics treats a LastLogonTime equal to this value as no recorded logon.
        /// DateTime equality compares ticks only, so a value with the same ticks but a different
        /// Kind still counts as a match.
        /// </summary>
        public static DateTime DefaultDate = ValueTransformer.DefaultDate;
        
	    /// <summary>
	    /// The static GetTableName(Type) puts this prefix in front of every name it builds.
	    /// Changing it changes all of those names, but not the instance GetTableName, which returns
	    /// MailboxMap.tableName.
	    /// </summary>
	    public static string tablePrefix = "office365_do_";

        /// <summary>
        /// First of the three key parts. Equals compares it, and GetHashCode concatenates it with
        /// TenantId and Guid.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Second key part for Equals and GetHashCode. Two records with the same partitionId and
        /// Guid but different tenants are unequal.
        /// </summary>
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Third key part. Records sharing partitionId and TenantId are told apart by this value
        /// alone.
        /// </summary>
        public virtual Guid Guid { get; set; }
        /// <summary>
        /// Filled by Transform from ExternalDirectoryObjectId. When that id is null or empty, this
        /// keeps its prior value, which is Guid.Empty on a freshly constructed instance because the
        /// constructor sets nothing.
        /// </summary>
        public virtual Guid UserId { get; set; }

        public virtual string Database { get; set; }
        public virtual string MailboxProvisioningConstraint { get; set; }
        
        public virtual bool MessageCopyForSentAsEnabled { get; set; }
        public virtual bool MessageCopyForSendOnBehalfEnabled { get; set; }
        
        public virtual string MailboxProvisioningPreferences { get; set; }
        public virtual bool UseDatabaseRetentionDefaults { get; set; } //int
        public virtual bool RetainDeletedItemsUntilBackup { get; set; } //int
        public virtual bool DeliverToMailboxAndForward { get; set; } //int
        public virtual bool IsExcludedFromServingHierarchy { get; set; } //int
        public virtual bool IsHierarchyReady { get; set; } //int
        public virtual bool HasSnackyAppData { get; set; } //int
        public virtual bool LitigationHoldEnabled { get; set; } //int
        public virtual bool SingleItemRecoveryEnabled { get; set; } //int
        public virtual bool RetentionHoldEnabled { get; set; } //int
        public virtual DateTime? EndDateForRetentionHold { get; set; }
        public virtual DateTime? StartDateForRetentionHold { get; set; }
        public virtual string RetentionComment { get; set; }
        public virtual string RetentionUrl { get; set; }
        public virtual DateTime? LitigationHoldDate { get; set; }
        public virtual string LitigationHoldOwner { get; set; }
        public virtual long LitigationHoldDuration { get; set; }
        public virtual string ManagedFolderMailboxPolicy { get; set; }
        public virtual string RetentionPolicy { get; set; }
        public virtual string AddressBookPolicy { get; set; }
        public virtual bool CalendarRepairDisabled { get; set; } //int
        public virtual Guid ExchangeGuid { get; set; }
        public virtual Guid MailboxContainerGuid { get; set; }
        public virtual string UnifiedMailbox { get; set; }
        public virtual string MailboxLocations { get; set; }
        public virtual string AggregatedMailboxGuids { get; set; }
        public virtual string ExchangeSecurityDescriptor { get; set; }
        public virtual int ExchangeUserAccountControl { get; set; }
        public virtual string AdminDisplayVersion { get; set; }
        public virtual bool MessageTrackingReadStatusEnabled { get; set; } //int
        public virtual int ExternalOofOptions { get; set; }
        public virtual string ForwardingAddress { get; set; }
        public virtual string ForwardingSmtpAddress { get; set; }
        public virtual long RetainDeletedItemsFor { get; set; }
        public virtual bool IsMailboxEnabled { get; set; } //int
        public virtual string Languages { get; set; }
        public virtual string OfflineAddressBook { get; set; }
        /// <summary>
        /// UpdateMailboxStatistics reads -1 here as no limit and reports 0 percent used.
        /// IsOverQuota also requires a positive value, so -1 and 0 never set that flag.
        /// </summary>
        public virtual long ProhibitSendQuota { get; set; } //UnlimitedOfBytes
        public virtual long ProhibitSendReceiveQuota { get; set; } //UnlimitedOfBytes
        /// <summary>
        /// Compared with the incoming source.TotalDeletedItemSize to set
        /// IsOverRecoverableItemsQuota. A zero or negative value disables that flag.
        /// </summary>
        public virtual long RecoverableItemsQuota { get; set; } //UnlimitedOfBytes
        /// <summary>
        /// Same rule as RecoverableItemsQuota, but it feeds IsOverRecoverableItemsWarningQuota
        /// instead.
        /// </summary>
        public virtual long RecoverableItemsWarningQuota { get; set; } //UnlimitedOfBytes
        public virtual long CalendarLoggingQuota { get; set; } //UnlimitedOfBytes
        public virtual bool DowngradeHighPriorityMessagesEnabled { get; set; } //int
        public virtual string ProtocolSettings { get; set; }
        public virtual string RecipientLimits { get; set; }
        public virtual bool ImListMigrationCompleted { get; set; } //int   
        public virtual bool IsResource { get; set; } //int
        public virtual bool IsLinked { get; set; } //int
        public virtual bool IsShared { get; set; } //int
        public virtual bool IsRootPublicFolderMailbox { get; set; } //int
        public virtual string LinkedMasterAccount { get; set; }
        public virtual bool ResetPasswordOnNextLogon { get; set; } //int
        public virtual int ResourceCapacity { get; set; }
        public virtual string ResourceCustom { get; set; }
        public virtual int ResourceType { get; set; }
        public virtual string RoomMailboxAccountEnabled { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual int SCLDeleteThreshold { get; set; }
        public virtual int SCLDeleteEnabled { get; set; }
        public virtual int SCLRejectThreshold { get; set; }
        public virtual int SCLRejectEnabled { get; set; }
        public virtual int SCLQuarantineThreshold { get; set; }
        public virtual int SCLQuarantineEnabled { get; set; }
        public virtual int SCLJunkThreshold { get; set; }
        public virtual int SCLJunkEnabled { get; set; }
        public virtual bool AntispamBypassEnabled { get; set; } //int
        public virtual string ServerLegacyDN { get; set; }
        public virtual string ServerName { get; set; }
        public virtual int UseDatabaseQuotaDefaults { get; set; } //int
        /// <summary>
        /// Compared with MailboxSize to set IsOverWarningQuota. Only a positive value can set the
        /// flag, and a size exactly equal to it does not count as over.
        /// </summary>
        public virtual long IssueWarningQuota { get; set; } //UnlimitedOfBytes
        public virtual long RulesQuota { get; set; }
        public virtual string Office { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual bool UMEnabled { get; set; } //int
        public virtual int MaxSafeSenders { get; set; }
        public virtual int MaxBlockedSenders { get; set; }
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
        public virtual Guid ArchiveGuid { get; set; }
        public virtual string ArchiveName { get; set; }
        public virtual string JournalArchiveAddress { get; set; }
        public virtual long ArchiveQuota { get; set; } //UnlimitedOfBytes
        /// <summary>
        /// The only archive limit UpdateMailboxStatistics compares. A positive value flags
        /// ArchiveMailbox_IsOverWarningQuota when the archive's total item size exceeds it; zero or
        /// negative never flags.
        /// </summary>
        public virtual long ArchiveWarningQuota { get; set; } //UnlimitedOfBytes
        public virtual string ArchiveDomain { get; set; }
        public virtual int ArchiveStatus { get; set; }
        public virtual int ArchiveState { get; set; }
        public virtual bool DisabledMailboxLocations { get; set; }
        public virtual long RemoteRecipientType { get; set; }
        public virtual string DisabledArchiveDatabase { get; set; }
        public virtual Guid DisabledArchiveGuid { get; set; }
        public virtual string QueryBaseDN { get; set; }
        public virtual bool QueryBaseDNRestrictionEnabled { get; set; } //int
        public virtual string MailboxMoveTargetMDB { get; set; }
        public virtual string MailboxMoveSourceMDB { get; set; }
        public virtual int MailboxMoveFlags { get; set; }
        public virtual string MailboxMoveRemoteHostName { get; set; }
        public virtual string MailboxMoveBatchName { get; set; }
        public virtual int MailboxMoveStatus { get; set; }
        public virtual string MailboxRelease { get; set; }
        public virtual string ArchiveRelease { get; set; }
        public virtual bool IsPersonToPersonTextMessagingEnabled { get; set; } //int
        public virtual bool IsMachineToPersonTextMessagingEnabled { get; set; } //int
        public virtual string UserSMimeCertificate { get; set; }
        public virtual string UserCertificate { get; set; }
        public virtual bool CalendarVersionStoreDisabled { get; set; } //int
        public virtual string ImmutableId { get; set; }
        public virtual string PersistedCapabilities { get; set; }
        public virtual int SKUAssigned { get; set; }
        public virtual bool AuditEnabled { get; set; } //int
        public virtual long AuditLogAgeLimit { get; set; } //TimeSpan
        public virtual long AuditAdmin { get; set; }
        public virtual long AuditDelegate { get; set; }
        public virtual long AuditOwner { get; set; }
        public virtual DateTime WhenMailboxCreated { get; set; }
        public virtual string SourceAnchor { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual bool IsSoftDeletedByRemove { get; set; } //int
        public virtual bool IsSoftDeletedByDisable { get; set; } //int
        public virtual bool IsHardDeletedMailbox { get; set; } //int
        public virtual bool IsInactiveMailbox { get; set; } //int
        public virtual bool IncludeInGarbageCollection { get; set; } //int
        public virtual DateTime WhenSoftDeleted { get; set; }
        public virtual string InPlaceHolds { get; set; }
        public virtual string GeneratedOfflineAddressBooks { get; set; }
        public virtual bool AccountDisabled { get; set; } //int
        public virtual DateTime StsRefreshTokensValidFrom { get; set; }
        public virtual string Extensions { get; set; }
        public virtual bool HasPicture { get; set; } //int
        public virtual bool HasSpokenName { get; set; } //int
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
        /// <summary>
        /// Parsed by FormattedEmailAddresses as a JSON list of strings on every read, so the format
        /// stored here decides which addresses that property returns.
        /// </summary>
        public virtual string EmailAddresses { get; set; }
        public virtual string GrantSendOnBehalfTo { get; set; }
        /// <summary>
        /// Transform parses this as a Guid into UserId. Parsing happens only when it is non-empty.
        /// </summary>
        public virtual string ExternalDirectoryObjectId { get; set; }
        public virtual bool HiddenFromAddressListsEnabled { get; set; } //int
        public virtual DateTime LastExchangeChangedTime { get; set; }
        public virtual string LegacyExchangeDN { get; set; }
        public virtual long MaxSendSize { get; set; } //UnlimitedOfBytes
        public virtual long MaxReceiveSize { get; set; } //UnlimitedOfBytes
        public virtual string ModeratedBy { get; set; }
        public virtual bool ModerationEnabled { get; set; } //int
        public virtual string PoliciesIncluded { get; set; }
        public virtual string PoliciesExcluded { get; set; }
        public virtual bool EmailAddressPolicyEnabled { get; set; } //int
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual string RejectMessagesFrom { get; set; }
        public virtual string RejectMessagesFromDLMembers { get; set; }
        public virtual string RejectMessagesFromSendersOrMembers { get; set; }
        public virtual bool RequireSenderAuthenticationEnabled { get; set; } //int
        public virtual string SimpleDisplayName { get; set; }
        public virtual int SendModerationNotifications { get; set; }
        public virtual string UMDtmfMap { get; set; }
        public virtual string WindowsEmailAddress { get; set; }
        public virtual string MailTip { get; set; }
        public virtual string MailTipTranslations { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool IsValid { get; set; } //int
        public virtual string ExchangeVersion { get; set; }
        public virtual string Name { get; set; }

        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual DateTime WhenChanged { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual DateTime WhenChangedUTC { get; set; }
        public virtual DateTime WhenCreatedUTC { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual bool IsMonitoringMailbox { get; set; } //int
        public virtual string MailboxRegion { get; set; }
        public virtual string MailboxRegionLastUpdateTime { get; set; }
        public virtual bool IsHierarchySyncEnabled { get; set; } //int
        public virtual bool ElcProcessingDisabled { get; set; } //int
        public virtual bool ComplianceTagHoldApplied { get; set; } //int
        public virtual bool WasInactiveMailbox { get; set; } //int
        public virtual bool DelayHoldApplied { get; set; } //int
        public virtual string InactiveMailboxRetireTime { get; set; }
        public virtual string OrphanSoftDeleteTrackingTime { get; set; }
        public virtual string SiloName { get; set; }
        public virtual bool AutoExpandingArchiveEnabled { get; set; } //int
        public virtual string DataEncryptionPolicy { get; set; }

        public virtual bool IsDirSynced { get; set; } //int
        public virtual string AdministrativeUnits { get; set; }
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// Set true by UpdateMailboxStatistics only when statistics are supplied and the source is
        /// not flagged as an archive. Nothing in this class sets it back to false.
        /// </summary>
        public virtual bool HasMailboxStatistics { get; set; }  //int

        /// <summary>
        /// Set true at the very start of every UpdateMailboxStatistics call, regardless of the
        /// arguments or of any later failure inside that call.
        /// </summary>
        public virtual bool HasDonePostDataCollection { get; set; }  //int
        public virtual bool HasDonePostDataCollectionJob { get; set; }  //int
        
        public virtual int TotalInboxRules { get; set; }
        public virtual int ForwardingSet { get; set; } //int
        public virtual int TotalForwardingRules { get; set; }
        public virtual int TotalExternalForwardingRules { get; set; }
        public virtual int TotalInternalForwardingRules { get; set; }
        public virtual string ForwardingEmails { get; set; }
        public virtual HashSet<string> ForwardingEmailsSet { get; set; }
        public virtual string ExtForwardingEmails { get; set; }
        public virtual HashSet<string> ExtForwardingEmailsSet { get; set; }	
        public virtual int SendAs { get; set; } //int
        public virtual int SendOnBehalfOf { get; set; } //int
        public virtual int DeleteItem { get; set; } //int
        public virtual int ReadPermission { get; set; } //int
        public virtual int ChangePermission { get; set; } //int
        public virtual int ChangeOwner { get; set; } //int
        public virtual int FullAccess { get; set; } //int
        public virtual int ExternalAccount { get; set; } //int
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

        
        public virtual int ActiveSyncCount { get; set; } //int
        public virtual int UsersWithDelegation { get; set; } //int
        public virtual List<string> ActiveSyncDeviceList { get; set; }
        public virtual string ActiveSyncDevices { get; set; }
        public virtual int MailboxDeletionType { get; set; } //int
        public virtual string NonCompliantDevices { get; set; }

        public virtual bool isArchiveMailboxInternal { get; set; }
        public virtual bool isMailboxHaveDelegatedPermission { get; set; }
        public virtual bool OnHold { get; set; } //int
        public virtual long Type { get; set; }
        public virtual string objectId { get; set; }
        public virtual bool AuditBypassEnabled { get; set; } //int
        public virtual bool MessageCopyForSMTPClientSubmissionEnabled { get; set; } //int
        public virtual string ActiveExchangeService { get; set; }
        
        public virtual int TotalInternalForwardRecipient { get; set; }     
        public virtual int TotalExternalForwardRecipient { get; set; }      
        public virtual int TotalEnableForwardingRules { get; set; }       
        public virtual int TotalDisableForwardingRules { get; set; }        
        public virtual int TotalDisabledExternalForwardingRules { get; set; }
        public virtual Dictionary<string, ForwardingRecipient> ForwardingRecipients { get; set; }
        
        public virtual List<string> FormattedEmailAddresses {
            get {
                var multiProxyEmailAddressList = new List<string>();
                // When deserialization returns null, the code falls back to an empty list, so the
                // property then returns an empty list instead of failing in the loop.
                foreach (string eachEmailAddress in this.EmailAddresses.DeserializeFromJson<List<string>>() ?? new List<string>()) {
                    var formattedEmailAddress = "";
                    // Only entries containing a colon are parsed. A bare address with no prefix
                    // leaves formattedEmailAddress empty and is dropped below.
                    if (eachEmailAddress.Contains(":")) {
                        ExceptionUtil.JustTry(() => {
                            var splittedArray = eachEmailAddress.Split(":");
                            formattedEmailAddress = new System.Net.Mail.MailAddress(splittedArray[splittedArray.Length - 1])
                                .ToString();
                        });
                    }

                    // Entries still empty at this point are skipped: those without a colon, and
                    // those whose assignment above never ran. The rest are lowercased with the
                    // current culture. Duplicates are kept, so two entries that differ only in
                    // case or prefix both appear.
                    if (!formattedEmailAddress.IsNullOrEmpty()) {
                        multiProxyEmailAddressList.Add(formattedEmailAddress.ToLower());
                    }
                }

                return multiProxyEmailAddressList;
            }
            // Assigned values are discarded, so the property always reflects the current
            // EmailAddresses.
            set { }
        }
        public Mailbox()
        {
        }

        /// <summary>
        /// Merges one fetched statistics object into this record. isArchiveMailbox selects which
        /// inactivity fields are updated. The bulk copy, however, is routed by
        /// source.IsArchiveMailbox: a value of 1 goes to the ArchiveMailbox_ fields, anything else
        /// to the primary fields. When hasStatistics is false, only the inactivity fields and
        /// HasDonePostDataCollection change. Errors are logged and never rethrown to the caller.
        /// </summary>
        public virtual void UpdateMailboxStatistics(MailboxStatistics source, bool hasStatistics,
            bool isArchiveMailbox)
        {
            try
            {
                // Set before any work, so a call that fails partway still records that
                // post-collection ran.
                this.HasDonePostDataCollection = true;
                ExceptionUtil.JustTry(() =>
                {
                    // Each inactivity block runs inside its own JustTry, so a failure here (for
                    // example, reading LastLogonTime from a null source) is handled there, and the
                    // quota and copy steps below still run.
                    if (!isArchiveMailbox)
                    {
                        if (hasStatistics && source.LastLogonTime != Mailbox.DefaultDate)
                        {
                            // Only calendar dates are compared, so the time of day is ignored.
                            // ToLocalTime treats an Unspecified Kind as UTC. For example, a last
                            // logon whose local date is three days before today's date gives 3. A
                            // logon dated after today gives a negative count.
                            InactiveDays = (DateTime.Now.Date - source.LastLogonTime.ToLocalTime().Date).Days;
                        }
                        else
                        {
                            // Missing statistics and the DefaultDate marker are treated the same
                            // way. int.MaxValue marks the mailbox as never logged in, and that
                            // value is larger than any real day count.
                            InactiveDays = int.MaxValue;
                            IsNeverLoggedIn = true;
                        }
                    }
                });

                // Mirror of the block above, but for the archive fields. Only one of the two
                // blocks acts on a given call, depending on isArchiveMailbox.
                ExceptionUtil.JustTry(() =>
                {
                    if (isArchiveMailbox)
                    {
                        if (hasStatistics && source.LastLogonTime != Mailbox.DefaultDate)
                        {
                            ArchiveMailbox_InactiveDays = (DateTime.Now.Date - source.LastLogonTime.ToLocalTime().Date).Days;
                        }
                        else
                        {
                            ArchiveMailbox_InactiveDays = int.MaxValue;
                            ArchiveMailbox_IsNeverLoggedIn = true;
                        }
                    }
                });

                // Without statistics, nothing below runs, so sizes, quota flags and copied fields
                // keep whatever values they held before.
                if (hasStatistics)
                {
                    // This test uses source.IsArchiveMailbox, not the isArchiveMailbox argument,
                    // so the two can pick different sides within one call.
                    if (source.IsArchiveMailbox != 1)
                    {
                        this.HasMailboxStatistics = true;

                        // Must come before the percentage and quota checks, because they read
                        // this.MailboxSize rather than the source.
                        this.MailboxSize = source.TotalItemSize;


                        // Get Percentage
                        ExceptionUtil.JustTry(() =>
                        {
                            // The division is done in double. A MailboxSize of 25,000 with a quota
                            // of 100,000 gives 25. A size of 1 with a quota of 3 gives 33.33 after
                            // rounding to two places. A quota of 0 produces infinity, or NaN when
                            // the size is also 0, rather than an exception.
                            if (ProhibitSendQuota == -1)
                                UsedPercentage = 0;
                            else
                                UsedPercentage = Math.Round((this.MailboxSize / (double) this.ProhibitSendQuota) * 100, 2);
                        });

                        // The comparison is strict and needs a positive quota. A size equal to the
                        // quota is not over, and an unlimited quota of -1 is never over.
                        IsOverQuota = (ProhibitSendQuota > 0) && (MailboxSize > ProhibitSendQuota);
                        IsOverWarningQuota = (IssueWarningQuota > 0) && (MailboxSize > IssueWarningQuota);

                        // This compares source.TotalDeletedItemSize, because this object's own
                        // TotalDeletedItemSize is overwritten from source only further down.
                        IsOverRecoverableItemsQuota = (RecoverableItemsQuota > 0) &&
                                                      (source.TotalDeletedItemSize > RecoverableItemsQuota);
                        IsOverRecoverableItemsWarningQuota = (RecoverableItemsWarningQuota > 0) &&
                                                             (source.TotalDeletedItemSize > RecoverableItemsWarningQuota);

                        // Straight field-by-field copy of the primary statistics. If reading
                        // source throws partway through, fields already assigned keep their new
                        // values, later ones keep their old values, and the catch below logs the
                        // exception.
                        this.CurrentSchemaVersion = source.CurrentSchemaVersion;
                        this.AssociatedItemCount = source.AssociatedItemCount;
                        this.DeletedItemCount = source.DeletedItemCount;
                        this.DisconnectDate = source.DisconnectDate;
                        this.DisconnectReason = source.DisconnectReason;

                        this.ItemCount = source.ItemCount;
                        this.LastLoggedOnUserAccount = source.LastLoggedOnUserAccount;
                        this.LastLogoffTime = source.LastLogoffTime;
                        // Copied after InactiveDays was already computed from
                        // source.LastLogonTime, so the stored logon time and the day count come
                        // from the same value.
                        this.LastLogonTime = source.LastLogonTime;
                        this.LegacyDN = source.LegacyDN;
                        this.MailboxGuid = source.MailboxGuid;
                        this.MailboxType = source.MailboxType;
                        this.StorageLimitStatus = source.StorageLimitStatus;
                        this.TotalDeletedItemSize = source.TotalDeletedItemSize;
                        this.TotalItemSize = source.TotalItemSize;
                        this.MailboxTableIdentifier = source.MailboxTableIdentifier;
                        this.DatabaseName = source.DatabaseName;
                        this.IsDatabaseCopyActive = source.IsDatabaseCopyActive;
                        this.IsQuarantined = source.IsQuarantined;
                        this.QuarantineClients = source.QuarantineClients;
                        this.QuarantineDescription = source.QuarantineDescription;
                        this.QuarantineLastCrash = source.QuarantineLastCrash;
                        this.QuarantineEnd = source.QuarantineEnd;
                        this.QuarantineFileVersion = source.QuarantineFileVersion;
                        this.ExternalDirectoryOrganizationId = source.ExternalDirectoryOrganizationId;
                        this.IsMoveDestination = source.IsMoveDestination;
                        this.MailboxMessagesPerFolderCountWarningQuota =
                            source.MailboxMessagesPerFolderCountWarningQuota;
                        this.MailboxMessagesPerFolderCountReceiveQuota =
                            source.MailboxMessagesPerFolderCountReceiveQuota;
                        this.DumpsterMessagesPerFolderCountWarningQuota =
                            source.DumpsterMessagesPerFolderCountWarningQuota;
                        this.DumpsterMessagesPerFolderCountReceiveQuota =
                            source.DumpsterMessagesPerFolderCountReceiveQuota;
                        this.FolderHierarchyChildrenCountWarningQuota =
                            source.FolderHierarchyChildrenCountWarningQuota;
                        this.FolderHierarchyChildrenCountReceiveQuota = source.FolderHierarchyChildrenCountReceiveQuota;
                        this.FolderHierarchyDepthWarningQuota = source.FolderHierarchyDepthWarningQuota;
                        this.FolderHierarchyDepthReceiveQuota = source.FolderHierarchyDepthReceiveQuota;
                        this.FoldersCountWarningQuota = source.FoldersCountWarningQuota;
                        this.FoldersCountReceiveQuota = source.FoldersCountReceiveQuota;
                        this.NamedPropertiesCountQuota = source.NamedPropertiesCountQuota;
                        this.MessageTableTotalSize = source.MessageTableTotalSize;
                        this.MessageTableAvailableSize = source.MessageTableAvailableSize;
                        this.AttachmentTableTotalSize = source.AttachmentTableTotalSize;
                        this.AttachmentTableAvailableSize = source.AttachmentTableAvailableSize;
                        this.OtherTablesTotalSize = source.OtherTablesTotalSize;
                        this.OtherTablesAvailableSize = source.OtherTablesAvailableSize;
                        this.DatabaseIssueWarningQuota = source.DatabaseIssueWarningQuota;
                        this.DatabaseProhibitSendQuota = source.DatabaseProhibitSendQuota;
                        this.DatabaseProhibitSendReceiveQuota = source.DatabaseProhibitSendReceiveQuota;
                        this.MapiIdentity = source.MapiIdentity;
                        this.IsEncrypted = source.IsEncrypted;
                        this.OwnerADGuid = source.OwnerADGuid;
                        this.MailboxTypeDetail = source.MailboxTypeDetail;
                        this.IsClutterEnabled = source.IsClutterEnabled;
                        this.IsAbandonedMoveDestination = source.IsAbandonedMoveDestination;
                        this.SystemMessageSize = source.SystemMessageSize;
                        this.SystemMessageCount = source.SystemMessageCount;
                        this.SystemMessageSizeWarningQuota = source.SystemMessageSizeWarningQuota;
                        this.SystemMessageSizeShutoffQuota = source.SystemMessageSizeShutoffQuota;
                        this.FastIsEnabled = source.FastIsEnabled;
                        this.BigFunnelIsEnabled = source.BigFunnelIsEnabled;
                        this.ResourceUsageRollingAvgRop = source.ResourceUsageRollingAvgRop;
                        this.ResourceUsageRollingAvgDatabaseReads = source.ResourceUsageRollingAvgDatabaseReads;
                        this.ResourceUsageRollingClientTypes = source.ResourceUsageRollingClientTypes;
                        this.LastInteractionTime = source.LastInteractionTime;
                        this.LastUserAccessTime = source.LastUserAccessTime;
                        this.LastUserActionTime = source.LastUserActionTime;
                        this.LastEmailTime = source.LastEmailTime;
                        this.LastContactsTime = source.LastContactsTime;
                        this.LastCalendarTime = source.LastCalendarTime;
                        this.LastTasksTime = source.LastTasksTime;
                        this.LastFileTime = source.LastFileTime;
                        this.LastProfileTime = source.LastProfileTime;
                        this.LastUserActionUpdateTime = source.LastUserActionUpdateTime;
                        this.LastUserActionWorkloadAggregateTime = source.LastUserActionWorkloadAggregateTime;

                    } //not archive mailbox
                    else
                    {
                        // Both archive size fields take TotalItemSize. They must be set before the
                        // warning check, which reads ArchiveMailbox_MailboxSize.
                        ArchiveMailbox_TotalItemSize = source.TotalItemSize;
                        ArchiveMailbox_MailboxSize = source.TotalItemSize;
                        ArchiveMailbox_IsOverWarningQuota = ArchiveWarningQuota > 0 &&
                                                            ArchiveMailbox_MailboxSize > ArchiveWarningQuota;

                        // Copies the source's archive marker onto this record, so after an archive
                        // merge IsArchiveMailbox holds the source's value of 1.
                        this.IsArchiveMailbox = source.IsArchiveMailbox;
                        this.ArchiveMailbox_AssociatedItemCount = source.AssociatedItemCount;
                        this.ArchiveMailbox_DeletedItemCount = source.DeletedItemCount;
                        this.ArchiveMailbox_ItemCount = source.ItemCount;
                        this.ArchiveMailbox_TotalDeletedItemSize = source.TotalDeletedItemSize;
                        this.ArchiveMailbox_MessageTableTotalSize = source.MessageTableTotalSize;
                        this.ArchiveMailbox_MessageTableAvailableSize = source.MessageTableAvailableSize;
                        this.ArchiveMailbox_AttachmentTableTotalSize = source.AttachmentTableTotalSize;
                        this.ArchiveMailbox_AttachmentTableAvailableSize = source.AttachmentTableAvailableSize;
                        this.ArchiveMailbox_OtherTablesTotalSize = source.OtherTablesTotalSize;
                        this.ArchiveMailbox_OtherTablesAvailableSize = source.OtherTablesAvailableSize;
                        this.ArchiveMailbox_TablesTotalSize = source.TablesTotalSize;
                        this.ArchiveMailbox_TablesTotalAvailableSize = source.TablesTotalAvailableSize;
                        // The two crawl blobs are converted with ToJsonString(false) before
                        // storing, unlike the other archive fields, which are assigned directly.
                        this.ArchiveMailbox_ItemAssistantCrawlVersionBlob =
                            source.ItemAssistantCrawlVersionBlob.ToJsonString(false);
                        this.ArchiveMailbox_DynamicCrawlersTasksBlob =
                            source.DynamicCrawlersTasksBlob.ToJsonString(false);

                        this.ArchiveMailbox_DisplayName = source.DisplayName;
                        this.ArchiveMailbox_LastInteractionTime = source.LastInteractionTime;
                        this.ArchiveMailbox_LastLogoffTime = source.LastLogoffTime;
                        this.ArchiveMailbox_LastLogonTime = source.LastLogonTime;
                        this.ArchiveMailbox_LastTableSizeStatisticsUpdate = source.LastTableSizeStatisticsUpdate;
                        this.ArchiveMailbox_LastUserActionTime = source.LastUserActionTime;
                        this.ArchiveMailbox_MailboxGuid = source.MailboxGuid;
                        this.ArchiveMailbox_SystemMessageSize = source.SystemMessageSize;
                        this.ArchiveMailbox_SystemMessageCount = source.SystemMessageCount;
                        this.ArchiveMailbox_ResourceUsageRollingAvgRop = source.ResourceUsageRollingAvgRop;
                        this.ArchiveMailbox_ResourceUsageRollingAvgDatabaseReads = source.ResourceUsageRollingAvgDatabaseReads;
                        this.ArchiveMailbox_ResourceUsageRollingAvgPagesDirtied = source.ResourceUsageRollingAvgPagesDirtied;
                        this.ArchiveMailbox_ResourceUsageRollingClientTypes = source.ResourceUsageRollingClientTypes;
                        this.ArchiveMailbox_ResourceUsageMinDateTime = source.ResourceUsageMinDateTime;
                        this.ArchiveMailbox_ResourceUsageMaxDateTime = source.ResourceUsageMaxDateTime;
                        this.ArchiveMailbox_ResourceUsageLastInteractiveClientTime =
                            source.ResourceUsageLastInteractiveClientTime;
                        this.ArchiveMailbox_ResourceUsageTopEdgeEnvironments = source.ResourceUsageTopEdgeEnvironments;
                        this.ArchiveMailbox_Identity = source.Identity;
                        this.ArchiveMailbox_MapiIdentity = source.MapiIdentity;
                    } // archive mailbox
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the JustTry blocks, such as a null source reaching the
                // branch test. The exception is logged with a blank message and the record is left
                // partially updated.
                Log.Exception(e, " ");
            }
        }

        /// <summary>
        /// Identity equality on the key (partitionId, TenantId, Guid). All other fields are
        /// ignored, so two records with the same key but different contents are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // An exact type match is required, so an instance of any type derived from Mailbox
                // is never equal to a Mailbox, even with the same key.
                if (obj == null || obj.GetType() != typeof(Mailbox))
                    return false;
                var mobj = obj as Mailbox;
                if (mobj == null)
                    return false;

                // All three key parts must match. Any other outcome falls through to return false.
                if (this.partitionId == mobj.partitionId && this.TenantId == mobj.TenantId &&
                    this.Guid == mobj.Guid)
                    return true;
            }
            catch (Exception exc)
            {
                // Any exception during comparison is logged and the objects are reported as
                // unequal.
                Log.Exception(exc);
            }

            return false;
        }

        /// <summary>
        /// Consistent with Equals, because equal keys build the same text. Different keys can still
        /// collide: partitionId 12 with TenantId 3 and partitionId 1 with TenantId 23 concatenate
        /// to the same "123" prefix, and Equals then separates them. String hashes can differ
        /// between process runs, so this value must not be persisted.
        /// </summary>
        public override int GetHashCode() =>
            (partitionId.ToString() + TenantId + Guid).GetHashCode();

        /// <summary>
        /// Returns the table name defined by MailboxMap, not the tablePrefix-based name that the
        /// static overload builds.
        /// </summary>
        public virtual string GetTableName() => MailboxMap.tableName;

        /// <summary>
        /// Fills UserId from ExternalDirectoryObjectId when that id is present. The Guid
        /// constructor throws FormatException for malformed text; that happens inside
        /// ExceptionUtil.JustTry, and whatever JustTry returns is stored as UserId.
        /// </summary>
        public virtual void Transform()
        {
            if (!ExternalDirectoryObjectId.IsNullOrEmpty())
                UserId = ExceptionUtil.JustTry(() => new Guid(ExternalDirectoryObjectId));
        }

        /// <summary>
        /// Builds a table name for any type: tablePrefix followed by the type's short Name passed
        /// through StringUtil.CamelCaseToUnderscroreCase. Namespaces are ignored, so two types with
        /// the same short name map to the same table name.
        /// </summary>
        public static string GetTableName(Type objecType) => Mailbox.tablePrefix + Zalmevan.Common.Utils.StringUtil
            .CamelCaseToUnderscroreCase(objecType.Name);
    }
}

/*
 * Maps the Mailbox entity onto one database table with NHibernate's mapping-by-code and creates
 * two case-insensitive lookup indexes on that table. The constructor names the table and sets a
 * three-part composite key. It then maps each persisted property as its own column, widening many
 * of them and storing two as JSON in jsonb columns. The static tableName, built from a prefix and
 * the entity's name, is shared by the mapping and by createIndex, so both work on the same table.
 * createIndex runs apart from the mapping and goes through a BatchExecutionTracker that decides
 * whether any index work is pending.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Engine;
using System.Collections.Generic;
using NHibernate.Type;
using NHibernate.SqlTypes;
using NHibernate.Id;
namespace Zalmevan.Office365.Exchange.PersistentObjects
{
	/// <summary>
	/// A conformist ClassMapping only persists members it names, so a property added to Mailbox is
	/// neither saved nor loaded until a matching Property line is added to the constructor.
	/// </summary>
	public class MailboxMap : ClassMapping<Mailbox>
	{
		/// <summary>
		/// NHibernate reads the mapping when this constructor runs, typically once while the
		/// session factory is built. Each call below adds to the mapping in the order written, and
		/// the order has no effect on column order or on query results.
		/// </summary>
		public MailboxMap()
		{
			// tableName is a static field whose initializer runs before the first instance is
			// created, so its value is ready here even though it is declared at the end of the
			// class.
			Table(tableName);
			// The three parts together form the identifier, and no generator is set, so all three
			// must be filled in before saving. Loading by id needs an instance that carries all
			// three values. NHibernate expects an entity with a composed id to override Equals and
			// GetHashCode so that equal keys compare as equal. Two rows may share a Guid if they
			// differ in partitionId or TenantId.
			this.ComposedId(map =>
			{
				map.Property(x => x.partitionId);
				map.Property(x => x.TenantId);
				map.Property(x => x.Guid);
			});
			// From here on, each line maps one property to a column with the default type and a
			// column name taken from the mapper's naming conventions. Only the lines with a lambda
			// change the length, the type or the column.
			Property(x => x.UserId);
			Property(x => x.Database);
			// Length(4001) sets the declared column or parameter length to 4001 instead of the
			// mapper's default, which NHibernate sets at 255 for strings. Removing it from a
			// string property brings back the default and can cut off or reject longer values. The
			// same setting is repeated on every widened property below.
			Property(x => x.MailboxProvisioningConstraint, mapping => mapping.Length(4001));
			Property(x => x.MessageCopyForSentAsEnabled);
			Property(x => x.MessageCopyForSendOnBehalfEnabled);
			Property(x => x.MailboxProvisioningPreferences, mapping => mapping.Length(4001));
			Property(x => x.UseDatabaseRetentionDefaults);
			Property(x => x.RetainDeletedItemsUntilBackup);
			Property(x => x.DeliverToMailboxAndForward);
			Property(x => x.IsExcludedFromServingHierarchy);
			Property(x => x.IsHierarchyReady);
			Property(x => x.HasSnackyAppData);
			Property(x => x.LitigationHoldEnabled);
			Property(x => x.SingleItemRecoveryEnabled);
			Property(x => x.RetentionHoldEnabled);
			// Like the other date and time properties, this one has no explicit type, so
			// NHibernate picks its date type from the property's CLR type.
			Property(x => x.EndDateForRetentionHold);
			Property(x => x.StartDateForRetentionHold);
			Property(x => x.RetentionComment, mapping => mapping.Length(4001));
			Property(x => x.RetentionUrl, mapping => mapping.Length(4001));
			Property(x => x.LitigationHoldDate);
			Property(x => x.LitigationHoldOwner);
			Property(x => x.LitigationHoldDuration);
			Property(x => x.ManagedFolderMailboxPolicy);
			Property(x => x.RetentionPolicy);
			Property(x => x.AddressBookPolicy);
			Property(x => x.CalendarRepairDisabled);
			Property(x => x.ExchangeGuid);
			Property(x => x.MailboxContainerGuid);
			Property(x => x.UnifiedMailbox, mapping => mapping.Length(4001));
			Property(x => x.MailboxLocations, mapping => mapping.Length(4001));
			Property(x => x.AggregatedMailboxGuids, mapping => mapping.Length(4001));
			Property(x => x.ExchangeSecurityDescriptor, mapping => mapping.Length(4001));
			Property(x => x.ExchangeUserAccountControl);
			Property(x => x.AdminDisplayVersion);
			Property(x => x.MessageTrackingReadStatusEnabled);
			Property(x => x.ExternalOofOptions);
			Property(x => x.ForwardingAddress);
			Property(x => x.ForwardingSmtpAddress);
			Property(x => x.RetainDeletedItemsFor);
			Property(x => x.IsMailboxEnabled);
			Property(x => x.Languages, mapping => mapping.Length(4001));
			Property(x => x.OfflineAddressBook);
			Property(x => x.ProhibitSendQuota);
			Property(x => x.ProhibitSendReceiveQuota);
			Property(x => x.RecoverableItemsQuota);
			Property(x => x.RecoverableItemsWarningQuota);
			Property(x => x.CalendarLoggingQuota);
			Property(x => x.DowngradeHighPriorityMessagesEnabled);
			Property(x => x.ProtocolSettings, mapping => mapping.Length(4001));
			Property(x => x.RecipientLimits, mapping => mapping.Length(4001));
			Property(x => x.ImListMigrationCompleted);
			Property(x => x.IsResource);
			Property(x => x.IsLinked);
			Property(x => x.IsShared);
			Property(x => x.IsRootPublicFolderMailbox);
			Property(x => x.LinkedMasterAccount);
			Property(x => x.ResetPasswordOnNextLogon);
			Property(x => x.ResourceCapacity);
			Property(x => x.ResourceCustom, mapping => mapping.Length(4001));
			Property(x => x.ResourceType);
			Property(x => x.RoomMailboxAccountEnabled);
			Property(x => x.SamAccountName);
			Property(x => x.SCLDeleteThreshold);
			Property(x => x.SCLDeleteEnabled);
			Property(x => x.SCLRejectThreshold);
			Property(x => x.SCLRejectEnabled);
			Property(x => x.SCLQuarantineThreshold);
			Property(x => x.SCLQuarantineEnabled);
			Property(x => x.SCLJunkThreshold);
			Property(x => x.SCLJunkEnabled);
			Property(x => x.AntispamBypassEnabled);
			Property(x => x.ServerLegacyDN);
			Property(x => x.ServerName);
			Property(x => x.UseDatabaseQuotaDefaults);
			Property(x => x.IssueWarningQuota);
			Property(x => x.RulesQuota);
			Property(x => x.Office);
			Property(x => x.UserPrincipalName);
			Property(x => x.UMEnabled);
			Property(x => x.MaxSafeSenders);
			Property(x => x.MaxBlockedSenders);
			Property(x => x.NetID);
			Property(x => x.ReconciliationId);
			Property(x => x.WindowsLiveID);
			Property(x => x.MicrosoftOnlineServicesID);
			Property(x => x.ThrottlingPolicy);
			Property(x => x.RoleAssignmentPolicy);
			Property(x => x.DefaultPublicFolderMailbox);
			Property(x => x.EffectivePublicFolderMailbox);
			Property(x => x.SharingPolicy);
			Property(x => x.RemoteAccountPolicy);
			Property(x => x.MailboxPlan);
			Property(x => x.ArchiveDatabase);
			Property(x => x.ArchiveGuid);
			Property(x => x.ArchiveName, mapping => mapping.Length(4001));
			Property(x => x.JournalArchiveAddress, mapping => mapping.Length(4001));
			Property(x => x.ArchiveQuota);
			Property(x => x.ArchiveWarningQuota);
			Property(x => x.ArchiveDomain);
			Property(x => x.ArchiveStatus);
			Property(x => x.ArchiveState);
			Property(x => x.DisabledMailboxLocations);
			Property(x => x.RemoteRecipientType);
			Property(x => x.DisabledArchiveDatabase);
			Property(x => x.DisabledArchiveGuid);
			Property(x => x.QueryBaseDN);
			Property(x => x.QueryBaseDNRestrictionEnabled);
			Property(x => x.MailboxMoveTargetMDB);
			Property(x => x.MailboxMoveSourceMDB);
			Property(x => x.MailboxMoveFlags);
			Property(x => x.MailboxMoveRemoteHostName, mapping => mapping.Length(4001));
			Property(x => x.MailboxMoveBatchName, mapping => mapping.Length(4001));
			Property(x => x.MailboxMoveStatus);
			Property(x => x.MailboxRelease);
			Property(x => x.ArchiveRelease);
			Property(x => x.IsPersonToPersonTextMessagingEnabled);
			Property(x => x.IsMachineToPersonTextMessagingEnabled);
			// Both certificate properties are widened in the same way as the list-like properties
			// around them.
			Property(x => x.UserSMimeCertificate, mapping => mapping.Length(4001));
			Property(x => x.UserCertificate, mapping => mapping.Length(4001));
			Property(x => x.CalendarVersionStoreDisabled);
			Property(x => x.ImmutableId);
			Property(x => x.PersistedCapabilities, mapping => mapping.Length(4001));
			Property(x => x.SKUAssigned);
			Property(x => x.AuditEnabled);
			Property(x => x.AuditLogAgeLimit);
			Property(x => x.AuditAdmin);
			Property(x => x.AuditDelegate);
			Property(x => x.AuditOwner);
			Property(x => x.WhenMailboxCreated);
			Property(x => x.SourceAnchor);
			Property(x => x.UsageLocation, mapping => mapping.Length(4001));
			Property(x => x.IsSoftDeletedByRemove);
			Property(x => x.IsSoftDeletedByDisable);
			Property(x => x.IsHardDeletedMailbox);
			Property(x => x.IsInactiveMailbox);
			Property(x => x.IncludeInGarbageCollection);
			Property(x => x.WhenSoftDeleted);
			Property(x => x.InPlaceHolds, mapping => mapping.Length(4001));
			Property(x => x.GeneratedOfflineAddressBooks, mapping => mapping.Length(4001));
			Property(x => x.AccountDisabled);
			Property(x => x.StsRefreshTokensValidFrom);
			Property(x => x.Extensions, mapping => mapping.Length(4001));
			Property(x => x.HasPicture);
			Property(x => x.HasSpokenName);
			Property(x => x.AcceptMessagesOnlyFrom, mapping => mapping.Length(4001));
			Property(x => x.AcceptMessagesOnlyFromDLMembers, mapping => mapping.Length(4001));
			Property(x => x.AcceptMessagesOnlyFromSendersOrMembers, mapping => mapping.Length(4001));
			Property(x => x.AddressListMembership, mapping => mapping.Length(4001));
			Property(x => x.Alias, mapping => mapping.Length(4001));
			Property(x => x.ArbitrationMailbox, mapping => mapping.Length(4001));
			Property(x => x.BypassModerationFromSendersOrMembers, mapping => mapping.Length(4001));
			Property(x => x.OrganizationalUnit, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute1, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute10, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute11, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute12, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute13, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute14, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute15, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute2, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute3, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute4, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute5, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute6, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute7, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute8, mapping => mapping.Length(4001));
			Property(x => x.CustomAttribute9, mapping => mapping.Length(4001));
			Property(x => x.ExtensionCustomAttribute1, mapping => mapping.Length(4001));
			Property(x => x.ExtensionCustomAttribute2, mapping => mapping.Length(4001));
			Property(x => x.ExtensionCustomAttribute3, mapping => mapping.Length(4001));
			Property(x => x.ExtensionCustomAttribute4, mapping => mapping.Length(4001));
			Property(x => x.ExtensionCustomAttribute5, mapping => mapping.Length(4001));
			Property(x => x.DisplayName);
			Property(x => x.EmailAddresses, mapping => mapping.Length(4001));
			Property(x => x.GrantSendOnBehalfTo, mapping => mapping.Length(4001));
			Property(x => x.ExternalDirectoryObjectId);
			Property(x => x.HiddenFromAddressListsEnabled);
			Property(x => x.LastExchangeChangedTime);
			Property(x => x.LegacyExchangeDN, mapping => mapping.Length(4001));
			Property(x => x.MaxSendSize);
			Property(x => x.MaxReceiveSize);
			Property(x => x.ModeratedBy, mapping => mapping.Length(4001));
			Property(x => x.ModerationEnabled);
			Property(x => x.PoliciesIncluded, mapping => mapping.Length(4001));
			Property(x => x.PoliciesExcluded, mapping => mapping.Length(4001));
			Property(x => x.EmailAddressPolicyEnabled);
			Property(x => x.PrimarySmtpAddress);
			Property(x => x.RecipientType);
			Property(x => x.RecipientTypeDetails);
			Property(x => x.RejectMessagesFrom, mapping => mapping.Length(4001));
			Property(x => x.RejectMessagesFromDLMembers, mapping => mapping.Length(4001));
			Property(x => x.RejectMessagesFromSendersOrMembers, mapping => mapping.Length(4001));
			Property(x => x.RequireSenderAuthenticationEnabled);
			Property(x => x.SimpleDisplayName);
			Property(x => x.SendModerationNotifications);
			Property(x => x.UMDtmfMap, mapping => mapping.Length(4001));
			Property(x => x.WindowsEmailAddress);
			Property(x => x.MailTip, mapping => mapping.Length(4001));
			Property(x => x.MailTipTranslations, mapping => mapping.Length(4001));
			// Identity is an ordinary column here and plays no part in the key. Rows are found
			// through the composite id declared above.
			Property(x => x.Identity);
			Property(x => x.IsValid);
			Property(x => x.ExchangeVersion);
			Property(x => x.Name);
			Property(x => x.DistinguishedName, mapping => mapping.Length(4001));
			Property(x => x.ObjectCategory);
			Property(x => x.ObjectClass, mapping => mapping.Length(4001));
			Property(x => x.WhenChanged);
			Property(x => x.WhenCreated);
			Property(x => x.WhenChangedUTC);
			Property(x => x.WhenCreatedUTC);
			Property(x => x.OrganizationId, mapping => mapping.Length(4001));
			// Id is also just a data column; the entity's identifier is the composed id of
			// partitionId, TenantId and Guid.
			Property(x => x.Id);
			Property(x => x.OriginatingServer);
			Property(x => x.IsMonitoringMailbox);
			Property(x => x.MailboxRegion);
			Property(x => x.MailboxRegionLastUpdateTime);
			Property(x => x.IsHierarchySyncEnabled);
			Property(x => x.ElcProcessingDisabled);
			Property(x => x.ComplianceTagHoldApplied);
			Property(x => x.WasInactiveMailbox);
			Property(x => x.DelayHoldApplied);
			Property(x => x.InactiveMailboxRetireTime);
			Property(x => x.OrphanSoftDeleteTrackingTime);
			Property(x => x.SiloName);
			Property(x => x.AutoExpandingArchiveEnabled);
			Property(x => x.DataEncryptionPolicy);
			Property(x => x.IsDirSynced);
			Property(x => x.AdministrativeUnits, mapping => mapping.Length(4001));
			Property(x => x.OnHold);
			Property(x => x.CurrentSchemaVersion);
			Property(x => x.AssociatedItemCount);
			Property(x => x.DeletedItemCount);
			Property(x => x.DisconnectDate);
			Property(x => x.DisconnectReason);
			Property(x => x.ItemCount);
			Property(x => x.LastLoggedOnUserAccount);
			Property(x => x.LastLogoffTime);
			Property(x => x.LastLogonTime);
			Property(x => x.LegacyDN);
			Property(x => x.MailboxGuid);
			Property(x => x.MailboxType);
			Property(x => x.StorageLimitStatus);
			Property(x => x.TotalDeletedItemSize);
			Property(x => x.TotalItemSize);
			Property(x => x.MailboxTableIdentifier);
			Property(x => x.DatabaseName);
			Property(x => x.IsDatabaseCopyActive);
			Property(x => x.IsQuarantined);
			Property(x => x.QuarantineClients);
			Property(x => x.QuarantineDescription);
			Property(x => x.QuarantineLastCrash);
			Property(x => x.QuarantineEnd);
			Property(x => x.QuarantineFileVersion);
			Property(x => x.ExternalDirectoryOrganizationId);
			Property(x => x.IsArchiveMailbox);
			// This is mapped like any other property, and the lower-case name feeds the naming
			// convention as written.
			Property(x => x.isArchiveMailboxInternal);
			Property(x => x.IsMoveDestination);
			Property(x => x.MailboxMessagesPerFolderCountWarningQuota);
			Property(x => x.MailboxMessagesPerFolderCountReceiveQuota);
			Property(x => x.DumpsterMessagesPerFolderCountWarningQuota);
			Property(x => x.DumpsterMessagesPerFolderCountReceiveQuota);
			Property(x => x.FolderHierarchyChildrenCountWarningQuota);
			Property(x => x.FolderHierarchyChildrenCountReceiveQuota);
			Property(x => x.FolderHierarchyDepthWarningQuota);
			Property(x => x.FolderHierarchyDepthReceiveQuota);
			Property(x => x.FoldersCountWarningQuota);
			Property(x => x.FoldersCountReceiveQuota);
			Property(x => x.NamedPropertiesCountQuota);
			Property(x => x.MessageTableTotalSize);
			Property(x => x.MessageTableAvailableSize);
			Property(x => x.AttachmentTableTotalSize);
			Property(x => x.AttachmentTableAvailableSize);
			Property(x => x.OtherTablesTotalSize);
			Property(x => x.OtherTablesAvailableSize);
			Property(x => x.DatabaseIssueWarningQuota);
			Property(x => x.DatabaseProhibitSendQuota);
			Property(x => x.DatabaseProhibitSendReceiveQuota);
			Property(x => x.MapiIdentity);
			Property(x => x.IsEncrypted);
			Property(x => x.OwnerADGuid);
			Property(x => x.MailboxTypeDetail, mapping => mapping.Length(4001));
			Property(x => x.IsClutterEnabled);
			Property(x => x.IsAbandonedMoveDestination);
			Property(x => x.SystemMessageSize, mapping => mapping.Length(4001));
			Property(x => x.SystemMessageCount);
			Property(x => x.SystemMessageSizeWarningQuota, mapping => mapping.Length(4001));
			Property(x => x.SystemMessageSizeShutoffQuota, mapping => mapping.Length(4001));
			Property(x => x.FastIsEnabled);
			Property(x => x.BigFunnelIsEnabled);
			Property(x => x.ResourceUsageRollingAvgRop);
			Property(x => x.ResourceUsageRollingAvgDatabaseReads);
			Property(x => x.ResourceUsageRollingClientTypes);
			Property(x => x.HasMailboxStatistics);
			Property(x => x.HasDonePostDataCollection);
			Property(x => x.HasDonePostDataCollectionJob);
			Property(x => x.InactiveDays);
			Property(x => x.UsedPercentage);
			Property(x => x.IsOverQuota);
			Property(x => x.IsOverWarningQuota);
			Property(x => x.IsOverRecoverableItemsQuota);
			Property(x => x.IsOverRecoverableItemsWarningQuota);
			Property(x => x.IsNeverLoggedIn);
			Property(x => x.MailboxSize);
			Property(x => x.LastInteractionTime);
			Property(x => x.LastUserAccessTime);
			Property(x => x.LastUserActionTime);
			Property(x => x.LastEmailTime);
			Property(x => x.LastContactsTime);
			Property(x => x.LastCalendarTime);
			Property(x => x.LastTasksTime);
			Property(x => x.LastFileTime);
			Property(x => x.LastProfileTime);
			Property(x => x.LastUserActionUpdateTime);
			Property(x => x.LastUserActionWorkloadAggregateTime);
			Property(x => x.TotalInboxRules);
			Property(x => x.ForwardingSet);
			Property(x => x.TotalForwardingRules);
			Property(x => x.TotalExternalForwardingRules);
			Property(x => x.TotalInternalForwardingRules);
			Property(x => x.ForwardingEmails, mapping => mapping.Length(4001));
			Property(x => x.ExtForwardingEmails, mapping => mapping.Length(4001));
			Property(x => x.SendAs);
			Property(x => x.SendOnBehalfOf);
			Property(x => x.DeleteItem);
			Property(x => x.ReadPermission);
			Property(x => x.ChangePermission);
			Property(x => x.ChangeOwner);
			Property(x => x.FullAccess);
			Property(x => x.ExternalAccount);
			Property(x => x.AllUsersWithRights, mapping => mapping.Length(4001));
			Property(x => x.SendAsRights, mapping => mapping.Length(4001));
			Property(x => x.SendOnBehalfOfRights, mapping => mapping.Length(4001));
			Property(x => x.DeleteItemRights, mapping => mapping.Length(4001));
			Property(x => x.ReadPermissionRights, mapping => mapping.Length(4001));
			Property(x => x.ChangePermissionRights, mapping => mapping.Length(4001));
			Property(x => x.ChangeOwnerRights, mapping => mapping.Length(4001));
			Property(x => x.FullAccessRights, mapping => mapping.Length(4001));
			// The Length setting applies whatever the property's type is. It only changes the
			// declared size when NHibernate uses a length for that type.
			Property(x => x.AllUsersWithRightsCount, mapping => mapping.Length(4001));
			Property(x => x.ExternalAccountRights, mapping => mapping.Length(4001));
			Property(x => x.ActiveSyncCount);
			Property(x => x.ActiveSyncDevices, mapping => mapping.Length(4001));
			Property(x => x.MailboxDeletionType);
			Property(x => x.isMailboxHaveDelegatedPermission);
			Property(x => x.UsersWithDelegation);
			Property(x => x.NonCompliantDevices, mapping => mapping.Length(4001));
			Property(x => x.TablesTotalSize);
			Property(x => x.TablesTotalAvailableSize);
			Property(x => x.DynamicCrawlersTasksBlob);
			Property(x => x.LastTableSizeStatisticsUpdate);
			Property(x => x.ResourceUsageRollingAvgPagesDirtied);
			Property(x => x.ResourceUsageMinDateTime);
			Property(x => x.ResourceUsageMaxDateTime);
			Property(x => x.ResourceUsageLastInteractiveClientTime);
			Property(x => x.ResourceUsageTopEdgeEnvironments);
			// Two properties hold crawl versions: this one keeps a Guid-to-int dictionary as JSON,
			// and ItemAssistantCrawlVersionLegacyBlob keeps the older form. Each has its own fixed
			// column name, so the two never map to the same column.
			Property(x => x.ItemAssistantCrawlVersionBlob, map =>
			{
				// JsonType turns the dictionary into JSON text when writing and back into a
				// Dictionary<Guid, int> when reading. Guid keys therefore appear as JSON object
				// property names in their string form.
				map.Type<JsonType<Dictionary<Guid, int>>>();
				map.Column(col =>
				{
					// The explicit name adds a _json suffix to the legacy column's name, so the
					// JSON column and the legacy column can live in the same table without
					// clashing.
					col.Name("item_assistant_crawl_version_blob_json");
					// SqlType sets the column type NHibernate uses when it generates the schema.
					// It does not change how values are bound, which is left to JsonType.
					col.SqlType("jsonb");
				});
			});
			// The legacy property only has its column name fixed, so its type comes from the
			// property's own CLR type, and it keeps the unsuffixed column name next to the JSON
			// column above.
			Property(x => x.ItemAssistantCrawlVersionLegacyBlob, map => { map.Column("item_assistant_crawl_version_blob"); });
			// The ArchiveMailbox_ properties mirror the primary-mailbox statistics above but are
			// stored in their own columns on the same row, so one Mailbox row carries figures for
			// both mailboxes.
			Property(x => x.ArchiveMailbox_AssociatedItemCount);
			Property(x => x.ArchiveMailbox_DeletedItemCount);
			Property(x => x.ArchiveMailbox_ItemCount);
			Property(x => x.ArchiveMailbox_TotalDeletedItemSize);
			Property(x => x.ArchiveMailbox_TotalItemSize);
			Property(x => x.ArchiveMailbox_MessageTableTotalSize);
			Property(x => x.ArchiveMailbox_MessageTableAvailableSize);
			Property(x => x.ArchiveMailbox_AttachmentTableTotalSize);
			Property(x => x.ArchiveMailbox_AttachmentTableAvailableSize);
			Property(x => x.ArchiveMailbox_OtherTablesTotalSize);
			Property(x => x.ArchiveMailbox_OtherTablesAvailableSize);
			Property(x => x.ArchiveMailbox_TablesTotalSize);
			Property(x => x.ArchiveMailbox_TablesTotalAvailableSize);
			Property(x => x.ArchiveMailbox_DisplayName);
			Property(x => x.ArchiveMailbox_LastInteractionTime);
			Property(x => x.ArchiveMailbox_LastLogoffTime);
			Property(x => x.ArchiveMailbox_LastLogonTime);
			Property(x => x.ArchiveMailbox_LastTableSizeStatisticsUpdate);
			Property(x => x.ArchiveMailbox_LastUserActionTime);
			Property(x => x.ArchiveMailbox_MailboxGuid);
			Property(x => x.ArchiveMailbox_SystemMessageSize);
			Property(x => x.ArchiveMailbox_SystemMessageCount);
			Property(x => x.ArchiveMailbox_ResourceUsageRollingAvgRop);
			Property(x => x.ArchiveMailbox_ResourceUsageRollingAvgDatabaseReads);
			Property(x => x.ArchiveMailbox_ResourceUsageRollingAvgPagesDirtied);
			Property(x => x.ArchiveMailbox_ResourceUsageRollingClientTypes);
			Property(x => x.ArchiveMailbox_ResourceUsageMinDateTime);
			Property(x => x.ArchiveMailbox_ResourceUsageMaxDateTime);
			Property(x => x.ArchiveMailbox_ResourceUsageLastInteractiveClientTime);
			Property(x => x.ArchiveMailbox_ResourceUsageTopEdgeEnvironments);
			Property(x => x.ArchiveMailbox_Identity);
			Property(x => x.ArchiveMailbox_MapiIdentity);
			Property(x => x.ArchiveMailbox_InactiveDays);
			Property(x => x.ArchiveMailbox_IsNeverLoggedIn);
			Property(x => x.ArchiveMailbox_MailboxSize);
			Property(x => x.ArchiveMailbox_IsOverWarningQuota);
			Property(x => x.ActiveExchangeService);
			Property(x => x.TotalInternalForwardRecipient);
			Property(x => x.TotalExternalForwardRecipient);
			Property(x => x.TotalEnableForwardingRules);
			Property(x => x.TotalDisableForwardingRules);
			Property(x => x.TotalDisabledExternalForwardingRules);
			// The list of addresses is stored as one JSON array in a single column rather than in
			// a child table, so it is read and written as a whole together with the row.
			Property(x => x.FormattedEmailAddresses, map =>
			{
				// With no column name set, the column name follows the same convention as the
				// plain properties, and only the value format and the SQL type are overridden.
				map.Type<JsonType<List<string>>>();
				// Passing a one-line lambda to Column still keeps the convention's name; SqlType
				// is the only column attribute it changes.
				map.Column(col => col.SqlType("jsonb"));
			});
		}

		/// <summary>
		/// Returns true when no index work is pending, or when every index step reports success. It
		/// returns false if at least one step reports failure. It does not depend on the mapping
		/// constructor and can be called once the table exists.
		/// </summary>
		public static bool createIndex()
		{
			// Starts as true and is combined with each step's result, so a single false from any
			// step makes the method return false.
			bool ret = true;
			// The tracker is keyed by "DBIndex_Mailbox", so this key groups the index tasks below
			// for this table. The tasks are told apart by the names passed to Execute.
			BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_Mailbox");
			// An early exit when nothing is pending skips both steps and also skips Done, so the
			// tracker's state stays as it was. The method still returns true.
			if (!batchExecutionTracker.HasAnyPendingTask()) return true ;
			// &= on bool always evaluates its right-hand side, so the second index is attempted
			// even if this one fails. The index expression wraps the column name, derived from the
			// property name the same way as the mapping's naming, in lower(). Only queries that
			// filter on the same lower(...) expression can use it. For a tableName of t, both the
			// tracker task and the index are named t_lower_display_name.
			ret &= batchExecutionTracker.Execute(tableName + "_lower_display_name", () => DBService.CreateIndex(tableName, new List<string>() { "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox.DisplayName)) + ")" }, tableName + "_lower_display_name", false));
			// This index follows the same pattern for the primary SMTP address and gives
			// case-insensitive address lookups the same support. The name ends in
			// _lower_primary_smtp_address, so it is distinct from the display-name task and index.
			ret &= batchExecutionTracker.Execute(tableName + "_lower_primary_smtp_address", () => DBService.CreateIndex(tableName, new List<string>() { "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox.PrimarySmtpAddress)) + ")" }, tableName + "_lower_primary_smtp_address", false));
			// Done is called after both steps have run, whatever their results were, and it is
			// reached only when the pending check above let the method continue.
			batchExecutionTracker.Done();
			// The combined result only tells the caller whether any step reported failure, not
			// which one. The step names, built from tableName, are what set the two steps apart.
			return ret;
		}
		/// <summary>
		/// The mapping and createIndex both read this at the time they run, so it must hold the
		/// same value both times, or the indexes will target a different table from the one the
		/// entity is mapped to. The name is the table prefix followed by the underscore-case form
		/// of "Mailbox".
		/// </summary>
		public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox));
	}
}

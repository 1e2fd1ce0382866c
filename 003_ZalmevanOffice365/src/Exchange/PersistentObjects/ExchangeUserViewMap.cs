/*
 * Maps the ExchangeUserView entity onto a PostgreSQL view and builds that view. The view
 * left-joins Exchange mailbox rows to user rows from the view named by UserMFADetailedViewMap. The
 * constructor declares a three-part key and every column. CreateView chooses one of three
 * outcomes, based on a cached flag and a mailbox total summed across sync tenants: create a plain
 * view, build an indexed materialized view under a _temp name and swap it in, or refresh the
 * materialized view already in place. The cache key exchange-materialized-view-created is the
 * state shared between calls. RecreateExchangeViews drops every form of the view, clears that flag
 * and calls CreateView twice.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Transform;
using NHibernate.Type;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Reflection;
using System.Resources;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// NHibernate mapping-by-code for ExchangeUserView. The constructor only declares the mapping
    /// and never touches the database. The view it names must already exist, created by CreateView,
    /// before NHibernate can read this entity. NHibernate binds properties to columns by name, so
    /// the order of the Property calls below makes no difference to the result.
    /// </summary>
    public class ExchangeUserViewMap : ClassMapping<ExchangeUserView>
    {

        /// <summary>
        /// Declares the view name, the key and the columns in one pass. Every property here must
        /// have a column of matching name in the SELECT list that CreateView builds. Some user-side
        /// columns share a name with a mailbox column, and the SELECT aliases them with a user or
        /// mailbox prefix so the two stay apart.
        /// </summary>
        public ExchangeUserViewMap()
        {
            //Set the view name 
            Table(viewName);
            
            //Set the scheme mode
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            //By default the same column name will be used
            ComposedId(map =>
            {
                // All three key parts come from the mailbox table in the view's SELECT, so a row
                // keeps its key even when the left join finds no user for it. NHibernate
                // identifies an ExchangeUserView by the three values together. If the join matched
                // two user rows for one mailbox, both rows would carry the same key.
                map.Property(x => x.tenantId);
                // partitionId is the leading column of both indexes that CreateView puts on the
                // materialized view, ahead of tenantId. A B-tree index therefore serves lookups
                // that filter on the partition first.
                map.Property(x => x.partitionId);
                // Guid is the mailbox guid column. It completes the key and is the third column of
                // the first index CreateView builds.
                map.Property(x => x.Guid);
            });
            
            // accountEnabled and most of the columns down to isGuestUser come from the user side
            // of a left join. For a mailbox whose tenant has no user row with object_id equal to
            // the mailbox user_id, they read as null.
            Property(x => x.accountEnabled);
            
            // Columns given length 4001 are the ones that hold long text. Because SchemaAction is
            // None, the length creates no column DDL. It only changes how NHibernate sizes and
            // types the string it reads and binds.
            Property(x => x.assignedLicenses, mapping => { mapping.Length(4001); });
            
            Property(x => x.assignedPlans, mapping => { mapping.Length(4001); });

            Property(x => x.city);
            
            Property(x => x.companyName);
            
            Property(x => x.country);
            
            // Read from the user side's deletion_timestamp, which the view renames to
            // user_deletion_timestamp.
            Property(x => x.userDeletionTimestamp);
            
            Property(x => x.department);
            
            Property(x => x.facsimileTelephoneNumber);
            
            Property(x => x.givenName);

            // Maps the user side's immutable_id, renamed to user_immutable_id in the view. The
            // unrenamed immutable_id column is the mailbox's and maps to ImmutableId further down.
            Property(x => x.userImmutableId);
            
            Property(x => x.jobTitle);

            // The user side's last_dir_sync_time, renamed to user_last_dir_sync_time.
            Property(x => x.userLastDirSyncTime);
            
            // The view selects this as public.{2}.mail, qualifying the column with the public
            // schema as well as the user view's name, and renames it to user_mail.
            Property(x => x.userMail);

            Property(x => x.mailNickname);

            Property(x => x.mobile);
            
            Property(x => x.objectType);
            
            // The user side's on_premises_security_identifier, renamed with the user prefix in the
            // SELECT.
            Property(x => x.userOnPremisesSecurityIdentifier);
            
            // Read from the user side's provisioning_errors through the alias
            // user_provisioning_errors. It is separate from DirSyncProvisioningErrors and Errors,
            // which keep their own names.
            Property(x => x.userProvisioningErrors, mapping => { mapping.Length(4001); });

            // The user side's proxy_addresses, renamed to user_proxy_addresses.
            Property(x => x.userProxyAddresses, mapping => { mapping.Length(4001); });
            
            // The user side's usage_location, renamed with the user prefix. The mailbox table's
            // own usage_location maps to UsageLocation. That one takes the long length and this
            // one does not.
            Property(x => x.userUsageLocation);
            
            // The user side's aad_is_soft_deleted, renamed with the user prefix. Like
            // aad_is_deleted below, it is renamed in the SELECT.
            Property(x => x.userAadIsSoftDeleted);

            Property(x => x.manager);

            Property(x => x.directReports);

            Property(x => x.memberOf);

            Property(x => x.members);
            
            Property(x => x.otherMails, mapping => { mapping.Length(4001); });
            
            Property(x => x.passwordPolicies);
            
            Property(x => x.postalCode);

            Property(x => x.preferredLanguage);

            Property(x => x.provisionedPlans, mapping => { mapping.Length(4001); });


            Property(x => x.sipProxyAddress);
                        
            Property(x => x.state);
            
            Property(x => x.streetAddress);
            
            Property(x => x.surname);
            
            Property(x => x.telephoneNumber);
            
            Property(x => x.userType); 
            
            // The user side's aad_is_deleted through the alias user_aad_is_deleted.
            Property(x => x.userAadIsDeleted);
            
            // Read through BitArrayUserType, a custom NHibernate user type. Its parameter is the
            // assembly-qualified name of BitArrayDynamic<LicenseHoldingType>, so the column value
            // converts into that wrapper and not into a plain CLR type.
            Property(x => x.licenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));

            // Same user type and wrapper type as licenseMask, so the disabled mask converts
            // exactly like the assigned one. Only the source column differs.
            Property(x => x.disabledLicenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));

            // The third license mask with the identical configuration. A change to the wrapper
            // type has to be made in all three declarations.
            Property(x => x.suspendedLicenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));

            Property(x => x.licenseCount);

            Property(x => x.noPasswordExpiry);

            Property(x => x.weakPassword);
            
            Property(x => x.aad_originalUserPrincipalName);
                        

            // Role flags use the same BitArrayUserType but name
            // BitArrayDynamic<DirectoryRoleTemplatesInfo>. Their bits therefore convert into a
            // wrapper of a different element type than the license masks.
            Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));

            // Shares the roleFlags configuration, as does nonManagementRoleFlags below.
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));

            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));

            // isLicensed is the one property declared not nullable in this mapping. With
            // SchemaAction None this adds no constraint to the view.
            Property(x => x.isLicensed, nullable => nullable.NotNullable(true));

            Property(x => x.hasPhoto);
            
            // The photo columns (photo48, photo96, thumbnailPhoto) all come from the user side and
            // take the long length.
            Property(x => x.photo48, mapping => { mapping.Length(4001); });

            Property(x => x.photo96, mapping => { mapping.Length(4001); });

            Property(x => x.thumbnailPhoto, mapping => { mapping.Length(4001); });
            
            // DirSyncProvisioningErrors, Errors and IndirectLicenseErrors are distinct user-side
            // columns. Each is selected under its own snake_case name.
            Property(x => x.DirSyncProvisioningErrors, mapping => { mapping.Length(4001); });

            Property(x => x.Errors, mapping => { mapping.Length(4001); });

            Property(x => x.LastPasswordChangeTimestamp);

            Property(x => x.AlternateMobilePhones, mapping => { mapping.Length(4001); });

            Property(x => x.AlternativeSecurityIds, mapping => { mapping.Length(4001); });
            
            Property(x => x.CloudExchangeRecipientDisplayType);

            Property(x => x.IndirectLicenseErrors, mapping => { mapping.Length(4001); });

            Property(x => x.IsBlackberryUser);

            Property(x => x.LiveId);

            Property(x => x.MSExchRecipientTypeDetails);

            Property(x => x.MSRtcSipDeploymentLocator);
            
            Property(x => x.MSRtcSipPrimaryUserAddress);

            Property(x => x.OverallProvisioningStatus);
            
            Property(x => x.PreferredDataLocation);

            Property(x => x.ValidationStatus);

            // The StrongAuthentication group and the MFA columns after it come from the user view,
            // which supplies the MFA details the join brings in.
            Property(x => x.StrongAuthenticationMethods, mapping => { mapping.Length(4001); });

            Property(x => x.StrongAuthenticationPhoneAppDetails, mapping => { mapping.Length(4001); });

            Property(x => x.StrongAuthenticationProofupTime);

            Property(x => x.StrongAuthenticationRequirements, mapping => { mapping.Length(4001); });

            Property(x => x.StrongAuthenticationUserDetails, mapping => { mapping.Length(4001); });

            Property(x => x.StrongPasswordRequired);

            Property(x => x.DefaultMFAMethod);

            Property(x => x.AllMFAMethods);

            Property(x => x.MFAActivated);

            Property(x => x.MFADeviceNames, mapping => { mapping.Length(4001); });

            Property(x => x.MFANoOfDevices);

            Property(x => x.MFADeviceAuthTypes);

            Property(x => x.MFAStatus);

            Property(x => x.AuthenticationPhoneNumbers, mapping => { mapping.Length(4001); });

            Property(x => x.AuthenticationEmails, mapping => { mapping.Length(4001); });

            // The password-age and expiry columns are user-side values selected as they are.
            // Nothing in the view computes them.
            Property(x => x.PasswordNeverChanged);

            Property(x => x.DaysSincePasswordLastChanged);

            Property(x => x.PasswordExpiryDate);

            Property(x => x.DaysToPasswordExpiry);

            Property(x => x.PasswordExpired);

            Property(x => x.RealPasswordNeverExpires);

            Property(x => x.PasswordNeverExpiresSource);

            Property(x => x.DomainName);

            // The subscription columns, from ProductSubscriptions through
            // ExpiredTrialSubscriptions, come from the user side. The lists take the long length
            // and the flags and dates do not.
            Property(x => x.ProductSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.NoOfSubscriptions);

            Property(x => x.ExpiredSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.HasWarningSubscriptions);
            
            Property(x => x.SoonToExpireSubscription);

            Property(x => x.EarliestSubscriptionExpiry);

            Property(x => x.FreeSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.HasFreeSubscriptions);

            Property(x => x.TrialSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.EarliestTrialExpiry);

            Property(x => x.HasTrialSubscriptions);
            
            Property(x => x.HasExpiringSubscriptions); 
            
            Property(x => x.SoonToExpireTrial);

            Property(x => x.isAdmin);

            Property(x => x.SuspendedSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.SuspendedSubscriptionAction);

            Property(x => x.SoonToBeRemovedSubscriptionName);

            Property(x => x.HasSuspendedSubscriptions);
            
            Property(x => x.PurchasedSubscriptionDetails, mapping => { mapping.Length(4001); });

            Property(x => x.TrialSubscriptionsDetails, mapping => { mapping.Length(4001); });
            
            Property(x => x.FreeSubscriptionDetails, mapping => { mapping.Length(4001); });

            Property(x => x.EarlyExpiredSubscriptionAction);

            Property(x => x.EarlyExpiredSubscriptionActionInfo);

            Property(x => x.ReleaseTrack);

            Property(x => x.DetailedProvisioningStatus, mapping => { mapping.Length(4001); });

            Property(x => x.ErrorTypes);

            Property(x => x.UserSource);

            Property(x => x.ExpiredPurchasedSubscriptions, mapping => { mapping.Length(4001); });

            Property(x => x.ExpiredTrialSubscriptions, mapping => { mapping.Length(4001); });

            // object_id is the user-side half of the join condition. A matched row always has a
            // non-null object_id, so this reads null exactly when the join found no user for the
            // mailbox.
            Property(x => x.objectId);

            Property(x => x.isExternalUser);

            Property(x => x.externalDomain);

            Property(x => x.isGuestUser);

            // From here the columns come mostly from the mailbox table. The exceptions are
            // WhenCreated and the concurrent-services pair near the end, which are user-side.
            Property(x => x.MailboxProvisioningConstraint, mapping => { mapping.Length(4001); });

            Property(x => x.MessageCopyForSentAsEnabled);

            Property(x => x.MessageCopyForSendOnBehalfEnabled);

            Property(x => x.MailboxProvisioningPreferences, mapping => { mapping.Length(4001); });

            Property(x => x.UseDatabaseRetentionDefaults);

            Property(x => x.RetainDeletedItemsUntilBackup);

            Property(x => x.DeliverToMailboxAndForward);

            Property(x => x.IsExcludedFromServingHierarchy);

            Property(x => x.IsHierarchyReady);

            Property(x => x.HasSnackyAppData);

            Property(x => x.LitigationHoldEnabled);

            Property(x => x.SingleItemRecoveryEnabled);

            Property(x => x.RetentionHoldEnabled);

            Property(x => x.EndDateForRetentionHold);

            Property(x => x.StartDateForRetentionHold);

            Property(x => x.RetentionComment, mapping => { mapping.Length(4001); });

            Property(x => x.RetentionUrl, mapping => { mapping.Length(4001); });

            Property(x => x.LitigationHoldDate);

            Property(x => x.LitigationHoldOwner);

            Property(x => x.LitigationHoldDuration);

            Property(x => x.ManagedFolderMailboxPolicy);

            Property(x => x.RetentionPolicy);
            
            Property(x => x.AddressBookPolicy);

            Property(x => x.CalendarRepairDisabled);

            // ExchangeGuid, MailboxContainerGuid, MailboxGuid further down and the key's Guid are
            // four separate mailbox columns. The view selects each one under its own name.
            Property(x => x.ExchangeGuid);

            Property(x => x.MailboxContainerGuid);

            Property(x => x.UnifiedMailbox, mapping => { mapping.Length(4001); });

            Property(x => x.MailboxLocations, mapping => { mapping.Length(4001); });

            Property(x => x.AggregatedMailboxGuids, mapping => { mapping.Length(4001); });

            Property(x => x.ExchangeSecurityDescriptor, mapping => { mapping.Length(4001); });

            Property(x => x.ExchangeUserAccountControl);

            Property(x => x.AdminDisplayVersion);

            Property(x => x.MessageTrackingReadStatusEnabled);

            Property(x => x.ExternalOofOptions);

            Property(x => x.ForwardingAddress);

            Property(x => x.ForwardingSmtpAddress);

            Property(x => x.RetainDeletedItemsFor);

            Property(x => x.IsMailboxEnabled);

            Property(x => x.Languages, mapping => { mapping.Length(4001); });

            Property(x => x.OfflineAddressBook);

            Property(x => x.ProhibitSendQuota);

            Property(x => x.ProhibitSendReceiveQuota);

            Property(x => x.RecoverableItemsQuota);

            Property(x => x.RecoverableItemsWarningQuota);

            Property(x => x.CalendarLoggingQuota);

            Property(x => x.DowngradeHighPriorityMessagesEnabled);

            Property(x => x.ProtocolSettings, mapping => { mapping.Length(4001); });

            Property(x => x.RecipientLimits, mapping => { mapping.Length(4001); });

            Property(x => x.ImListMigrationCompleted);

            Property(x => x.IsResource);

            Property(x => x.IsLinked);

            Property(x => x.IsShared);

            Property(x => x.IsRootPublicFolderMailbox);

            Property(x => x.LinkedMasterAccount);

            Property(x => x.ResetPasswordOnNextLogon);

            Property(x => x.ResourceCapacity);

            Property(x => x.ResourceCustom, mapping => { mapping.Length(4001); });

            Property(x => x.ResourceType);

            Property(x => x.RoomMailboxAccountEnabled);

            Property(x => x.SamAccountName);

            Property(x => x.SCLDeleteThreshold);

            Property(x => x.SCLDeleteEnabled);

            Property(x => x.SCLRejectThreshold);

            Property(x => x.SCLRejectEnabled);

            Property(x => x.SCLQuarantineThreshold);

            Property(x => x.SCLQuarantineEnabled);

            Property(x => x.SCLJunkEnabled);

            Property(x => x.SCLJunkThreshold);

            Property(x => x.AntispamBypassEnabled);

            Property(x => x.ServerLegacyDN);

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

            Property(x => x.ArchiveName, mapping => { mapping.Length(4001); });

            Property(x => x.JournalArchiveAddress, mapping => { mapping.Length(4001); });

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

            Property(x => x.MailboxMoveRemoteHostName, mapping => { mapping.Length(4001); });

            Property(x => x.MailboxMoveBatchName, mapping => { mapping.Length(4001); });

            Property(x => x.MailboxMoveStatus);

            Property(x => x.MailboxRelease);

            Property(x => x.ArchiveRelease);
            

            Property(x => x.IsPersonToPersonTextMessagingEnabled);

            Property(x => x.IsMachineToPersonTextMessagingEnabled);

            Property(x => x.UserSMimeCertificate, mapping => { mapping.Length(4001); });

            Property(x => x.UserCertificate, mapping => { mapping.Length(4001); });

            Property(x => x.CalendarVersionStoreDisabled);

            // The mailbox table's immutable_id, left unrenamed in the SELECT. The user-side value
            // is userImmutableId.
            Property(x => x.ImmutableId);

            Property(x => x.PersistedCapabilities, mapping => { mapping.Length(4001); });

            Property(x => x.SKUAssigned);

            Property(x => x.AuditEnabled);

            Property(x => x.AuditLogAgeLimit);

            Property(x => x.AuditAdmin);

            Property(x => x.AuditDelegate);

            Property(x => x.AuditOwner);
            
            // WhenMailboxCreated reads the mailbox column when_mailbox_created. mailboxWhenCreated
            // below reads the mailbox's when_created, renamed to mailbox_when_created. They are
            // distinct columns.
            Property(x => x.WhenMailboxCreated);

            // Renaming the mailbox when_created frees the name when_created for the user row's
            // creation time, which WhenCreated maps.
            Property(x => x.mailboxWhenCreated);
            
            Property(x => x.SourceAnchor);

            // The mailbox-side usage_location, declared long here, unlike the user-side
            // userUsageLocation.
            Property(x => x.UsageLocation, mapping => { mapping.Length(4001); });

            Property(x => x.IsSoftDeletedByRemove);

            Property(x => x.IsSoftDeletedByDisable);

            Property(x => x.IsInactiveMailbox);

            Property(x => x.IncludeInGarbageCollection);

            Property(x => x.WhenSoftDeleted);

            Property(x => x.InPlaceHolds, mapping => { mapping.Length(4001); });

            Property(x => x.GeneratedOfflineAddressBooks, mapping => { mapping.Length(4001); });

            Property(x => x.AccountDisabled);

            Property(x => x.StsRefreshTokensValidFrom);

            Property(x => x.Extensions, mapping => { mapping.Length(4001); });

            Property(x => x.HasPicture);

            Property(x => x.HasSpokenName);

            Property(x => x.AcceptMessagesOnlyFrom, mapping => { mapping.Length(4001); });

            Property(x => x.AcceptMessagesOnlyFromDLMembers, mapping => { mapping.Length(4001); });

            Property(x => x.AcceptMessagesOnlyFromSendersOrMembers, mapping => { mapping.Length(4001); });

            Property(x => x.AddressListMembership, mapping => { mapping.Length(4001); });

            Property(x => x.Alias, mapping => { mapping.Length(4001); });

            Property(x => x.ArbitrationMailbox, mapping => { mapping.Length(4001); });
            
            Property(x => x.BypassModerationFromSendersOrMembers, mapping => { mapping.Length(4001); });

            Property(x => x.OrganizationalUnit, mapping => { mapping.Length(4001); });

            // The fifteen CustomAttribute and five ExtensionCustomAttribute columns all take the
            // long length. Their odd ordering (1, 10 to 15, then 2 to 9) has no effect because
            // columns bind by name.
            Property(x => x.CustomAttribute1, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute10, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute11, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute12, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute13, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute14, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute15, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute2, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute3, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute4, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute5, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute6, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute7, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute8, mapping => { mapping.Length(4001); });

            Property(x => x.CustomAttribute9, mapping => { mapping.Length(4001); });

            Property(x => x.ExtensionCustomAttribute1, mapping => { mapping.Length(4001); });

            Property(x => x.ExtensionCustomAttribute2, mapping => { mapping.Length(4001); });

            Property(x => x.ExtensionCustomAttribute3, mapping => { mapping.Length(4001); });

            Property(x => x.ExtensionCustomAttribute4, mapping => { mapping.Length(4001); });

            Property(x => x.ExtensionCustomAttribute5, mapping => { mapping.Length(4001); });
            
            Property(x => x.EmailAddresses, mapping => { mapping.Length(4001); });

            Property(x => x.GrantSendOnBehalfTo, mapping => { mapping.Length(4001); });

            // ExternalDirectoryObjectId is a mailbox column. The join does not use it; the join
            // uses the mailbox user_id.
            Property(x => x.ExternalDirectoryObjectId);

            Property(x => x.HiddenFromAddressListsEnabled);

            Property(x => x.LastExchangeChangedTime);

            Property(x => x.LegacyExchangeDN, mapping => { mapping.Length(4001); });

            Property(x => x.MaxReceiveSize);

            Property(x => x.MaxSendSize);

            Property(x => x.ModeratedBy, mapping => { mapping.Length(4001); });

            Property(x => x.ModerationEnabled);

            Property(x => x.PoliciesIncluded, mapping => { mapping.Length(4001); });

            Property(x => x.PoliciesExcluded, mapping => { mapping.Length(4001); });

            Property(x => x.EmailAddressPolicyEnabled);

            Property(x => x.PrimarySmtpAddress);

            Property(x => x.RecipientType);

            Property(x => x.RecipientTypeDetails);

            Property(x => x.RejectMessagesFrom, mapping => { mapping.Length(4001); });

            Property(x => x.RejectMessagesFromDLMembers, mapping => { mapping.Length(4001); });

            Property(x => x.RejectMessagesFromSendersOrMembers, mapping => { mapping.Length(4001); });

            Property(x => x.RequireSenderAuthenticationEnabled);

            Property(x => x.SimpleDisplayName);
            
            Property(x => x.SendModerationNotifications);

            Property(x => x.UMDtmfMap, mapping => { mapping.Length(4001); });

            Property(x => x.WindowsEmailAddress);

            Property(x => x.MailTip, mapping => { mapping.Length(4001); });
            
            Property(x => x.MailTipTranslations, mapping => { mapping.Length(4001); });

            Property(x => x.IsValid);

            Property(x => x.ExchangeVersion);

            Property(x => x.Name);

            Property(x => x.DistinguishedName, mapping => { mapping.Length(4001); });

            Property(x => x.ObjectCategory);

            Property(x => x.WhenChanged);

            // WhenCreated maps the user row's when_created, not the mailbox's. For a mailbox with
            // no matching user it reads null while mailboxWhenCreated still has a value.
            Property(x => x.WhenCreated);

            // The UTC change and creation times come from the mailbox table. WhenCreatedUTC and
            // WhenCreated can therefore describe different objects.
            Property(x => x.WhenChangedUTC);

            Property(x => x.WhenCreatedUTC);

            Property(x => x.OrganizationId, mapping => { mapping.Length(4001); });

            // Id is a mailbox column selected as is. It is not part of the composed key.
            Property(x => x.Id);

            Property(x => x.IsMonitoringMailbox);

            Property(x => x.OnHold);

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

            Property(x => x.AdministrativeUnits, mapping => { mapping.Length(4001); });

            Property(x => x.HasMailboxStatistics);

            Property(x => x.HasDonePostDataCollection);

            Property(x => x.HasDonePostDataCollectionJob);

            Property(x => x.TotalInboxRules);

            Property(x => x.ForwardingSet);

            Property(x => x.TotalForwardingRules);

            Property(x => x.TotalExternalForwardingRules);

            Property(x => x.TotalInternalForwardingRules);
            
            Property(x => x.ForwardingEmails, mapping => { mapping.Length(4001); });
            
            Property(x => x.ExtForwardingEmails, mapping => { mapping.Length(4001); });
            
            // The rights counts and flags (send_as, full_access and the rest) are mailbox columns.
            // The matching *_rights columns further down hold the longer lists and take the long
            // length.
            Property(x => x.SendAs);

            Property(x => x.SendOnBehalfOf);

            Property(x => x.DeleteItem);

            Property(x => x.ReadPermission);

            Property(x => x.ChangePermission);

            Property(x => x.ChangeOwner);

            Property(x => x.FullAccess);

            Property(x => x.ExternalAccount);

            Property(x => x.AllUsersWithRightsCount);
            
            Property(x => x.SendOnBehalfOfRights, mapping => { mapping.Length(4001); });
            
            Property(x => x.SendAsRights, mapping => { mapping.Length(4001); });
            
            Property(x => x.DeleteItemRights, mapping => { mapping.Length(4001); });            
            
            Property(x => x.ReadPermissionRights, mapping => { mapping.Length(4001); });
            
            Property(x => x.ChangePermissionRights, mapping => { mapping.Length(4001); });

            Property(x => x.ChangeOwnerRights, mapping => { mapping.Length(4001); });

            Property(x => x.FullAccessRights, mapping => { mapping.Length(4001); });

            Property(x => x.ExternalAccountRights, mapping => { mapping.Length(4001); });

            Property(x => x.AllUsersWithRights, mapping => { mapping.Length(4001); });

            Property(x => x.ActiveSyncCount);

            Property(x => x.ActiveSyncDevices, mapping => { mapping.Length(4001); });
            
            // MailboxDeletionType is the third column of the second index CreateView builds, after
            // partition and tenant.
            Property(x => x.MailboxDeletionType);

            Property(x => x.NonCompliantDevices, mapping => { mapping.Length(4001); });

            Property(x => x.MailboxMessagesPerFolderCountWarningQuota);

            Property(x => x.MailboxMessagesPerFolderCountReceiveQuota);

            // Not a stored column: the view computes is_archive_mailbox with CASE WHEN
            // is_archive_mailbox_internal THEN 1 ELSE 0. True gives 1, and both false and null
            // give 0. The raw value maps to isArchiveMailboxInternal near the end.
            Property(x => x.IsArchiveMailbox);
            
            Property(x => x.MailboxGuid);

            Property(x => x.CurrentSchemaVersion);

            Property(x => x.AssociatedItemCount);

            Property(x => x.DeletedItemCount);

            Property(x => x.DisconnectDate);

            Property(x => x.DisconnectReason);

            // The second index stores lower(display_name) and not display_name. An expression
            // index is used only by queries that compare the lowercased name.
            Property(x => x.DisplayName);

            Property(x => x.ObjectClass, mapping => { mapping.Length(4001); });

            Property(x => x.ItemCount);

            Property(x => x.LastLoggedOnUserAccount);

            Property(x => x.LastLogoffTime);

            Property(x => x.LastLogonTime);

            Property(x => x.LegacyDN);

            Property(x => x.MailboxType);

            Property(x => x.StorageLimitStatus);

            Property(x => x.TotalDeletedItemSize);

            Property(x => x.TotalItemSize);

            Property(x => x.MailboxTableIdentifier);

            // Database and DatabaseName are separate mailbox columns. ServerName is also a mailbox
            // column, though it is listed among the server fields of the SELECT.
            Property(x => x.Database);

            Property(x => x.ServerName);
            
            Property(x => x.DatabaseName);
            
            Property(x => x.IsDatabaseCopyActive);

            Property(x => x.IsQuarantined);

            Property(x => x.QuarantineClients);

            Property(x => x.QuarantineDescription);

            Property(x => x.QuarantineLastCrash);

            Property(x => x.QuarantineEnd);

            Property(x => x.QuarantineFileVersion);

            Property(x => x.ExternalDirectoryOrganizationId);
                        
            Property(x => x.IsMoveDestination);

            Property(x => x.DumpsterMessagesPerFolderCountWarningQuota);

            Property(x => x.DumpsterMessagesPerFolderCountReceiveQuota);

            Property(x => x.FolderHierarchyChildrenCountWarningQuota);

            Property(x => x.FolderHierarchyChildrenCountReceiveQuota);

            Property(x => x.FolderHierarchyDepthWarningQuota);

            Property(x => x.FolderHierarchyDepthReceiveQuota);

            Property(x => x.FoldersCountReceiveQuota);

            Property(x => x.FoldersCountWarningQuota);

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

            // Identity takes the long length. MapiIdentity, two lines below, does not.
            Property(x => x.Identity, mapping => { mapping.Length(4001); });

            Property(x => x.MapiIdentity);

            Property(x => x.OriginatingServer, mapping => { mapping.Length(4001); });

            Property(x => x.IsEncrypted);

            Property(x => x.OwnerADGuid);

            Property(x => x.MailboxTypeDetail, mapping => { mapping.Length(4001); });
            
            Property(x => x.IsClutterEnabled);
            
            Property(x => x.IsAbandonedMoveDestination);
            
            Property(x => x.SystemMessageSize, mapping => { mapping.Length(4001); });

            Property(x => x.SystemMessageCount);

            Property(x => x.SystemMessageSizeWarningQuota, mapping => { mapping.Length(4001); });

            Property(x => x.SystemMessageSizeShutoffQuota, mapping => { mapping.Length(4001); });

            Property(x => x.FastIsEnabled);

            Property(x => x.BigFunnelIsEnabled);

            Property(x => x.ResourceUsageRollingAvgRop);

            Property(x => x.ResourceUsageRollingAvgDatabaseReads);

            Property(x => x.ResourceUsageRollingClientTypes);

            Property(x => x.MailboxType);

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
  
            //archive fields - mapping
            Property(x => x.ArchiveMailbox_AssociatedItemCount);

            // Each ArchiveMailbox_ property reads a mailbox-table column whose snake_case name
            // starts with archive_mailbox_. These archive values are copied as they are, with no
            // computation in the view.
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

            // The SELECT spells this column
            // archive_mailbox_Resource_usage_rolling_avg_database_reads. PostgreSQL folds unquoted
            // identifiers to lower case, so the name still resolves to the lower-case column.
            Property(x => x.ArchiveMailbox_ResourceUsageRollingAvgDatabaseReads);
            
            Property(x => x.ArchiveMailbox_ResourceUsageRollingAvgPagesDirtied);

            Property(x => x.ArchiveMailbox_ResourceUsageRollingClientTypes);

            Property(x => x.ArchiveMailbox_ResourceUsageMinDateTime);

            Property(x => x.ArchiveMailbox_ResourceUsageMaxDateTime);

            // Spelled with a capital C in the SELECT (..._last_interactive_Client_time). Case
            // folding makes it resolve the same way as the lower-case name.
            Property(x => x.ArchiveMailbox_ResourceUsageLastInteractiveClientTime);

            Property(x => x.ArchiveMailbox_ResourceUsageTopEdgeEnvironments);
            
            Property(x => x.ArchiveMailbox_Identity);

            Property(x => x.ArchiveMailbox_MapiIdentity);
            
            Property(x => x.ArchiveMailbox_InactiveDays);
            
            Property(x => x.ArchiveMailbox_IsOverWarningQuota);
            
            Property(x => x.ArchiveMailbox_IsNeverLoggedIn);

            Property(x => x.ArchiveMailbox_MailboxSize);

            // The raw boolean behind the computed IsArchiveMailbox. It can be null where
            // IsArchiveMailbox shows 0.
            Property(x => x.isArchiveMailboxInternal);
            
            // A mailbox-table column, selected near the end of the mailbox part of the SELECT
            // list.
            Property(x => x.isMailboxHaveDelegatedPermission);
            // active_exchange_service is taken from the mailbox table even though it sits among
            // the user columns at the end of the SELECT.
            Property(x => x.ActiveExchangeService);

            // concurrentServices and hasConcurrentServices are user-side. Like the other user
            // columns, they read null for a mailbox with no matching user.
            Property(x => x.concurrentServices);

            Property(x => x.hasConcurrentServices);

        }

        /// <summary>
        /// The name shared by the mapping's Table call and all the SQL in CreateView, including the
        /// _temp name and the swap statements. The initializer runs before the first read of the
        /// field, so the constructor and the static methods see it set. Changing it renames every
        /// one of those objects together.
        /// </summary>
        public static string viewName = Mailbox.GetTableName(typeof(ExchangeUserView));


        //its contents will be created based on if materialized view is created or not 
        public static bool CreateView(bool useMaterializedView = true)
        {
           
            // Everything below runs inside one try. Any exception ends with a tracked event and a
            // false return rather than propagating to the caller.
            try {
                // If neither a plain nor a materialized view named viewName exists, the flag is
                // forced false. A true flag left from an earlier run then cannot steer the code
                // into refreshing a view that is gone.
                if(!DBService.CheckViewExists(viewName) && !DBService.CheckMaterializedViewExists(viewName)) 
                        CacheManager.Put("exchange-materialized-view-created", false, true);
                // A materialized view already in place means the build is done, even if the
                // cached flag was lost.
                if (DBService.CheckMaterializedViewExists(viewName))
                        CacheManager.Put("exchange-materialized-view-created", true, true);

                //to remove table created previously
                if (DBService.CheckTableExists(viewName))
                {
                    // An ordinary table under viewName would block both CREATE VIEW and the final
                    // rename, so it is dropped before any view is built.
                    DBService.DropTable(viewName);
                    // After the drop no view object of that name is left, so the flag is cleared
                    // and the build path below runs.
                    CacheManager.Put("exchange-materialized-view-created", false, true);
                }
                // Logged on every call, including calls that end up only refreshing or doing
                // nothing.
                Log.Info($"Creating View '{viewName}'");
                // Only the swap callback uses the session. The session is disposed when this using
                // block ends, so the callback has to run before CreateView returns.
                using (var session = DBService.GetSession()) {
                    
                    
                    // False means no materialized view is in place, or only a plain view is, so
                    // the view is rebuilt. A build that produces a plain view leaves the flag
                    // false, so later calls come back to this path.
                    if (!CacheManager.Get<bool>("exchange-materialized-view-created")) {
                            // The SELECT body shared by both forms; the CREATE prefix is added
                            // below. It left-joins mailbox rows ({1}) to user rows ({2}) on equal
                            // tenant_id and mailbox user_id equal to user object_id. Every mailbox
                            // therefore yields at least one row, and one row per matching user row
                            // if several match. The constant 1 is selected as member_type.
                            var backUpForViewQuery =
                        @"AS SELECT {1}.guid,{1}.database  
                        ,{1}.mailbox_provisioning_constraint,{1}.message_copy_for_sent_as_enabled ,
                        {1}.message_copy_for_send_on_behalf_enabled,{1}.mailbox_provisioning_preferences,
                        {1}.use_database_retention_defaults ,
                        {1}.retain_deleted_items_until_backup ,
                        {1}.deliver_to_mailbox_and_forward ,
                        {1}.is_excluded_from_serving_hierarchy ,
                        {1}.is_hierarchy_ready ,{1}.has_snacky_app_data ,{1}.litigation_hold_enabled ,
                        {1}.single_item_recovery_enabled,
                        {1}.retention_hold_enabled ,
                        {1}.end_date_for_retention_hold ,
                        {1}.start_date_for_retention_hold ,
                        {1}.retention_comment ,{1}.retention_url ,{1}.litigation_hold_date ,
                        {1}.litigation_hold_owner ,{1}.litigation_hold_duration,{1}.managed_folder_mailbox_policy ,{1}.retention_policy ,
                        {1}.address_book_policy ,{1}.calendar_repair_disabled ,{1}.exchange_guid ,
                        {1}.mailbox_container_guid ,{1}.unified_mailbox ,{1}.mailbox_locations ,
                        {1}.aggregated_mailbox_guids ,
                        {1}.exchange_security_descriptor ,
                        {1}.exchange_user_account_control ,
                        {1}.admin_display_version ,
                        {1}.message_tracking_read_status_enabled ,
                        {1}.external_oof_options ,{1}.forwarding_address ,{1}.forwarding_smtp_address ,
                        {1}.retain_deleted_items_for ,{1}.is_mailbox_enabled ,{1}.languages ,{1}.offline_address_book ,{1}.prohibit_send_quota ,
                        {1}.prohibit_send_receive_quota ,
                        {1}.recoverable_items_quota ,
                        {1}.recoverable_items_warning_quota ,
                        {1}.calendar_logging_quota ,
                        {1}.downgrade_high_priority_messages_enabled ,
                        {1}.protocol_settings ,{1}.recipient_limits ,{1}.im_list_migration_completed ,
                        {1}.is_resource ,{1}.is_linked ,
                        {1}.is_shared ,{1}.is_root_public_folder_mailbox ,{1}.linked_master_account ,
                        {1}.reset_password_on_next_logon ,
                        {1}.resource_capacity ,{1}.resource_custom ,{1}.resource_type ,
                        {1}.room_mailbox_account_enabled ,
                        {1}.sam_account_name ,{1}.scl_delete_threshold ,{1}.scl_delete_enabled ,
                        {1}.scl_reject_threshold ,{1}.scl_reject_enabled
                        ,{1}.scl_quarantine_threshold ,
                        {1}.scl_quarantine_enabled ,{1}.scl_junk_enabled
                        ,{1}.scl_junk_threshold ,
                        {1}.antispam_bypass_enabled ,{1}.server_legacy_dn
                        ,{1}.server_name ,
                        {1}.use_database_quota_defaults ,
                        {1}.issue_warning_quota ,{1}.rules_quota
                        ,{1}.office ,{1}.user_principal_name ,{1}.um_enabled ,{1}.max_safe_senders ,{1}.max_blocked_senders ,
                        {1}.net_id ,{1}.reconciliation_id ,
                        {1}.windows_live_id ,{1}.microsoft_online_services_id ,{1}.throttling_policy ,
                        {1}.role_assignment_policy ,
                        {1}.default_public_folder_mailbox ,
                        {1}.effective_public_folder_mailbox ,
                        {1}.sharing_policy ,{1}.remote_account_policy ,{1}.mailbox_plan ,
                        {1}.archive_database ,{1}.archive_guid ,{1}.archive_name ,{1}.journal_archive_address,{1}.archive_quota ,
                        {1}.archive_warning_quota ,{1}.archive_domain
                        ,{1}.archive_status ,{1}.archive_state ,{1}.disabled_mailbox_locations ,
                        {1}.remote_recipient_type ,{1}.disabled_archive_database,{1}.disabled_archive_guid ,
                        {1}.query_base_dn ,{1}.query_base_dn_restriction_enabled ,{1}.mailbox_move_target_mdb
                        ,{1}.mailbox_move_source_mdb ,{1}.mailbox_move_flags ,{1}.mailbox_move_remote_host_name ,
                        {1}.mailbox_move_batch_name ,{1}.mailbox_move_status ,{1}.mailbox_release ,{1}.archive_release ,
                        {1}.is_person_to_person_text_messaging_enabled ,
                        {1}.is_machine_to_person_text_messaging_enabled,
                        {1}.user_s_mime_certificate ,{1}.user_certificate ,{1}.calendar_version_store_disabled ,
                        {1}.persisted_capabilities ,{1}.sku_assigned ,{1}.audit_enabled ,{1}.audit_log_age_limit ,
                        {1}.audit_admin ,{1}.audit_delegate ,
                        {1}.audit_owner ,{1}.when_mailbox_created ,{1}.source_anchor ,{1}.usage_location,{1}.is_soft_deleted_by_remove ,
                        {1}.is_soft_deleted_by_disable ,
                        {1}.is_inactive_mailbox ,{1}.include_in_garbage_collection,{1}.when_soft_deleted ,{1}.in_place_holds ,
                        {1}.generated_offline_address_books ,{1}.account_disabled ,
                        {1}.sts_refresh_tokens_valid_from ,{1}.extensions,{1}.has_picture ,{1}.has_spoken_name ,
                        {1}.accept_messages_only_from ,
                        {1}.accept_messages_only_from_dl_members ,{1}.accept_messages_only_from_senders_or_members ,
                        {1}.address_list_membership ,{1}.alias ,{1}.arbitration_mailbox ,{1}.bypass_moderation_from_senders_or_members ,
                        {1}.organizational_unit ,{1}.custom_attribute1 ,{1}.custom_attribute10 ,
                        {1}.custom_attribute11 ,{1}.custom_attribute12 ,{1}.custom_attribute13 ,
                        {1}.custom_attribute14 ,{1}.custom_attribute15 ,{1}.custom_attribute2 ,
                        {1}.custom_attribute3 ,{1}.custom_attribute4 ,{1}.custom_attribute5 ,
                        {1}.custom_attribute6 ,{1}.custom_attribute7 ,{1}.custom_attribute8 ,
                        {1}.custom_attribute9 ,{1}.extension_custom_attribute1
                        ,{1}.extension_custom_attribute2 ,{1}.extension_custom_attribute3 ,{1}.extension_custom_attribute4
                        ,{1}.extension_custom_attribute5 ,{1}.display_name ,{1}.email_addresses ,{1}.grant_send_on_behalf_to
                        ,{1}.external_directory_object_id ,{1}.hidden_from_address_lists_enabled ,
                        {1}.last_exchange_changed_time ,
                        {1}.legacy_exchange_dn ,{1}.max_receive_size ,{1}.max_send_size ,{1}.moderated_by ,{1}.moderation_enabled ,
                        {1}.policies_included ,{1}.policies_excluded ,{1}.email_address_policy_enabled ,
                        {1}.primary_smtp_address ,{1}.recipient_type ,{1}.recipient_type_details ,
                        {1}.reject_messages_from ,
                        {1}.reject_messages_from_dl_members ,
                        {1}.reject_messages_from_senders_or_members ,
                        {1}.require_sender_authentication_enabled ,
                        {1}.simple_display_name ,{1}.send_moderation_notifications ,{1}.um_dtmf_map ,
                        {1}.windows_email_address ,{1}.mail_tip ,{1}.mail_tip_translations ,{1}.identity ,{1}.is_valid ,{1}.exchange_version ,{1}.name
                        ,{1}.distinguished_name ,{1}.object_category ,
                        {1}.object_class ,{1}.when_changed ,
                        {1}.when_created as mailbox_when_created ,{1}.when_changed_utc ,
                        {1}.when_created_utc ,{1}.organization_id ,{1}.id ,{1}.originating_server ,{1}.is_monitoring_mailbox , {1}.on_hold ,
                        {1}.mailbox_region ,{1}.mailbox_region_last_update_time ,{1}.is_hierarchy_sync_enabled ,{1}.elc_processing_disabled ,
                        {1}.compliance_tag_hold_applied ,
                        {1}.was_inactive_mailbox ,{1}.delay_hold_applied,{1}.inactive_mailbox_retire_time ,
                        {1}.orphan_soft_delete_tracking_time ,
                        {1}.silo_name ,{1}.auto_expanding_archive_enabled ,{1}.data_encryption_policy ,
                        {1}.administrative_units ,{1}.is_dir_synced ,{1}.has_mailbox_statistics ,
                        {1}.has_done_post_data_collection,{1}.has_done_post_data_collection_job,
                        {1}.total_inbox_rules ,{1}.forwarding_set ,{1}.total_forwarding_rules ,
                        {1}.total_external_forwarding_rules ,
                        {1}.total_internal_forwarding_rules ,
                        {1}.forwarding_emails,{1}.ext_forwarding_emails ,{1}.send_as_rights ,{1}.send_on_behalf_of_rights,
                        {1}.delete_item_rights ,{1}.read_permission_rights ,{1}.change_permission_rights ,
                        {1}.change_owner_rights ,{1}.full_access_rights ,{1}.external_account_rights ,{1}.all_users_with_rights,
                        {1}.active_sync_count ,{1}.active_sync_devices ,{1}.mailbox_deletion_type ,
                        {1}.non_compliant_devices ,{1}.mailbox_guid ,{1}.current_schema_version ,
                        {1}.associated_item_count ,{1}.deleted_item_count ,{1}.disconnect_date ,
                        {1}.disconnect_reason ,{1}.item_count ,
                        {1}.last_logged_on_user_account ,
                        {1}.last_logoff_time ,{1}.last_logon_time ,{1}.legacy_dn ,{1}.mailbox_type ,{1}.storage_limit_status ,
                        {1}.total_deleted_item_size ,{1}.total_item_size ,{1}.mailbox_table_identifier ,
                        {1}.database_name ,{1}.is_database_copy_active
                        ,{1}.is_quarantined ,{1}.quarantine_clients ,{1}.quarantine_description ,{1}.quarantine_end ,
                        {1}.quarantine_last_crash ,{1}.quarantine_file_version ,{1}.external_directory_organization_id
                        ,CASE WHEN {1}.is_archive_mailbox_internal THEN 1 ELSE 0 END AS is_archive_mailbox ,{1}.is_archive_mailbox_internal,{1}.is_move_destination ,{1}.mailbox_messages_per_folder_count_warning_quota ,
                        {1}.mailbox_messages_per_folder_count_receive_quota ,
                        {1}.dumpster_messages_per_folder_count_warning_quota ,
                        {1}.dumpster_messages_per_folder_count_receive_quota ,
                        {1}.folder_hierarchy_children_count_warning_quota ,
                        {1}.folder_hierarchy_children_count_receive_quota ,
                        {1}.folder_hierarchy_depth_warning_quota ,
                        {1}.folder_hierarchy_depth_receive_quota ,
                        {1}.folders_count_receive_quota ,{1}.folders_count_warning_quota ,
                        {1}.named_properties_count_quota ,
                        {1}.message_table_total_size ,{1}.message_table_available_size
                        ,{1}.attachment_table_total_size ,{1}.attachment_table_available_size ,{1}.other_tables_total_size
                        ,{1}.other_tables_available_size ,{1}.database_issue_warning_quota ,{1}.database_prohibit_send_quota
                        ,{1}.database_prohibit_send_receive_quota ,{1}.mapi_identity ,{1}.is_encrypted ,
                        {1}.owner_ad_guid ,{1}.mailbox_type_detail ,{1}.is_abandoned_move_destination ,
                        {1}.is_clutter_enabled ,{1}.system_message_size ,{1}.system_message_count ,
                        {1}.system_message_size_warning_quota ,
                        {1}.system_message_size_shutoff_quota ,
                        {1}.fast_is_enabled ,{1}.big_funnel_is_enabled ,{1}.resource_usage_rolling_avg_rop
                        ,{1}.resource_usage_rolling_avg_database_reads
                        ,{1}.resource_usage_rolling_client_types ,{1}.inactive_days ,
                        {1}.used_percentage ,{1}.is_over_quota ,
                        {1}.is_over_warning_quota ,{1}.is_over_recoverable_items_quota ,{1}.is_over_recoverable_items_warning_quota ,{1}.is_never_logged_in
                        ,{1}.mailbox_size ,{1}.last_interaction_time ,{1}.last_user_access_time ,{1}.last_user_action_time ,
                        {1}.last_email_time ,{1}.last_contacts_time ,{1}.last_calendar_time ,
                        {1}.last_tasks_time ,{1}.last_file_time ,{1}.last_profile_time ,
                        {1}.last_user_action_update_time ,
                        {1}.last_user_action_workload_aggregate_time ,{1}.immutable_id,{1}.tenant_id,{1}.partition_id,
                        {1}.archive_mailbox_associated_item_count,{1}.archive_mailbox_deleted_item_count,{1}.archive_mailbox_item_count,{1}.archive_mailbox_total_deleted_item_size,
                        {1}.archive_mailbox_total_item_size,{1}.archive_mailbox_message_table_total_size,{1}.archive_mailbox_message_table_available_size,{1}.archive_mailbox_attachment_table_total_size,
                        {1}.archive_mailbox_attachment_table_available_size,{1}.archive_mailbox_other_tables_total_size,{1}.archive_mailbox_other_tables_available_size,{1}.archive_mailbox_tables_total_size,
                        {1}.archive_mailbox_tables_total_available_size,{1}.archive_mailbox_display_name,{1}.archive_mailbox_last_interaction_time,{1}.archive_mailbox_last_logoff_time,{1}.archive_mailbox_last_logon_time,
                        {1}.archive_mailbox_last_table_size_statistics_update,{1}.archive_mailbox_last_user_action_time,{1}.archive_mailbox_mailbox_guid,{1}.archive_mailbox_system_message_size,{1}.archive_mailbox_system_message_count,
                        {1}.archive_mailbox_resource_usage_rolling_avg_rop,{1}.archive_mailbox_Resource_usage_rolling_avg_database_reads,{1}.archive_mailbox_resource_usage_rolling_avg_pages_dirtied,{1}.archive_mailbox_resource_usage_rolling_client_types,
                        {1}.archive_mailbox_resource_usage_min_date_time,{1}.archive_mailbox_resource_usage_max_date_time,{1}.archive_mailbox_resource_usage_last_interactive_Client_time,{1}.archive_mailbox_resource_usage_top_edge_environments,
                        {1}.archive_mailbox_identity,{1}.archive_mailbox_mapi_identity,{1}.archive_mailbox_inactive_days,{1}.archive_mailbox_is_over_warning_quota,{1}.archive_mailbox_is_never_logged_in,
                        {1}.archive_mailbox_mailbox_size,{1}.is_mailbox_have_delegated_permission,
                        {1}.send_as,{1}.send_on_behalf_of,{1}.delete_item,{1}.read_permission,{1}.change_permission,{1}.change_owner,{1}.full_access,{1}.external_account,{1}.all_users_with_rights_count,
                        {2}.account_enabled,{2}.assigned_licenses,{2}.assigned_plans,{2}.city,{2}.company_name,{2}.country,
                        {2}.deletion_timestamp as user_deletion_timestamp,{2}.department,
                        {2}.facsimile_telephone_number,{2}.given_name,
                        {2}.immutable_id as user_immutable_id,{2}.job_title,{2}.last_dir_sync_time as user_last_dir_sync_time, 
                        public.{2}.mail as user_mail,{2}.mail_nickname,{2}.mobile,{2}.object_id,{2}.aad_is_deleted as user_aad_is_deleted,
                        {2}.aad_is_soft_deleted as user_aad_is_soft_deleted,{2}.on_premises_security_identifier as user_on_premises_security_identifier,
                        {2}.other_mails, {2}.password_policies,{2}.postal_code,{2}.preferred_language,
                        {2}.provisioned_plans,{2}.provisioning_errors as user_provisioning_errors,{2}.proxy_addresses as user_proxy_addresses,
                        {2}.sip_proxy_address,{2}.state,{2}.street_address,{2}.surname,{2}.telephone_number,
                        {2}.usage_location as user_usage_location,{2}.user_type ,
                        {2}.manager ,{2}.direct_reports,{2}.members,{2}.member_of ,{2}.license_mask,{2}.disabled_license_mask,
                        {2}.suspended_license_mask,{2}.license_count,{2}.no_password_expiry,{2}.weak_password,
                        {2}.aad_original_user_principal_name,{2}.role_flags, {2}.management_role_flags, {2}.non_management_role_flags,
                        {2}.is_licensed,{2}.has_photo,{2}.photo48,{2}.photo96,
                        {2}.thumbnail_photo,{2}.object_type,{2}.alternate_mobile_phones, {2}.alternative_security_ids, 
                        {2}.cloud_exchange_recipient_display_type, {2}.dir_sync_provisioning_errors, {2}.errors, {2}.indirect_license_errors,
                        {2}.is_blackberry_user, {2}.last_password_change_timestamp, {2}.live_id, {2}.ms_exch_recipient_type_details, 
                        {2}.ms_rtc_sip_deployment_locator, {2}.ms_rtc_sip_primary_user_address, {2}.overall_provisioning_status, 
                        {2}.preferred_data_location, {2}.validation_status, {2}.when_created as when_created, 
                        {2}.strong_authentication_methods, {2}.strong_authentication_phone_app_details, {2}.strong_authentication_proofup_time,
                        {2}.strong_authentication_requirements, {2}.strong_authentication_user_details, {2}.strong_password_required, 
                        {2}.default_mfa_method, {2}.all_mfa_methods, {2}.mfa_activated, {2}.mfa_device_names, {2}.mfa_no_of_devices,    
                        {2}.mfa_device_auth_types , {2}.mfa_status, {2}.authentication_phone_numbers, {2}.authentication_emails, 
                        {2}.password_never_changed, {2}.days_since_password_last_changed, {2}.password_expiry_date,
                        {2}.days_to_password_expiry, {2}.password_expired, {2}.real_password_never_expires, {2}.password_never_expires_source,
                        {2}.domain_name, {2}.product_subscriptions, {2}.no_of_subscriptions, {2}.expired_subscriptions, 
                        {2}.has_warning_subscriptions, {2}.soon_to_expire_subscription, {2}.earliest_subscription_expiry, 
                        {2}.free_subscriptions, {2}.has_free_subscriptions, {2}.trial_subscriptions, {2}.earliest_trial_expiry, 
                        {2}.has_trial_subscriptions, {2}.has_expiring_subscriptions, {2}.soon_to_expire_trial, {2}.is_admin, 
                        {2}.suspended_subscriptions, {2}.suspended_subscription_action, {2}.soon_to_be_removed_subscription_name, 
                        {2}.has_suspended_subscriptions, {2}.purchased_subscription_details, {2}.trial_subscriptions_details, 
                        {2}.free_subscription_details, {2}.early_expired_subscription_action, {2}.early_expired_subscription_action_info, 
                        {2}.release_track, {2}.detailed_provisioning_status, {2}.error_types, 1 as member_type,
                        {2}.external_domain, {2}.is_external_user, {2}.user_source, {2}.is_guest_user,
                        {2}.expired_purchased_subscriptions, {2}.expired_trial_subscriptions, {1}.active_exchange_service, {2}.concurrent_services, {2}.has_concurrent_services
                        from
                         o365_exo_mailbox left join office365_do_user_mfa_detailed_view on
                        {1}.tenant_id = {2}.tenant_id and {1}.user_id = {2}.object_id";
                        
                        //calculate threshold
                        if (useMaterializedView)
                        {
                            // The threshold comes from the cache key
                            // config-materialized-view-threshold when present, otherwise 5000. It
                            // is compared against the mailbox total summed below.
                            int materialized_view_creation_threshold = CacheManager.HasKey("config-materialized-view-threshold")? CacheManager.Get<int>("config-materialized-view-threshold"):5000;
                            
                            //total mailbox count
                            int totalMailboxes = 0;
                            // totalMailboxes starts at 0 and only grows. If counting fails
                            // partway, the total reached so far is used. A total of 0 falls under
                            // any positive threshold and gives a plain view.
                            try
                            {
                                // The stats model class is resolved by its full name at run time.
                                // When the lookup returns null, no tenant is counted and the total
                                // stays 0.
                                Type modelType = ReportConfigCache.GetPersistentModelTypeForFullName("DynamicallyCreatedClasses.MailboxGeneralStats", true);
                                // prop is looked up once. If the class has no property named
                                // total, prop is null and each item contributes 0 through the
                                // null-conditional chain below.
                                PropertyInfo prop = modelType?.GetProperty("total");
                                if (modelType != null)
                                {
                                    // Each tenant from GetTenantsForSync is counted in its own
                                    // try, so one failing tenant does not stop the others.
                                    foreach (var temp in TenantInfo.GetTenantsForSync())
                                    {
                                        try
                                        {
                                            // Fetches the cached stats item for this tenant, keyed
                                            // by the delegation tenant's id, the tenant being
                                            // counted and the model type. A null return adds
                                            // nothing.
                                            var item = DashboardStatsCache.GetItem(Office365DelegationControl.Tenant.id, temp.TenantId, 0, modelType);
                                            // The value is converted to text and parsed as an int.
                                            // A null item or a null value adds 0, and a value of
                                            // 1200 adds 1200. Text that int.Parse rejects, such as
                                            // a decimal or a number beyond Int32, throws and is
                                            // caught below for this tenant only.
                                            totalMailboxes += item == null ? 0 : int.Parse(prop?.GetValue(item)?.ToString() ?? "0");
                                        }
                                        catch (Exception exc)
                                        {
                                            // The tenant is skipped and counting continues, so its
                                            // mailboxes are left out of the total that decides the
                                            // view type.
                                            Log.Exception(exc, $"Problem in getting the mailbox count for scope id : {temp.TenantId}, need to fix this ***************");
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Catches failures outside the per-tenant try, such as resolving
                                // the model type or listing tenants. The view is still created,
                                // using whatever total was reached.
                                Log.Exception(exc,"Problem in getting the mailbox count, need to fix this ***************");
                            }

                            // Records both numbers, so the log shows why the materialized or the
                            // plain form was chosen.
                            Log.Info($"To Create Mat View -- Thres: {materialized_view_creation_threshold} -- CurrCount: {totalMailboxes}");
                            // With the default threshold of 5000, tenants holding 1200 and 3000
                            // mailboxes sum to 4200 and fall back to a plain view. A third tenant
                            // with 900 brings the sum to 5100, and the materialized build goes
                            // ahead. A total equal to the threshold also materializes.
                            if (totalMailboxes < materialized_view_creation_threshold)
                            {
                                // From here on the call behaves exactly like one made with
                                // useMaterializedView false.
                                useMaterializedView = false;
                            }
                        }

                        // A materialized view is built under viewName_temp, and the existing view
                        // of the final name stays readable until the swap. A plain view is created
                        // under the final name directly. PostgreSQL accepts OR REPLACE only while
                        // the existing view's columns keep their names and types, with new ones
                        // added at the end. Reordering or retyping the SELECT list therefore needs
                        // the view dropped first, as RecreateExchangeViews does.
                        var createMaterilaizedViewQuery = useMaterializedView? "CREATE MATERIALIZED VIEW {0}_temp ": "CREATE OR REPLACE VIEW {0} ";
                        // The prefix ends with a space and the body begins with AS, so plain
                        // concatenation forms a complete CREATE statement.
                        var exchangeUserViewQuery = createMaterilaizedViewQuery + backUpForViewQuery;
                        // FormatWith fills {0} with viewName, {1} with the mailbox table name and
                        // {2} with the user view name. {0} appears only in the prefix. The FROM
                        // clause names o365_exo_mailbox and office365_do_user_mfa_detailed_view
                        // literally, so the {1} and {2} qualifiers resolve only while those map
                        // names equal the literals.
                        var useViewQueryInCreateMaterialized = exchangeUserViewQuery.FormatWith(new[] { viewName, MailboxMap.tableName , UserMFADetailedViewMap.viewName });
                        // A _temp left by an earlier interrupted build is removed before building again.
                        if (useMaterializedView) DBService.DropMaterilaizedView($"{viewName}_temp");
                        // Executes the finished statement. In the materialized case this is where
                        // the join runs and its rows are stored in _temp.
                        DBService.CreateView(typeof(ExchangeUserView), useViewQueryInCreateMaterialized);
                        // Indexes are built on _temp before the swap. A plain view cannot carry
                        // indexes, which is why this block is limited to the materialized form.
                        // PostgreSQL keeps indexes attached through a rename, so the live view has
                        // them as soon as it takes the final name.
                        if (useMaterializedView) {
                            
 
                            //create index
                            DBService.CreateIndex($"{viewName}_temp", 
                                new List<string>
                                {
                                    "partitionId".CamelCaseToUnderscroreCase(),
                                    "tenantId".CamelCaseToUnderscroreCase(),
                                    "Guid".CamelCaseToUnderscroreCase()
                                }
                            );
                            // The second index has a fixed name and the B-tree method, and ends
                            // with the expression lower(display_name). PostgreSQL index names are
                            // unique per schema. No clash with an earlier build's index arises
                            // here, because this path runs only when no materialized view of
                            // viewName exists: the first check forces the flag true in that case.
                            DBService.CreateIndex($"{viewName}_temp",
                                new List<string>
                                {
                                    "partitionId".CamelCaseToUnderscroreCase(),
                                    "tenantId".CamelCaseToUnderscroreCase(),
                                    "MailboxDeletionType".CamelCaseToUnderscroreCase(),
                                    "lower(" + "DisplayName".CamelCaseToUnderscroreCase() + ")"
                                },
                                "indx_2_mailbox_deletion_type_display_name_lower",
                                false,
                                null,
                                "BTree",
                                false
                            );
                           
                            // Logged before the swap callback runs. The actual DROP VIEW happens
                            // inside the callback below.
                            Log.Info("Dropping Normal View: " + viewName);

                            // RebuildViewsOnTable receives a view list holding only
                            // ExchangeUserView, together with the swap as its action.
                            List<Type> listViews = new List<Type>();
                            listViews.Add(typeof(ExchangeUserView)); 

                            // The drop, the rename and setting the flag run as one callback in
                            // this order. The flag becomes true only once the rename has gone
                            // through.
                            DBService.RebuildViewsOnTable(listViews, () => {
                                // Drops the plain view that may be serving under the final name,
                                // such as the one RecreateExchangeViews creates first. IF EXISTS
                                // makes this a no-op when none is there. The name has to be free
                                // before the rename.
                                session.CreateSQLQuery($"DROP VIEW IF exists {viewName}").ExecuteUpdate();
                                Log.Info($"Renaming View {viewName}_temp to {viewName}");
                                // Gives the finished materialized view the final name, and from
                                // this statement on queries read the new data. The rename fails if
                                // any other relation still holds viewName.
                                session.CreateSQLQuery($"alter materialized view {viewName}_temp rename to {viewName}").ExecuteUpdate();
                                Log.Info($"Materialized View Created: {viewName}");
                                // The flag is written as true here and when CreateView finds the
                                // materialized view already in place. Every other
                                // path in this class resets it to false. A later call that finds
                                // it true and asks for a materialized view will refresh the view
                                // instead of building it again.
                                CacheManager.Put("exchange-materialized-view-created", true, true);
                            });
                        }
                    }
                        else if (CacheManager.Get<bool>("exchange-materialized-view-created") && useMaterializedView)
                    {
                        // Runs only when the flag says the materialized view is in place and the
                        // caller wants one. REFRESH re-runs the stored query so current mailbox
                        // and user rows appear. With the flag true and useMaterializedView false
                        // neither branch runs, so no view is touched.
                        DBService.RefreshMaterializedView(viewName);
                    }
                  
                }
            }
            catch (Exception ex) {
                // Errors in the mailbox count are caught earlier and never reach here. Any other
                // exception, from the existence checks, the drops, the CREATE, the indexes or the
                // swap, is tracked as an app event carrying its message.
                Tracker.UpdateAppEvent("EXCHANGE-ERROR", "EXCHANGE-VIEW-CREATION-ERROR", -48921, $"Error Info: {ex.Message}");
                Log.Exception(ex);
                // false tells the caller that some step failed. Steps completed before the failure
                // are not undone.
                return false;
            }
            // true also covers the case where the flag was already true and a plain view was
            // requested, so nothing was done.
            return true;
        }

        //drop the views before creating them again
        public static void RecreateExchangeViews()
        {
            // Removes a plain view under the final name, so the following builds start from an
            // empty name.
            DBService.DropView(viewName);
            // Removes a materialized view under the final name. Otherwise the first check in
            // CreateView would set the flag true again.
            DBService.DropMaterilaizedView(viewName);
            // Also removes the _temp twin, so no stray relation keeps the index name or a
            // half-built copy.
            DBService.DropMaterilaizedView(viewName + "_temp");
            // Clearing the flag makes both following CreateView calls take the build path rather
            // than the refresh branch.
            CacheManager.Put("exchange-materialized-view-created",false, true);
            // Builds the plain view first. With useMaterializedView false the count is skipped, so
            // a queryable view of the final name exists whatever the second call decides.
            CreateView(useMaterializedView: false);
            // The flag is still false, so this call counts mailboxes. At or above the threshold it
            // builds _temp, drops the plain view, renames and sets the flag true. Below the
            // threshold it replaces the plain view again with CREATE OR REPLACE and the flag stays
            // false.
            CreateView(useMaterializedView: true);
        }
    }
}

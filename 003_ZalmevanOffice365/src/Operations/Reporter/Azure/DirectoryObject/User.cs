/*
 * Represents a directory user as a persisted record whose virtual properties hold raw values, many
 * of them JSON text, plus fields derived from those values. HandleDirObjProperties handles one
 * user's change set during sync. It turns manager and sponsor references into DirectoryLink rows
 * through HandleUserLinkedProps, passes deletion and account-disable status on to existing links,
 * triggers change tracking and keeps UserIdCache current. Transform then derives password-expiry
 * figures, a split of directly and group-assigned licenses, service overlap across subscriptions,
 * subscription expiry summaries, the user source and the extension attributes. After a batch,
 * HandleObjectBasedMethods fills in manager UPNs, and UpdateMFAStatusAsync separately reads
 * per-user MFA state through Graph batches and writes it back with SQL and a change-track entry.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using UserSourceType = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data.UserSourceType;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.LocalCache;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CustomJsonConverters;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Helper;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{

    /// <summary>
    /// The attributes link this type to ProductUser as its common data source type, give it data
    /// source identifier 1 and list UserMFADetailedView under IdenticalTypes. Every property is
    /// virtual, which NHibernate needs in order to build proxies for a mapped class such as this
    /// one.
    /// </summary>
    [CommonDataSourceType(typeof(ProductUser))]
    [DataSourceIdentifier(1)]
    [IdenticalTypes(typeof(UserMFADetailedView))]
    public class User : Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject, IChangeTrack, ICommonTable
    {
        #region InternalS
        /// <summary>
        /// Shared empty license mask used as the starting value of licenseMask, disabledLicenseMask
        /// and suspendedLicenseMask on every new instance. The property initializers copy this
        /// reference, so all users that have not been given their own mask point at one object.
        /// Code must therefore replace the mask with a new instance rather than set bits on it in
        /// place, or the change would appear on every such user.
        /// </summary>
        public static BitArrayDynamic<LicenseHoldingType> _zeroLicenses = new BitArrayDynamic<LicenseHoldingType>();
        /// <summary>
        /// Role counterpart of _zeroLicenses. roleFlags, managementRoleFlags and
        /// nonManagementRoleFlags all start out referencing this single shared instance, and the
        /// same rule applies: replace it, don't mutate it.
        /// </summary>
        public static BitArrayDynamic<DirectoryRoleTemplatesInfo> _zeroRoles = new BitArrayDynamic<DirectoryRoleTemplatesInfo>();
        #endregion

        #region Constructors
        /// <summary>
        /// A public parameterless constructor is needed by NHibernate when it materializes rows.
        /// JsonConvert.DeserializeObject&lt;User&gt; also needs it, and Transform uses that call to
        /// read onPremisesExtensionAttributes into a temporary User.
        /// </summary>
        public User()
        {

        }
        #endregion

        #region Properties
        /// <summary>
        /// Serialized through BitArrayConverter rather than Newtonsoft's default handling. It holds
        /// the shared _zeroLicenses mask until a value is assigned.
        /// </summary>
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; } = _zeroLicenses;
        #endregion

        #region Properties
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; } = _zeroLicenses;
        #endregion

        #region Properties
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; } = _zeroLicenses;
        #endregion

        #region Properties
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; } = _zeroRoles;
        #endregion

        #region Properties
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; } = _zeroRoles;
        #endregion

        #region Properties
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; } = _zeroRoles;
        #endregion

        #region Properties
        /// <summary>
        /// CommonAlias attaches the given alias to a property, here AccountEnabled; properties
        /// without the attribute carry no alias. HandleDirObjProperties reads this flag from the
        /// stored record to decide whether group links need their disabled status changed.
        /// </summary>
        [CommonAlias("AccountEnabled")]
        public virtual bool accountEnabled { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of objects that each carry a skuId. Before computing license fields,
        /// Transform merges any entry whose skuId is missing from licenseAssignmentStates into that
        /// list.
        /// </summary>
        public virtual string assignedLicenses { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of plan objects. Transform reads servicePlanId and capabilityStatus from each
        /// entry and uses only those whose status is Enabled or Suspended.
        /// </summary>
        public virtual string assignedPlans { get; set; }
        #endregion

        #region Properties
        [CommonAlias("City")]
        public virtual string city { get; set; }
        #endregion

        #region Properties
        [CommonAlias("CompanyName")]
        public virtual string companyName { get; set; }
        #endregion

        #region Properties
        [CommonAlias("Country")]
        public virtual string country { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for deletedDateTime, which reads and writes this property.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        #endregion

        #region Properties
        [CommonAlias("Department")]
        public virtual string department { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for onPremisesSyncEnabled.
        /// </summary>
        public virtual bool dirSyncEnabled { get; set; }
        #endregion

        #region Properties
        [CommonAlias("DisplayName")]
        public virtual string displayName { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for faxNumber.
        /// </summary>
        public virtual string facsimileTelephoneNumber { get; set; }
        #endregion

        #region Properties
        [CommonAlias("GivenName")]
        public virtual string givenName { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for onPremisesImmutableId.
        /// </summary>
        public virtual string immutableId { get; set; }
        #endregion

        #region Properties
        [CommonAlias("JobTitle")]
        public virtual string jobTitle { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for onPremisesLastSyncDateTime.
        /// </summary>
        public virtual DateTime lastDirSyncTime { get; set; }
        #endregion

        #region Properties
        [CommonAlias("Mail")]
        public virtual string mail { get; set; }
        #endregion

        #region Properties
        [CommonAlias("MailNickName")]
        public virtual string mailNickname { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for mobilePhone, and it also carries the Mobile alias, so both names
        /// expose one stored value.
        /// </summary>
        [CommonAlias("Mobile")]
        public virtual string mobile { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Carries the alias securityIdentifier and the BaseProperty marker. It is stored
        /// separately from the securityIdentifier property declared further down.
        /// </summary>
        [CommonAlias("securityIdentifier")]
        [BaseProperty]
        public virtual string onPremisesSecurityIdentifier { get; set; }
        #endregion

        #region Properties
        public virtual string otherMails { get; set; }
        #endregion

        #region Properties
        public virtual string passwordPolicies { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON object. Transform indexes and casts forceChangePasswordNextSignIn and
        /// forceChangePasswordNextSignInWithMfa directly, so both keys must be present and hold
        /// boolean values.
        /// </summary>
        public virtual string passwordProfile { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Derived by Transform from passwordProfile whenever that text is non-null; otherwise it
        /// keeps its current value.
        /// </summary>
        public virtual bool forceChangePasswordNextSignIn { get; set; }
        #endregion

        #region Properties
        public virtual bool forceChangePasswordNextSignInWithMfa { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for officeLocation.
        /// </summary>
        public virtual string physicalDeliveryOfficeName { get; set; }
        #endregion

        #region Properties
        public virtual string postalCode { get; set; }
        #endregion

        #region Properties
        public virtual string preferredLanguage { get; set; }
        #endregion

        #region Properties
        public virtual string provisionedPlans { get; set; }
        #endregion

        #region Properties
        public virtual string provisioningErrors { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of strings of the form prefix:address. Transform takes the first entry with
        /// the exact uppercase SMTP prefix as PrimarySmtpAddress.
        /// </summary>
        public virtual string proxyAddresses { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for imAddresses. Transform replaces the literal text [] with null, so an
        /// empty JSON array is stored as no value.
        /// </summary>
        public virtual string sipProxyAddress { get; set; }
        #endregion

        #region Properties
        [CommonAlias("State")]
        public virtual string state { get; set; }
        #endregion

        #region Properties
        public virtual string streetAddress { get; set; }
        #endregion

        #region Properties
        public virtual string surname { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for businessPhones.
        /// </summary>
        public virtual string telephoneNumber { get; set; }
        #endregion

        #region Properties
        public virtual string usageLocation { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Transform derives DomainName from this UPN. HandleDirObjProperties also caches it for
        /// users created in a change set.
        /// </summary>
        [CommonAlias("UserPrincipalName")]
        public virtual string userPrincipalName { get; set; }
        #endregion

        #region Properties
        public virtual int userType { get; set; }
        #endregion

        #region Properties
        public virtual int manager { get; set; }
        #endregion

        #region Properties
        public virtual int directReports { get; set; }
        #endregion

        #region Properties
        public virtual int members { get; set; }
        #endregion

        #region Properties
        public virtual int memberOf { get; set; }
        #endregion

        #region Properties
        public virtual int licenseCount { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Both an input to Transform's password logic and an output of it. It becomes true when
        /// the domain's validity period is int.MaxValue or more, even if it was false on entry.
        /// </summary>
        public virtual bool noPasswordExpiry { get; set; }
        #endregion

        #region Properties
        public virtual bool weakPassword { get; set; }
        #endregion

        #region Properties
        public virtual string aad_originalUserPrincipalName { get; set; }
        #endregion

        #region Properties
        public virtual bool isLicensed { get; set; }
        #endregion

        #region Properties
        [CommonAlias("HasPhoto")]
        public virtual bool hasPhoto { get; set; }
        #endregion

        #region Properties
        [CommonAlias("Photo48")]
        public virtual string photo48 { get; set; }
        #endregion

        #region Properties
        [CommonAlias("Photo96")]
        public virtual string photo96 { get; set; }
        #endregion

        #region Properties
        public virtual string thumbnailPhoto { get; set; }
        #endregion

        #region Properties
        public virtual bool isExternalUser { get; set; }
        #endregion

        #region Properties
        public virtual string externalDomain { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// When true, Transform uses externalDomain instead of DomainName for userDomainPart.
        /// </summary>
        public virtual bool isGuestUser { get; set; }
        #endregion

        #region Properties
        public virtual int ageGroup { get; set; }
        #endregion

        #region Properties
        public virtual int consentProvidedForMinor { get; set; }
        #endregion

        #region Properties
        public virtual int creationType { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? employeeHireDate { get; set; }
        #endregion

        #region Properties
        public virtual string employeeId { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON object whose division and costCenter entries Transform copies into the properties
        /// of the same names; both keys must be present.
        /// </summary>
        public virtual string employeeOrgData { get; set; }
        #endregion

        #region Properties
        public virtual string employeeType { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// When no identity issuer matches a UserSourceType name, any non-null value here makes
        /// Transform fall back to ExtAzure as UserSource.
        /// </summary>
        public virtual string externalUserState { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? externalUserStateChangeDateTime { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of objects with an issuer entry, which Transform reads to choose UserSource.
        /// </summary>
        public virtual string identities { get; set; }
        #endregion

        #region Properties
        public virtual bool isResourceAccount { get; set; }
        #endregion

        #region Properties
        public virtual int legalAgeGroupClassification { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of license states with skuId and disabledPlans, plus optional assignedByGroup
        /// and error entries. Transform may rewrite this text after merging in entries from
        /// assignedLicenses.
        /// </summary>
        public virtual string licenseAssignmentStates { get; set; }
        #endregion

        #region Properties
        public virtual string licenseDetails { get; set; }
        #endregion

        #region Properties
        public virtual string onPremisesDistinguishedName { get; set; }
        #endregion

        #region Properties
        public virtual string onPremisesDomainName { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON object whose keys are extensionAttribute1 to extensionAttribute15; Transform copies
        /// them into the matching properties below.
        /// </summary>
        public virtual string onPremisesExtensionAttributes { get; set; }
        #endregion

        #region Properties
        public virtual string onPremisesSamAccountName { get; set; }
        #endregion

        #region Properties
        public virtual string onPremisesUserPrincipalName { get; set; }
        #endregion

        #region Properties
        public virtual string scopedRoleMemberOf { get; set; }
        #endregion

        #region Properties
        public virtual bool showInAddressList { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? signInSessionsValidFromDateTime { get; set; }
        #endregion

        #region Properties
        public virtual string transitiveMemberOf { get; set; }
        #endregion

        #region Properties
        public virtual string securityIdentifier { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON object whose certificateUserIds entry Transform re-serializes into
        /// certificateUserIds.
        /// </summary>
        public virtual string authorizationInfo { get; set; }
        #endregion

        #region Properties
        public virtual int ownerOf { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? employeeLeaveDateTime { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Manager's UPN as resolved from UserIdCache. UpdateManagerUPN revisits rows where a
        /// manager id is set but this text contains no @.
        /// </summary>
        public virtual string managerUpn { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Guid.Empty means no manager. HandleDirObjProperties resets it to Guid.Empty when the
        /// manager is removed or the user is deleted.
        /// </summary>
        public virtual Guid managerId { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Read-only text form of managerId, exposed under the ManagerId alias. When no manager is
        /// set it returns the text of Guid.Empty, not null.
        /// </summary>
        [CommonAlias("ManagerId")]
        public virtual string ManagerIdStr
        {
            get
            {
                return managerId.ToString();
            }
        }
        #endregion

        #region Properties
        public virtual DateTime? refreshTokensValidFromDateTime { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Text after the first @ of userPrincipalName. Transform sets it and uses it to look up
        /// the domain's password validity period.
        /// </summary>
        public virtual string DomainName { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// True when createdDateTime is not earlier than lastPasswordChangeDateTime; computed in
        /// Transform.
        /// </summary>
        public virtual bool PasswordNeverChanged { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Whole days between the last password change and today in UTC, comparing dates only.
        /// </summary>
        public virtual int? DaysSincePasswordLastChanged { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Last change plus the validity period, or ValueTransformer.DefaultDate when the password
        /// never expires.
        /// </summary>
        public virtual DateTime? PasswordExpiryDate { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Days from today to PasswordExpiryDate. It turns negative once that date has passed and
        /// is left unchanged when no expiry is computed.
        /// </summary>
        public virtual int? DaysToPasswordExpiry { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Transform sets -1 when no expiry is computed, 0 while DaysToPasswordExpiry is zero or
        /// more, and 1 once it is negative.
        /// </summary>
        public virtual int PasswordExpired { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Copy of noPasswordExpiry taken after Transform applies the domain policy. It is
        /// therefore true whether the profile or the policy made the password never expire.
        /// </summary>
        public virtual bool RealPasswordNeverExpires { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Bit flags from Data.PasswordNeverExpiresSource combined with |, so UserProfile and
        /// PasswordPolicy can both be recorded. Transform resets the value to 0 first.
        /// </summary>
        public virtual int PasswordNeverExpiresSource { get; set; }
        #endregion

        #region Properties
        public virtual int ErrorTypes { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Backing value for serviceProvisioningErrors.
        /// </summary>
        public virtual string Errors { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Bit flags from LicenseAssigningType. Transform ORs in Direct for each directly assigned
        /// SKU and Inherited for each group-assigned one, so a user with both kinds has both bits
        /// set, and 0 means no usable license was found.
        /// </summary>
        public virtual int isGroupLicensing { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON list of the distinct ids of groups that assigned a license, or null when no group
        /// did.
        /// </summary>
        public virtual string groupAssignmentDetails { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Comma-joined friendly names of every held subscription, or null when there are none;
        /// NoOfSubscriptions holds the count.
        /// </summary>
        public virtual string ProductSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual int NoOfSubscriptions { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Names of expired subscriptions, joined by a comma and a space.
        /// </summary>
        public virtual string ExpiredSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual bool HasWarningSubscriptions { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Names of non-expired purchased subscriptions that share the earliest next lifecycle
        /// date; that date is stored in EarliestSubscriptionExpiry.
        /// </summary>
        public virtual string SoonToExpireSubscription { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? EarliestSubscriptionExpiry { get; set; }
        #endregion

        #region Properties
        public virtual string FreeSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual bool HasFreeSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual string TrialSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual DateTime? EarliestTrialExpiry { get; set; }
        #endregion

        #region Properties
        public virtual bool HasTrialSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual bool HasExpiringSubscriptions { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Trial counterpart of SoonToExpireSubscription, paired with EarliestTrialExpiry.
        /// </summary>
        public virtual string SoonToExpireTrial { get; set; }
        #endregion

        #region Properties
        public virtual bool isAdmin { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Names of subscriptions in Suspended status, joined by a comma and a space. Transform
        /// first resets it to an empty string so its append can read Length.
        /// </summary>
        public virtual string SuspendedSubscriptions { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Earliest next lifecycle date among suspended subscriptions;
        /// SoonToBeRemovedSubscriptionName lists those that share it.
        /// </summary>
        public virtual DateTime? SuspendedSubscriptionAction { get; set; }
        #endregion

        #region Properties
        public virtual string SoonToBeRemovedSubscriptionName { get; set; }
        #endregion

        #region Properties
        public virtual bool HasSuspendedSubscriptions { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON array of objects with Name and NextStatus for purchased subscriptions, built by
        /// GetSubscriptionWithNextStatus.
        /// </summary>
        public virtual string PurchasedSubscriptionDetails { get; set; }
        #endregion

        #region Properties
        public virtual string TrialSubscriptionsDetails { get; set; }
        #endregion

        #region Properties
        public virtual string ExpiredPurchasedSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual string ExpiredTrialSubscriptions { get; set; }
        #endregion

        #region Properties
        public virtual string FreeSubscriptionDetails { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Next lifecycle date chosen among expired subscriptions;
        /// EarlyExpiredSubscriptionActionInfo holds that subscription's expiring text.
        /// </summary>
        public virtual DateTime? EarlyExpiredSubscriptionAction { get; set; }
        #endregion

        #region Properties
        public virtual string EarlyExpiredSubscriptionActionInfo { get; set; }
        #endregion

        #region Properties
        public virtual string preferredDataLocation { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Comma-joined friendly names of directly assigned SKUs; a name appears once for each
        /// direct assignment entry.
        /// </summary>
        public virtual string DirectLicense { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Passes through to InheritedLicenseClone, so both names read and write one stored value.
        /// That value is JSON mapping each SKU friendly name to the ids of the groups that assigned
        /// it.
        /// </summary>
        public virtual string InheritedLicense
        {
            get
            {
                return InheritedLicenseClone;
            }
            set
            {
                InheritedLicenseClone = value;
            }
        }
        #endregion

        #region Properties
        public virtual string InheritedLicenseClone { get; set; }
        #endregion

        #region Properties
        public virtual string division { get; set; }
        #endregion

        #region Properties
        public virtual string costCenter { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Value of UserSourceType chosen by Transform: Cloud by default, the first identity issuer
        /// that names an enum member, or ExtAzure for external users.
        /// </summary>
        public virtual int UserSource { get; set; }
        #endregion

        #region Properties
        public virtual string IndirectLicenseErrors { get; set; }
        #endregion

        #region Properties
        public virtual string DetailedProvisioningStatus { get; set; }
        #endregion

        #region Properties
        public virtual string certificateUserIds { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON list of friendly names of services enabled by more than one held subscription; set
        /// only when such overlap exists.
        /// </summary>
        public virtual string duplicateServices { get; set; }
        #endregion

        #region Properties
        public virtual string uniqueServices { get; set; }
        #endregion

        #region Properties
        public virtual string detailedUniqueServices { get; set; }
        #endregion

        #region Properties
        public virtual string detailedDuplicateServices { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Computed from concurrentSubscription. Any value assigned through the setter is
        /// discarded, so the result always reflects whether concurrentSubscription is non-null.
        /// </summary>
        public virtual bool hasConcurrentSubscription { get => concurrentSubscription != null; set {} }
        #endregion

        #region Properties
        public virtual string concurrentSubscription { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Same pattern as hasConcurrentSubscription, driven by concurrentServices.
        /// </summary>
        public virtual bool hasConcurrentServices { get => concurrentServices != null; set { } }
        #endregion

        #region Properties
        public virtual string concurrentServices { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// JSON map from SKU id to the enabled service plan ids attributed to that SKU.
        /// DisabledServices and SuspendedServices have the same shape.
        /// </summary>
        public virtual string EnabledServices { get; set; }
        #endregion

        #region Properties
        public virtual string DisabledServices { get; set; }
        #endregion

        #region Properties
        public virtual string SuspendedServices { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// DomainName for members, externalDomain for guests.
        /// </summary>
        public virtual string userDomainPart { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Transform sets -1 when passwordPolicies is null and otherwise leaves this value
        /// unchanged.
        /// </summary>
        public virtual int StrongPasswordRequired { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Lowercased address taken from the first SMTP-prefixed proxy address.
        /// </summary>
        public virtual string PrimarySmtpAddress { get; set; }
        #endregion

        #region Properties
        public virtual int sponsors { get; set; }
        #endregion

        #region Properties
        public virtual int registeredDeviceOf { get; set; }
        #endregion

        #region Properties
        public virtual DateTime WhenCreated { get; set; }
        #endregion

        #region Properties
        public virtual DateTime LastPasswordChangeTimestamp { get; set; }
        #endregion

        #region Properties
        public virtual string DirSyncProvisioningErrors { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Comma-joined names of SKUs the user holds both directly and through a group.
        /// </summary>
        public virtual string commonLicense { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Transform copies extensionAttribute1 to extensionAttribute15 from
        /// onPremisesExtensionAttributes; a key absent from that JSON leaves its property null.
        /// </summary>
        public virtual string extensionAttribute1 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute2 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute3 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute4 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute5 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute6 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute7 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute8 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute9 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute10 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute11 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute12 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute13 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute14 { get; set; }
        #endregion

        #region Properties
        public virtual string extensionAttribute15 { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// This property and the ones after it, down to serviceProvisioningErrors, store nothing
        /// themselves. Each forwards to another property, so a value written under either name
        /// reads back under both.
        /// </summary>
        public virtual DateTime deletedDateTime { get { return deletionTimestamp; } set { deletionTimestamp = value; } }
        #endregion

        #region Properties
        public virtual string faxNumber { get { return facsimileTelephoneNumber; } set { facsimileTelephoneNumber = value; } }
        #endregion

        #region Properties
        public virtual string imAddresses { get { return sipProxyAddress; } set { sipProxyAddress = value; } }
        #endregion

        #region Properties
        public virtual string businessPhones { get { return telephoneNumber; } set { telephoneNumber = value; } }
        #endregion

        #region Properties
        public virtual string mobilePhone { get { return mobile; } set { mobile = value; } }
        #endregion

        #region Properties
        public virtual string officeLocation { get { return physicalDeliveryOfficeName; } set { physicalDeliveryOfficeName = value; } }
        #endregion

        #region Properties
        public virtual string onPremisesImmutableId { get { return immutableId; } set { immutableId = value; } }
        #endregion

        #region Properties
        public virtual bool onPremisesSyncEnabled { get { return dirSyncEnabled; } set { dirSyncEnabled = value; } }
        #endregion

        #region Properties
        public virtual DateTime onPremisesLastSyncDateTime { get { return lastDirSyncTime; } set { lastDirSyncTime = value; } }
        #endregion

        #region Properties
        public virtual DateTime createdDateTime { get { return WhenCreated; } set { WhenCreated = value; } }
        #endregion

        #region Properties
        public virtual DateTime lastPasswordChangeDateTime { get { return LastPasswordChangeTimestamp; } set { LastPasswordChangeTimestamp = value; } }
        #endregion

        #region Properties
        public virtual string onPremisesProvisioningErrors { get { return DirSyncProvisioningErrors; } set { DirSyncProvisioningErrors = value; } }
        #endregion

        #region Properties
        public virtual string serviceProvisioningErrors { get { return Errors; } set { Errors = value; } }
        #endregion

        #region Properties
        /// <summary>
        /// Integer value of MsolMFAStatusValues, written by UpdateMFAStatusAsync through a direct
        /// SQL update.
        /// </summary>
        public virtual int MFAStatus { get; set; }
        #endregion       

        #region Properties
        public virtual int? ReleaseTrack { get; set; }
        #endregion

        #region Properties
        public virtual int OverallProvisioningStatus { get; set; }
        #endregion

        #region Properties
        public virtual string AlternateMobilePhones { get; set; }
        #endregion

        #region Properties
        public virtual string AlternativeSecurityIds { get; set; }
        #endregion

        #region Properties
        /// <summary>
        /// Transform sets this to -1 on every run.
        /// </summary>
        public virtual int CloudExchangeRecipientDisplayType { get; set; }
        #endregion

        #region Properties
        public virtual int? IsBlackberryUser { get; set; }
        #endregion

        #region Properties
        public virtual string LiveId { get; set; }
        #endregion

        #region Properties
        public virtual long MSExchRecipientTypeDetails { get; set; }
        #endregion

        #region Properties
        public virtual string MSRtcSipDeploymentLocator { get; set; }
        #endregion

        #region Properties
        public virtual string MSRtcSipPrimaryUserAddress { get; set; }
        #endregion

        #region Properties
        public virtual int? ValidationStatus { get; set; }
        #endregion

        #region Properties
        public virtual string StrongAuthenticationMethods { get; set; }
        #endregion

        #region Properties
        public virtual long StrongAuthenticationProofupTime { get; set; }
        #endregion

        #region Properties
        public virtual string StrongAuthenticationRequirements { get; set; }
        #endregion


        public class PerUserMFAState
        {
            [JsonProperty("@odata.context")]
            public string odataContext { get; set; }

            public string perUserMfaState { get; set; }
        }

        public static string GetDomainName(string userPrincipalName)
        {
            return userPrincipalName.Substring(userPrincipalName.LastIndexOf('_') + 1).Split('#')[0];
        }

        /// <summary>
        /// Runs the base handling first, then the manager, sponsor, deletion, account-status,
        /// change-tracking and cache steps inside one try block. An exception in any step is logged
        /// and skips every later step. The tenantId and id used below belong to this instance, not
        /// to newDirectoryObject.
        /// </summary>
        public override void HandleDirObjProperties(Dictionary<string, object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync, params object[] extraProps)
        {
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync, extraProps);
            try
            {
                // Only one manager form is processed: the delta list when present, otherwise the
                // single manager object.
                if (changes.ContainsKey("manager@delta") || changes.ContainsKey("manager"))
                {
                    List<Dictionary<string, object>> managerLists = new List<Dictionary<string, object>>();
                    Dictionary<string, object> managerInfo = new Dictionary<string, object>();
                    if (changes.ContainsKey("manager@delta"))
                    {
                        // Round-tripping through JSON text turns whatever object the change value
                        // holds into plain dictionaries with id, @odata.type and, where present,
                        // @removed entries.
                        managerLists = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["manager@delta"].ToJsonString());
                        bool isManagerExist = false;
                        Guid managerId = Guid.Empty;
                        // Every entry goes to HandleUserLinkedProps as association type 2, and
                        // removed entries produce deleted links. The last entry without @removed
                        // decides managerId. Example: [{id A, @removed}, {id B}] records B as
                        // manager, while a list of only removed entries leaves managerId at
                        // Guid.Empty.
                        foreach (Dictionary<string, object> info in managerLists)
                        {
                            if (info.NotContainsKey("@removed"))
                            {
                                isManagerExist = true;
                                managerId = new Guid(info["id"].ToString());
                            }
                            HandleUserLinkedProps(tenantId, info, id, isInitialSync, newDirectoryObject, 2, managerLists.Count);
                        }
                        // On delta sync the manager fields are written at once. With no live
                        // entry, managerId is Guid.Empty and the UPN is null, which clears both.
                        // On initial sync this is left to GetAndUpdateManagerDataForInitialsSync,
                        // reached through HandleObjectBasedMethods, which reads the stored type 2
                        // links.
                        if (!isInitialSync)
                        {
                            string manager = isManagerExist ? UserIdCache.getUpn(tenantId, managerId) : null;
                            UpdateManagerdata(newDirectoryObject, managerId, manager);
                        }
                    }
                    else
                    {
                        // The non-delta form is a single reference object. Here it only produces a
                        // link and does not touch managerId or managerUpn.
                        managerInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(changes["manager"].ToString());
                        HandleUserLinkedProps(tenantId, managerInfo, id, isInitialSync, newDirectoryObject, 2);
                    }
                }
                // Sponsors arrive only as a delta list. Each entry becomes an association of type
                // 4 for this user, or a deleted one when it carries @removed.
                if (changes.ContainsKey("sponsors@delta"))
                {
                    List<Dictionary<string, object>> sponsorLists = new List<Dictionary<string, object>>();
                    Dictionary<string, object> sponsorInfo = new Dictionary<string, object>();
                    if (changes.ContainsKey("sponsors@delta"))
                    {
                        sponsorLists = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["sponsors@delta"].ToJsonString());
                        foreach (Dictionary<string, object> info in sponsorLists)
                        {
                            HandleUserLinkedProps(tenantId, info, id, isInitialSync, newDirectoryObject, 4);
                        }
                    }
                }

                // Link and manager cleanup applies only to users that were already stored, so
                // newly created users skip this section.
                if (oldDirectoryObject != null)
                {
                    // A deletion marks every link where this user is source or target with the
                    // user's deleted state and clears isLinkedPropertyStale. Links not flagged as
                    // belonging to a disabled user also get isUserStatusUpdated. Each link is then
                    // handed to AzureSync without the initial-sync flag.
                    if ((bool)(newDirectoryObject.aad_isDeleted))
                    {
                        AbstractCriterion filterCriteria = Restrictions.And(
                                 Restrictions.Eq("tenantId", tenantId),
                                 Restrictions.Or(
                                     Restrictions.Eq("targetObjectId", newDirectoryObject.objectId),
                                     Restrictions.Eq("sourceObjectId", newDirectoryObject.objectId)
                                 )
                             );

                        foreach (DirectoryLink directoryLink in DBService.FetchDatabaseItems<DirectoryLink>(filterCriteria, null, 1000))
                        {
                            directoryLink.aad_isDeleted = newDirectoryObject.aad_isDeleted;
                            directoryLink.isLinkedPropertyStale = false;
                            if (!directoryLink.isDisabledUser) directoryLink.isUserStatusUpdated = true;

                            AzureSync.HandleDirectoryLink(directoryLink, false);
                        }


                        // The deleted user's administrative unit memberships are handled
                        // separately from the generic links above.
                        AdministrativeUnitMember.HandleMemberDeletion(tenantId, newDirectoryObject.objectId);

                        // The criteria selects users of this tenant whose managerId equals the
                        // deleted user's id, and the selector names managerUpn and managerId. The
                        // values come from newDirectoryObject after they are set to Guid.Empty and
                        // an empty string, which also changes the deleted object's own manager
                        // fields in memory.
                        using var session = DBService.GetSession(false);
                        using var transaction = session.BeginTransaction();
                        var mysession = session.CreateCriteria<User>();
                        mysession.Add(Restrictions.Eq("tenantId", tenantId));
                        mysession.Add(Restrictions.Eq("managerId", newDirectoryObject.id));
                        string managerPropSelector = "managerUpn,managerId";
                        objectType.properties["managerId"].SetValue(newDirectoryObject, Guid.Empty);
                        objectType.properties["managerUpn"].SetValue(newDirectoryObject, string.Empty);
                        MyDBService.UpdateData(newDirectoryObject, mysession, managerPropSelector, null, true);
                        // Without this commit, disposing the transaction at the end of the scope
                        // would roll the update back.
                        transaction.Commit();

                    }
                    // Compares the stored flag with the incoming one, so a change set that repeats
                    // the same accountEnabled value does nothing. Both values must be bool for the
                    // casts to succeed.
                    if (changes.ContainsKey("accountEnabled") && (bool)objectType.properties["accountEnabled"].GetValue(oldDirectoryObject) != (bool)changes["accountEnabled"])
                    {

                        // Selects live links where a group is the source and this user is the
                        // target. Each is marked with the new disabled state and flagged as
                        // updated and stale before being handed back to AzureSync.
                        AbstractCriterion filterCriteria = Restrictions.And(
                                 Restrictions.Eq("tenantId", tenantId),
                                 Restrictions.And(
                                Restrictions.Eq("aad_isDeleted", false),
                                 Restrictions.And(
                                     Restrictions.Eq("sourceObjectType", Constants.DirectoryObjectType.Group.id),
                                     Restrictions.Eq("targetObjectId", newDirectoryObject.id)
                                 )
                             )
                           );
                        foreach (DirectoryLink directoryLink in DBService.FetchDatabaseItems<DirectoryLink>(filterCriteria, null, 1000))
                        {
                            directoryLink.isDisabledUser = !(bool)changes["accountEnabled"];
                            directoryLink.isUserStatusUpdated = true;
                            directoryLink.isLinkedPropertyStale = true;
                            AzureSync.HandleDirectoryLink(directoryLink, false);
                        }
                    }

                }
                // Change tracking always runs on delta sync. During initial sync it runs only when
                // UserIdCache.getUpn returns exactly this user's object id as text.
                if (!isInitialSync || UserIdCache.getUpn(newDirectoryObject.tenantId, newDirectoryObject.objectId) == newDirectoryObject.objectId.ToString())
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject, typeof(User), AuditDataModule.O365User, true);

                // Adds newly created, non-deleted users to the cache with their UPN and enabled
                // flag. The change set must then also contain accountEnabled: a missing key
                // throws, is logged, and skips the guest-flag step below.
                if (!newDirectoryObject.aad_isDeleted && oldDirectoryObject == null && changes.ContainsKey("userPrincipalName"))
                    UserIdCache.Set(newDirectoryObject.tenantId, changes["userPrincipalName"].ToString(), newDirectoryObject.objectId, (bool)changes["accountEnabled"]);

                // Deleted users always have the guest flag cleared. Otherwise the flag is
                // refreshed only when the UPN is in the change set, and it is true only when
                // userType there reads Guest.
                if (newDirectoryObject.aad_isDeleted)
                {
                    UserIdCache.SetGuestUser(tenantId, newDirectoryObject.objectId, false);
                }
                else if (changes.TryGetValue("userPrincipalName", out object upn))
                {
                    bool isGuestUser = changes.TryGetValue("userType", out object uType) && uType?.ToString() == "Guest";
                    UserIdCache.SetGuestUser(tenantId, newDirectoryObject.objectId, isGuestUser);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void HandleUserLinkedProps(int tenantId, Dictionary<string, object> LinkedObjInfo, Guid UserId, bool isInitialSync, DirectoryObject newDirectoryObject, int associationType, int objCount = 0)
        {
            try
            {
                Guid linkedObjectId = new Guid(LinkedObjInfo["id"].ToString());

                string linkedObjectType = LinkedObjInfo["@odata.type"].ToString();
                linkedObjectType = linkedObjectType.TrimStart("#microsoft.graph.");
                bool isRemoved = false;
                // The presence of @removed, whatever its value, marks the link as deleted.
                if (LinkedObjInfo.ContainsKey("@removed")) isRemoved = true;

                DirectoryLink directoryLink = new DirectoryLink
                {
                    tenantId = tenantId,
                    associationType = associationType,
                    sourceObjectId = UserId,
                    targetObjectId = linkedObjectId,
                    sourceObjectType = Constants.DirectoryObjectType.User.id,
                    targetObjectType = (int)Enum.Parse(typeof(TargetObjectType), linkedObjectType),
                    aad_isDeleted = isRemoved,
                };
                AzureSync.HandleDirectoryLink(directoryLink, isInitialSync);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Post-batch hook for users; nothing runs when the batch changed no users. Otherwise it
        /// calls objectSyncInfo.UpdateMsolDataToBrowser and then fills manager UPNs: from the
        /// stored manager links on initial sync, or from the cache for rows still lacking a UPN on
        /// delta sync. Unlike the other methods here, it rethrows exceptions to the caller.
        /// </summary>
        [directoryObject("User")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
            try
            {
                if (changeCount > 0)
                {

                    objectSyncInfo.UpdateMsolDataToBrowser(tenantId, false, true);
                    if (isInitialSync) GetAndUpdateManagerDataForInitialsSync(tenantId);
                    else UpdateManagerUPN(tenantId);
                }
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Loads the one live user with the given object id and stores the manager's id and cached
        /// UPN; the UPN may be null when the cache has none. NHibernate's UniqueResult throws if
        /// more than one row matches and returns null if none does, in which case nothing is
        /// written.
        /// </summary>
        public static void GetAndUpdateManagerData(int tenantId, Guid UserId, Guid managerId)
        {
            string managerUPN = null;
            using var session = DBService.GetSession(false);
            var UserSession = session.CreateCriteria<User>();
            UserSession.Add(Restrictions.Eq("tenantId", tenantId));
            UserSession.Add(Restrictions.Eq("objectId", UserId));
            UserSession.Add(Restrictions.Eq("aad_isDeleted", false));
            var user = UserSession.UniqueResult<User>();

            if (user != null)
            {
                managerUPN = UserIdCache.getUpn(tenantId, managerId);
                Constants.DirectoryObjectType.User.properties["managerUpn"].SetValue(user, managerUPN);
                Constants.DirectoryObjectType.User.properties["managerId"].SetValue(user, managerId);
                DBService.Update(user, true);
            }
        }

        /// <summary>
        /// Retries manager UPN resolution for users whose managerId is set but whose managerUpn
        /// contains no @. SQL NOT LIKE does not match null, so rows whose managerUpn is null are
        /// not selected. Each matched user is updated separately, and the method always returns
        /// true.
        /// </summary>
        public static bool UpdateManagerUPN(int tenantId)
        {
            using var session = DBService.GetSession(false);
            var UserSession = session.CreateCriteria<User>();
            UserSession.Add(Restrictions.Eq("tenantId", tenantId));
            UserSession.Add(Restrictions.Not(Expression.Eq("managerId", Guid.Empty)));
            UserSession.Add(Restrictions.Not(Expression.Like("managerUpn", "%@%")));
            var users = UserSession.List<User>();

            if (users.Count > 0)
            {
                foreach (var user in users)
                {
                    // The UPN is looked up again in UserIdCache, and the row is saved with
                    // whatever getUpn returns.
                    string managerUPN = UserIdCache.getUpn(tenantId, user.managerId);
                    Constants.DirectoryObjectType.User.properties["managerUpn"].SetValue(user, managerUPN);
                    DBService.Update(user, true);
                }
            }
            return true;
        }
        /// <summary>
        /// Writes both manager fields on the given object and saves it; a null UPN is stored as
        /// null.
        /// </summary>
        public static void UpdateManagerdata(DirectoryObject newDirectoryObject, Guid managerId, string managerUPN = null)
        {
            Constants.DirectoryObjectType.User.properties["managerId"].SetValue(newDirectoryObject, managerId);
            Constants.DirectoryObjectType.User.properties["managerUpn"].SetValue(newDirectoryObject, managerUPN);
            DBService.Update(newDirectoryObject, true);
        }
        /// <summary>
        /// For initial sync, reads every live link in the tenant with association type 2 and source
        /// type 1. For each link it writes the target's cached UPN and id into the source user's
        /// row with a direct SQL update, then passes the same pair to ProductUser.UpdateManagerId.
        /// An exception ends the loop and is logged.
        /// </summary>
        public static void GetAndUpdateManagerDataForInitialsSync(int tenantId)
        {
            try
            {
                using var session = DBService.GetSession(false);
                IList<DirectoryLink> directoryLinks = session.CreateCriteria<DirectoryLink>()
                    .Add(Restrictions.Eq("sourceObjectType", 1))
                    .Add(Restrictions.Eq("associationType", 2))
                    .Add(Restrictions.Eq("aad_isDeleted", false))
                     .Add(Restrictions.Eq("tenantId", tenantId))
                    .List<DirectoryLink>();

                if (directoryLinks != null)
                {
                    foreach (DirectoryLink directoryLink in directoryLinks)
                    {
                        string managerUPN = UserIdCache.getUpn(tenantId, directoryLink.targetObjectId);
                        // Table and column names come from UserMap and
                        // StringUtil.CamelCaseToUnderscroreCase. The UPN is a bound parameter,
                        // while the ids and tenant id are written into the text from Guid and int
                        // values.
                        string managerUpnQuery = $"update {UserMap.tableName} set " +
                            $"{StringUtil.CamelCaseToUnderscroreCase("managerUpn")} = :managerUpn, " +
                            $"{StringUtil.CamelCaseToUnderscroreCase("managerId")} = '{directoryLink.targetObjectId}' " +
                            $"where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = {tenantId} and " +
                            $"{StringUtil.CamelCaseToUnderscroreCase("objectId")} = '{directoryLink.sourceObjectId}'";
                       // A null UPN from the cache is stored as an empty string.
                       int userUpdateAffected= session.CreateSQLQuery(managerUpnQuery).SetParameter("managerUpn", managerUPN ?? string.Empty).ExecuteUpdate();                       
                        ProductUser.UpdateManagerId(directoryLink.targetObjectId.ToString(), directoryLink.sourceObjectId, tenantId, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Derives computed fields in phases. Password figures and then license and subscription
        /// figures each sit in their own try, so a failure in one still lets the other run. The
        /// user source, organization data, password profile, domain part, SMTP address and
        /// extension attributes follow under the outer try, where the first exception stops all
        /// remaining steps.
        /// </summary>
        public override void Transform()
        {
            try
            {
                try
                {
                    DomainName = userPrincipalName?.Substring(userPrincipalName.IndexOf('@') + 1);
                    ExceptionUtil.Try(() => PasswordNeverChanged = createdDateTime >= lastPasswordChangeDateTime);
                    // Compares dates only, so the time of day does not matter. Example: a change
                    // late on day 10, with today being day 15, gives 5.
                    DaysSincePasswordLastChanged = Convert.ToInt32((DateTime.UtcNow.Date - lastPasswordChangeDateTime.Date).Days);

                    PasswordNeverExpiresSource = 0;
                    // Looks up the lowercased domain, falling back to the tenant's default domain.
                    // If neither exists, reading ValidityPeriod throws and the rest of this phase
                    // is logged and skipped.
                    Domain domain = (DomainName != null) ? Domain.GetDomain(tenantId, DomainName?.ToLower()) : null;
                    domain = domain ?? Domain.GetDefaultDomain(tenantId);

                    // A missing validity period counts as 90 days. PasswordExpired starts at -1,
                    // meaning not computed, until expiry is checked.
                    long validityPeriod = domain.ValidityPeriod ?? 90;
                    PasswordExpired = -1;

                    if (!noPasswordExpiry)
                    {
                        // A period of int.MaxValue or more means the policy never expires; that
                        // case is handled below. Example: a change on day 0 with 90 days gives
                        // expiry on day 90. On day 90, DaysToPasswordExpiry is 0 and
                        // PasswordExpired is 0; on day 95 it is -5 and PasswordExpired is 1.
                        if (validityPeriod < int.MaxValue)
                        {
                            PasswordExpiryDate = lastPasswordChangeDateTime.AddDays(validityPeriod);
                            DateTime expiryDate = Convert.ToDateTime(PasswordExpiryDate.Value.Date);
                            DateTime todaysDate = Convert.ToDateTime(DateTime.UtcNow.Date);
                            DaysToPasswordExpiry = expiryDate.Subtract(todaysDate).Days;
                            PasswordExpired = (DaysToPasswordExpiry.GetValueOrDefault() >= 0) ? 0 : 1;
                        }
                    }
                    else
                    {
                        // A never-expiring password gets ValueTransformer.DefaultDate as its
                        // expiry date, and the user profile is recorded as the reason.
                        PasswordExpiryDate = Zalmevan.ProductCore.Essentials.ValueTransformer.ValueTransformer.DefaultDate;
                        PasswordNeverExpiresSource |= (int)Data.PasswordNeverExpiresSource.UserProfile;
                    }
                    // Policy-driven never-expiry sets noPasswordExpiry itself. A later Transform
                    // on the same instance therefore takes the profile branch above and records
                    // UserProfile instead.
                    if (validityPeriod >= int.MaxValue && !noPasswordExpiry)
                    {
                        noPasswordExpiry = true;
                        PasswordNeverExpiresSource |= (int)Data.PasswordNeverExpiresSource.PasswordPolicy;
                        PasswordExpiryDate = Zalmevan.ProductCore.Essentials.ValueTransformer.ValueTransformer.DefaultDate;
                    }
                    RealPasswordNeverExpires = noPasswordExpiry;
                    // Reset to an empty string so the suspended-subscription append further down
                    // can read its Length.
                    SuspendedSubscriptions = "";
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Log.Error("Error occured in Password based properties computation");
                }
                try
                {
                    // Will hold the parsed assignedPlans entries once licenses are processed.
                    List<Dictionary<string, object>> asgLicenseNLicense = new List<Dictionary<string, object>>();
                    isGroupLicensing = 0;
                    // The license phase runs only when at least one license source is present;
                    // otherwise every license-derived property keeps its previous value.
                    if (!licenseAssignmentStates.IsNullOrEmpty() || !assignedLicenses.IsNullOrEmpty())
                    {
                        List<Dictionary<string, object>> licenseAssignmentStatesObjs = new List<Dictionary<string, object>>();
                        HashSet<Guid> assignedLicensesIds = new HashSet<Guid>();
                        // Collects the skuIds already present in licenseAssignmentStates; entries
                        // from assignedLicenses with these ids are not added again.
                        if (!licenseAssignmentStates.IsNullOrEmpty())
                        {
                            licenseAssignmentStatesObjs = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(licenseAssignmentStates);
                            foreach (Dictionary<string, object> licenseObj in licenseAssignmentStatesObjs) assignedLicensesIds.Add(new Guid(licenseObj["skuId"].ToString()));
                        }
                        if (!assignedLicenses.IsNullOrEmpty())
                        {
                            List<Dictionary<string, object>> assignedLicensesObjs = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(assignedLicenses);
                            if (assignedLicensesIds.Count > 0)
                            {
                                foreach (Dictionary<string, object> licenseObj in assignedLicensesObjs)
                                {
                                    // Only SKUs missing from the state list are appended, and the
                                    // merged list is written back to licenseAssignmentStates.
                                    // Example: states holding A, with assigned licenses holding A
                                    // and B, keep the single A entry from the states and add B.
                                    if (!assignedLicensesIds.Contains(new Guid(licenseObj["skuId"].ToString())))
                                    {
                                        licenseAssignmentStatesObjs.Add(licenseObj);
                                        licenseAssignmentStates = licenseAssignmentStatesObjs.ToJsonString();
                                    }
                                }
                            }
                            else
                            {
                                // With no state entries, the assigned licenses become the list
                                // unchanged, and their JSON replaces licenseAssignmentStates.
                                licenseAssignmentStatesObjs = assignedLicensesObjs;
                                licenseAssignmentStates = assignedLicensesObjs.ToJsonString();
                            }
                        }
                        // The collections below gather the results of one pass.
                        // licenseInheritanceInfo maps each usable SKU id to status keys Disabled,
                        // Enabled or Suspended, each holding service plan ids.
                        if (licenseAssignmentStatesObjs.Count > 0)
                        {
                            JArray availableSubscriptions = new JArray();
                            JArray trialLicenseSubscriptions = new JArray();
                            JArray freeLicenseSubs = new JArray();
                            List<string> freeLicenseSubNames = new List<string>();
                            List<string> subscriptionNames = new List<string>();
                            List<string> subscriptionExpiryDates = new List<string>();
                            List<string> trialLicenseSubscriptionNames = new List<string>();
                            List<string> expiredTrialSubscriptionNames = new List<string>();
                            List<string> expiredPaidSubscrptionNames = new List<string>();
                            List<string> trialSubscriptionExpiryDates = new List<string>();
                            List<string> suspendedSubscriptionNames = new List<string>();
                            HashSet<Guid> groupAssignment = new HashSet<Guid>();
                            Dictionary<Guid, Dictionary<string, List<Guid>>> licenseInheritanceInfo = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
                            List<string> directLicenses = new List<string>();
                            Dictionary<string, List<string>> inheritedLicensesInfo = new Dictionary<string, List<string>>();
                            List<string> commonLicenseInfo = new List<string>();
                            Dictionary<string, List<Guid>> subscriptionServicesInfo = new Dictionary<string, List<Guid>>();
                            List<Guid> allEnabledServicesList = new List<Guid>();
                            Dictionary<string, Dictionary<string, List<string>>> detailedprovisioningStatuses = new Dictionary<string, Dictionary<string, List<string>>>();
                            Dictionary<Guid, List<Guid>> enabledServicesInfo = new Dictionary<Guid, List<Guid>>();
                            Dictionary<Guid, List<Guid>> disabledServicesInfo = new Dictionary<Guid, List<Guid>>();
                            Dictionary<Guid, List<Guid>> suspendedServicesInfo = new Dictionary<Guid, List<Guid>>();
                            foreach (Dictionary<string, object> licenseDetails in licenseAssignmentStatesObjs)
                            {
                                // Entries whose error is anything other than None are ignored; an
                                // entry with no error key is used.
                                if (licenseDetails.ContainsKey("error") && licenseDetails["error"]?.ToString() != "None") continue;
                                bool isSkipLicense = false;
                                Guid licenseSkuId = new Guid(licenseDetails["skuId"].ToString());
                                // A SKU unknown to the tenant's subscription cache is logged and
                                // skipped. Every SKU that reaches licenseInheritanceInfo therefore
                                // has a cached subscription, which the later loops rely on.
                                string licenseSkuPartNumber = SubscriptionCache.GetSubscriptionFromSkuId(tenantId, licenseSkuId)?.SubscriptionFriendlyName ?? null;
                                if (licenseSkuPartNumber == null)
                                {
                                    isSkipLicense = true;
                                    Log.Info($"{licenseSkuId} is not available in {ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId)} tenant");
                                }
                                if (!isSkipLicense)
                                {
                                    Guid assignedByGroup = Guid.Empty;
                                    if (licenseDetails.ContainsKey("assignedByGroup"))
                                        assignedByGroup = !string.IsNullOrEmpty(licenseDetails["assignedByGroup"]?.ToString()) ? new Guid(licenseDetails["assignedByGroup"].ToString()) : Guid.Empty;
                                    // disabledPlans must be present on every entry, including
                                    // entries merged in from assignedLicenses.
                                    List<Guid> disabledServiceIds = JsonConvert.DeserializeObject<List<Guid>>(licenseDetails["disabledPlans"].ToJsonString());
                                    // An empty or missing assignedByGroup means a direct
                                    // assignment. Otherwise the group id is recorded both in
                                    // groupAssignment and under the SKU's friendly name in
                                    // inheritedLicensesInfo.
                                    if (assignedByGroup == Guid.Empty) //Direct license
                                    {
                                        isGroupLicensing |= (int)LicenseAssigningType.Direct;
                                        directLicenses.Add(licenseSkuPartNumber);
                                    }
                                    else
                                    {
                                        isGroupLicensing |= (int)LicenseAssigningType.Inherited;
                                        groupAssignment.Add(assignedByGroup);
                                        if (!inheritedLicensesInfo.ContainsKey(licenseSkuPartNumber)) inheritedLicensesInfo[licenseSkuPartNumber] = new List<string>();
                                        inheritedLicensesInfo[licenseSkuPartNumber].Add(assignedByGroup.ToString());
                                    }
                                    // Reconciles the disabled plans when one SKU is assigned more
                                    // than once. Example: an assignment disabling X and Y, then
                                    // one disabling only X, clears the entry because Y is not in
                                    // the new list. X followed by X and Y keeps X. None followed
                                    // by X stores X. An existing list followed by an assignment
                                    // with no disabled plans clears the entry.
                                    if (!licenseInheritanceInfo.ContainsKey(licenseSkuId))
                                    {
                                        licenseInheritanceInfo[licenseSkuId] = new Dictionary<string, List<Guid>>();
                                        if (disabledServiceIds.Count > 0) licenseInheritanceInfo[licenseSkuId]["Disabled"] = disabledServiceIds;
                                    }
                                    else
                                    {
                                        if (disabledServiceIds.Count > 0) //check already the created record has the same
                                        {
                                            if (!licenseInheritanceInfo[licenseSkuId].ContainsKey("Disabled")) licenseInheritanceInfo[licenseSkuId]["Disabled"] = disabledServiceIds;
                                            else
                                            {
                                                foreach (var serviceId in licenseInheritanceInfo[licenseSkuId]["Disabled"])
                                                {
                                                    if (!disabledServiceIds.Contains(serviceId)) licenseInheritanceInfo[licenseSkuId].Clear();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (licenseInheritanceInfo[licenseSkuId].ContainsKey("Disabled")) licenseInheritanceInfo[licenseSkuId].Clear();
                                        }
                                    }
                                }
                            }
                            // A SKU name found both among direct licenses and among the keys of
                            // inheritedLicensesInfo is listed in commonLicense. Example: direct A
                            // and B, with A also assigned by a group, gives A.
                            HashSet<string> directLicensesHash = new HashSet<string>(directLicenses);
                            foreach (var inLicense in inheritedLicensesInfo.Keys)
                            {
                                if (directLicensesHash.Contains(inLicense))
                                {
                                    commonLicenseInfo.Add(inLicense);
                                }
                            }
                            // Each summary is null when its source collection is empty.
                            groupAssignmentDetails = groupAssignment.Count > 0 ? groupAssignment.ToJsonString() : null;
                            DirectLicense = directLicenses.Count > 0 ? string.Join(",", directLicenses) : null;
                            InheritedLicense = inheritedLicensesInfo.Count > 0 ? inheritedLicensesInfo.ToJsonString() : null;
                            commonLicense = commonLicenseInfo.Count > 0 ? string.Join(",", commonLicenseInfo) : null;
                            if (!assignedPlans.IsNullOrEmpty()) asgLicenseNLicense = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(assignedPlans);
                            /* Identfy service over lap across subscription */
                            HashSet<Guid> duplicateServiceIds = new HashSet<Guid>();
                            // Each element pairs a tenant SKU id with the service plan ids it
                            // contains, so the lookups below can find every SKU that defines a
                            // given plan.
                            var dupCheckSubscpt = SubscribedSku.GetSubscriptionByTenantId(tenantId);
                            // Attributes each Enabled or Suspended plan to the held SKUs that
                            // define it, under the plan's status key. A plan defined by several
                            // SKUs goes to every held SKU that does not disable it, on its first
                            // occurrence only. A plan defined by one SKU is added if the user
                            // holds that SKU, and plans defined by none are ignored. Example: plan
                            // P in held SKUs A and B, disabled in neither, goes under Enabled in
                            // both.
                            foreach (var servicePlanObj in asgLicenseNLicense)
                            {
                                Guid serviceId = new Guid(servicePlanObj["servicePlanId"].ToString());
                                string service = servicePlanObj["capabilityStatus"].ToString();
                                if (service == "Enabled" || service == "Suspended")
                                {
                                    // Null when the tenant has no subscription list, in which case
                                    // no plan is attributed.
                                    List<Guid> serviceDefinedIn = dupCheckSubscpt != null ? dupCheckSubscpt.Where(license => license.Value.Contains(serviceId)).Select(license => license.Key).ToList() : null;
                                    if (serviceDefinedIn?.Count > 1)
                                    {
                                        if (!duplicateServiceIds.Contains(serviceId))
                                        {
                                            foreach (var serveLinec in serviceDefinedIn)
                                            {
                                                if (licenseInheritanceInfo.ContainsKey(serveLinec))
                                                {
                                                    bool isServiceDisabled = (licenseInheritanceInfo[serveLinec].ContainsKey("Disabled") && licenseInheritanceInfo[serveLinec]["Disabled"].Contains(serviceId));
                                                    if (!isServiceDisabled)
                                                    {
                                                        if (!licenseInheritanceInfo[serveLinec].ContainsKey(service)) licenseInheritanceInfo[serveLinec][service] = new List<Guid>();
                                                        licenseInheritanceInfo[serveLinec][service].Add(serviceId);
                                                    }
                                                }
                                            }
                                        }
                                        // Recording the id after its first occurrence stops later
                                        // entries of the same plan from being attributed again.
                                        duplicateServiceIds.Add(serviceId);
                                    }
                                    else if (serviceDefinedIn != null && serviceDefinedIn.Count == 1 && licenseInheritanceInfo.ContainsKey(serviceDefinedIn[0]))
                                    {
                                        if (!licenseInheritanceInfo[serviceDefinedIn[0]].ContainsKey(service)) licenseInheritanceInfo[serviceDefinedIn[0]][service] = new List<Guid>();
                                        licenseInheritanceInfo[serviceDefinedIn[0]][service].Add(serviceId);
                                    }
                                }
                            }


                            // Turns licenseInheritanceInfo into per-SKU enabled, disabled and
                            // suspended maps, plus a per-name map from status to friendly plan
                            // names. Given the filter above, any status key other than Enabled or
                            // Disabled can only be Suspended.
                            foreach (var service in licenseInheritanceInfo)
                            {
                                SubscribedSku sku = SubscriptionCache.GetSubscriptionFromSkuId(tenantId, service.Key);
                                if (!subscriptionServicesInfo.ContainsKey(sku.SubscriptionFriendlyName))
                                {
                                    subscriptionServicesInfo[sku.SubscriptionFriendlyName] = new List<Guid>();
                                    detailedprovisioningStatuses[sku.SubscriptionFriendlyName] = new Dictionary<string, List<string>>();
                                }
                                foreach (var svs in service.Value)
                                {
                                    if (svs.Key == "Enabled")
                                    {
                                        // subscriptionServicesInfo keeps the enabled plan ids for
                                        // each subscription name. allEnabledServicesList keeps
                                        // every enabled id, repeats included, and overlap
                                        // detection counts those repeats.
                                        subscriptionServicesInfo[sku.SubscriptionFriendlyName] = svs.Value;
                                        allEnabledServicesList.AddRange(svs.Value);
                                        enabledServicesInfo.Add(service.Key, svs.Value);
                                    }
                                    else if (svs.Key == "Disabled") disabledServicesInfo.Add(service.Key, svs.Value);
                                    else suspendedServicesInfo.Add(service.Key, svs.Value);
                                    if (detailedprovisioningStatuses[sku.SubscriptionFriendlyName].TryGetValue(svs.Key, out List<string> existingServiceNames))
                                        existingServiceNames.AddRange(svs.Value.Select(service => ServicePlansInfo.GetFriendlyName(service)));
                                    else
                                        detailedprovisioningStatuses[sku.SubscriptionFriendlyName].Add(svs.Key, svs.Value.Select(service => ServicePlansInfo.GetFriendlyName(service)).ToList());
                                }
                            }
                            // DetailedProvisioningStatus is written even when no SKU contributed;
                            // the three service maps are null when empty.
                            DetailedProvisioningStatus = detailedprovisioningStatuses.ToJsonString();
                            EnabledServices = enabledServicesInfo.Count > 0 ? enabledServicesInfo.ToJsonString() : null;
                            DisabledServices = disabledServicesInfo.Count > 0 ? disabledServicesInfo.ToJsonString() : null;
                            SuspendedServices = suspendedServicesInfo.Count > 0 ? suspendedServicesInfo.ToJsonString() : null;
                            // A plan id listed more than once among enabled plans is a duplicate,
                            // and the distinct remaining ids are unique. Example: enabled ids P,
                            // Q, P give duplicate P and unique Q. Both are deferred LINQ queries,
                            // evaluated again at each use.
                            IEnumerable<Guid> duplicateServices = allEnabledServicesList.GroupBy(x => x).Where(g => g.Count() > 1).Select(x => x.Key);
                            IEnumerable<Guid> uniqueServiceIds = allEnabledServicesList.Except(duplicateServices);
                            // The overlap summaries are assigned only when at least one duplicate
                            // exists.
                            if (duplicateServices.Any())
                            {
                                this.duplicateServices = duplicateServices.Select(service => ServicePlansInfo.GetFriendlyName(service)).ToJsonString();
                                this.uniqueServices = uniqueServiceIds.Select(service => ServicePlansInfo.GetFriendlyName(service)).ToJsonString();
                            }
                            if (duplicateServices.Any())
                            {
                                // For each subscription, its unique plans become either a single
                                // name or a counted list. Example: unique plans Q and R give 2
                                // Services (Q, R), while only Q gives Q. The result is - when no
                                // subscription has a unique plan.
                                Dictionary<string, string> detailedUniqueServices = new Dictionary<string, string>();
                                foreach (var subscription in subscriptionServicesInfo)
                                {
                                    var uniqueServices = uniqueServiceIds.Where(service => subscription.Value.Contains(service)).Select(service => ServicePlansInfo.GetFriendlyName(service));
                                    if (uniqueServices.Count() > 0)
                                    {
                                        if (!detailedUniqueServices.ContainsKey(subscription.Key))
                                        {
                                            detailedUniqueServices.Add(subscription.Key, uniqueServices.Count() == 1 ? (uniqueServices.FirstOrDefault() ?? "").ToString() : $"{uniqueServices.Count()} Services ({String.Join(", ", uniqueServices)})");
                                        }
                                    }
                                }
                                this.detailedUniqueServices = detailedUniqueServices.Count > 0 ? detailedUniqueServices.ToJsonString() : "-";
                                Dictionary<string, string> detailedDuplicateServices = new Dictionary<string, string>();
                                // Groups duplicate plans by the set of subscriptions that enable
                                // them, keyed by a readable list. Example: plans P and S, both
                                // enabled by A and B, give the key A and B with the value P,S.
                                // Three subscriptions give a key like A, B and C.
                                foreach (var service in duplicateServices)
                                {
                                    string serviceName = ServicePlansInfo.GetFriendlyName(service);
                                    var subscriptionsAsArray = subscriptionServicesInfo.Where(subscription => subscription.Value.Contains(service)).Select(subscription => subscription.Key);
                                    string subscriptions = subscriptionsAsArray.Count() > 2 ? String.Join(", ", subscriptionsAsArray.Take(subscriptionsAsArray.Count() - 1)) + " and " + subscriptionsAsArray.Last() : String.Join(" and ", subscriptionsAsArray);
                                    if (!detailedDuplicateServices.ContainsKey(subscriptions)) detailedDuplicateServices[subscriptions] = "";
                                    detailedDuplicateServices[subscriptions] += detailedDuplicateServices[subscriptions].Length > 0 ? "," + serviceName : serviceName;
                                }

                                var keys = detailedDuplicateServices.Keys.ToList();
                                foreach (var key in keys)
                                {
                                    var value = detailedDuplicateServices[key];
                                    // Values that list several plans are rewritten with a count.
                                    // Example: P,S becomes 2 Services (P,S).
                                    detailedDuplicateServices[key] = value.Contains(",") ? $"{value.Count(service => service == ',') + 1} Services ({value})" : value;
                                }
                                this.detailedDuplicateServices = detailedDuplicateServices.ToJsonString();

                                List<string> overlapedSubscriptionends = new List<string>();
                                foreach (var subscription in subscriptionServicesInfo)
                                {
                                    // Takes the first duplicate group whose key contains the
                                    // subscription name as text, and counts its plans by splitting
                                    // on commas. Example: 2 Services (P,S) splits into two parts,
                                    // so a subscription A that enables exactly P and S counts as
                                    // fully overlapped and is listed in concurrentSubscription.
                                    string subscriptionServices = detailedDuplicateServices.Where(duplicateSubscription => duplicateSubscription.Key.Contains(subscription.Key)).Select(dupSubscription => dupSubscription.Value).FirstOrDefault();
                                    int overlapServiceCount = subscriptionServices == null ? 0 : subscriptionServices.Contains(",") ? subscriptionServices.Split(',').Length : 1;
                                    if (subscriptionServicesInfo[subscription.Key].Count == overlapServiceCount) overlapedSubscriptionends.Add(subscription.Key);
                                }
                                if (overlapedSubscriptionends.Count() > 0) concurrentSubscription = overlapedSubscriptionends.Count > 0 ? String.Join(",", overlapedSubscriptionends) : null;
                                //Identfy Concurrent Services
                                var exchangeServices = allEnabledServicesList.Select(service => ServicePlansInfo.GetServicePlanName(service)).Where(service => service.StartsWith("EXCHANGE_S_") && !service.StartsWith("EXCHANGE_S_ARCHI") && !service.StartsWith("EXCHANGE_S_FOUND"));
                                var exchangeServiceFriendlyNames = exchangeServices.Select(service => ServicePlansInfo.GetFriendlyName(service));
                                concurrentServices = exchangeServiceFriendlyNames.Count() > 1 ? exchangeServiceFriendlyNames.ToJsonString() : null;//Concurrent_Services
                            }

                            // A second pass over the held SKUs builds the subscription status
                            // summaries. Every SKU here is in the cache, as ensured when the
                            // licenses were read.
                            foreach (var subsc in licenseInheritanceInfo.Keys)
                            {
                                SubscribedSku subscription = SubscriptionCache.GetSubscriptionFromSkuId(tenantId, subsc);

                                subscriptionNames.Add(subscription.SubscriptionFriendlyName);

                                // For an expired subscription, Warning status sets
                                // HasWarningSubscriptions and any other status sets
                                // HasSuspendedSubscriptions. The early-action fields follow the
                                // subscription with the earliest next lifecycle date; because the
                                // comparison uses >= 0, a tie moves them to the later subscription
                                // in the loop.
                                if (subscription.HasExpired)
                                {
                                    ExpiredSubscriptions = ExpiredSubscriptions ?? "";
                                    ExpiredSubscriptions += (ExpiredSubscriptions.Length > 0 ? ", " : "") + subscription.SubscriptionFriendlyName;

                                    if (subscription.Status == (int)Data.SubscriptionStatus.Warning)
                                        HasWarningSubscriptions = true;
                                    else
                                        HasSuspendedSubscriptions = true;

                                    if (EarlyExpiredSubscriptionAction == null || DateTime.Compare((DateTime)EarlyExpiredSubscriptionAction, (DateTime)subscription.NextLifecycleDate) >= 0)
                                    {
                                        EarlyExpiredSubscriptionActionInfo = subscription.GetExpiringInfoAsString();
                                        EarlyExpiredSubscriptionAction = subscription.NextLifecycleDate;
                                    }

                                    if (subscription.SubscriptionType == (int)Data.SubscriptionType.Purchased)
                                    {
                                        expiredPaidSubscrptionNames.Add(subscription.SubscriptionFriendlyName);
                                    }
                                    else if (subscription.SubscriptionType == (int)Data.SubscriptionType.Trial)
                                    {
                                        expiredTrialSubscriptionNames.Add(subscription.SubscriptionFriendlyName);
                                    }
                                }

                                // Purchased subscriptions are added to the detail array and, when
                                // not expired, take part in the earliest-expiry search. Trial
                                // subscriptions do the same with their own fields, and free ones
                                // are only listed by name.
                                switch (subscription.SubscriptionType)
                                {
                                    case (int)Data.SubscriptionType.Purchased:
                                        availableSubscriptions.Add(GetSubscriptionWithNextStatus(subscription));


                                        if (!subscription.HasExpired)
                                        {
                                            int result = -1;
                                            HasExpiringSubscriptions = true;
                                            // result stays -1 when no earliest date is set yet, so
                                            // the first subscription always starts the list.
                                            // Example: A due on day 30, then B and C both on day
                                            // 20. A starts the list, B replaces it because day 30
                                            // is later, and C joins B because the dates are equal,
                                            // giving B and C with day 20.
                                            if (EarliestSubscriptionExpiry == null || (result = DateTime.Compare((DateTime)EarliestSubscriptionExpiry, (DateTime)subscription.NextLifecycleDate)) > 0)
                                            {
                                                subscriptionExpiryDates.Clear();
                                                subscriptionExpiryDates.Add(subscription.SubscriptionFriendlyName);
                                                EarliestSubscriptionExpiry = subscription.NextLifecycleDate;
                                            }
                                            else if (result == 0) subscriptionExpiryDates.Add(subscription.SubscriptionFriendlyName);
                                        }
                                        break;
                                    case (int)Data.SubscriptionType.Trial:
                                        trialLicenseSubscriptionNames.Add(subscription.SubscriptionFriendlyName);
                                        trialLicenseSubscriptions.Add(GetSubscriptionWithNextStatus(subscription));
                                        if (!subscription.HasExpired)
                                        {
                                            HasExpiringSubscriptions = true;
                                            int result = -1;

                                            // Uses the same earliest-date rule as purchased
                                            // subscriptions, kept separately in
                                            // EarliestTrialExpiry and SoonToExpireTrial.
                                            if (EarliestTrialExpiry == null || (result = DateTime.Compare((DateTime)EarliestTrialExpiry, (DateTime)subscription.NextLifecycleDate)) > 0)
                                            {
                                                trialSubscriptionExpiryDates.Clear();
                                                trialSubscriptionExpiryDates.Add(subscription.SubscriptionFriendlyName);
                                                EarliestTrialExpiry = subscription.NextLifecycleDate;
                                            }
                                            else if (result == 0) trialSubscriptionExpiryDates.Add(subscription.SubscriptionFriendlyName);
                                        }
                                        break;
                                    case (int)Data.SubscriptionType.Free:
                                        freeLicenseSubNames.Add(subscription.SubscriptionFriendlyName);
                                        freeLicenseSubs.Add(subscription.SubscriptionFriendlyName);
                                        break;
                                }

                                // Suspended status is checked for every subscription type, expired
                                // or not, and uses the same earliest-date and tie rule as
                                // purchased subscriptions.
                                if (subscription.Status == (int)Data.SubscriptionStatus.Suspended)
                                {
                                    SuspendedSubscriptions = SuspendedSubscriptions + (SuspendedSubscriptions.Length > 0 ? ", " : "") + subscription.SubscriptionFriendlyName;
                                    int result = -1;
                                    if (SuspendedSubscriptionAction == null || (result = DateTime.Compare((DateTime)SuspendedSubscriptionAction, (DateTime)subscription.NextLifecycleDate)) > 0)
                                    {
                                        suspendedSubscriptionNames.Clear();
                                        suspendedSubscriptionNames.Add(subscription.SubscriptionFriendlyName);
                                        SuspendedSubscriptionAction = subscription.NextLifecycleDate;
                                    }
                                    else if (result == 0) suspendedSubscriptionNames.Add(subscription.SubscriptionFriendlyName);
                                }
                            }
                            // Final summaries: each list becomes a comma-joined string, or null
                            // when empty, and each Has flag follows its list's count.
                            NoOfSubscriptions = (subscriptionNames.Count);
                            ProductSubscriptions = (NoOfSubscriptions > 0) ? String.Join(",", subscriptionNames) : null;
                            HasFreeSubscriptions = freeLicenseSubNames.Count > 0;
                            FreeSubscriptions = HasFreeSubscriptions ? String.Join(",", freeLicenseSubNames) : null;
                            FreeSubscriptionDetails = HasFreeSubscriptions ? freeLicenseSubs.ToJsonString() : null;
                            PurchasedSubscriptionDetails = availableSubscriptions.Count > 0 ? availableSubscriptions.ToJsonString() : null;
                            HasTrialSubscriptions = trialLicenseSubscriptionNames.Count > 0;
                            TrialSubscriptionsDetails = HasTrialSubscriptions ? trialLicenseSubscriptions.ToJsonString() : null;
                            TrialSubscriptions = HasTrialSubscriptions ? String.Join(",", trialLicenseSubscriptionNames) : null;
                            SoonToExpireTrial = trialSubscriptionExpiryDates.Count > 0 ? String.Join(",", trialSubscriptionExpiryDates) : null;
                            ExpiredTrialSubscriptions = expiredTrialSubscriptionNames.Count > 0 ? String.Join(",", expiredTrialSubscriptionNames) : null;
                            ExpiredPurchasedSubscriptions = expiredPaidSubscrptionNames.Count > 0 ? string.Join(",", expiredPaidSubscrptionNames) : null;
                            SoonToExpireSubscription = subscriptionExpiryDates.Count > 0 ? String.Join(",", subscriptionExpiryDates) : null;
                            SoonToBeRemovedSubscriptionName = suspendedSubscriptionNames.Count > 0 ? String.Join(",", suspendedSubscriptionNames) : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Log.Error("Error occured in License properties calculations");
                }
                // Cloud is the default source. The first identity whose issuer exactly names a
                // UserSourceType member decides the source and ends the loop. An issuer that fails
                // to parse sets ExtAzure when externalUserState is set, and the loop moves on to
                // the next identity.
                UserSource = (int)UserSourceType.Cloud;
                if (identities != null)
                {
                    var identitiesInstance = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(identities.ToString());
                    foreach (var identityInstance in identitiesInstance)
                    {
                        try
                        {
                            UserSource = (int)Enum.Parse(typeof(UserSourceType), (identityInstance["issuer"].ToString()));
                            break;
                        }
                        catch (Exception)
                        {
                            if (externalUserState != null)
                                UserSource = (int)UserSourceType.ExtAzure;
                        }
                    }

                }
                else
                {
                    if (externalUserState != null)
                        UserSource = (int)UserSourceType.ExtAzure;
                }
                // Both keys must be present: the dictionary indexer throws on a missing key, and
                // the exception would end Transform's remaining steps.
                if (employeeOrgData != null)
                {
                    var employeeOrgDetails = JsonConvert.DeserializeObject<Dictionary<string, object>>(employeeOrgData);
                    division = employeeOrgDetails["division"]?.ToString();
                    costCenter = employeeOrgDetails["costCenter"]?.ToString();
                }
                if (passwordProfile != null)
                {
                    var passwordProfileInstance = JsonConvert.DeserializeObject<Dictionary<string, object>>(passwordProfile);
                    // Both casts require boolean values; a null or missing entry throws and ends
                    // the remaining steps.
                    forceChangePasswordNextSignIn = (bool)passwordProfileInstance["forceChangePasswordNextSignIn"];
                    forceChangePasswordNextSignInWithMfa = (bool)passwordProfileInstance["forceChangePasswordNextSignInWithMfa"];
                }
                if (authorizationInfo != null)
                {
                    var authorizationInfoInstance = JsonConvert.DeserializeObject<Dictionary<string, object>>(authorizationInfo);
                    // Any non-null authorizationInfo must contain certificateUserIds.
                    certificateUserIds = authorizationInfoInstance["certificateUserIds"].ToJsonString();
                }
                userDomainPart = DomainName;
                // For guests, the domain part comes from externalDomain, not from the UPN.
                if (isGuestUser)
                    userDomainPart = externalDomain;
                if (this.passwordPolicies == null)
                    StrongPasswordRequired = -1;
                try
                {
                    foreach (string address in (proxyAddresses?.DeserializeFromJson<List<string>>(true, false) ?? new List<string>()))
                    {
                        string[] proxyDetails = address.Split(':');
                        if (proxyDetails.Length > 1)
                            if (proxyDetails[0] == "SMTP")
                            {
                                PrimarySmtpAddress = proxyDetails[1].ToLower();
                                break;
                            }
                    }
                }
                catch (Exception) { }
                if (sipProxyAddress == "[]")
                    sipProxyAddress = null;
                CloudExchangeRecipientDisplayType = -1;

                // Using User as the target type lets Newtonsoft match the JSON keys to the
                // extensionAttribute properties by name; the temporary object is only read here.
                if (onPremisesExtensionAttributes != null)
                {
                    User user = JsonConvert.DeserializeObject<User>(onPremisesExtensionAttributes);
                    extensionAttribute1 = user.extensionAttribute1;
                    extensionAttribute2 = user.extensionAttribute2;
                    extensionAttribute3 = user.extensionAttribute3;
                    extensionAttribute4 = user.extensionAttribute4;
                    extensionAttribute5 = user.extensionAttribute5;
                    extensionAttribute6 = user.extensionAttribute6;
                    extensionAttribute7 = user.extensionAttribute7;
                    extensionAttribute8 = user.extensionAttribute8;
                    extensionAttribute9 = user.extensionAttribute9;
                    extensionAttribute10 = user.extensionAttribute10;
                    extensionAttribute11 = user.extensionAttribute11;
                    extensionAttribute12 = user.extensionAttribute12;
                    extensionAttribute13 = user.extensionAttribute13;
                    extensionAttribute14 = user.extensionAttribute14;
                    extensionAttribute15 = user.extensionAttribute15;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds a JSON object with Name and NextStatus; MSGraphValueTransformer produces
        /// NextStatus from the subscription's next lifecycle date.
        /// </summary>
        private static JObject GetSubscriptionWithNextStatus(SubscribedSku subscription)
        {
            dynamic subDetail = new JObject();
            subDetail.Name = subscription.SubscriptionFriendlyName;
            subDetail.NextStatus = MSGraphValueTransformer.DateTimeTransformer_NextLifecycleActivity(subscription.NextLifecycleDate, subscription);
            return subDetail;
        }

        /// <summary>
        /// Loads every live user in the tenant, closing the session before any Graph call, then
        /// requests each user's authentication requirements in batch form. For each response, the
        /// state is mapped to MsolMFAStatusValues, written to the user's row in its own session,
        /// and recorded in change tracking. Each response has its own try, so a response that fails
        /// to parse is logged without stopping the others.
        /// </summary>
        public static void UpdateMFAStatusAsync(int tenantId)
        {
            try
            {
                int count = 0;
                IList<User> users;
                using (var session = DBService.GetSession(false))
                {
                    users = session.CreateCriteria<User>().Add(Restrictions.Eq("tenantId", tenantId)).Add(Restrictions.Eq("aad_isDeleted", false)).List<User>();
                }
                if (users != null)
                {
                    count = users.Count;
                    var requests = new List<KeyValuePair<string, string>>();
                    // Batch request ids run 1, 2, 3 and so on, one per user, so each id is unique
                    // within the list.
                    int id = 1;
                    foreach (var user in users)
                    {
                        requests.Add(new(id++.ToString(), $"/users/{user.id}/authentication/requirements"));
                    }
                    if (requests.Count > 0)
                    {
                        int cCount = 0;
                        // Responses are handled as they are yielded, and a null response is
                        // skipped.
                        foreach (var response in MSGraphApiHttpClient.GetBatchWithPagingForSingleObjectV2<PerUserMFAState>(tenantId, HttpMethod.Post, "https://graph.microsoft.com/beta/$batch", requests))
                        {
                            if (response != null)
                            {
                                try
                                {
                                    string mFAState = response.body.perUserMfaState;
                                    // The first letter is uppercased to match the enum member
                                    // names. Example: enforced becomes Enforced. An empty state
                                    // throws, and that response is skipped.
                                    mFAState = char.ToUpper(mFAState[0]) + mFAState.Substring(1);
                                    int MFAState = (int)Enum.Parse(typeof(MsolMFAStatusValues), mFAState);
                                    // The user id is the text between the first and second single
                                    // quote of the context value, and it must parse as a Guid.
                                    string userId = response.body.odataContext.ToString().Split(new string[] { "'" }, StringSplitOptions.None)[1];
                                    Log.Info($" tenantId- {tenantId} MFAStatus - {userId} - {mFAState} - {++cCount}");
                                    using (var session = DBService.GetSession(false))
                                    {
                                        // MFAState is an int, and the id has already passed
                                        // through Guid parsing before it is placed in the
                                        // statement text.
                                        string query = $"update {GetTableName(typeof(User))} set " +
                                            $"{StringUtil.CamelCaseToUnderscroreCase("MFAStatus")}={MFAState} " +
                                            $"where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = {tenantId} and " +
                                            $"{StringUtil.CamelCaseToUnderscroreCase("objectId")} = " +
                                            $"'{new Guid(userId)}'";
                                        int mFAStateUpdateAffected = session.CreateSQLQuery(query).ExecuteUpdate();
                                    }
                                    Dictionary<string, object> update = new Dictionary<string, object>
                                        {
                                            {
                                                "tenantId",
                                                tenantId
                                            },
                                            {
                                                "objectId",
                                                new Guid(userId)
                                            }
                                        };
                                    // Records the new MFAStatus under the user's tenant and object
                                    // id in the O365User audit module.
                                    ChangeTrackPuRule.AddToChangeTrack(AuditDataModule.O365User, typeof(User), update, new Dictionary<string, object>
                                        {
                                            {
                                                "MFAStatus",
                                                MFAState
                                            }
                                        });
                                }
                                catch (Exception e)
                                {
                                    Log.Exception(e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}

/*
 * Holds one directory user's record for MFA reporting as a flat set of read-write properties, most
 * of them plain strings, flags, counts and dates, plus a few bit-array masks. Only a handful of
 * members compute anything. ScopeType, ScopeId, Ids and Name derive their values from other
 * fields, and their setters throw any assigned value away. Equality and hashing use only the pair
 * tenantId and objectId, so two records with the same pair count as the same entry even if every
 * other field differs.
 */
using Zalmevan.Configurations.Entities;

using System;
using System.Collections.Generic;

using Zalmevan.ProductCore.Entity;

using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Operations.Delegation;
using static Zalmevan.Office365.Operations.Delegation.Office365DelegationControl;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Implements IEntity. The scope, Ids and Name members below are read-only in effect, because
    /// each setter discards what it is given and the getter recomputes the value on every read.
    /// </summary>
    public class UserMFADetailedView : IEntity
    {
        /// <summary>
        /// Together with objectId this forms the identity used by Equals and GetHashCode. A value
        /// of 0 also makes ScopeType and ScopeId both return 0.
        /// </summary>
        public virtual int tenantId { get; set; }
        /// <summary>
        /// The second half of the identity pair. Changing tenantId or objectId after an instance is
        /// stored in a hash-based collection leaves it under its old hash code, so lookups will no
        /// longer find it.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// Non-nullable DateTime properties such as this one hold DateTime.MinValue when never
        /// assigned. Unlike the DateTime? properties further down, "no value" cannot be told apart
        /// from a real value here except by checking for MinValue.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string passwordProfile { get; set; }
        public virtual bool forceChangePasswordNextSignIn { get; set; }
        public virtual bool forceChangePasswordNextSignInWithMfa { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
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
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        /// <summary>
        /// Several attributes in this class are kept as plain int or long codes rather than enums.
        /// Their meaning is not defined in this class, so callers must agree on it elsewhere.
        /// </summary>
        public virtual int userType { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual int objectType { get; set; }
        /// <summary>
        /// The int type of manager, directReports, members and memberOf contrasts with managerUpn
        /// (string) and managerId (Guid) further down, which hold the manager reference separately.
        /// </summary>
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// Three masks share the LicenseHoldingType type parameter, so a bit position means the
        /// same thing in each of them. Any of the three may be null until assigned.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// Like the license masks, these three role masks share one type parameter,
        /// DirectoryRoleTemplatesInfo, so the same bit position can be compared across them.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual int ageGroup { get; set; }
        public virtual int consentProvidedForMinor { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual int creationType { get; set; }
        /// <summary>
        /// Nullable dates such as this one use null to show "not set", unlike the non-nullable
        /// DateTime properties, which fall back to DateTime.MinValue.
        /// </summary>
        public virtual DateTime? employeeHireDate { get; set; }
        public virtual string employeeId { get; set; }
        public virtual string employeeOrgData { get; set; }
        public virtual string employeeType { get; set; }
        public virtual string externalUserState { get; set; }
        public virtual DateTime? externalUserStateChangeDateTime { get; set; }
        public virtual string identities { get; set; }
        public virtual bool isResourceAccount { get; set; }
        public virtual DateTime LastPasswordChangeTimestamp { get; set; }
        public virtual int legalAgeGroupClassification { get; set; }
        public virtual string licenseAssignmentStates { get; set; }
        public virtual string licenseDetails { get; set; }
        public virtual string onPremisesDistinguishedName { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesExtensionAttributes { get; set; }
        public virtual string DirSyncProvisioningErrors { get; set; }
        public virtual string onPremisesSamAccountName { get; set; }
        public virtual string onPremisesUserPrincipalName { get; set; }
        public virtual string scopedRoleMemberOf { get; set; }
        public virtual bool showInAddressList { get; set; }
        public virtual DateTime? signInSessionsValidFromDateTime { get; set; }
        public virtual string transitiveMemberOf { get; set; }
        public virtual DateTime? employeeLeaveDateTime { get; set; }
        public virtual string securityIdentifier { get; set; }
        public virtual string authorizationInfo { get; set; }
        public virtual int ownerOf { get; set; }
        public virtual string managerUpn { get; set; }
        public virtual Guid managerId { get; set; }
        public virtual DateTime? refreshTokensValidFromDateTime { get; set; }

        public virtual string DomainName { get; set; }
        public virtual bool PasswordNeverChanged { get; set; }
        /// <summary>
        /// This is nullable, so null is a separate state from 0. A value of 0 is a real day count,
        /// while null means no count was stored.
        /// </summary>
        public virtual int? DaysSincePasswordLastChanged { get; set; }
        public virtual DateTime? PasswordExpiryDate { get; set; }
        public virtual int? DaysToPasswordExpiry { get; set; }
        /// <summary>
        /// Typed as int, not bool, so it can hold more than two states. Don't convert it to bool
        /// without checking what values callers write.
        /// </summary>
        public virtual int PasswordExpired { get; set; }
        public virtual bool RealPasswordNeverExpires { get; set; }
        public virtual int PasswordNeverExpiresSource { get; set; }
        public virtual int ErrorTypes { get; set; }
        public virtual string Errors { get; set; }
        public virtual int isGroupLicensing { get; set; }
        public virtual string groupAssignmentDetails { get; set; }
        public virtual string ProductSubscriptions { get; set; }
        public virtual int NoOfSubscriptions { get; set; }
        public virtual string ExpiredSubscriptions { get; set; }
        public virtual bool HasWarningSubscriptions { get; set; }
        public virtual string SoonToExpireSubscription { get; set; }
        public virtual DateTime? EarliestSubscriptionExpiry { get; set; }
        public virtual string FreeSubscriptions { get; set; }
        public virtual bool HasFreeSubscriptions { get; set; }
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
        public virtual string ExpiredPurchasedSubscriptions { get; set; }
        public virtual string ExpiredTrialSubscriptions { get; set; }
        public virtual string FreeSubscriptionDetails { get; set; }
        public virtual DateTime? EarlyExpiredSubscriptionAction { get; set; }
        public virtual string EarlyExpiredSubscriptionActionInfo { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual string DirectLicense { get; set; }
        public virtual string InheritedLicense { get; set; }
        public virtual string division { get; set; }
        public virtual string costCenter { get; set; }
        public virtual int UserSource { get; set; }
        public virtual string IndirectLicenseErrors { get; set; }
        public virtual string duplicateServices { get; set; }
        public virtual string uniqueServices { get; set; }
        public virtual string detailedUniqueServices { get; set; }
        public virtual string detailedDuplicateServices { get; set; }
        public virtual bool hasConcurrentSubscription { get; set; }
        public virtual string concurrentSubscription { get; set; }
        public virtual bool hasConcurrentServices { get; set; }
        public virtual string concurrentServices { get; set; }
        public virtual string DetailedProvisioningStatus { get; set; }
        public virtual string certificateUserIds { get; set; }
        public virtual int sponsors { get; set; }
        public virtual int StrongPasswordRequired { get; set; }
        public virtual int registeredDeviceOf { get; set; }
        public virtual int MFAStatus { get; set; }
        /// <summary>
        /// Nullable ints such as ReleaseTrack, IsBlackberryUser and ValidationStatus separate
        /// "absent" (null) from a stored 0.
        /// </summary>
        public virtual int? ReleaseTrack { get; set; }
        public virtual int OverallProvisioningStatus { get; set; }
        public virtual string AlternateMobilePhones { get; set; }
        public virtual string AlternativeSecurityIds { get; set; }
        public virtual int CloudExchangeRecipientDisplayType { get; set; }
        public virtual int? IsBlackberryUser { get; set; }
        public virtual string LiveId { get; set; }
        /// <summary>
        /// This is a long rather than an int, like StrongAuthenticationProofupTime and the MFA
        /// method fields below, so values past the int range are kept intact.
        /// </summary>
        public virtual long MSExchRecipientTypeDetails { get; set; }
        public virtual string MSRtcSipDeploymentLocator { get; set; }
        public virtual string MSRtcSipPrimaryUserAddress { get; set; }
        public virtual int? ValidationStatus { get; set; }
        public virtual string StrongAuthenticationMethods { get; set; }
        public virtual long StrongAuthenticationProofupTime { get; set; }
        public virtual string StrongAuthenticationRequirements { get; set; }
        public virtual string InheritedLicenseClone { get; set; }
        public virtual DateTime lastSuccessfulSigninDateTime { get; set; }
        public virtual DateTime lastFailureSigninDateTime { get; set; }
        public virtual DateTime lastInteractiveSigninDateTime { get; set; }
        public virtual DateTime lastNonInteractiveSigninDateTime { get; set; }
        public virtual string commonLicense { get; set; }
        /// <summary>
        /// There are fifteen numbered string slots, extensionAttribute1 through
        /// extensionAttribute15, each an independent auto-property with no shared storage or
        /// validation.
        /// </summary>
        public virtual string extensionAttribute1 { get; set; }
        public virtual string extensionAttribute2 { get; set; }
        public virtual string extensionAttribute3 { get; set; }
        public virtual string extensionAttribute4 { get; set; }
        public virtual string extensionAttribute5 { get; set; }
        public virtual string extensionAttribute6 { get; set; }
        public virtual string extensionAttribute7 { get; set; }
        public virtual string extensionAttribute8 { get; set; }
        public virtual string extensionAttribute9 { get; set; }
        public virtual string extensionAttribute10 { get; set; }
        public virtual string extensionAttribute11 { get; set; }
        public virtual string extensionAttribute12 { get; set; }
        public virtual string extensionAttribute13 { get; set; }
        public virtual string extensionAttribute14 { get; set; }
        public virtual string extensionAttribute15 { get; set; }
        public virtual bool isSsprRegistered { get; set; }
        public virtual bool isSsprEnabled { get; set; }
        public virtual bool isSsprCapable { get; set; }
        public virtual bool isMfaRegistered { get; set; }
        public virtual bool isMfaCapable { get; set; }
        public virtual bool isPasswordlessCapable { get; set; }
        /// <summary>
        /// AllMFAMethods, DefaultMFAMethod, authenticationMethods and MFADeviceAuthTypes are raw
        /// long values. This class does no decoding or cross-checking between them.
        /// </summary>
        public virtual long AllMFAMethods { get; set; }
        public virtual long DefaultMFAMethod { get; set; }
        public virtual bool isSystemPreferredAuthenticationMethodEnabled { get; set; }
        public virtual int T_systemPreferredAuthenticationMethods { get; set; }
        public virtual string userPreferredMethodForSecondaryAuthentication { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual bool MFAActivated { get; set; }
        public virtual int authenticationMethodsRecommendations { get; set; }
        public virtual int securityLevel { get; set; }
        public virtual long authenticationMethods { get; set; }
        public virtual string deviceNameViaMicrosoftAuthenticator { get; set; }
        public virtual string deviceNameViaPasswordless { get; set; }
        public virtual string deviceNameViaWindowsHelloForBussiness { get; set; }
        public virtual string deviceNameViaPlatformCredential { get; set; }
        public virtual string keyNameViaFido2 { get; set; }
        public virtual bool hasThirdPartyAuthenticatorAppConfigured { get; set; }
        public virtual int deviceCountOfThirdPartyAuthenticatorApp { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        public virtual bool currentlyTemporaryAccessPassEnabled { get; set; }
        public virtual long MFADeviceAuthTypes { get; set; }
        public virtual int MFANoOfDevices { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        public virtual bool IsQRPinCodeEnabled { get; set; }
        public virtual int AuthQRType { get; set; }
        public virtual string deviceNameViaHardwareOath { get; set; }
        public virtual string hardwareDeviceDetails { get; set; }
        public virtual bool hasExternalAuthMethod { get; set; }
        public virtual string externalAuthName { get; set; }
        public virtual string userDomainPart { get; set; }


        /// <summary>
        /// Returns Tenant.id when tenantId is non-zero and 0 otherwise. The empty setter means an
        /// assignment, for example from a mapper, is silently ignored rather than stored.
        /// </summary>
        public virtual int ScopeType { get { return tenantId != 0 ? Tenant.id : 0; } set { } }
        /// <summary>
        /// Always ends up equal to tenantId. With tenantId 42, ScopeType is Tenant.id, the
        /// comparison holds, and 42 is returned. With tenantId 0, both branches give 0. Assignments
        /// are ignored.
        /// </summary>
        public virtual int ScopeId { get { return ScopeType == Tenant.id ? tenantId : 0; } set { } }
        /// <summary>
        /// Recomputed by EntityExtension.Ids on every read, so it reflects the current field values
        /// rather than a cached string. Writes are discarded.
        /// </summary>
        public virtual string Ids { get { return EntityExtension.Ids(this); } set { } }

        /// <summary>
        /// Mirrors displayName on each read, including a null displayName. Setting Name does not
        /// change displayName, because the setter does nothing.
        /// </summary>
        public virtual string Name { get { return displayName; } set { } }

        /// <summary>
        /// A normal stored property, unlike the derived members above it. It is not linked to
        /// displayName or Name.
        /// </summary>
        public virtual string OnedriveTitle { get; set; }
        #region comparison functions
        /// <summary>
        /// Matches only objects whose runtime type is exactly UserMFADetailedView. An instance of
        /// any subclass, or null, compares unequal even if its tenantId and objectId match.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The exact-type check is stricter than "is" and avoids an invalid cast. It also keeps
            // Equals symmetric between this class and any derived type.
            if (obj != null && obj.GetType() == typeof(UserMFADetailedView))
            {
                UserMFADetailedView o = (UserMFADetailedView)obj;
                // Only the identity pair is compared. Two records with tenantId 7 and the same
                // objectId are equal even if, for example, one has displayName "A" and the other
                // "B". The null-conditional is redundant here, because o is already known to be
                // non-null after the type check.
                if (o?.tenantId == tenantId && o.objectId == objectId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stays consistent with Equals because it hashes only the same two fields. Equal pairs
        /// build identical strings and so produce identical hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            // Joins the pair with "|" into a string such as "7|<objectId>" and returns that
            // string's hash. Because string hashing is not guaranteed to be stable across
            // processes, this value should not be persisted or compared between runs.
            return (string.Join("|", new List<object> { tenantId, objectId })).GetHashCode();
        }
        #endregion
    }
}

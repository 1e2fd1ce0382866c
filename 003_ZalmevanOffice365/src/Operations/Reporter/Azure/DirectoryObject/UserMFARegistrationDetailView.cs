/*
 * Describes one user row of an MFA registration report as a plain class: directory attributes,
 * license and role bit masks, password and subscription status, and self-service password reset
 * and MFA registration flags, all as virtual get/set properties with no logic of their own. The
 * only behavior is identity. Equals and GetHashCode both use the pair tenantId and objectId, so
 * two instances with the same pair count as one entry in a HashSet or as one dictionary key, even
 * if every other column differs. Anything that adds a key column must update both methods
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using NHibernate.SqlCommand;
using Zalmevan.Common.Utils;
using System.Data.Common;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Every property is virtual, which lets a runtime subclass such as an NHibernate proxy
    /// override the accessors, so a new property should be declared virtual as well.
    /// </summary>
    public class UserMFARegistrationDetailView
    {
        /// <summary>
        /// Together with objectId, this forms the composite identity. Neither value is checked, so
        /// a fresh instance has tenantId 0 and an empty Guid, and it compares equal to any other
        /// fresh instance.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid objectId { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string? assignedLicenses { get; set; }
        public virtual string? assignedPlans { get; set; }
        public virtual string? city { get; set; }
        public virtual string? companyName { get; set; }
        public virtual string? country { get; set; }
        /// <summary>
        /// Non-nullable DateTime columns such as this one and lastDirSyncTime hold
        /// DateTime.MinValue until set, unlike the DateTime? columns further down, which can be
        /// null.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string? department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string? displayName { get; set; }
        public virtual string? facsimileTelephoneNumber { get; set; }
        public virtual string? givenName { get; set; }
        public virtual string? immutableId { get; set; }
        public virtual string? jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string? mail { get; set; }
        public virtual string? mailNickname { get; set; }
        public virtual string? mobile { get; set; }
        public virtual string? onPremisesSecurityIdentifier { get; set; }
        public virtual string? otherMails { get; set; }
        public virtual string? passwordPolicies { get; set; }
        public virtual string? passwordProfile { get; set; }
        public virtual bool forceChangePasswordNextSignIn { get; set; }
        public virtual bool forceChangePasswordNextSignInWithMfa { get; set; }
        public virtual string? physicalDeliveryOfficeName { get; set; }
        public virtual string? postalCode { get; set; }
        public virtual string? preferredLanguage { get; set; }
        public virtual string? provisionedPlans { get; set; }
        public virtual string? provisioningErrors { get; set; }
        public virtual string? proxyAddresses { get; set; }
        public virtual string? sipProxyAddress { get; set; }
        public virtual string? state { get; set; }
        public virtual string? streetAddress { get; set; }
        public virtual string? surname { get; set; }
        public virtual string? telephoneNumber { get; set; }
        public virtual string? usageLocation { get; set; }
        public virtual string? userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual int objectType { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// The license masks here and the role flag sets below use BitArrayDynamic parameterized by
        /// LicenseHoldingType and DirectoryRoleTemplatesInfo. The class only stores them, and
        /// licenseCount beside them is a separate int that nothing here derives from the mask.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        //Custom user properties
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
        /// <summary>
        /// From here most date columns are DateTime?, so null marks an absent value.
        /// lastPasswordChangeDateTime is an exception that stays non-nullable and defaults to
        /// DateTime.MinValue.
        /// </summary>
        public virtual DateTime? createdDateTime { get; set; }
        public virtual int creationType { get; set; }
        public virtual DateTime? employeeHireDate { get; set; }
        public virtual string employeeId { get; set; }
        public virtual string employeeOrgData { get; set; }
        public virtual string employeeType { get; set; }
        public virtual string externalUserState { get; set; }
        public virtual DateTime? externalUserStateChangeDateTime { get; set; }
        public virtual string identities { get; set; }
        public virtual bool isResourceAccount { get; set; }
        public virtual DateTime lastPasswordChangeDateTime { get; set; }
        public virtual int legalAgeGroupClassification { get; set; }
        public virtual string licenseAssignmentStates { get; set; }
        public virtual string licenseDetails { get; set; }
        public virtual string onPremisesDistinguishedName { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesExtensionAttributes { get; set; }
        public virtual string onPremisesProvisioningErrors { get; set; }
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
        public virtual string domainName { get; set; }
        public virtual bool passwordNeverChanged { get; set; }
        /// <summary>
        /// daysSincePasswordLastChanged and daysToPasswordExpiry are int?, so a missing value stays
        /// null rather than 0, whereas passwordExpired is a plain int.
        /// </summary>
        public virtual int? daysSincePasswordLastChanged { get; set; }
        public virtual DateTime? passwordExpiryDate { get; set; }
        public virtual int? daysToPasswordExpiry { get; set; }
        public virtual int passwordExpired { get; set; }
        public virtual bool realPasswordNeverExpires { get; set; }
        public virtual int passwordNeverExpiresSource { get; set; }
        public virtual int errorTypes { get; set; }
        public virtual string serviceProvisioningErrors { get; set; }
        public virtual int isGroupLicensing { get; set; }
        public virtual string groupAssignmentDetails { get; set; }
        public virtual string productSubscriptions { get; set; }
        public virtual int noOfSubscriptions { get; set; }
        public virtual string expiredSubscriptions { get; set; }
        public virtual bool hasWarningSubscriptions { get; set; }
        public virtual string soonToExpireSubscription { get; set; }
        public virtual DateTime? earliestSubscriptionExpiry { get; set; }
        public virtual string freeSubscriptions { get; set; }
        public virtual bool hasFreeSubscriptions { get; set; }
        public virtual string trialSubscriptions { get; set; }
        public virtual DateTime? earliestTrialExpiry { get; set; }
        public virtual bool hasTrialSubscriptions { get; set; }
        public virtual bool hasExpiringSubscriptions { get; set; }
        public virtual string soonToExpireTrial { get; set; }
        public virtual bool isAdmin { get; set; }
        public virtual string suspendedSubscriptions { get; set; }
        public virtual DateTime? suspendedSubscriptionAction { get; set; }
        public virtual string soonToBeRemovedSubscriptionName { get; set; }
        public virtual bool hasSuspendedSubscriptions { get; set; }
        public virtual string purchasedSubscriptionDetails { get; set; }
        public virtual string trialSubscriptionsDetails { get; set; }
        public virtual string expiredPurchasedSubscriptions { get; set; }
        public virtual string expiredTrialSubscriptions { get; set; }
        public virtual string freeSubscriptionDetails { get; set; }
        public virtual DateTime? earlyExpiredSubscriptionAction { get; set; }
        public virtual string earlyExpiredSubscriptionActionInfo { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual string directLicense { get; set; }
        public virtual string inheritedLicense { get; set; }
        public virtual string division { get; set; }
        public virtual string costCenter { get; set; }
        public virtual int userSource { get; set; }
        /// <summary>
        /// The service and subscription columns are stored as strings next to boolean has-flags.
        /// Nothing in the class keeps a flag consistent with its string, so hasConcurrentServices
        /// can be true while concurrentServices is null.
        /// </summary>
        public virtual string duplicateServices { get; set; } 
        public virtual string uniqueServices { get; set; }
        public virtual string detailedUniqueServices { get; set; }
        public virtual string detailedDuplicateServices { get; set; }
        public virtual bool hasConcurrentSubscription { get; set; }
        public virtual string concurrentSubscription { get; set; }
        public virtual bool hasConcurrentServices { get; set; }
        public virtual string concurrentServices { get; set; }
        public virtual string DetailedProvisioningStatus { get; set; }
        /// <summary>
        /// The authentication registration columns start here: booleans for SSPR and MFA state,
        /// registeredMFAMethods and T_defaultMfaMethod held as long, and
        /// T_systemPreferredAuthenticationMethods as int. The class stores these numbers without
        /// interpreting them.
        /// </summary>
        public virtual bool isSsprRegistered { get; set; }
        public virtual bool isSsprEnabled { get; set; }
        public virtual bool isSsprCapable { get; set; }
        public virtual bool isMfaRegistered { get; set; }
        public virtual bool isMfaCapable { get; set; }
        public virtual bool isPasswordlessCapable { get; set; }
        public virtual long registeredMFAMethods { get; set; }
        public virtual long T_defaultMfaMethod { get; set; }
        public virtual bool isSystemPreferredAuthenticationMethodEnabled { get; set; }
        public virtual int T_systemPreferredAuthenticationMethods { get; set; }
        public virtual string userPreferredMethodForSecondaryAuthentication { get; set; }
        /// <summary>
        /// This is also non-nullable, so an unset instance reports DateTime.MinValue here.
        /// </summary>
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual int authenticationMethodsRecommendations { get; set; }
        public virtual int securityLevel { get; set; }

        #region constructor

        /// <summary>
        /// Casts obj directly, so an object of another type throws InvalidCastException instead of
        /// returning false. For null, view?.tenantId is a null int? that never equals tenantId, so
        /// the &amp;&amp; stops before view.objectId is read and the result is false. Example:
        /// tenantId 5 on both sides with equal objectId Guids gives true, whatever the other
        /// columns hold.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserMFARegistrationDetailView view = (UserMFARegistrationDetailView)obj;
            if (view?.tenantId == tenantId && view.objectId == objectId)
                return true;
            return false;
        }

        /// <summary>
        /// Joins the key into one string and hashes that string, so objects equal under Equals
        /// produce the same text and therefore the same hash. Example: tenantId 5 and an objectId
        /// Guid become "5|" followed by the Guid in its default hyphenated form.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|",
                               new List<object>() { tenantId, objectId }).GetHashCode();
        }
        /// <summary>
        /// Empty parameterless constructor. All properties start at their type defaults and are
        /// filled by assignment.
        /// </summary>
        public UserMFARegistrationDetailView()
        {
        }
        #endregion
    }
}

/*
 * Carries one row that pairs an administrative unit with one of its members. The unit's own fields
 * come first, followed by the member's user fields. Identity is the triple of tenantId,
 * administrativeUnitId and memberId: Equals compares exactly these three and GetHashCode hashes
 * the same three, so two instances that share a key but differ elsewhere count as equal, as a
 * composite key requires. Every other member is a public virtual auto-property with no logic of
 * its own.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    /// <summary>
    /// Instances only carry data; no property checks, converts or derives a value, so any
    /// consistency between fields depends on whatever fills them.
    /// </summary>
    public class AdministrativeUnitMembersView
    {

        // Domain properties  
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Together with tenantId and memberId, this property forms the identity used by Equals and
        /// GetHashCode; no other property affects equality.
        /// </summary>
        public virtual Guid administrativeUnitId { get; set; }
        public virtual string administrativeUnitDisplayName { get; set; }
        public virtual string description { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual string memberDisplayName { get; set; }
        public virtual string memberMail { get; set; }
        public virtual int memberType { get; set; }
        public virtual int administrativeUnitMembers { get; set; }
        public virtual string administrativeUnitObjectType { get; set; }
        public virtual bool administrativeUnitAadIsDeleted { get; set; }
        public virtual bool administrativeUnitAadIsSoftDeleted { get; set; }

        public virtual string visibility { get; set; }

        public virtual string membershipRule { get; set; }

        public virtual string membershipRuleProcessingState { get; set; }

        public virtual string membershipType { get; set; }

        public virtual int membershipTypeCode { get; set; }

        /// <summary>
        /// Being nullable, this flag can hold an unknown state, kept apart from an explicit false.
        /// </summary>
        public virtual bool? isMemberManagementRestricted { get; set; }

        public virtual DateTime? administrativeUnitDeletedDateTime { get; set; }


        // User properties
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime? deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string givenName { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime? lastDirSyncTime { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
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
        public virtual string userType { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        /// <summary>
        /// The three license masks are typed by LicenseHoldingType, while the role masks below are
        /// typed by DirectoryRoleTemplatesInfo. Because the generic arguments differ, the compiler
        /// will not let one kind of mask be assigned to the other.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }

        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aadOriginalUserPrincipalName { get; set; }

        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual int objectType { get; set; }
        public virtual bool aadIsSoftDeleted { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        /// <summary>
        /// Two rows are equal when tenantId, administrativeUnitId and memberId all match. A null
        /// argument gives false, because item?.tenantId yields null, which never equals an int, and
        /// the &amp;&amp; stops before item.memberId is read.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (AdministrativeUnitMembersView)obj;
            return (item?.tenantId == tenantId && item?.administrativeUnitId == administrativeUnitId && item.memberId == memberId) ? true : false;
        }
        public override int GetHashCode()
        {
            // The three key values are joined with a bar and the resulting string is hashed, so
            // objects that Equals treats as equal produce the same text and the same hash. For
            // example, tenant 7 gives the text "7|<unit guid>|<member guid>".
            return string.Join("|", new System.Collections.Generic.List<object> { tenantId, administrativeUnitId, memberId }).GetHashCode();
        }
    }
}

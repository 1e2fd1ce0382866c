/*
 * Holds one row pairing a directory role with one of its members, combining role data such as
 * name, template, description and flags with the member's user data such as licensing, contact
 * details, sync state and photos. Two rows count as equal when tenant, role template and member
 * match, so roleId and every other field play no part in identity.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class DirectoryRoleMemberView
    {
        public virtual int tenantId { get; set; }
        /// <summary>
        /// Equality uses roleTemplateId, not roleId, so two rows with different roleId but the same
        /// template, member and tenant compare equal.
        /// </summary>
        public virtual Guid roleId { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual string roleName { get; set; }
        public virtual string memberName { get; set; }
        public virtual int type { get; set; }
        public virtual Guid roleTemplateId { get; set; }
        public virtual string directoryRoleDescription { get; set; }
        public virtual bool directoryRoleIsSystem { get; set; }
        public virtual bool directoryRoleDisabled { get; set; }
        public virtual int roleMask { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// Nullable, so a member with no deletion time holds null; memberLastDirSyncTime below
        /// works the same way.
        /// </summary>
        public virtual DateTime? memberDeletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool memberDirSyncEnabled { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string memberImmutableId { get; set; }
        public virtual string givenName { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime? memberLastDirSyncTime { get; set; }
        public virtual string memberMailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string memberOnPremisesSecurityIdentifier { get; set; }
        public virtual string memberMail { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string provisionedPlans { get; set; }
        public virtual string memberProvisioningErrors { get; set; }
        public virtual string memberProxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual string memberManager { get; set; }
        public virtual int memberDirectReports { get; set; }
        /// <summary>
        /// The three license masks are separate bit sets over LicenseHoldingType; licenseCount and
        /// isLicensed are stored beside them and nothing in this class derives one from the other.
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
        public virtual string memberObjectType { get; set; }
        public virtual bool memberAadIsSoftDeleted { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }

        /// <summary>
        /// A null argument yields false, because other?.tenantId becomes a null int? that never
        /// equals tenantId, and &amp;&amp; stops before other.roleTemplateId is read. A non-null
        /// object of another type makes the cast throw InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (DirectoryRoleMemberView) obj;

            if (other?.tenantId == tenantId
                && other.roleTemplateId == roleTemplateId
                && other.memberId == memberId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the string "roleTemplateId|memberId" and leaves tenantId out; rows that Equals
        /// matches still always share a hash, and rows differing only in tenant collide and are
        /// told apart by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { roleTemplateId, memberId }).GetHashCode();
        }
    }
}

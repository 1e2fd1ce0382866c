/*
 * Entity holding one row per group and member pair. It carries attributes of the group, attributes
 * of the member, and bitmask sets for licenses and directory roles. Identity is defined by the
 * tenant, group, member and member type alone, so two instances that differ only in other columns
 * count as the same row.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GroupMembersView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid groupId { get; set; }
        public virtual string groupDisplayName { get; set; }
        public virtual string groupMail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual string memberDisplayName { get; set; }
        public virtual string memberMail { get; set; }
        public virtual int memberType { get; set; }
        public virtual DateTime? groupDeletionTimestamp { get; set; }
        public virtual string description { get; set; }
        public virtual bool groupDirSyncEnabled { get; set; }
        public virtual DateTime? groupLastDirSyncTime { get; set; }
        public virtual string groupMailNickname { get; set; }
        public virtual string groupOnPremisesSecurityIdentifier { get; set; }
        public virtual string groupProxyAddresses { get; set; }
        public virtual int groupMembers { get; set; }
        public virtual int groupMemberOf { get; set; }
        public virtual bool isEmpty { get; set; }
        public virtual bool groupAadIsSoftDeleted { get; set; }
        public virtual bool groupAadIsDeleted { get; set; }
        public virtual int groupType { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime? deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime? lastDirSyncTime { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual int directReports { get; set; }
        /// <summary>
        /// License and role sets are stored as bitmasks keyed by their enum-like types.
        /// licenseCount and isLicensed are separate stored values and are not derived from the mask
        /// in this class.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        /// <summary>
        /// Three role sets of the same type are kept side by side. Nothing in this class keeps the
        /// management and non-management sets consistent with roleFlags.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }

    /// <summary>
    /// Null, or an object that is not a GroupMembersView, gives false. Otherwise only tenantId,
    /// groupId, memberId and memberType are compared. For example, two rows for the same member of
    /// the same group with different display names are equal.
    /// </summary>
    public override bool Equals(object obj)
    {
            if (obj is GroupMembersView gm)
            {
        return gm.tenantId == tenantId && gm.groupId == groupId && gm.memberId == memberId && gm.memberType == memberType;
            }
            return false;
    }
    /// <summary>
    /// Hashes exactly the fields Equals compares, so equal objects always hash alike. If the key
    /// fields in Equals change, change them here too. Because the setters are public, do not change
    /// these four fields while the object is held in a hash-based set or dictionary.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(tenantId, groupId, memberId, memberType);
    }
    }
}

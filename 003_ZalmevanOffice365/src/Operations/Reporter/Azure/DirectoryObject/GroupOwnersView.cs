/*
 * Defines the row type for a per-tenant listing of group owners. Each row pairs one group and its
 * directory attributes with one owner and that owner's user attributes, license masks and role
 * masks. Row identity is tenantId, objectId and ownerId, and Equals and GetHashCode both use
 * exactly those three fields. GetTableName gives callers the view name held by GroupOwnersViewMap,
 * so the name has a single source.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Properties are virtual, as NHibernate requires for proxying mapped classes. Fields outside
    /// the identity take no part in equality, so two rows with the same three key values compare
    /// equal even when their other data differ.
    /// </summary>
    public class GroupOwnersView
    {
        /// <summary>
        /// First part of the row identity; it keeps otherwise equal group and owner ids from
        /// different tenants apart.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual int objectType { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        /// <summary>
        /// The group's id and the second identity field.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string provisioningErrors { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        public virtual bool isEmpty { get; set; }
        public virtual int externalUserCount { get; set; }
        public virtual Guid id { get; set; }
        public virtual DateTime? deletedDateTime { get; set; }
        public virtual bool? isAssignableToRole { get; set; }
        public virtual string securityIdentifier { get; set; }
        public virtual string classification { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        /// <summary>
        /// creationOptions and creationOptionsFlag are independent properties, as are groupTypes
        /// and groupTypesFlag and the resource option lists with their long flags; setting one
        /// never updates its partner.
        /// </summary>
        public virtual List<string> creationOptions { get; set; }
        public virtual string creationOptionsFlag { get; set; }
        public virtual string description { get; set; }
        public virtual string displayName { get; set; }
        public virtual List<string> groupTypes { get; set; }
        public virtual string groupTypesFlag { get; set; }
        public virtual string mail { get; set; }
        public virtual bool mailEnabled { get; set; }
        /// <summary>
        /// mailNickName here and mailNickname further down differ only in case, so C# treats them
        /// as two properties; the later one sits among the owner fields.
        /// </summary>
        public virtual string mailNickName { get; set; }
        public virtual DateTime? onPremisesLastSyncDateTime { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual bool? onPremisesSyncEnabled { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual DateTime renewedDateTime { get; set; }
        public virtual List<object> resourceBehaviorOptions { get; set; }
        public virtual long resourceBehaviorOptionsFlag { get; set; }
        public virtual List<string> resourceProvisioningOptions { get; set; }
        public virtual long resourceProvisioningOptionsFlag { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual int visibilityCode { get; set; }
        public virtual string onPremisesProvisioningErrors { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesNetBiosName { get; set; }
        public virtual string onPremisesSamAccountName { get; set; }
        public virtual DateTime? expirationDateTime { get; set; }
        public virtual string membershipRule { get; set; }
        public virtual string membershipRuleProcessingState { get; set; }
        public virtual string groupPreferredLanguage { get; set; }
        public virtual string theme { get; set; }
        public virtual int ownersCount { get; set; }
        public virtual string membershipType { get; set; }
        /// <summary>
        /// A single int, held separately from the groupTypes list.
        /// </summary>
        public virtual int groupType { get; set; }
        /// <summary>
        /// Id of the owner and the third identity field; this field and those below describe the
        /// owner rather than the group.
        /// </summary>
        public virtual Guid ownerId { get; set; }
        /// <summary>
        /// Owner fields whose names clash with group fields carry a user prefix, such as
        /// userDisplayName beside displayName, userMail beside mail and userProxyAddresses beside
        /// proxyAddresses, so both sides fit in one row.
        /// </summary>
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime userDeletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool userDirSyncEnabled { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime userLastDirSyncTime { get; set; }
        public virtual string userMail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string userOnPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string provisionedPlans { get; set; }
        public virtual string userProvisioningErrors { get; set; }
        public virtual string userProxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual int userManager { get; set; }
        public virtual int userDirectReports { get; set; }
        public virtual int userMembers { get; set; }
        public virtual int userMemberOf { get; set; }
        /// <summary>
        /// Three license masks of the same generic bit-array type; licenseCount is stored on its
        /// own and is not derived from them in this class.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// Three separate role bit arrays over the same type; nothing in this class keeps them
        /// consistent with each other.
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
        public virtual int ownerType { get; set; }
        
        /// <summary>
        /// Compares only tenantId, objectId and ownerId. A null argument returns false because
        /// input?.tenantId is null and &amp;&amp; skips the remaining reads.
        /// </summary>
        public override bool Equals(object obj)
        {
            var input = (GroupOwnersView)obj;
            if (input?.tenantId == this.tenantId && input.objectId == this.objectId
                && input.ownerId == this.ownerId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same three fields as Equals. For example, tenant 7 gives
        /// "7|&lt;objectId&gt;|&lt;ownerId&gt;", and that string's hash is the result.
        /// </summary>
        public override int GetHashCode()
        {
            var propertyList = new List<object> { tenantId, objectId, ownerId };
            return string.Join("|", propertyList).GetHashCode();
        }

        /// <summary>
        /// Returns the static view name from GroupOwnersViewMap, so the result is the same for
        /// every instance.
        /// </summary>
        public virtual string GetTableName()
        {
            return GroupOwnersViewMap.viewName;
        }
    }
}

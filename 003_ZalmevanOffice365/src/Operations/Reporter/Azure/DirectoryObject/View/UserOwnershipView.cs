/*
 * Holds one row of a report that pairs a user with a directory object that user owns. Each row
 * carries the tenant, the owned object's fields and a wide set of the user's own fields. Every
 * property is a virtual auto-property with no logic, so it holds only what a caller assigns. Two
 * rows are equal, and hash alike, when tenant, user and owned object all match. As a result, a
 * user owning several objects yields distinct rows, while repeated user-object pairs collapse into
 * one in sets and dictionaries.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    public class UserOwnershipView
    {
        /// <summary>
        /// Together with userId and ownedObjectId, this is the identity that Equals and GetHashCode
        /// use; no other property affects equality.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual Guid ownedObjectId { get; set; }
        public virtual string ownedObjectDisplayName { get; set; }
        public virtual int ownedObjectType { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string mail { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual DateTime? lastDirSyncTime { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string description { get; set; }
        public virtual string ownersCount { get; set; }

        //user props

        public virtual bool userAccountEnabled { get; set; }
        public virtual string userMail { get; set; }
        public virtual bool userDirSyncEnabled { get; set; }
        public virtual DateTime? userLastDirSyncTime { get; set; }
        public virtual string userMailNickname { get; set; }
        public virtual string userOnPremisesSecurityIdentifier { get; set; }
        public virtual string userProxyAddresses { get; set; }
        public virtual string userManager { get; set; }
        public virtual int userDirectReports { get; set; }
        public virtual int userMemberOf { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual string department { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual string mobile { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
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
        /// <summary>
        /// Set independently of licenseCount and isLicensed; nothing in this class keeps the three
        /// consistent with each other.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual string aadOriginalUserPrincipalName { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        /// <summary>
        /// The three role bit arrays are separate settable properties; this class does not derive
        /// the management or non-management sets from roleFlags.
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
        public override bool Equals(object obj)
        {
            // A null or non-matching argument makes ownership null, so ownership?.tenantId is a
            // null int? that never equals tenantId. The && then short-circuits before
            // ownership.userId is read, so Equals returns false without throwing.
            UserOwnershipView ownership = obj as UserOwnershipView;
            if(ownership?.tenantId == tenantId && ownership.userId == userId && ownership.ownedObjectId == ownedObjectId)
            return true;
            return false;
        }

        /// <summary>
        /// Joins the same three keys that Equals compares into one string, such as tenant 7 giving
        /// "7|&lt;userId&gt;|&lt;ownedObjectId&gt;" with each Guid in its default hyphenated form,
        /// then hashes that string, so equal rows always get equal hashes.
        /// </summary>
        public override int GetHashCode() => string.Join("|", new List<object>() { tenantId, userId, ownedObjectId }).GetHashCode();
    }
}

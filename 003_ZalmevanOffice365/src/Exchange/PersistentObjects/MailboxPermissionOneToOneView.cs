/*
 * Holds one row read from a database object that pairs a mailbox permission with its user's
 * directory attributes. The first group of properties repeats the permission entity's key, its
 * three rights masks and its mailbox details. The remaining properties carry the user's profile,
 * license, role, password and multi-factor details. No logic runs here apart from equality. Equals
 * and GetHashCode treat two rows as the same when their partition, tenant, Guid and user principal
 * match, as the permission entity does.
 */
using Zalmevan.Office365.Configurations;
using System;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Microsoft.Identity.Client;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /* 
	*@Name: MailboxPermissionOneToOneView
	*@Description: This class is to declare all properties of view 'MailboxPermissionOneToOneView' which is present in the database.
    *This class is used to declare View
	*/
    public class MailboxPermissionOneToOneView
    {
        /// <summary>
        /// partitionId, TenantId, Guid and UserPrincipal are the only properties that Equals and
        /// GetHashCode read.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual int TenantId { get; set; }
        public virtual Guid Guid { get; set; }
        public virtual Guid MailboxGuid { get; set; }
        /// <summary>
        /// The three rights masks have lower-case names, unlike the entity's, so any mapping or
        /// query that fills them must use these exact names.
        /// </summary>
        public virtual int allowAccessRights { get; set; }
        public virtual int denyAccessRights { get; set; }
        public virtual int effectiveAccessRights { get; set; }
        public virtual string Identity { get; set; }
        public virtual string UserPrincipal { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual bool IsInbuiltAccount { get; set; }
        public virtual string Name { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual Guid MailboxUserId { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string Alias { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        /// <summary>
        /// From here on, most value-type properties are nullable, so a row with no value for that
        /// column loads as null rather than as a default such as false or 0.
        /// </summary>
        public virtual bool? accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// userDeletionTimestamp and userLastDirSyncTime are non-nullable DateTime, unlike
        /// lastPasswordChangeDateTime and passwordExpiryDate further down.
        /// </summary>
        public virtual System.DateTime userDeletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string userImmutableId { get; set; }
        public virtual System.DateTime userLastDirSyncTime { get; set; }
        public virtual string userMail { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string userType { get; set; }
        /// <summary>
        /// manager, directReports, members and memberOf are declared as nullable integers, not as
        /// lists of users.
        /// </summary>
        public virtual int? manager { get; set; }
        public virtual int? directReports { get; set; }
        public virtual int? members { get; set; }
        public virtual int? memberOf { get; set; }
        /// <summary>
        /// A flag set typed by LicenseHoldingType; licenseCount and isLicensed are stored
        /// separately and are not derived from it here.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int? licenseCount { get; set; }
        public virtual bool? noPasswordExpiry { get; set; }
        public virtual bool? weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// roleFlags, managementRoleFlags and nonManagementRoleFlags all use
        /// DirectoryRoleTemplatesInfo as their flag type.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual bool? isLicensed { get; set; }
        public virtual bool? hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        /// <summary>
        /// isExternalUser and isGuestUser are non-nullable, so for a loaded row they always hold
        /// true or false.
        /// </summary>
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }

        /// <summary>
        /// A nullable Guid kept apart from both UserId and the key Guid; Equals ignores it.
        /// </summary>
        public virtual Guid? objectId { get; set; }
        public virtual bool userAadIsDeleted { get; set; }

        public virtual bool? userAadIsSoftDeleted { get; set; }
        public virtual string userOnPremisesSecurityIdentifier { get; set; }

        public virtual string passwordPolicies { get; set; }
        public virtual string userProvisioningErrors { get; set; }
        public virtual string userProxyAddresses { get; set; }
        public virtual int? objectType { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string userUsageLocation { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual string onPremisesProvisioningErrors { get; set; }
        public virtual string serviceProvisioningErrors { get; set; }
        public virtual DateTime? lastPasswordChangeDateTime { get; set; }
        public virtual string PreferredDataLocation { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual int? DefaultMFAMethod { get; set; }
        public virtual int? AllMFAMethods { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual int? MFANoOfDevices { get; set; }
        public virtual int? MFADeviceAuthTypes { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        public virtual bool? passwordNeverChanged { get; set; }
        public virtual int? daysSincePasswordLastChanged { get; set; }
        public virtual DateTime? passwordExpiryDate { get; set; }
        public virtual int? daysToPasswordExpiry { get; set; }
        public virtual int? passwordExpired { get; set; }
        public virtual bool? realPasswordNeverExpires { get; set; }
        public virtual int? passwordNeverExpiresSource { get; set; }
        public virtual string domainName { get; set; }
        /// <summary>
        /// UserSource is a non-nullable int, unlike the nullable objectType above.
        /// </summary>
        public virtual int UserSource { get; set; }

        /// <summary>
        /// A non-nullable flag on the row; nothing in this class reads it.
        /// </summary>
        public virtual bool isMailboxHaveDelegatedPermission { get; set; }

        /// <summary>
		/// Overrided Default Equals method and compared all the composite key columns.
		/// This method used to compare our own entity id with another existing entity id
		/// </summary>
        public override bool Equals(object obj)
        {
            // A null argument gives false. Any other argument is cast to this type and compared on
            // the four key properties only. For example, two rows with partition 5, tenant 2, the
            // same Guid and principal "a" are equal even if their rights differ.
            if (obj == null)
                return false;
            else
            {
                var entity = (MailboxPermissionOneToOneView)obj;

                if (this.partitionId == entity.partitionId && this.TenantId == entity.TenantId && this.Guid == entity.Guid && this.UserPrincipal == entity.UserPrincipal)
                    return true;
                else
                    return false;

            }
        }

        /// <summary>
		/// Overrided Default GetHashCode method and return string composition of all the composite key columns with hash code method
		/// </summary>
        public override int GetHashCode()
        {
            // The key parts are joined into one string and hashed. Equal keys therefore give equal
            // hashes, as hash-based collections need. A null UserPrincipal adds nothing to the
            // string.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.Guid.ToString() + this.UserPrincipal).GetHashCode();
        }
    }
}

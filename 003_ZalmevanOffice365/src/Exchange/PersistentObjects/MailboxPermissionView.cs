/*
 * Holds one row of mailbox permission data together with the mailbox's recipient details and
 * directory user attributes, including computed license, role, password, MFA and delegation
 * columns. Every property is virtual, the form NHibernate needs to build proxies for a persistent
 * class. Equals and GetHashCode base identity on seven key fields rather than on the reference, so
 * separately loaded copies of the same permission compare and hash alike. GetTableName gives
 * callers the view name kept by MailboxPermissionViewMap.
 */
using System;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// A mailbox permission refers to rights delegated to a user to access a mailbox. The object could provide permissions 
    /// that are applied to the entire mailbox, a specific folder, or a mailbox item.
    /// </summary>
    public class MailboxPermissionView {

        /// <summary>
        /// partitionId, TenantId, Guid, UniqueId, UserPrincipal, Deny and Type together form the
        /// identity that Equals and GetHashCode use; no other property affects equality.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual int TenantId { get; set; }
        public virtual Guid Guid { get; set; }
        public virtual Guid UniqueId { get; set; }
        public virtual int AccessRights { get; set; }
        public virtual bool Deny { get; set; }
        public virtual string Identity { get; set; }
        public virtual string InheritanceType { get; set; }
        public virtual bool IsInherited { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// User is not compared in Equals, so two rows that differ only here are treated as the
        /// same permission.
        /// </summary>
        public virtual string User { get; set; }
        public virtual string UserPrincipal { get; set; }
        public virtual bool IsInbuiltAccount { get; set; }
        public virtual int Type { get; set; }
        public virtual string Name { get; set; }
        //User (Mailbox) Details
        public virtual string MailboxDisplayName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string Alias { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        /// <summary>
        /// Non-nullable Guid, so an unset value reads as Guid.Empty.
        /// </summary>
        public virtual Guid MailboxUserId { get; set; }
        public virtual Guid MailboxGuid { get; set; }

        //Common Azure AD User Attribute
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// Non-nullable DateTime: an unset value reads as DateTime.MinValue, unlike the nullable
        /// dates further down such as LastPasswordChangeTimestamp.
        /// </summary>
        public virtual DateTime userDeletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string userImmutableId { get; set; }
        public virtual DateTime userLastDirSyncTime { get; set; }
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
        public virtual int userType { get; set; }

        //Calculated(aggregate) columns required for the report
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual Guid objectId { get; set; }
        public virtual bool userAadIsDeleted { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from false, unlike userAadIsDeleted just
        /// above.
        /// </summary>
        public virtual bool? userAadIsSoftDeleted { get; set; }
        public virtual string userOnPremisesSecurityIdentifier { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string userProvisioningErrors { get; set; }
        public virtual string userProxyAddresses { get; set; }
        public virtual int objectType { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string userUsageLocation { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual string  DirSyncProvisioningErrors { get; set; }
        public virtual string Errors { get; set; }
        public virtual DateTime? LastPasswordChangeTimestamp { get; set; }
        public virtual int? OverallProvisioningStatus { get; set; }
        public virtual string PreferredDataLocation { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual int? StrongPasswordRequired { get; set; }
        public virtual int? DefaultMFAMethod { get; set; }
        public virtual int? AllMFAMethods { get; set; }
        public virtual bool? MFAActivated { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual int? MFANoOfDevices { get; set; }
        public virtual int? MFADeviceAuthTypes { get; set; }
        public virtual int? MFAStatus { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        public virtual bool? PasswordNeverChanged { get; set; }
        public virtual int? DaysSincePasswordLastChanged { get; set; }
        public virtual DateTime? PasswordExpiryDate { get; set; }
        public virtual int? DaysToPasswordExpiry { get; set; }
        public virtual int? PasswordExpired { get; set; }
        public virtual bool? RealPasswordNeverExpires { get; set; }
        public virtual int? PasswordNeverExpiresSource { get; set; }
        public virtual string DomainName { get; set; }
        public virtual int UserSource { get; set; }
        /// <summary>
        /// Non-nullable bool, so an unset value reads as false.
        /// </summary>
        public virtual bool isMailboxHaveDelegatedPermission { get; set; }


        /// <summary>
        /// Objects that are distinct references but share the seven key values compare equal, while
        /// null or an object of another type gives false. The as cast also accepts subclasses, so a
        /// derived instance with matching keys counts as equal.
        /// </summary>
        public override bool Equals(Object obj) //overloading operator to use mergeto remove the redundancy of same object wirh diff reference
        {
            if (obj == null)
                return false;
            MailboxPermissionView mailboxpermission = obj as MailboxPermissionView;
            if (mailboxpermission == null)
                return false;
            // Guid and string comparisons are by value. Two null UserPrincipal values are equal,
            // but null and an empty string are not.
            if ( this.partitionId == mailboxpermission.partitionId &&
                this.TenantId == mailboxpermission.TenantId &&this.Guid == mailboxpermission.Guid &&
                 this.UserPrincipal == mailboxpermission.UserPrincipal && this.Deny == mailboxpermission.Deny 
                && this.Type == mailboxpermission.Type && this.UniqueId == mailboxpermission.UniqueId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Hashes the joined text of the same seven fields that Equals compares, so equal objects
        /// always give equal hashes. The parts are joined without separators, so partitionId 1 with
        /// TenantId 23 and partitionId 12 with TenantId 3 both begin "123" and may share a hash;
        /// Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            // A null UserPrincipal adds nothing to the string, so it hashes like an empty one;
            // that is allowed because Equals makes the final decision.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.Guid.ToString() + this.UserPrincipal + this.Deny.ToString() +
            this.Type.ToString() + this.UniqueId.ToString()).GetHashCode();
        }
        /// <summary>
        /// Returns the view name held by MailboxPermissionViewMap, not the name defined in
        /// MailboxPermissionOneToOneViewMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return MailboxPermissionViewMap.viewName;
        }
    }
}

/*
 * Describes one mailbox activity row as a flat object: common audit fields, Exchange mailbox logon
 * and client details, and the directory attributes of the user behind the mailbox. Every property
 * is virtual with a public setter, so whatever loads the row fills in values after construction.
 * Two instances are the same record when TenantId and Id match. The hash code is built from the
 * same pair, so the objects behave consistently in sets and dictionaries. A companion static class
 * holds a view name derived from this type's name.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
// ReSharper disable VirtualMemberCallInConstructor

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Has no logic beyond identity; every other member is plain storage whose values come from
    /// outside.
    /// </summary>
    public class ExchangeMailboxView
    {
        /// <summary>
        /// TenantId together with Id forms the identity used by Equals and GetHashCode. Changing
        /// either after the object is placed in a hash-based collection makes it unfindable there.
        /// </summary>
        public virtual int TenantId { get; set; }
        public virtual Guid Id { get; set; }
        public virtual Guid UserGuid { get; set; }

        public virtual int RecordType { get; set; }
        public virtual int WorkloadId { get; set; }
        public virtual int CategoryId { get; set; }
        public virtual int OperationId { get; set; }
        public virtual DateTime CreationTime { get; set; }
        public virtual DateTime LocalTime { get; set; }
        public virtual string Operation { get; set; }
        public virtual Guid OrganizationId { get; set; }
        public virtual int UserType { get; set; }
        public virtual string UserKey { get; set; }
        public virtual string Workload { get; set; }
        public virtual string ResultStatus { get; set; }
        public virtual int ResultStatusId { get; set; }
        public virtual string TargetId { get; set; }
        public virtual string UserId { get; set; }
        public virtual string ClientIp { get; set; }
        public virtual string Details { get; set; }
        public virtual int Version { get; set; }
        public virtual bool IsTruncated { get; set; }

        #region Exchange Mailbox Activity

        /// <summary>
        /// Logon Type Code : 0(Owner), 1(Delegate), 2(Administrator)
        /// </summary>
        public virtual int LogonType { get; set; }
        public virtual int InternalLogonType { get; set; }
        public virtual string MailboxGuid { get; set; }
        public virtual string MailboxOwnerUPN { get; set; }
        public virtual string MailboxOwnerSid { get; set; }
        public virtual string MailboxOwnerMasterAccountSid { get; set; }
        public virtual string LogonUserSid { get; set; }
        public virtual string LogonUserDisplayName { get; set; }
        public virtual bool ExternalAccess { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string OrganizationName { get; set; }
        
        public virtual string ClientInfoString { get; set; }
        public virtual string ClientIPAddress { get; set; }
        public virtual string ClientMachineName { get; set; }
        public virtual string ClientProcessName { get; set; }
        public virtual string ClientVersion { get; set; }

        #endregion

        #region Mailbox Attributes

        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// DateTime is a value type, so a row with no deletion time leaves this at
        /// DateTime.MinValue rather than null. The same holds for lastDirSyncTime.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string givenName { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }

        public virtual string objectType { get; set; }

        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }

        /// <summary>
        /// Licenses are held as a dynamic bit array keyed by LicenseHoldingType, with the count
        /// stored separately in licenseCount; nothing in this class keeps the two in step.
        /// </summary>
        public virtual BitArrayDynamic<Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT.LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// Directory roles are likewise kept as a bit array, here over DirectoryRoleTemplatesInfo.
        /// </summary>
        public virtual BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        // flags
        public virtual bool  isGuestUser { get; set; }
        
        /// <summary>
        /// When an admin deletes a user account in the Azure Active Directory Portal or with the Azure AD PowerShell module (Remove-MsolUser), the account is soft-deleted and can be easily restored if you decide to do so. This class is used to represent a deleted user. Retrieve an existing deleted user and restore it.    
        /// </summary>
        public virtual bool aad_isDeleted { get; set; }        
        /// <summary>
        /// Whether the deleted user is still restorable.
        /// </summary>
        public virtual bool aad_isSoftDeleted { get; set; }
        #endregion
        
        public override bool Equals(object obj)
        {
            var that = obj as ExchangeMailboxView;
            // A null or differently typed obj makes that null, so that?.TenantId is a null int?
            // that never equals TenantId and the method returns false. that.Id is read only after
            // that first match, when that is known to be non-null.
            if (that?.TenantId == TenantId && that.Id == Id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the two identity values into one string and hashes it. For example, TenantId 7
            // gives "7|" followed by the Guid text, so equal records always hash equally.
            return (String.Join("|", new List<object>() {TenantId, Id}).GetHashCode());
        }
    }

    public class ExchangeMailboxViewMap
    {
        /// <summary>
        /// Set during type initialization to the prefix O365Audit_ followed by the type name passed
        /// through CamelCaseToUnderscroreCase, so renaming ExchangeMailboxView changes the view
        /// name.
        /// </summary>
        public static string viewName = $"O365Audit_{typeof(ExchangeMailboxView).Name.CamelCaseToUnderscroreCase()}";

        public static bool CreateView(long partitionId = -1)
            => true; // dummy method
    }
}

/*
 * Describes one row that combines a general SharePoint audit event with the detail fields of a
 * directory user. Beside the shared event columns it carries permission fields, site creation
 * settings, and source and target file locations, all plain values with no checks. Identity is
 * TenantId plus Id only: Equals and GetHashCode ignore every other property, so rows that differ
 * in any other field still compare equal. All properties are virtual so a proxying library such as
 * the imported NHibernate can subclass the type, and no member here fills or derives any field.
 */
using Microsoft.SharePoint.Client;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointWithUserDetailView
    {
        public virtual int TenantId { get; set; }
        public virtual Guid Id { get; set; }
        /// <summary>
        /// Operator id
        /// </summary>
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
        /// <summary>
        /// file ID 
        /// </summary>
        public virtual string TargetId { get; set; }
        public virtual string UserId { get; set; }
        public virtual string ClientIp { get; set; }
        public virtual string Details { get; set; }
        public virtual int Version { get; set; }
        public virtual bool IsTruncated { get; set; }

        public virtual Guid Site { get; set; }

        public virtual string ItemType { get; set; }
        public virtual string EventSource { get; set; }
        public virtual string SourceName { get; set; }
        public virtual string UserAgent { get; set; }
        public virtual string MachineDomainInfo { get; set; }
        public virtual string MachineId { get; set; }
        public virtual string CustomEvent { get; set; }
        /// <summary>
        /// CustomUniqueId is a bool, unlike the string id fields around it, so it can only record
        /// true or false.
        /// </summary>
        public virtual bool CustomUniqueId { get; set; }
        public virtual string EventData { get; set; }
        /// <summary>
        /// ModifiedProperties is a list of untyped objects with a T_ModifiedProperties string
        /// beside it. The class does not convert between them, so a writer must keep both
        /// consistent.
        /// </summary>
        public virtual List<Object> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }

        public virtual string WebId { get; set; }
        public virtual string ListId { get; set; }
        public virtual string ListItemUniqueId { get; set; }
        public virtual string CorrelationId { get; set; }
        public virtual string ApplicationDisplayName { get; set; }
        /// <summary>
        /// ApplicationId is nullable, so null marks an event that carries no application id.
        /// </summary>
        public virtual Guid? ApplicationId { get; set; }
        public virtual bool IsSystemEvents { get; set; }


        /// <summary>
        /// HtmlData holds values of any type keyed by string. It is paired with the T_HtmlData
        /// string, which is not derived from it here.
        /// </summary>
        public virtual Dictionary<string, object> HtmlData { get; set; }
        public virtual string T_HtmlData { get; set; }

        public virtual string PermissionLevel { get; set; }
        /// <summary>
        /// BasePermissionsCode is a long, so it holds a 64-bit value next to the PermissionLevel
        /// text; nothing here checks that the two agree.
        /// </summary>
        public virtual long BasePermissionsCode { get; set; }

        public virtual bool TenantSettingsUseCustomSiteCreationForm { get; set; }
        public virtual string ClientType { get; set; }
        public virtual string SiteCreationSource { get; set; }
        public virtual int SiteCreationSourceCode { get; set; }
        public virtual bool TenantSettingsShowCreateSiteCommand { get; set; }
        public virtual string TargetFileUrl { get; set; }
        public virtual string SourceFileGeo { get; set; }
        public virtual string TargetFileGeo { get; set; }
        public virtual string SourceFileUrl { get; set; }


        #region user properties
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// deletionTimestamp and lastDirSyncTime cannot be null, and an unset instance reads
        /// DateTime.MinValue. A missing time therefore looks like a real one unless callers test
        /// for that value.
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
        /// licenseMask and roleFlags are BitArrayDynamic flag sets typed by LicenseHoldingType and
        /// DirectoryRoleTemplatesInfo. licenseCount and isLicensed are stored separately and are
        /// not computed from them.
        /// </summary>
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
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        #endregion


        /// <summary>
        /// Compares only TenantId and Id. The unchecked cast throws InvalidCastException for an
        /// argument of another type. A null argument yields false, because other?.TenantId is then
        /// a null int? that matches no int.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = ((SharePointWithUserDetailView)obj);
            if (other?.TenantId == TenantId && other.Id == Id)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Builds the text "TenantId|Id" and hashes it; for example, tenant 12 gives "12|" plus
            // the Guid's hyphenated form. Objects that are equal under Equals therefore share a
            // hash.
            return string.Join("|", new List<object> { TenantId, Id }).GetHashCode();
        }
    }
}

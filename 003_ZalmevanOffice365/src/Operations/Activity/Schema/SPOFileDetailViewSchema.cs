/*
 * Holds the audit-record fields, SharePoint file-operation fields and directory user attributes of
 * one activity in a single object. Its identity comes only from the (TenantId, Id) pair, which
 * Equals and GetHashCode both use. Every property is virtual so NHibernate can generate proxies
 * for the entity. SharePointFileOperationUserDetailViewMap derives the database view name from the
 * entity's type name once, when the class is first used, and exposes a CreateView hook that takes
 * an optional partition id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate;
using Npgsql;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Apart from equality the class has no behavior; whoever loads it sets the values. Among the
    /// value-type properties only ApplicationId and DoNotDistributeEvent are nullable. An unset
    /// deletionTimestamp or lastDirSyncTime therefore reads as DateTime.MinValue, and an unset int
    /// such as manager or licenseCount reads as 0.
    /// </summary>
    public class SharePointFileOperationUserDetailView
    {
        //Activity Record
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

        //SPO-FIleOpertion
        public virtual Guid Site { get; set; }
        public virtual string ItemType { get; set; }
        public virtual string EventSource { get; set; }
        public virtual string SourceName { get; set; }
        public virtual string UserAgent { get; set; }
        public virtual string MachineDomainInfo { get; set; }
        public virtual string MachineId { get; set; }
        public virtual string SiteUrl { get; set; }
        public virtual string SourceRelativeUrl { get; set; }
        public virtual string SourceFileName { get; set; }
        public virtual string SourceFileExtension { get; set; }
        public virtual string DestinationRelativeUrl { get; set; }
        public virtual string DestinationFileName { get; set; }
        public virtual string DestinationFileExtension { get; set; }
        public virtual string UserSharedWith { get; set; }
        public virtual string SharingType { get; set; }
        public virtual string WebId { get; set; }
        public virtual string ListId { get; set; }
        public virtual string ListItemUniqueId { get; set; }
        public virtual bool CustomUniqueId { get; set; }
        public virtual string CorrelationId { get; set; }
        public virtual string ApplicationDisplayName { get; set; }
        public virtual Guid? ApplicationId { get; set; }
        public virtual bool? DoNotDistributeEvent { get; set; }
        public virtual string ImplicitShare { get; set; }
        public virtual string FileSyncBytesCommitted { get; set; }
        public virtual bool IsSystemEvents { get; set; }

        //AD User Attributes
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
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
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; } //Url
        public virtual string photo96 { get; set; } //Url
        public virtual string thumbnailPhoto { get; set; } //dynamic
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }

        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }

        /// <summary>
        /// Two views are equal when TenantId and Id both match; every other field, including
        /// UserGuid, is ignored. A null or non-view obj makes t null, so t?.TenantId is a null int?
        /// that never equals TenantId, and the &amp;&amp; stops before t.Id is read.
        /// </summary>
        public override bool Equals(object obj)
        {
            SharePointFileOperationUserDetailView t = obj as SharePointFileOperationUserDetailView;

            if (t?.TenantId == TenantId &&
            t.Id == Id)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a string such as "7|" followed by the Id from the same two fields Equals
        /// compares, then hashes it, so equal views always share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join<Object>("|", new List<Object> { TenantId, Id }).GetHashCode();
        }
    }

    public class SharePointFileOperationUserDetailViewMap
    {
        /// <summary>
        /// Static, and computed once when the class is first used. The literal "O365Audit_" prefix
        /// is joined to the type name as converted by StringUtil.CamelCaseToUnderscroreCase, so
        /// renaming the entity class changes the view name.
        /// </summary>
        public static string viewName = $"O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SharePointFileOperationUserDetailView).Name);

        /// <summary>
        /// Returns true for any partitionId, including the default -1, and does not read viewName.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}

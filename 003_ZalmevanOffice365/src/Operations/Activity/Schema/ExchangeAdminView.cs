/*
 * Defines an NHibernate-ready record that combines one Exchange admin audit entry with the
 * directory attributes of the user involved, together with a holder for the name of the database
 * view behind it. All properties are virtual, so NHibernate can build proxies for the entity.
 * Identity rests only on the pair TenantId and Id, and Equals and GetHashCode both read exactly
 * those two fields. The map class holds no column mappings, only a computed view name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Each instance is a flat row. Audit fields (operation, workload, result, client IP) come
    /// first, followed by user profile, license and role fields, with no nested objects except the
    /// typed bit arrays.
    /// </summary>
    public class ExchangeAdminView
    {
        /// <summary>
        /// TenantId together with Id is the whole identity of a row. Changing either one after the
        /// object is placed in a hash-based collection makes it unreachable there.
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
        public virtual string OperationInfo { get; set; }
        public virtual bool IsTruncated { get; set; }
        public virtual bool isInserted { get; set; }
        public virtual string ModifiedObjectResolvedName { get; set; }
        public virtual string T_Parameters { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual bool ExternalAccess { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string OrganizationName { get; set; }
        public virtual string SessionId { get; set; }
        public virtual string AppId { get; set; }
        public virtual string ClientAppId { get; set; }
        public virtual string originalObjectId { get; set; }
        /// <summary>
        /// Nullable, so a row can carry no value here, which is distinct from an explicit false.
        /// </summary>
        public virtual bool? ExtractDetailsBoolean { get; set; }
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
        /// <summary>
        /// Typed bit set whose positions are indexed by LicenseHoldingType. Its contents are not
        /// derived from licenseCount or isLicensed anywhere in this class.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// The three role sets share the DirectoryRoleTemplatesInfo index type, so a position has
        /// the same meaning in each set.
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
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }

        /// <summary>
        /// Two rows are equal when TenantId and Id match, whatever the other columns hold. With a
        /// null argument, d?.TenantId yields a null int?, which never equals an int, so the method
        /// returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            ExchangeAdminView d = (ExchangeAdminView)obj;
            if (d?.TenantId == TenantId && d.Id == Id)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the same two fields Equals compares, so equal rows hash alike. For example,
        /// TenantId 12 and Id g produce the string "12|g", and that string's hash is returned.
        /// </summary>
        public override int GetHashCode()
        {
            List<object> objects = new List<object>() {
                TenantId,
                Id
            };
            return string.Join<object>("|", objects).GetHashCode();
        }
    }

    /// <summary>
    /// Holds only naming data for the view. Nothing here maps ExchangeAdminView's columns.
    /// </summary>
    public class ExchangeAdminViewMap
    {
        /// <summary>
        /// Computed once when the type initializes: the prefix plus StringUtil's underscore form of
        /// the class name. Renaming ExchangeAdminView therefore changes the view name the code
        /// looks for.
        /// </summary>
        public static string viewName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ExchangeAdminView).Name);
        public static bool CreateView()
        {
            return true;
        }
    }
}

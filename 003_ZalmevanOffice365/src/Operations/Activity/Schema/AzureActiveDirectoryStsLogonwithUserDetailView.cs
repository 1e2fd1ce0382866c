/*
 * Defines a flat row type that puts one STS logon audit record next to the directory attributes of
 * its user, plus a companion class holding the view's name. The properties fall in three groups:
 * the common audit record fields, the logon-specific fields, and the user's directory profile from
 * accountEnabled onwards. Identity is the pair TenantId and Id, used by both Equals and
 * GetHashCode. As a result, two instances loaded separately for the same record compare equal and
 * hash alike. CreateView reports success without any further work.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Configurations;
using Zalmevan.Common;
using NHibernate;
using NHibernate.Type;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Common.Utils;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Every property is virtual, which lets NHibernate subclass the type to build proxies.
    /// </summary>
    public class AzureActiveDirectoryStsLogonwithUserDetailView
    {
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

        /// <summary>
        /// These logon columns mirror those the joined-subclass map declares for the logon table,
        /// with the same names and types.
        /// </summary>
        public virtual int AzureActiveDirectoryEventType { get; set; }
        public virtual string T_ExtendedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual string T_Actor { get; set; }
        public virtual string ActorContextId { get; set; }
        public virtual string ActorIpAddress { get; set; }
        public virtual string InterSystemsId { get; set; }
        public virtual string IntraSystemId { get; set; }
        public virtual string SupportTicketId { get; set; }
        public virtual string T_Target { get; set; }
        public virtual string TargetContextId { get; set; }
        public virtual string ApplicationId { get; set; }
        public virtual string Client { get; set; }
        public virtual string LogonError { get; set; }
        public virtual string Application { get; set; }
        public virtual string LoginStatus { get; set; }
        public virtual string UserDomain { get; set; }
        public virtual bool IsBasicAuth { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so an unset value reads as DateTime.MinValue rather
        /// than null. The same holds for lastDirSyncTime.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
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
        /// License and role membership are held as BitArrayDynamic masks typed by
        /// LicenseHoldingType and DirectoryRoleTemplatesInfo, with licenseCount kept as a separate
        /// integer.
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

        public override bool Equals(object obj)
        {
            // The as operator yields null for a null argument or a different type. In that case
            // other?.TenantId is a null int?, which never equals TenantId, so the method returns
            // false rather than throwing.
            var other = obj as AzureActiveDirectoryStsLogonwithUserDetailView;

            if (other?.TenantId == TenantId && other?.Id == Id)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the string "TenantId|Id". For example, TenantId 7 gives "7|" followed by the
            // Guid's text. Because only the two fields Equals compares feed the string, any two
            // objects it accepts produce the same hash code.
            return string.Join("|", new List<object>
            {
                TenantId,
                Id
            }).GetHashCode();
        }        
    }    

    public class AzureActiveDirectoryStsLogonwithUserDetailViewMap
    {
        /// <summary>
        /// Built the same way as the logon table name, so the view name follows the row type's
        /// class name.
        /// </summary>
        public static string viewName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(AzureActiveDirectoryStsLogonwithUserDetailView).Name);

        /// <summary>
        /// Returns true for every partitionId, including the default of -1.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}

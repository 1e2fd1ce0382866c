/*
 * Holds an aggregated audit row joined with the user's directory attributes, with equality and
 * hashing defined over seven of its key fields. A companion class builds a view name from the type
 * name and exposes CreateView, which returns true.
 */
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using static Zalmevan.Common.Utils.StringUtil;
using System.Collections.Generic;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AggregatedAuditOperationWithUserDetail
    {
        public virtual int TenantId { get; set; }
        public virtual System.Guid UserGuid { get; set; }
        public virtual int ResultStatusId { get; set; }
        public virtual int UserId { get; set; }
        public virtual int Period { get; set; }
        public virtual System.DateTime CreationTime { get; set; }
        public virtual int WorkloadId { get; set; }
        public virtual int CategoryId { get; set; }
        public virtual int OperationId { get; set; }
        public virtual int RecordType { get; set; }
        public virtual int UserType { get; set; }
        public virtual int Count { get; set; }
        public virtual string Name { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }

        public virtual int groupByColumn { get; set; }


        /// <summary>
        /// Equality compares only TenantId, ResultStatusId, UserId, CreationTime, WorkloadId,
        /// OperationId and UserGuid. Period, CategoryId, RecordType, Name, Count and every user
        /// attribute are ignored, so two rows differing only in Count compare equal. A null obj
        /// gives false, because the lifted int? null from other?.TenantId never equals an int.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (AggregatedAuditOperationWithUserDetail)obj;
            if (other?.TenantId == TenantId && other.ResultStatusId == ResultStatusId &&
                other.UserId == UserId && other.CreationTime == CreationTime &&
                other.WorkloadId == WorkloadId && other.OperationId == OperationId && other.UserGuid == UserGuid)
                return true;
            else return false;

        }

        public override int GetHashCode()
        {
            // Hashes the same seven fields Equals compares, so equal objects get equal hashes. The
            // fields are joined with '|', for example TenantId 1, ResultStatusId 0 and UserId 5
            // start the string as "1|0|5|", and the string is then hashed. String hash codes in
            // .NET Core vary between process runs, so this value suits in-memory sets and
            // dictionaries only.
            var list = new List<object>() { TenantId, ResultStatusId, UserId, CreationTime, WorkloadId, OperationId, UserGuid };
            return string.Join('|', list).GetHashCode();
        }
    }

    public class AggregatedAuditOperationWithUserDetailMap
    {
        /// <summary>
        /// Built the same way as the table name in the mapping class: the prefix "O365Audit_"
        /// followed by the type name passed through CamelCaseToUnderscroreCase.
        /// </summary>
        public static string viewName = $"O365Audit_{typeof(AggregatedAuditOperationWithUserDetail).Name.CamelCaseToUnderscroreCase()}";

        public static bool CreateView()
        {
            return true;
        }
    }
}

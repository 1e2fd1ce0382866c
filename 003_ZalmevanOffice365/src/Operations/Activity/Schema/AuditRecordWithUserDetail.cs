/*
 * Holds one audit record flattened together with the attributes of the user it concerns: event
 * fields such as workload, operation and result sit beside directory details such as name,
 * address, licence and role flags. Equality and hashing look only at seven event fields. Two
 * instances with the same tenant, id, user, time, workload, operation and result status therefore
 * compare equal even when their user attributes differ. AuditRecordWithUserDetailMap supplies a
 * view name built from the class name, and a CreateView entry point.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph.Models;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Every property is virtual, as NHibernate requires of classes it builds proxies for.
    /// </summary>
    public class AuditRecordWithUserDetail
    {
        public virtual int TenantId { get; set; }     // Tenant Id
        public virtual Guid Id { get; set; }          // Id
        public virtual Guid UserGuid { get; set; }          // User Guid
        public virtual int RecordType { get; set; }   // RecordType
        public virtual int WorkloadId { get; set; }   // Workload Id
        public virtual int CategoryId { get; set; }   // Category Id
        public virtual int OperationId { get; set; }  // Operation Id
        public virtual DateTime CreationTime { get; set; } // Creation date time.
        public virtual DateTime LocalTime { get; set; } // Local date time.
        public virtual string Operation { get; set; } // Operation
        public virtual Guid OrganizationId { get; set; } // Organization Guid
        public virtual int UserType { get; set; }     // UserType
        public virtual string UserKey { get; set; }   // UserKey
        public virtual string Workload { get; set; }  // Workload
        public virtual string ResultStatus { get; set; } // ResultStatus
        public virtual int ResultStatusId { get; set; } // ResultStatus Id
        public virtual string ObjectId { get; set; } // ObjectId
        public virtual string UserId { get; set; }    // UserId
        public virtual string ClientIp { get; set; }  // ClientIp
        public virtual string Details { get; set; }  // Details
        public virtual int Version { get; set; }

        public virtual string OperationInfo { get; set; }

        // user attributes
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
        /// <summary>
        /// The flag sets are BitArrayDynamic values; licenseMask takes LicenseHoldingType as its
        /// type argument, and the three role flag sets share DirectoryRoleTemplatesInfo.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual string photo96 { get; set; }

        /// <summary>
        /// Compares against another AuditRecordWithUserDetail; an object of another type
        /// returns false. A null argument makes the
        /// null-conditional TenantId compare to an int and come out false, which short-circuits
        /// before the later member accesses.
        /// </summary>
        public override bool Equals(object obj)
        {
            AuditRecordWithUserDetail objAsPersonObj = obj as AuditRecordWithUserDetail;

            // UserId is compared as a string by value, so two null UserIds match; UserType,
            // UserKey and the user attributes play no part.
            if (objAsPersonObj?.TenantId == TenantId && objAsPersonObj.ResultStatusId == ResultStatusId && objAsPersonObj.UserId == UserId && objAsPersonObj.CreationTime == CreationTime && objAsPersonObj.WorkloadId == WorkloadId && objAsPersonObj.OperationId == OperationId && objAsPersonObj.Id == Id) return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same seven fields that Equals checks, with a bar between them, and hashes
            // the text; a null UserId becomes an empty segment. For example, TenantId 3,
            // ResultStatusId 0 and UserId "u" give text that starts "3|0|u|". Equal objects yield
            // equal text, so the hash agrees with Equals.
            return string.Join("|", new List<dynamic>() { TenantId, ResultStatusId, UserId, CreationTime, WorkloadId, OperationId, Id }).GetHashCode();
        }
    }

    public class AuditRecordWithUserDetailMap
    {
        /// <summary>
        /// Built the same way as the table name in AuditRecordProcessStatusMap: the "O365Audit_"
        /// prefix followed by the class name passed through CamelCaseToUnderscroreCase.
        /// </summary>
        public static string viewName = "O365Audit_" + typeof(AuditRecordWithUserDetail).Name.CamelCaseToUnderscroreCase();

        /// <summary>
        /// Returns true on every call and does nothing else, so callers always see success.
        /// </summary>
        public static bool CreateView()
        {
            return true;
        }
    }
}

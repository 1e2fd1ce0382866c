/*
 * Holds one security-system-extension audit record: raw event fields from XML, plus values that
 * Transform derives for the subject SID, logon ID, service type and start type. Transform must run
 * after the raw fields are set, because the derived fields and ServiceTypeValue stay null until
 * then. Equality and hashing use the same five identifying fields as the other audit records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using System.Xml.Serialization;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class SecuritySystemExtension : ActiveDirectoryAuditRecord
    {
        public virtual string AuthenticationPackageName { get; set; }
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string LogonProcessName { get; set; }
        public virtual string NotificationPackageName { get; set; }
        public virtual string SecurityPackageName { get; set; }
        public virtual string ServiceName { get; set; }
        public virtual string ServiceFileName { get; set; }
        public virtual string ServiceType { get; set; }
        /// <summary>
        /// Unlike the text fields, these are parsed as numbers during XML binding, so Transform
        /// does not convert them.
        /// </summary>
        public virtual int? ServiceStartType { get; set; }
        public virtual string ServiceAccount { get; set; }
        public virtual long? ClientProcessStartKey { get; set; }
        public virtual int? ClientProcessId { get; set; }
        public virtual int? ParentProcessId { get; set; }

        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual int? ServiceTypeValue { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual string T_ServiceType { get; set; }
        [XmlIgnore]
        public virtual string T_ServiceStartType { get; set; }

        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            // The same raw ServiceType string is read twice, once as a number and once mapped to
            // descriptive text.
            ServiceTypeValue = ActiveDirectoryAuditValueTransformer.HexToInt(ServiceType);
            T_ServiceType = ActiveDirectoryAuditValueTransformer.ServiceType(ServiceType);
            // StartType takes the already numeric ServiceStartType rather than a hex string.
            T_ServiceStartType = ActiveDirectoryAuditValueTransformer.StartType(ServiceStartType);
        }
        /// <summary>
        /// This is the same five-field identity that GetHashCode joins, so equal records also hash
        /// alike.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            SecuritySystemExtension target = (SecuritySystemExtension)obj;
            if (target.TenantId == TenantId && target.MachineId == MachineId && target.Computer == Computer && target.EventID == EventID && target.EventRecordID == EventRecordID)
            {
                return true;
            }
            else return false;
        }
        public override int GetHashCode()
        {
            return String.Join("|", new List<object> { TenantId, MachineId, Computer , EventID, EventRecordID }).GetHashCode();
        }

    }
}

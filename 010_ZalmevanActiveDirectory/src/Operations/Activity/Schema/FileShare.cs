/*
 * Holds a file-share audit event with its raw string fields as read from XML. Transform converts
 * selected fields into typed T_ values: the subject SID and access list go through their own
 * transformers, the logon ID becomes a long, and the access mask, error code, old and new max
 * users and old and new share flags are parsed from hex into int. The base record is transformed
 * first. Equality and hashing use the five-part key TenantId, MachineId, Computer, EventID and
 * EventRecordID.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class FileShare : ActiveDirectoryAuditRecord
    {
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string ObjectType { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual string IpPort { get; set; }
        public virtual string ShareName { get; set; }
        public virtual string ShareLocalPath { get; set; }
        public virtual string AccessMask { get; set; }
        public virtual string AccessList { get; set; }
        public virtual string OldRemark { get; set; }
        public virtual string NewRemark { get; set; }
        public virtual string OldMaxUsers { get; set; }
        public virtual string NewMaxUsers { get; set; }
        public virtual string OldShareFlags { get; set; }
        public virtual string NewShareFlags { get; set; }
        public virtual string OldSD { get; set; }
        public virtual string NewSD { get; set; }
        public virtual string SpnName { get; set; }
        public virtual string ErrorCode { get; set; }
        public virtual string ServerNames { get; set; }
        public virtual string ConfiguredNames { get; set; }
        public virtual string IpAddresses { get; set; }

        #region Transformations

        /// <summary>
        /// T_ fields are ignored by the XML serializer and are set only by Transform.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual int? T_AccessMask { get; set; }
        [XmlIgnore]
        public virtual string T_AccessList { get; set; }
        [XmlIgnore]
        public virtual int? T_ErrorCode { get; set; }
        [XmlIgnore]
        public virtual string ErrorCodeValue { get; set; }
        [XmlIgnore]
        public virtual int? T_OldMaxUsers { get; set; }
        [XmlIgnore]
        public virtual int? T_NewMaxUsers { get; set; }
        [XmlIgnore]
        public virtual int? T_OldShareFlags { get; set; }
        [XmlIgnore]
        public virtual int? T_NewShareFlags { get; set; }
        #endregion

        public override void Transform()
        {
            // The base record is transformed before this type's own fields.
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            // AccessMask and ErrorCode are parsed as hex into int.
            T_AccessMask = ActiveDirectoryAuditValueTransformer.HexToInt(AccessMask);
            // The access list is passed as a whole to its own transformer rather than parsed as a
            // number.
            T_AccessList = ActiveDirectoryAuditValueTransformer.AccessListTransformer(AccessList);
            T_ErrorCode = ActiveDirectoryAuditValueTransformer.HexToInt(ErrorCode);
            // Old and new max users and share flags are each parsed from hex, so the before and
            // after values of a change can be compared as numbers.
            T_OldMaxUsers = ActiveDirectoryAuditValueTransformer.HexToInt(OldMaxUsers);
            T_NewMaxUsers = ActiveDirectoryAuditValueTransformer.HexToInt(NewMaxUsers);
            T_OldShareFlags = ActiveDirectoryAuditValueTransformer.HexToInt(OldShareFlags);
            T_NewShareFlags = ActiveDirectoryAuditValueTransformer.HexToInt(NewShareFlags);
        }

        public override bool Equals(object obj)
        {
            // An object of another type or null is never equal to this record.
            if (obj is not FileShare other)
                return false;
            // Only the five key values decide equality; the share fields are ignored.
            if (other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID)
                return true;
            else return false;
        }

        public override int GetHashCode()
        {
            List<object> keys = new()
            {
                TenantId,
                MachineId,
                Computer,
                EventID,
                EventRecordID
            };
            // Hashes the "|"-joined five keys, so records equal by Equals share a hash.
            return string.Join("|", keys).GetHashCode();

        }
    }
}

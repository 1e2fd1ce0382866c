/*
 * Holds a DPAPI audit event with its raw string fields as read from XML. Transform derives the
 * typed T_ fields from those raw strings through ActiveDirectoryAuditValueTransformer. It runs the
 * base transformation first, and it must be called after the raw values are set and before the T_
 * fields are read or stored. Equality and hashing use the five-part key TenantId, MachineId,
 * Computer, EventID and EventRecordID.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DpapiActivity : ActiveDirectoryAuditRecord
    {
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string MasterKeyId { get; set; }
        public virtual string RecoveryServer { get; set; }
        public virtual string RecoveryKeyId { get; set; }
        public virtual string FailureReason { get; set; }
        public virtual string RecoveryReason { get; set; }
        public virtual string FailureId { get; set; }
        public virtual string DataDescription { get; set; }
        public virtual string ProtectedDataFlags { get; set; }
        public virtual string CryptoAlgorithms { get; set; }
        #region Transformations

        /// <summary>
        /// T_ fields are ignored by the XML serializer and are filled only by Transform.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual int? T_FailureReason { get; set; }
        [XmlIgnore]
        public virtual int? T_RecoveryReason { get; set; }
        [XmlIgnore]
        public virtual int? T_FailureId { get; set; }
        [XmlIgnore]
        public virtual int? T_ProtectedDataFlags { get; set; }

        #endregion

        public override void Transform()
        {
            // Calling the base first keeps the shared record fields transformed before this type's
            // own fields.
            base.Transform();

            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            // The logon ID is parsed as hex into a long, while the reason, ID and flag codes below
            // are parsed as hex into int.
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_FailureReason = ActiveDirectoryAuditValueTransformer.HexToInt(FailureReason);
            T_RecoveryReason = ActiveDirectoryAuditValueTransformer.HexToInt(RecoveryReason);
            T_FailureId = ActiveDirectoryAuditValueTransformer.HexToInt(FailureId);
            T_ProtectedDataFlags = ActiveDirectoryAuditValueTransformer.HexToInt(ProtectedDataFlags);
        }

        public override bool Equals(object obj)
        {
            // An object that is not a DpapiActivity, or null, is not equal.
            if (obj is not DpapiActivity other)
                return false;
            // Only the five key values are compared; the DPAPI fields play no part.
            if (other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID)
            {
                return true;
            }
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
            // Joins the same five keys as Equals with "|" and hashes the result, so equal records
            // give equal hashes.
            return string.Join("|", keys).GetHashCode();

        }
    }
}

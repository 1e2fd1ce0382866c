/*
 * Represents one audit record of this kind and normalizes it after it is read. Transform runs the
 * base record's step first. It then fills the XmlIgnore fields from the raw strings through
 * ActiveDirectoryAuditValueTransformer, and for a few event IDs it splits or copies the generic
 * param1 to param3 values into named fields. Equals and GetHashCode identify a record by the same
 * five values that SystemIntegrityMap uses as its key.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
    using NHibernate.Criterion.Lambda;
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class SystemIntegrity : ActiveDirectoryAuditRecord
    {
        public virtual string TargetUserSid { get; set; }

        public virtual string TargetUserName { get; set; }

        public virtual string TargetUserDomain { get; set; }

        public virtual string TargetLogonId { get; set; }

        public virtual string SubjectUserSid { get; set; }

        public virtual string SubjectUserName { get; set; }

        public virtual string SubjectDomainName { get; set; }

        public virtual string SubjectLogonId { get; set; }

        public virtual Int32? AuditsDiscarded { get; set; }

        public virtual String PeerName { get; set; }

        public virtual String ProtocolSequence { get; set; }

        public virtual Int32 SecurityError { get; set; }

        public virtual int? OrgEventId { get; set; }

        public virtual int? EventCount { get; set; }

        public virtual string ComputerName { get; set; }

        public virtual string Duration { get; set; }

        public virtual string param1 { get; set; }

        public virtual string param2 { get; set; }

        public virtual string param3 { get; set; }

        public virtual string Module { get; set; }

        public virtual string ProviderName { get; set; }

        public virtual string AlgorithmName { get; set; }

        public virtual string KeyName { get; set; }

        public virtual string KeyType { get; set; }

        public virtual string ReturnCode { get; set; }

        public virtual string Reason { get; set; }

        /// <summary>
        /// Because of XmlIgnore, reading XML never sets these derived fields; Transform fills them
        /// from the raw values.
        /// </summary>
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }

        [XmlIgnore]
        public virtual Int64? T_TargetLogonId { get; set; }

        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }

        [XmlIgnore]
        public virtual Int64? T_SubjectLogonId { get; set; }

        [XmlIgnore]
        public virtual string T_KeyType { get; set; }

        /// <summary>
        /// Read from the XML element named Operation rather than one named OperationCode.
        /// </summary>
        [XmlElement(ElementName = "Operation")]
        public virtual string OperationCode { get; set; }

        [XmlIgnore]
        public virtual string T_Operation { get; set; }

        [XmlIgnore]
        public virtual Int32? T_ReturnCode { get; set; }


        [XmlIgnore]
        public virtual string FilePath { get; set; }

        [XmlIgnore]
        public virtual string FileName { get; set; }

        public override void Transform()
        {
            base.Transform();
            this.T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.TargetUserSid);
            this.T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.SubjectUserSid);
            this.T_TargetLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(this.TargetLogonId);
            this.T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(this.SubjectLogonId);
            this.T_ReturnCode = ActiveDirectoryAuditValueTransformer.HexToInt(this.ReturnCode);
            this.T_KeyType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(this.KeyType);
            this.T_Operation = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(this.Operation);

            // For these three event IDs, param1 is treated as a path. For example, dir/a.sys gives
            // FileName a.sys and FilePath dir/a.sys, while a bare a.sys gives FilePath null. A
            // null param1 leaves both fields null.
            if (this.EventID == 5038 || this.EventID == 6281 || this.EventID == 6410)
            {
                this.FileName = System.IO.Path.GetFileName(param1);
                this.FilePath = param1 == FileName ? null : param1;
            }

            // The param values are copied only when a 4816 record still has all three named fields
            // at their defaults, so values already read from named elements are kept.
            if (this.EventID == 4816 && this.PeerName == null && this.ProtocolSequence == null && this.SecurityError == 0)
            {
                this.PeerName = param1;
                this.ProtocolSequence = param2;
                // Blank, whitespace or "-" becomes -1. Other text goes through Convert.ToInt32, so
                // "5" gives 5, while non-numeric text such as "0x5" throws.
                this.SecurityError = (string.IsNullOrWhiteSpace(param3) || param3 == "-") ? -1 : Convert.ToInt32(param3);
            }
        }

        /// <summary>
        /// Two records are equal when TenantId, MachineId, Computer, EventID and EventRecordID all
        /// match; all other fields are ignored. Null, or any object that is not a SystemIntegrity,
        /// is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not SystemIntegrity _right)
                return false;
            if (_right.TenantId == this.TenantId &&
                _right.MachineId == this.MachineId &&
                _right.Computer == this.Computer &&
                _right.EventID == this.EventID &&
                _right.EventRecordID == this.EventRecordID
                )
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // For example, values 1, 2, dc1, 4816 and 99 give the string 1|2|dc1|4816|99. Records
            // that are equal under Equals build the same string and therefore get the same hash.
            return string.Join("|", new List<object>() { this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID }).GetHashCode();
        }
    }
}

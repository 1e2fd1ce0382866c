/*
 * Holds one file system audit event, plus transformed copies of some fields, and defines entity
 * identity for NHibernate. Transform lets the base record transform its own fields, then fills
 * each T_ property from its raw counterpart through ActiveDirectoryAuditValueTransformer. It has
 * to run after the raw values are set and before saving, because FileSystemMap stores only the T_
 * form of several values. Equals and GetHashCode both work from the five key values that also key
 * the base table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// Members are virtual so NHibernate can build lazy-loading proxies that override them.
    /// </summary>
    public class FileSystem : ActiveDirectoryAuditRecord
    {
       
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string ObjectServer { get; set; }
        public virtual string ObjectType { get; set; }
        public virtual string ObjectName { get; set; }
        public virtual string ObjectValueName { get; set; }
        public virtual string HandleId { get; set; }
        /// <summary>
        /// Nullable, so a record without this value is stored as a null column rather than a
        /// default.
        /// </summary>
        public virtual Guid? TransactionId { get; set; }
        public virtual string AccessList { get; set; }
        public virtual string AccessReason { get; set; }
        public virtual string AccessMask { get; set; }
        public virtual string PrivilegeList { get; set; }
        public virtual int? RestrictedSidCount { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        public virtual string ResourceAttributes { get; set; }
        public virtual string FileName { get; set; }
        public virtual string LinkName { get; set; }
        public virtual int? NewState { get; set; }
        public virtual Guid? ResourceManager { get; set; }
        public virtual string OldSd { get; set; }
        public virtual string NewSd { get; set; }
        public virtual string OperationType { get; set; }
        public virtual string OldValueType { get; set; }
        public virtual string NewValueType { get; set; }
        public virtual string OldValue { get; set; }
        public virtual string NewValue { get; set; }
        public virtual string ObjectPath { get; set; }
        public virtual string ObjectVirtualPath { get; set; }
        

        /// <summary>
        /// Transformed Value Start
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        /// <summary>
        /// Like every T_ property, this is XmlIgnore, so XML serialization skips it and a
        /// deserialized record has these values null until Transform runs.
        /// </summary>
        [XmlIgnore]
        public virtual Nullable<Int64> T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual Nullable<Int64> T_HandleId { get; set; }
        [XmlIgnore]
        public virtual string T_AccessList { get; set; }
        [XmlIgnore]
        public virtual string T_AccessReason { get; set; }
        /// <summary>
        /// An int here, while the logon, handle and process ids are Int64, matching HexToInt versus
        /// HexToLong in Transform.
        /// </summary>
        [XmlIgnore]
        public virtual Nullable<int> T_AccessMask { get; set; }
        [XmlIgnore]
        public virtual Nullable<Int64> T_ProcessId { get; set; }
        [XmlIgnore]
        public virtual string T_OperationType { get; set; }
        [XmlIgnore]
        public virtual string T_OldValueType { get; set; }
        [XmlIgnore]
        public virtual string T_NewValueType { get; set; }


        /// <summary>
        /// Transformed Value End
        /// </summary>


        public override void Transform()
        {
            // The base transform runs first, then each T_ value is recomputed from its raw value,
            // so calling Transform again simply overwrites earlier results.
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            // SubjectLogonId, HandleId and ProcessId go through HexToLong; FileSystemMap persists
            // only these results, not the raw strings.
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_HandleId = ActiveDirectoryAuditValueTransformer.HexToLong(HandleId);
            T_AccessList = ActiveDirectoryAuditValueTransformer.AccessListTransformer(AccessList);
            T_AccessReason = ActiveDirectoryAuditValueTransformer.AccessReasonTransformer(AccessReason);
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId);
            // AccessMask is likewise stored only in this transformed form.
            T_AccessMask = ActiveDirectoryAuditValueTransformer.HexToInt(AccessMask);
            // The operation type and both value types share the same MessageTable_Transformer.
            T_OperationType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(OperationType);
            T_OldValueType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(OldValueType);
            T_NewValueType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(NewValueType);
        }

        /// <summary>
        /// Equality uses only the five key values that also form the table key, which is what
        /// NHibernate needs to match loaded rows against the session. A non-FileSystem argument
        /// or null is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not FileSystem obj1)
                return false;

            // All five values must match, so a record with the same EventRecordID from another
            // Computer or tenant is a different entity.
            if (obj1.TenantId == TenantId && obj1.MachineId == MachineId && obj1.Computer == Computer && obj1.EventID == EventID && obj1.EventRecordID == EventRecordID)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // The key values are listed in the same order Equals checks them, so equal records
            // produce equal strings; string.Join writes a null value as empty text.
            List<object> ids = new List<object> { TenantId, MachineId, Computer, EventID, EventRecordID };

            // For example, TenantId 7, MachineId 3, Computer DC1, EventID 42 and EventRecordID 120
            // join to "7|3|DC1|42|120", and that string's hash is returned. String hashes can
            // differ between processes on .NET Core, so this value must not be persisted.
            return string.Join("|", ids).GetHashCode();
        }
    }
}

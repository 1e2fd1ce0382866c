/*
 * Holds a credential-validation audit record. Transform parses the raw Status into T_Status and,
 * when that has a value, into a readable StatusValue. The mapping stores the record in its own
 * table, joined to the base record by the same five-column key that Equals and GetHashCode use.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class CredentialValidation : ActiveDirectoryAuditRecord
    {
        public override void Transform()
        {
            base.Transform();
            // The readable status depends on this value. A null result leaves the readable
            // status empty.
            T_Status = ActiveDirectoryAuditValueTransformer.HexToInt(Status, null);
            // The status text is rebuilt as "0x" plus eight uppercase hex digits, e.g. 255 gives
            // "0x000000FF". A negative value prints as its 32-bit pattern, so -1 gives
            // "0xFFFFFFFF".
            if (T_Status.HasValue)
                StatusValue = ActiveDirectoryAuditValueTransformer.StatusTransformer("0x" + Convert.ToString(T_Status.Value, 16).PadLeft(8, '0').ToUpper());
        }

        /// <summary>
        /// Equality uses the five key columns. An object of another type, or null,
        /// is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not CredentialValidation other)
                return false;
            return other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == this.EventID && other.EventRecordID == EventRecordID;
        }

        /// <summary>
        /// Joins the same five key values with "|" and hashes the result, so records that Equals
        /// matches hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, this.EventID, EventRecordID }).GetHashCode();
        }

        public virtual string PackageName { get; set; }

        public virtual string TargetUserName { get; set; }

        public virtual string Workstation { get; set; }

        public virtual string Status { get; set; }
        [XmlIgnore]
        public virtual int? T_Status { get; set; }
        [XmlIgnore]
        public virtual string StatusValue { get; set; }
    }

    /// <summary>
    /// Only T_Status and StatusValue are stored, not the raw Status. OnDelete Cascade removes this
    /// row together with its base row.
    /// </summary>
    public class CredentialValidationMap : JoinedSubclassMapping<Activity.Schema.CredentialValidation>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(CredentialValidation).Name);
        public CredentialValidationMap()
        {
            Table(tableName);
            Key(
                k =>
                {
                    k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                    k.NotNullable(true);
                    k.OnDelete(OnDeleteAction.Cascade);
                    k.Unique(true);
                    k.Update(true);
                });
            Property(p => p.PackageName);
            Property(p => p.TargetUserName);
            Property(p => p.Workstation);
            Property(p => p.T_Status);
            Property(p => p.StatusValue, mapping => mapping.Length(4001));
        }
    }
}

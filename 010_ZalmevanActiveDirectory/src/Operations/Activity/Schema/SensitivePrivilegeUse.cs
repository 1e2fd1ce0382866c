/*
 * Holds one sensitive-privilege-use audit event and persists it through NHibernate. Raw event
 * values arrive as strings in the plain properties. Transform then derives the XmlIgnore T_ values
 * from them, and the map stores both kinds in a joined-subclass table keyed like the parent
 * record. Equality and hashing use the same five fields as that key.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class SensitivePrivilegeUse : ActiveDirectoryAuditRecord
    {
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string ObjectServer { get; set; }
        public virtual string Service { get; set; }
        public virtual string PrivilegeList { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        public virtual string ObjectType { get; set; }
        public virtual string ObjectName { get; set; }
        public virtual string HandleId { get; set; }
        public virtual string AccessMask { get; set; }
        /// <summary>
        /// XmlIgnore keeps the serializer from reading or writing the T_ values; only Transform
        /// fills them.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_PrivilegeList { get; set; }
        [XmlIgnore]
        public virtual string T_AccessMask { get; set; }
        [XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        [XmlIgnore]
        public virtual long? T_HandleId { get; set; }
        /// <summary>
        /// Must run after the raw properties are set, since each T_ value here is computed from
        /// them; the base step runs first.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            this.T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.SubjectUserSid);
            this.T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(this.SubjectLogonId);
            this.T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(this.ProcessId);
            // A blank HandleId yields null instead of being passed to HexToLong, while
            // SubjectLogonId and ProcessId above are passed on without that check.
            this.T_HandleId = string.IsNullOrWhiteSpace(this.HandleId) ? null : ActiveDirectoryAuditValueTransformer.HexToLong(this.HandleId);
            // A lone dash is treated like an empty list and yields null.
            this.T_PrivilegeList = string.IsNullOrWhiteSpace(this.PrivilegeList) || this.PrivilegeList == "-" ? null : ActiveDirectoryAuditValueTransformer.PrivilegesTransformer(this.PrivilegeList);
            // Only a value longer than two characters whose trimmed form starts with two percent
            // signs goes through AccessListTransformer; for example "0x1" has no such prefix and
            // is stored unchanged.
            this.T_AccessMask = string.IsNullOrWhiteSpace(this.AccessMask) ? null :
                            (this.AccessMask.Length > 2 && this.AccessMask.Trim().Substring(0, 2) == "%%") ? ActiveDirectoryAuditValueTransformer.AccessListTransformer(this.AccessMask) : this.AccessMask;
        }
        public override bool Equals(object? obj)
        {
            // Identity is the same five fields as the table key. An obj of another type, or
            // null, is not equal.
            if (obj is not SensitivePrivilegeUse item)
                return false;
            if (item.TenantId == this.TenantId && item.MachineId == this.MachineId && item.Computer == this.Computer && item.EventID == this.EventID && item.EventRecordID == this.EventRecordID)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the five key values with a bar and hashes that string, so objects that Equals
            // treats as equal get the same hash.
            return string.Join("|", new List<object> { this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID }).GetHashCode();
        }

    }
    public class SensitivePrivilegeUseMap : JoinedSubclassMapping<SensitivePrivilegeUse>
    {
        /// <summary>
        /// The table name is the class name passed through CamelCaseToUnderscroreCase, with an
        /// ad_audit_ prefix.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(SensitivePrivilegeUse));
        public SensitivePrivilegeUseMap() : base()
        {
            Table(tableName);
            Key(k =>
            {
                // The key columns double as the link to the parent record's row; deleting that row
                // cascades here.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            // SubjectLogonId, ProcessId and HandleId are not mapped, so only their converted T_
            // forms are stored.
            Property(p => p.SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.ObjectServer);
            Property(p => p.Service);
            Property(p => p.PrivilegeList);
            Property(p => p.ProcessName);
            Property(p => p.ObjectType);
            Property(p => p.ObjectName);
            Property(p => p.AccessMask);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.T_PrivilegeList);
            Property(p => p.T_AccessMask);
            Property(p => p.T_ProcessId);
            Property(p => p.T_HandleId);
        }
    }
}

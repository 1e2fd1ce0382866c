/*
 * Holds the audit record for other account management events and its NHibernate mapping. After the
 * base step, Transform derives three values: a SID form of SubjectUserSid, and numeric forms of
 * SubjectLogonId and Status from their hex text. The map keys the table to the parent row by the
 * same five columns that Equals and GetHashCode compare. It stores the derived logon id and status
 * instead of their raw strings.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class OtherAccountManagement : ActiveDirectoryAuditRecord
    {
        public virtual string TargetUserName { get; set; }

        public virtual string TargetDomainName { get; set; }

        public virtual string SubjectUserSid { get; set; }

        public virtual string SubjectUserName { get; set; }

        public virtual string SubjectDomainName { get; set; }

        public virtual string SubjectLogonId { get; set; }

        public virtual string Workstation { get; set; }

        public virtual string Status { get; set; }

        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }

        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }

        [XmlIgnore]
        public virtual int? T_Status { get; set; }

        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            // SubjectLogonId and Status arrive as hex text. Only these converted forms reach the
            // database, because the map has no columns for the raw two.
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_Status = ActiveDirectoryAuditValueTransformer.HexToInt(Status);
        }

        public override bool Equals(object obj)
        {
            if (obj is not OtherAccountManagement other)
                return false;
            if ((other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the '|'-joined key values, matching the five fields that Equals compares.
            return String.Join("|", new List<object>() { TenantId, MachineId, Computer, EventID ,EventRecordID}).GetHashCode();
        }
    }

    public class OtherAccountManagementMap : JoinedSubclassMapping<OtherAccountManagement>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(OtherAccountManagement));
        public OtherAccountManagementMap()
        {
            Table(tableName);
            base.Key(k =>
            {
                // This is the same composite join key as the other audit subclasses. NotNullable,
                // Unique and cascade delete leave one row here per parent row, removed along with
                // it.
                k.Columns(c => c.Name("TenantId"), c => c.Name("MachineId"), c => c.Name("Computer"),c => c.Name("EventID"), c => c.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            base.Property(p => p.TargetUserName);

            base.Property(p => p.TargetDomainName);

            base.Property(p => p.SubjectUserSid);

            base.Property(p => p.SubjectUserName);

            base.Property(p => p.SubjectDomainName);

            base.Property(p => p.Workstation);

            // The three derived columns are written as whatever Transform last set. A record saved
            // without Transform therefore stores them as null.
            base.Property(p => p.T_SubjectUserSid);

            base.Property(p => p.T_SubjectLogonId);

            base.Property(p => p.T_Status);
        }
    }
}

/*
 * Defines the persisted shape of one audit policy change event and how its raw event fields become
 * stored, readable values. AuditPolicyChange extends the base audit record with raw string fields
 * read from the event and T_ fields that Transform fills from them through the shared value
 * transformer. AuditPolicyChangeMap stores the subclass in its own table, joined to the base table
 * on the five-part key. Some hex identifiers are kept only in their converted T_ form. Transform
 * must run before saving, or the T_ columns keep whatever they held before.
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
    public class AuditPolicyChange : ActiveDirectoryAuditRecord
    {
        public virtual string TargetUserSid { get; set; }
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string ObjectServer { get; set; }
        public virtual string ObjectType { get; set; }
        public virtual string ObjectName { get; set; }
        public virtual string HandleId { get; set; }
        public virtual string OldSd { get; set; }
        public virtual string NewSd { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        /// <summary>
        /// The XML serializer reads the element named CategoryId into this property, which
        /// Transform later converts into T_Category.
        /// </summary>
        [XmlElement("CategoryId")]
        public virtual string Category { get; set; }
        public virtual string SubcategoryId { get; set; }
        public virtual Guid? SubcategoryGuid { get; set; }
        public virtual string AuditPolicyChanges { get; set; }
        public virtual int? PuaCount { get; set; }
        public virtual string PuaPolicyId { get; set; }
        public virtual int? CrashOnAuditFailValue { get; set; }
        public virtual string SidList { get; set; }
        public virtual string AuditSourceName { get; set; }
        public virtual string EventSourceId { get; set; }
        public virtual int? ClientProcessId { get; set; }
        public virtual long? ClientProcessStartKey { get; set; }

        /// <summary>
        /// Every T_ property is excluded from XML serialization, so these derived values come only
        /// from Transform and never from the event XML.
        /// </summary>
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual long? T_HandleId { get; set; }
        [XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        [XmlIgnore]
        public virtual string T_Category { get; set; }
        [XmlIgnore]
        public virtual string T_SubcategoryId { get; set; }
        [XmlIgnore]
        public virtual string T_AuditPolicyChanges { get; set; }
        [XmlIgnore]
        public virtual long? T_PuaPolicyId { get; set; }
        [XmlIgnore]
        public virtual string T_SidList { get; set; }
        [XmlIgnore]
        public virtual long? T_EventSourceId { get; set; }
        [XmlIgnore]
        public virtual string T_OldSd { get; set; }
        [XmlIgnore]
        public virtual string T_NewSd { get; set; }

        /// <summary>
        /// The base transform runs first, then each raw field is mapped to its T_ counterpart. SID
        /// fields use the security identifier transformer, and the logon, handle, process, policy
        /// and event source IDs use HexToLong. Category and subcategory use the message table
        /// transformer, and the policy change list uses its own transformer.
        /// </summary>
        public override void Transform()
        {
            base.Transform();

            T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetUserSid);
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            T_HandleId = ActiveDirectoryAuditValueTransformer.HexToLong(HandleId);
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId);
            T_Category = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(Category);
            T_SubcategoryId = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(SubcategoryId);
            T_AuditPolicyChanges = ActiveDirectoryAuditValueTransformer.AuditPolicyChangesTransformer(AuditPolicyChanges);
            T_PuaPolicyId = ActiveDirectoryAuditValueTransformer.HexToLong(PuaPolicyId);
            T_SidList = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SidList);
            T_EventSourceId = ActiveDirectoryAuditValueTransformer.HexToLong(EventSourceId);
            // Descriptors that are blank or a single "-" skip SddlTransformer and store null. Any
            // other text, such as a full descriptor string, is converted.
            T_OldSd = !string.IsNullOrWhiteSpace(OldSd) && OldSd != "-" ? ActiveDirectoryAuditValueTransformer.SddlTransformer(OldSd) : null;
            T_NewSd = !string.IsNullOrWhiteSpace(NewSd) && NewSd != "-" ? ActiveDirectoryAuditValueTransformer.SddlTransformer(NewSd) : null;
        }
        /// <summary>
        /// Equality uses the same five fields as the composite key, so two instances with matching
        /// key values are equal even if their other columns differ. Any object that is not an
        /// AuditPolicyChange is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            AuditPolicyChange item = obj as AuditPolicyChange;
            if (item == null)
                return false;
            if (item.TenantId == this.TenantId &&
                item.MachineId == this.MachineId &&
                item.Computer == this.Computer &&
                item.EventID == this.EventID &&
                item.EventRecordID == this.EventRecordID
                )
                return true;

            return false;
        }
        public override int GetHashCode()
        {
            // The five key values are joined with "|" and the resulting string is hashed. Values
            // 7, 3, "DC1", 12 and 500 give "7|3|DC1|12|500". Equal keys therefore yield equal
            // hashes, matching Equals.
            return String.Join("|", new List<object>() {
                this.TenantId,
                this.MachineId,
                this.Computer,
                this.EventID,
                this.EventRecordID
            }).GetHashCode();
        }
    }

    /// <summary>
    /// The mapping is a joined subclass, so a saved record spans a base table row and a row in this
    /// table holding only the policy-change columns.
    /// </summary>
    public class AuditPolicyChangeMap : JoinedSubclassMapping<AuditPolicyChange>
    {
        public static string tableName = "ad_audit_" + typeof(AuditPolicyChange).Name.CamelCaseToUnderscroreCase();
        public AuditPolicyChangeMap()
        {
            Table(tableName);
            // The foreign key is made of the five base identity columns, named here through nameof
            // on the base properties, and links each row to its base record.
            Key(k =>
            {
                k.Columns(c1 => c1.Name(nameof(ActiveDirectoryAuditRecord.TenantId)),
                          c2 => c2.Name(nameof(ActiveDirectoryAuditRecord.MachineId)),
                          c3 => c3.Name(nameof(ActiveDirectoryAuditRecord.Computer)),
                          c4 => c4.Name(nameof(ActiveDirectoryAuditRecord.EventID)),
                          c5 => c5.Name(nameof(ActiveDirectoryAuditRecord.EventRecordID)));
                // The key is non-null and unique, so there is at most one policy-change row per
                // base row. Deleting the base row cascades to this row.
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            // SubjectLogonId has no column of its own; only its HexToLong result is stored.
            // HandleId, ProcessId, PuaPolicyId and EventSourceId are handled the same way below.
            Property(p => p.T_SubjectLogonId);
            Property(p => p.ObjectServer);
            Property(p => p.ObjectType);
            Property(p => p.ObjectName);
            Property(p => p.T_HandleId);
            // Only the old and new descriptors and the SID list, raw and transformed, get an
            // explicit length of 4001. Every other column uses the mapping's default length.
            Property(p => p.OldSd, mapping => mapping.Length(4001));
            Property(p => p.T_OldSd, mapping => mapping.Length(4001));
            Property(p => p.NewSd, mapping => mapping.Length(4001));
            Property(p => p.T_NewSd, mapping => mapping.Length(4001));
            Property(p => p.T_ProcessId);
            Property(p => p.ProcessName);
            Property(p => p.Category);
            Property(p => p.T_Category);
            Property(p => p.SubcategoryId);
            Property(p => p.T_SubcategoryId);
            Property(p => p.AuditPolicyChanges);
            Property(p => p.T_AuditPolicyChanges);
            Property(p => p.SubcategoryGuid);
            Property(p => p.PuaCount);
            Property(p => p.T_PuaPolicyId);
            Property(p => p.CrashOnAuditFailValue);
            Property(p => p.SidList, mapping => mapping.Length(4001));
            Property(p => p.T_SidList, mapping => mapping.Length(4001));
            Property(p => p.AuditSourceName);
            Property(p => p.T_EventSourceId);
            Property(p => p.ClientProcessId);
            Property(p => p.ClientProcessStartKey);
        }
    }
}

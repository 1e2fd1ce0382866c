/*
 * Holds an object-access audit event read from event XML, derives normalized "T_" values from the
 * raw strings in Transform, and maps the result to its own joined-subclass table. Raw fields
 * arrive through XML deserialization, while the XmlIgnore properties are filled only by Transform.
 * Transform must therefore run before saving, or those mapped columns stay null. Equality and
 * hashing use the same five identifying fields that form the table key, so two instances of one
 * event compare equal whatever their other fields hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class OtherObjectAccess : ActiveDirectoryAuditRecord
    {
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string ObjectType { get; set; }
        public virtual string ObjectName { get; set; }
        public virtual string AccessList { get; set; }
        public virtual string AccessMask { get; set; }
        public virtual string ProcessId { get; set; }
        /// <summary>
        /// The XML element named TaskName is read into TaskFullPath. The TaskName property further
        /// down is derived from it in Transform and is never read from XML.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "TaskName")]
        public virtual string TaskFullPath { get; set; }
        public virtual string TaskContent { get; set; }
        public virtual long? ClientProcessStartKey { get; set; }
        public virtual long? ClientProcessId { get; set; }
        public virtual long? ParentProcessId { get; set; }
        public virtual int? RpcCallClientLocality { get; set; }
        public virtual string FQDN { get; set; }
        public virtual string TaskContentNew { get; set; }
        public virtual string Type { get; set; }
        public virtual long? PacketsDiscarded { get; set; }
        public virtual string SubjectUserDomainName { get; set; }
        public virtual string ObjectCollectionName { get; set; }
        public virtual string ObjectIdentifyingProperties { get; set; }
        public virtual string ModifiedObjectProperties { get; set; }
        public virtual string ObjectProperties { get; set; }

        /// <summary>
        /// The "T_" properties, TaskName and TaskPath are skipped by XmlSerializer and are set only
        /// in Transform.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_AccessList { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? T_AccessMask { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_TaskContent { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_TaskContentNew { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string TaskName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string TaskPath { get; set; }

        /// <summary>
        /// Runs the base transform first, then converts the raw strings: the SID through the SID
        /// transformer, hex strings for logon id and process id to long, the access mask to int,
        /// and the access list through its own transformer. Task content is copied unchanged, so
        /// the raw TaskContent fields need no column of their own.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);

            T_AccessList = ActiveDirectoryAuditValueTransformer.AccessListTransformer(AccessList);
            T_AccessMask = ActiveDirectoryAuditValueTransformer.HexToInt(AccessMask);
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId);
            T_TaskContent = TaskContent;
            T_TaskContentNew = TaskContentNew;
            // Blank values and the "-" placeholder are skipped, which leaves TaskPath and TaskName
            // unchanged (null if never set). On Windows, for example, "\Microsoft\Foo" yields
            // TaskPath "Task Scheduler Library\Microsoft\Foo" and TaskName "Foo".
            if (!string.IsNullOrWhiteSpace(TaskFullPath) && TaskFullPath != "-")
            {
                TaskPath = $@"Task Scheduler Library{TaskFullPath}";
                TaskName = System.IO.Path.GetFileName(TaskFullPath);
            }
        }

        /// <summary>
        /// Uses "as", so an instance of a derived type can also compare equal when its five key
        /// fields match.
        /// </summary>
        public override bool Equals(object obj)
        {
            OtherObjectAccess child = obj as OtherObjectAccess;
            if (child == null)
                return false;

            // Equality depends only on tenant, machine, computer, event id and record id, matching
            // the five key columns in the mapping below.
            if (child.TenantId == this.TenantId && child.MachineId == this.MachineId && child.Computer == this.Computer && child.EventID == this.EventID && child.EventRecordID == this.EventRecordID)
                return true;

            return false;
        }

        /// <summary>
        /// Joins the same five values with "|" and hashes the joined string, so objects that are
        /// equal under Equals produce equal hashes. String.Join writes null members as empty text;
        /// for example, tenant "T", machine null, computer "C", event 4663 and record 10 give
        /// "T||C|4663|10".
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, this.MachineId, this.Computer, this.EventID, EventRecordID }).GetHashCode();
        }
    }

    /// <summary>
    /// Persists OtherObjectAccess in its own table, joined to the parent audit table on the five
    /// identifying columns.
    /// </summary>
    public class OtherObjectAccessMap : JoinedSubclassMapping<OtherObjectAccess>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(OtherObjectAccess).Name); //change camelcase name to takes underscore + table prefix

        public OtherObjectAccessMap()
        {
            Table(tableName);
            // The key columns double as the join to the parent row. Cascade delete removes this
            // row when the parent is deleted.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"),
                            c2 => c2.Name("MachineId"),
                            c3 => c3.Name("Computer"),
                            c4 => c4.Name("EventID"),
                            c5 => c5.Name("EventRecordID")
                            );
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Both the raw and the transformed SID are stored. For logon id, access mask and
            // process id, only the transformed value is mapped.
            Property(p => p.SubjectUserSid, m =>
            {
            });

            Property(p => p.T_SubjectUserSid, m =>
            {
            });

            Property(p => p.SubjectUserName, m =>
            {
            });

            Property(p => p.SubjectDomainName, m =>
            {
            });

            Property(p => p.T_SubjectLogonId, m =>
            {
            });

            Property(p => p.ObjectType, m =>
            {
            });

            Property(p => p.ObjectName, m =>
            {
            });

            Property(p => p.AccessList, m =>
            {
            });

            Property(p => p.T_AccessList, m =>
            {
            });

            Property(p => p.T_AccessMask, m =>
            {
            });

            Property(p => p.T_ProcessId, m =>
            {
            });

            Property(p => p.TaskName, m =>
            {
            });

            Property(p => p.ClientProcessStartKey, m =>
            {
            });

            Property(p => p.ClientProcessId, m =>
            {
            });

            Property(p => p.ParentProcessId, m =>
            {
            });

            Property(p => p.RpcCallClientLocality, m =>
            {
            });

            Property(p => p.FQDN, m =>
            {
            });

            Property(p => p.Type, m =>
            {
            });

            Property(p => p.PacketsDiscarded, m =>
            {
            });

            Property(p => p.SubjectUserDomainName, m =>
            {
            });

            Property(p => p.ObjectCollectionName, m =>
            {
            });

            Property(p => p.ObjectIdentifyingProperties, m =>
            {
            });

            Property(p => p.ModifiedObjectProperties, m =>
            {
            });

            Property(p => p.ObjectProperties, m =>
            {
            });

            // Task XML and paths can be long, so these four columns are given length 4001 rather
            // than the default size.
            Property(p => p.T_TaskContent, mapping =>
            {
                mapping.Length(4001);
            });

            Property(p => p.T_TaskContentNew, mapping =>
            {
                mapping.Length(4001);
            });

            Property(p => p.TaskFullPath, mapping =>
            {
                mapping.Length(4001);
            });

            Property(p => p.TaskPath, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }
}

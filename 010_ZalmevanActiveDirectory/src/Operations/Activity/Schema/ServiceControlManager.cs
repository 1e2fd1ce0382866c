/*
 * Holds a service control manager audit event as plain properties and persists them through a
 * joined-subclass table keyed like the parent audit record. Transform adds nothing beyond the base
 * step, so each stored column is a raw value. Equals and GetHashCode both rest on the five key
 * fields.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ServiceControlManager : ActiveDirectoryAuditRecord
    {
        public virtual string param1 { get; set; }
        public virtual string param2 { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays null rather than becoming zero.
        /// </summary>
        public virtual int? __binLength { get; set; }
        public virtual string BinaryData { get; set; }
        public virtual string param3 { get; set; }
        public virtual string param4 { get; set; }
        public virtual string param5 { get; set; }
        public virtual string ServiceName { get; set; }
        public virtual string ImagePath { get; set; }
        public virtual string ServiceType { get; set; }
        public virtual string StartType { get; set; }
        public virtual string AccountName { get; set; }
        /// <summary>
        /// The attribute sets the serialized element name, which differs from the property name by
        /// its spaces.
        /// </summary>
        [XmlElement(ElementName = "Failed Service Names")]
        public virtual string FailedServiceNames { get; set; }
        [XmlElement(ElementName = "Failed Service Name")]
        public virtual string FailedServiceName { get; set; }
        public virtual string Error { get; set; }
        /// <summary>
        /// No derived values exist for this type, so only the base transformation runs.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
        }
        public override bool Equals(object? obj)
        {
            // Identity is the key's five fields. Comparing with null or an object of another type
            // returns false.
            if (!(obj is ServiceControlManager item))
            {
                return false;
            }
            if (item.TenantId == this.TenantId && item.MachineId == this.MachineId && item.Computer == this.Computer && item.EventID == this.EventID && item.EventRecordID == this.EventRecordID)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the key values with a spaced bar; equal keys give equal strings and hence
            // equal hashes, matching Equals.
            return string.Join(" | ", new List<object> { this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID }).GetHashCode();
        }

    }
    public class ServiceControlManagerMap : JoinedSubclassMapping<ServiceControlManager>
    {
        /// <summary>
        /// Derived from the class name, so renaming the class renames the table.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(ServiceControlManager));
        public ServiceControlManagerMap() : base()
        {
            Table(tableName);
            Key(k =>
            {
                // The same five columns form the key and the join to the parent table; a parent
                // delete cascades here.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            // Columns take the property names, including param1 to param5 and __binLength, since
            // none is given an explicit name.
            Property(p => p.param1);
            Property(p => p.param2);
            Property(p => p.__binLength);
            Property(p => p.BinaryData);
            Property(p => p.param3);
            Property(p => p.param4);
            Property(p => p.param5);
            Property(p => p.ServiceName);
            Property(p => p.ImagePath);
            Property(p => p.ServiceType);
            Property(p => p.StartType);
            Property(p => p.AccountName);
            Property(p => p.FailedServiceNames);
Property(p => p.FailedServiceName);
Property(p => p.Error);
        }
    }
}

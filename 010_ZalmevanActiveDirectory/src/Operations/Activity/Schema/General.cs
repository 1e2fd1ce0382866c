/*
 * Stores an audit record whose event data arrives as an ordered array of XML Data nodes, and
 * flattens the first ten node values into ten string columns. When the Data elements are
 * deserialized, the dataArray setter runs and at once calls GeneralSetData, so the Attribute
 * properties are filled as a side effect of that assignment. Equality and hashing use the
 * five-part key TenantId, MachineId, Computer, EventID, EventRecordID. GeneralMap uses the same
 * five columns as the joined-subclass key to its own table and maps only the ten attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class General : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// The Attribute properties carry XmlIgnore, so the serializer never fills them; their
        /// values come only from GeneralSetData.
        /// </summary>
        [XmlIgnore]
        public virtual string? Attribute1 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute2 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute3 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute4 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute5 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute6 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute7 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute8 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute9 { get; set; }
        [XmlIgnore]
        public virtual string? Attribute10 { get; set; }
        private XmlDataNode[] data;
        
        [XmlElement("Data")]
        public virtual XmlDataNode[] dataArray { 
            get{
                return data;
            }
            // Each assignment re-derives all ten attributes; writing the data field directly would
            // leave them holding values from the earlier array.
            set{
                data = value;
                GeneralSetData();
            }
        }
        
        /// <summary>
        /// Copies node i's Value into Attribute(i+1) for i from 0 to 9. Positions past the array's
        /// end become null, and nodes after the tenth are ignored. Example: a 3-node array sets
        /// Attribute1 to Attribute3 and nulls Attribute4 to Attribute10. A null array leaves every
        /// attribute unchanged.
        /// </summary>
        public virtual void GeneralSetData(){
            if(dataArray != null){
                Attribute1 = dataArray.Length>0?dataArray[0].Value:null;
                Attribute2 = 1<dataArray.Length?dataArray[1].Value:null;
                Attribute3 = 2<dataArray.Length?dataArray[2].Value:null;
                Attribute4 = 3<dataArray.Length?dataArray[3].Value:null;
                Attribute5 = 4<dataArray.Length?dataArray[4].Value:null;
                Attribute6 = 5<dataArray.Length?dataArray[5].Value:null;
                Attribute7 = 6<dataArray.Length?dataArray[6].Value:null;
                Attribute8 = 7<dataArray.Length?dataArray[7].Value:null;
                Attribute9 = 8<dataArray.Length?dataArray[8].Value:null;
                Attribute10 = 9<dataArray.Length?dataArray[9].Value:null;
            }
            
        }

        public override bool Equals(object obj)
        {
            // The type pattern also rejects null, so comparing with null returns false.
            if (obj is not General other)
                return false;
            if (other.TenantId == TenantId
                && other.MachineId == MachineId && other.Computer == Computer 
                && other.EventID == EventID && other.EventRecordID == EventRecordID)
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the same five key values that Equals compares, using "|", and hashes the
            // resulting string, so records that compare equal produce the same hash.
            return String.Join("|", new List<dynamic>(){TenantId, MachineId, Computer, EventID, EventRecordID}).GetHashCode();
        }
    }
    public class GeneralMap : JoinedSubclassMapping<General>
    {
        /// <summary>
        /// The table name is built from the class name run through StringUtil's conversion and
        /// given the "ad_audit_" prefix.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(General).Name);
        public GeneralMap()
        {
            Table(tableName);       
            // The five key columns link each subclass row to its base-table row; they are unique
            // and not nullable, and the subclass row is deleted in cascade with its parent row.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.Update(true);
                k.Unique(true);
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
            });

            Property(p => p.Attribute1);
            Property(p => p.Attribute2);
            Property(p => p.Attribute3);
            Property(p => p.Attribute4);
            Property(p => p.Attribute5);
            Property(p => p.Attribute6);
            Property(p => p.Attribute7);
            Property(p => p.Attribute8);
            Property(p => p.Attribute9);
            Property(p => p.Attribute10);
           
        }
    }
}

/*
 * Holds a knowledge consistency checker audit event whose payload is an untyped list of Data
 * elements, unpacked by position into ten string attributes. Assigning dataArray, as XML
 * deserialization does, immediately refreshes the attributes, so the serializer never fills them
 * directly. Identity rests on the same five fields that the mapping uses as the table key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class KnowledgeConsistencyChecker : ActiveDirectoryAuditRecord
    {
        private XmlDataNode[] data;

        // Collected information
        [XmlIgnore]
        public virtual string Attribute1 { get; set; }
        [XmlIgnore]
        public virtual string Attribute2 { get; set; }
        [XmlIgnore]
        public virtual string Attribute3 { get; set; }
        [XmlIgnore]
        public virtual string Attribute4 { get; set; }
        [XmlIgnore]
        public virtual string Attribute5 { get; set; }
        [XmlIgnore]
        public virtual string Attribute6 { get; set; }
        [XmlIgnore]
        public virtual string Attribute7 { get; set; }
        [XmlIgnore]
        public virtual string Attribute8 { get; set; }
        [XmlIgnore]
        public virtual string Attribute9 { get; set; }
        [XmlIgnore]
        public virtual string Attribute10 { get; set; }

        [XmlElement("Data")]
        public virtual XmlDataNode[] dataArray
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                // Recomputing the attributes on every assignment means a later assignment
                // overwrites the values left by an earlier one.
                KnowledgeConsistencyCheckerSetData();
            }
        }

        public virtual void KnowledgeConsistencyCheckerSetData()
        {
            // A null array leaves the existing attributes untouched. Otherwise each attribute
            // takes the element at its index or null, so three elements fill Attribute1 to
            // Attribute3 and null out the rest, and elements past the tenth are ignored.
            if (dataArray != null)
            {
                Attribute1 = dataArray.Length > 0 ? dataArray[0].Value : null;
                Attribute2 = dataArray.Length > 1 ? dataArray[1].Value : null;
                Attribute3 = dataArray.Length > 2 ? dataArray[2].Value : null;
                Attribute4 = dataArray.Length > 3 ? dataArray[3].Value : null;
                Attribute5 = dataArray.Length > 4 ? dataArray[4].Value : null;
                Attribute6 = dataArray.Length > 5 ? dataArray[5].Value : null;
                Attribute7 = dataArray.Length > 6 ? dataArray[6].Value : null;
                Attribute8 = dataArray.Length > 7 ? dataArray[7].Value : null;
                Attribute9 = dataArray.Length > 8 ? dataArray[8].Value : null;
                Attribute10 = dataArray.Length > 9 ? dataArray[9].Value : null;
            }
        }

        public override bool Equals(object obj)
        {
            // An object of another type, or null, is not equal.
            if (obj is not KnowledgeConsistencyChecker that)
                return false;
            if (that.TenantId == TenantId && that.MachineId == MachineId && that.Computer == Computer && that.EventID == this.EventID && that.EventRecordID == EventRecordID)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the five identity fields with | into one string and hashes it, so objects that
            // are equal under Equals produce the same hash. A null field joins as an empty string.
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, this.EventID, EventRecordID }).GetHashCode();
        }
    }
}

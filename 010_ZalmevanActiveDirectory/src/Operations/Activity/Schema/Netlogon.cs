/*
 * Holds a Netlogon audit record read from event XML: the "Binary" element as a string, and the
 * "Data" elements as an array. Each time the array is assigned, the values of its first ten nodes
 * are copied into Attribute1 to Attribute10. Changing nodes inside an array that is already
 * assigned does not refresh the attributes. As in MpssvcRuleLevelPolicyChange, identity rests on
 * the five key fields.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Netlogon : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// This is the backing store for dataArray, which is read and written only through that
        /// property, so each assignment runs the attribute refresh.
        /// </summary>
        private XmlDataNode[] data;

        [System.Xml.Serialization.XmlElement("Binary")]
        public virtual string BinaryData { get; set; }
        /// <summary>
        /// The attributes are excluded from XML, so they are filled only from the Data array and
        /// never read as elements of their own.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute1 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute2 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute3 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute4 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute5 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute6 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute7 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute8 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute9 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Attribute10 { get; set; }

        [System.Xml.Serialization.XmlElement("Data")]
        public virtual XmlDataNode[] dataArray
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                NetlogonSetData();
            }
        }

        public virtual void NetlogonSetData()
        {
            // A null array leaves the attributes as they were. Otherwise a missing position gets
            // null: with three nodes, Attribute1 to Attribute3 take values and Attribute4 to
            // Attribute10 are cleared, and any nodes after the tenth are ignored.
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

        /// <summary>
        /// Identity uses only the five key fields; other types and null are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Netlogon activity)
                return false;
            if (activity.TenantId == this.TenantId && activity.MachineId == this.MachineId && activity.Computer == this.Computer && activity.EventID == this.EventID && activity.EventRecordID == this.EventRecordID)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joining the five fields with "|" gives one string whose hash matches for any two
            // records that Equals treats as the same. For example, values 1, 2, "DC", 5 and 9 give
            // "1|2|DC|5|9", and a null field becomes an empty segment.
            List<object> key = new List<object>() { TenantId, MachineId, Computer, EventID, EventRecordID };
            return string.Join("|", key).GetHashCode();
        }
    }
}

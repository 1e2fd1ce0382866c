/*
 * Holds a DNS server audit event read from event XML and stored through NHibernate. The XML
 * serializer fills BinaryData from the Binary element and hands the Data elements to dataArray.
 * The setter of dataArray at once copies the values named param1 to param4 and VirtualizationID
 * into their own properties, which the XML serializer skips but the mapping stores. Equality and
 * hashing rest on the five values TenantId, MachineId, Computer, EventID and EventRecordID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DNSServerService : ActiveDirectoryAuditRecord
    {
        [XmlElement("Binary")]
        public virtual string BinaryData { get; set; }

        [XmlIgnore]
        public virtual string param1 { get; set; }

        [XmlIgnore]
        public virtual string param2 { get; set; }

        [XmlIgnore]
        public virtual string param3 { get; set; }

        [XmlIgnore]
        public virtual string param4 { get; set; }

        [XmlIgnore]
        public virtual string VirtualizationID { get; set; }

        /// <summary>
        /// Backing field for dataArray, so that the setter can run extra work after each
        /// assignment.
        /// </summary>
        XmlDataNode[] data;
        [XmlElement("Data")]
        public virtual XmlDataNode[] dataArray 
        {
            get => data;
            set {
                data = value;
                // Runs on every assignment, so the named properties always follow the array that
                // was set last.
                DNSServerServiceSetData();
            }
        }

        public virtual void DNSServerServiceSetData()
        {
            // With a null array the named properties keep whatever values they already had.
            if (dataArray != null)
            {
                foreach (XmlDataNode d in dataArray)
                {
                    // Names are matched exactly and case-sensitively; any other name is skipped,
                    // and when a name appears twice the later node wins.
                    if (d.Name == "param1")
                    {
                        param1 = d.Value;
                    }
                    else if (d.Name == "param2")
                    {
                        param2 = d.Value;
                    }
                    else if (d.Name == "param3")
                    {
                        param3 = d.Value;
                    }
                    else if (d.Name == "param4")
                    {
                        param4 = d.Value;
                    }
                    else if (d.Name == "VirtualizationID")
                    {
                        VirtualizationID = d.Value;
                    }
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is not DNSServerService other)
                return false;
            // Two records are equal when all five key values match, whatever their other fields
            // hold.
            if (other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID)
                return true;
            else return false;
        }

        public override int GetHashCode()
        {
            List<object> keys = new()
            {
                TenantId,
                MachineId,
                Computer,
                EventID,
                EventRecordID
            };
            // The keys are joined with "|", for example "t1|m1|DC01|770|42", and that string is
            // hashed; null keys become empty text, so records that are equal by Equals get the
            // same hash.
            return string.Join("|", keys).GetHashCode();

        }
    }
}

/*
 * Holds a PowerShell audit event whose typed fields come from a list of name/value Data nodes
 * rather than from named XML elements. Every typed property is XmlIgnore. XmlSerializer fills
 * dataArray, and that setter immediately dispatches each node by name into the matching property,
 * so the typed fields are ready once deserialization finishes. Equality and hashing use the five
 * identifying fields shared with the table key.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Powershell : ActiveDirectoryAuditRecord
    {
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? MessageNumber { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? MessageTotal { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string ScriptBlockText { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual System.Guid ScriptBlockId { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Path { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Param1 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Param2 { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual System.Guid InstanceId { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? MaxRunspaces { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? MinRunspaces { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string FileName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string ContentInfo { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string UserData { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string Payload { get; set; }

        /// <summary>
        /// Backing store for dataArray, kept in a field so that the setter can run parsing after
        /// the array is assigned.
        /// </summary>
        private XmlDataNode[] data;

        [System.Xml.Serialization.XmlElement("Data")]
        public virtual XmlDataNode[] dataArray
        {
            get
            {
                return this.data;
            }
            // A null assignment only clears the array and skips parsing, so typed properties set
            // by an earlier array keep their values.
            set
            {
                this.data = value;
                if (dataArray != null)
                {
                    PowershellSetData();
                }
            }
        }

        /// <summary>
        /// Matches each node's Name exactly and case-sensitively, so "param1" and "param2" must be
        /// lowercase while the other names are PascalCase. Names not listed are ignored, and when a
        /// name appears twice, the later node overwrites the earlier one.
        /// </summary>
        public virtual void PowershellSetData()
        {
            // Reads the property rather than the field. Calling this method directly while
            // dataArray is null throws a NullReferenceException.
            foreach (var data in this.dataArray)
            {
                switch (data.Name)
                {
                    case "MessageNumber":
                        MessageNumber = ActiveDirectoryAuditValueTransformer.StringToInt(data.Value);
                        break;
                    case "MessageTotal":
                        MessageTotal = ActiveDirectoryAuditValueTransformer.StringToInt(data.Value);
                        break;
                    case "ScriptBlockText":
                        ScriptBlockText = data.Value;
                        break;
                    case "ScriptBlockId":
                        // The Guid constructor throws on text that is not a GUID, and that
                        // exception leaves the dataArray setter during deserialization. The same
                        // holds for InstanceId.
                        ScriptBlockId = new System.Guid(data.Value);
                        break;
                    case "Path":
                        Path = data.Value;
                        break;
                    case "param1":
                        Param1 = data.Value;
                        break;
                    case "param2":
                        Param2 = data.Value;
                        break;
                    case "InstanceId":
                        InstanceId = new System.Guid(data.Value);
                        break;
                    case "MaxRunspaces":
                        MaxRunspaces = ActiveDirectoryAuditValueTransformer.StringToInt(data.Value);
                        break;
                    case "MinRunspaces":
                        MinRunspaces = ActiveDirectoryAuditValueTransformer.StringToInt(data.Value);
                        break;
                    case "FileName":
                        FileName = data.Value;
                        break;
                    case "ContentInfo":
                        ContentInfo = data.Value;
                        break;
                    case "UserData":
                        UserData = data.Value;
                        break;
                    case "Payload":
                        Payload = data.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Matches on the five identifying fields only, the same fields used by the mapped key
        /// columns.
        /// </summary>
        public override bool Equals(object obj)
        {
            Powershell child = obj as Powershell;
            if (child == null)
                return false;

            if (child.TenantId == this.TenantId && child.MachineId == this.MachineId && child.Computer == this.Computer && child.EventID == this.EventID && child.EventRecordID == this.EventRecordID)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the five fields joined with "|", which keeps the hash consistent with Equals.
        /// Null fields become empty segments in the joined string.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new System.Collections.Generic.List<object> { TenantId, this.MachineId, this.Computer, this.EventID, EventRecordID }).GetHashCode();
        }
    }
}

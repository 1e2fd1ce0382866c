/*
 * Collects the Data elements of an event's EventData block as name and value nodes.
 */
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class EventData
    {
        [XmlElement(ElementName = "Data")]
        public virtual XmlDataNode[] Data { get; set; }
    }
}

/*
 * Reads an event ID element: the Qualifiers attribute and the element text, both as integers.
 */
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class EventID
    {
        [XmlAttribute]
        public virtual int Qualifiers { get; set; }

        [XmlText]
        public virtual int Value { get; set; }
    }
}

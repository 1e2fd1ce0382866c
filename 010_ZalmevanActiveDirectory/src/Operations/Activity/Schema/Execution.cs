/*
 * Reads the attributes of an event's Execution element: process, thread, processor and session
 * identifiers and time counters. ProcessorID is a byte, so the XML serializer cannot read a value
 * outside 0 to 255; every other attribute is an int.
 */
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Execution
    {
        [XmlAttribute]
        public virtual int ProcessID { get; set; }

        [XmlAttribute]
        public virtual int ThreadID { get; set; }

        [XmlAttribute]
        public virtual byte ProcessorID { get; set; }

        [XmlAttribute]
        public virtual int SessionID { get; set; }

        [XmlAttribute]
        public virtual int KernelTime { get; set; }

        [XmlAttribute]
        public virtual int UserTime { get; set; }

        [XmlAttribute]
        public virtual int ProcessorTime { get; set; }
    }
}

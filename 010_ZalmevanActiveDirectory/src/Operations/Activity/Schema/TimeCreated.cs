/*
 * Holds an event's creation time as SystemTime and RawTime, both read from XML attributes.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    using System;
    using System.Xml.Serialization;

    public class TimeCreated
    {
        [XmlAttribute]
        public virtual DateTime SystemTime { get; set; }

        [XmlAttribute]
        public virtual long RawTime { get; set; }
    }
}

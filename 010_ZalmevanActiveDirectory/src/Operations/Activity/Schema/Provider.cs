/*
 * Event provider details. XmlSerializer reads Name, Guid and EventSourceName from XML attributes
 * rather than child elements, and Guid must parse as a GUID.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using System.Xml.Serialization;
using Zalmevan.Common.Constants;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Provider
    {
        [XmlAttribute]
        public virtual string Name { get; set; }
        [XmlAttribute]
        public virtual Guid Guid { get; set; }
        [XmlAttribute]
        public virtual string EventSourceName { get; set; }
    }
}

/*
 * Holds a single value, UserID, which XmlSerializer reads from an XML attribute rather than an
 * element.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System.Xml.Serialization;
using Zalmevan.Common.Constants;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Security
    {
        [XmlAttribute]
        public virtual string UserID { get; set; }
    }
}

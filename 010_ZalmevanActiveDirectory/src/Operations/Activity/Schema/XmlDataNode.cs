/*
 * XML-serializable name/value pair: Name comes from an attribute, Value from the element text.
 */
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class XmlDataNode
    {
        [XmlAttribute]
        public virtual string Name { get; set; }

        [XmlText]
        public virtual string Value { get; set; }

    }
}

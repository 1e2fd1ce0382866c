/*
 * Holds an activity ID and a related activity ID, both serialized as XML attributes holding GUIDs.
 */
using System;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Correlation
    {
        [XmlAttribute]
        public virtual Guid ActivityID { get; set; }


        [XmlAttribute]
        public virtual Guid RelatedActivityID { get; set; }
    }
}

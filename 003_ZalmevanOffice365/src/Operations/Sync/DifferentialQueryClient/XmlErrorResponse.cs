using System;
using System.Xml.Serialization;

namespace Zalmevan.Office365.Operations.Sync.DifferentialQueryClient
{
    /// <summary>
    /// The error element that the directory service returns in an XML error body (data services
    /// metadata namespace); ParsedException reads it.
    /// </summary>
    [Serializable()]
    [XmlRoot("error", Namespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", IsNullable = false)]
    public class XmlErrorResponse
    {
        [XmlElement("code")]
        public string Code { get; set; }

        [XmlElement("message")]
        public ErrorMessage Message { get; set; }

        [XmlElement("innererror")]
        public ErrorInnererror InnerError { get; set; }

        [XmlElement("values")]
        public System.Xml.XmlElement Values { get; set; }
    }

    /// <summary>
    /// The message of an XML error body: its text and the language it is written in.
    /// </summary>
    [Serializable()]
    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata")]
    public class ErrorMessage
    {
        [XmlAttribute("lang", Namespace = "http://www.w3.org/XML/1998/namespace")]
        public string Lang { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}

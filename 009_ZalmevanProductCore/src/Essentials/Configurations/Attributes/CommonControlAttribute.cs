/*
 * Plain data classes for associations: an AssociationObj has a type, name and subType, and a map
 * from string keys to lists of AssociationGroupObj, each pairing an Attributes object with order,
 * position, title and separators.
 */
using Zalmevan.Common.Utils;
using System.Xml.Serialization;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public class AssociationGroupObj
    {
        public Attributes attributeObj { get; set; }
        public string order { get; set; }
        public int position { get; set; }
        public string title { get; set; }
        public List<string> separators { get; set; } = new();
    }

    public class AssociationObj
    {
        public string type { get; set; }
        public string name { get; set; }
        public string subType { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so callers can add keys without a null check.
        /// </summary>
        public Dictionary<string, List<AssociationGroupObj>> data { get; set; } = new();
    }
}

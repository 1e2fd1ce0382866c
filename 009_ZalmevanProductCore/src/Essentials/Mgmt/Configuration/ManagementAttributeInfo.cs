/*
 * Holds the settings of one management attribute as plain read-write properties. These cover its
 * identifiers, display and input details, source, data type, role flag and update setting, and the
 * names of the functions that get and validate its value. It stores values only and checks none of
 * them.
 */
using System;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Configuration
{
    public class ManagementAttributeInfo
    {
        public int attributeId { get; set; }
        public string attributeName { get; set; }
        public string displayName { get; set; }
        public string dataSource { get; set; }
        public Type dataType { get; set; }
        public string globalIdentifier { get; set; }
        public string managementFunction { get; set; }
        public bool canUpdate { get; set; }
        public string attributeDataType { get; set; }
        public string inputType { get; set; }
        public string defaultStaticOptionsPropertyName { get; set; }
        public int sourceId { get; set; }
        public string sourceModel { get; set; }
        public int managementFunctionId { get; set; }
        public int roleFlag { get; set; }
        public string changeType { get; set; }
        public string valueGetterFunction { get; set; }
        public string clientSideValidationFunction { get; set; }
        public string serverSideValidationFunction { get; set; }
        public string intensiveServerSideValidationFunction { get; set; }  
  
    }
}

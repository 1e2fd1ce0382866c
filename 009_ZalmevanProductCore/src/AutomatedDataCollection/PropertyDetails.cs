/*
 * Describes one property of a generated persistent model: its name, C# type name, source column,
 * optional alias, and the flags that PersistentModelSourceGenerator reads to choose column
 * mappings.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AutomatedDataCollection{
    public class PropertyDetails{
        public string propertyName;
        public string propertyType;
        public string matchingColumnName;
        public string aliasName;// to support duplicate fields in table

        public bool UseVarCharDBTypeForString;

        public bool StoreDateTimeWithMS;

        public List<string> globalIdentifier;

        public void useVarCharForString(){
            UseVarCharDBTypeForString = true;
        }

        public void StoreDateTimeWithMilliSecond(){
            StoreDateTimeWithMS = true;
        }

        public PropertyDetails(){ }//default constructor

        public PropertyDetails(string name, Type type){
            propertyName = name;
            // Type-based constructors get the type name from TableInfo.GetPropertyType.
            propertyType = TableInfo.GetPropertyType(null, type, false); 
        }

        public PropertyDetails(string name, Type type, List<string> globalIdentifier){
            propertyName = name;
            propertyType = TableInfo.GetPropertyType(null, type, false); 
            this.globalIdentifier = globalIdentifier;
        }

        public PropertyDetails(string propertyName, string propertyType){
            this.propertyName = propertyName;
            this.propertyType = propertyType;
        }

        /// <summary>
        /// The alias, when set, replaces the property name in generated code.
        /// </summary>
        public string GetPropertyName(){
            return (aliasName == null) ? propertyName : aliasName;
        }

        /// <summary>
        /// With an alias, the column is selected as "column as alias", with the alias converted by
        /// StringUtil.CamelCaseToUnderscroreCase; without one, matchingColumnName is returned
        /// unchanged.
        /// </summary>
        public string GetColumnName(){
            return (aliasName == null) ? matchingColumnName : matchingColumnName+" as "+ StringUtil.CamelCaseToUnderscroreCase(aliasName);
        }
    }
}

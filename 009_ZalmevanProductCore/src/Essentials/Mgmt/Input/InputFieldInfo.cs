using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Enums;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Essentials.Mgmt.Input.InputFieldInfo;
using System.Security.Cryptography.X509Certificates;
using System;
using Zalmevan.Common.Utils;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    public class InputFieldInfo
    {
        /// <summary>
        /// How an input field is given: Key is a field set by its id.
        /// </summary>
        public enum InputType
        {
            Key
        }

        public string id { get; set; }
        public string name { get; set; }
        public string globalId { get; set; }
        public object value { get; set; }
        public ValueType valueType { get; set; }

        public InputType inputType { get; set; }
        public List<string> usedIn { get; set; }
        public string paramData { get; set; }

        public InputFieldInfo()
        {
        }

        public InputFieldInfo(string id, object value)  
        {
            this.id = id;
            this.name = id;
            this.globalId = id;
            this.value = value;
            this.valueType = ValueType.Static;
            this.inputType = InputType.Key;
        }

        /// <summary>
        /// Result keys keep the full "|" form, but conversion uses only the last segment.
        /// </summary>
        public static Dictionary<string, object> GetInputFieldData(Dictionary<string, InputFieldInfo> inputData, Dictionary<string, InputFieldInfo> inputFieldReference)
        {
            var result = new Dictionary<string, object>();
            if (inputFieldReference != null)
            {
                foreach (var key in inputFieldReference)
                {
                    String keyName = key.Key;
                    if (keyName.Contains("|"))
                    {
                        string[] sourceKey = (keyName.Split('|'));
                        keyName = sourceKey[sourceKey.Length - 1];
                    }
                    var value = GetValue(inputData, ref keyName, key.Value?.value);
                    result.Add(key.Key, value);
                }
            }
            return result;
        }

        public static object GetValue(Dictionary<string, InputFieldInfo> inputData, ref string key, object value)
        {
            // "&attr" means the value names another input field; that field's value is converted
            // under attr. A missing field throws KeyNotFoundException.
            if (key.StartsWith("&"))
            {
                key = key.Split('&')[1];
                return ManagementObjectManager.ConvertPropertyToType(key, inputData[value.ToString()].value);
            }
            else
            {
                return ManagementObjectManager.ConvertPropertyToType(key, value);
            }

        }
    }

    public class ManagementGlobalReference
    {
        public string normalGlobalReference;
        // negative values represent Tenant/Domain
        public string nodeId;
        // usually this will help to identify scope of the property with keyword nto present rather than being array
        public string middlePart;
        // PropertyName that should be used in UI
        public string propertyName;

        public static ManagementGlobalReference Get(String globalReference)
        {
            return new ManagementGlobalReference(globalReference);
        }

        public ManagementGlobalReference(String globalReference)
        {

            // Expects "node|global" or "node|middle|global"; with no "|" the whole string serves
            // as both nodeId and global reference.
            var globalRefinfo = globalReference.Split('|');
            nodeId = globalRefinfo.First().Replace(".", "").Replace(":", "");
            normalGlobalReference = globalRefinfo.Last();

            if (globalRefinfo.Count() == 3)
            {
                middlePart = globalRefinfo[1];
            }
            else
            {
                middlePart = "";
            }
            var attributeInfo = ManagementObjectManager.GetInfo(normalGlobalReference);
            if (attributeInfo != null)
            {
                // Example: name "Size", node "-1", no middle part gives "Size-1", which is then
                // cleaned to "Size1".
                propertyName = attributeInfo.managementAttributeName + nodeId + middlePart;
            }
            else if (globalRefinfo.Length >= 2)
            {
                propertyName = normalGlobalReference + nodeId + middlePart;
            }
            else
            {
                propertyName = globalReference.Replace(":", "");
            }
            propertyName = provideProperVarName(propertyName);
        }

        /// <summary>
        /// Keeps only ASCII letters, "_" and digits; the first character is never a digit. Every
        /// char, even a dropped one, clears the first-letter flag, so "-1" becomes "1".
        /// </summary>
        public string provideProperVarName(string propName)
        {
            System.Text.StringBuilder properName = new System.Text.StringBuilder();

            bool isFirstLetter = true;
            foreach (char ch in propName)
            {
                if (ch >= 'a' && ch <= 'z') properName.Append(ch);
                else if (ch >= 'A' && ch <= 'Z') properName.Append(ch);
                else if (ch == '_') properName.Append(ch);
                else if (!isFirstLetter && ch >= '0' && ch <= '9') properName.Append(ch);
                isFirstLetter = false;
            }

            return properName.ToString();
        }
    }
}

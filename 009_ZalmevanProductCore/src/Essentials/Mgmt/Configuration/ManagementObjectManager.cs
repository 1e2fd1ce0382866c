/*
 * Keeps static, process-wide tables of management attribute definitions. It uses them to resolve
 * global identifiers to property names, display names, source classes and CLR types, and to
 * convert raw values to those types. LoadManagementObjectCache adds one definition at a time. It
 * first edits the definition in place (resolved property name, default data and input type,
 * lower-cased trimmed global id), then indexes it by id, by global id, and per class by global id
 * and by property name. Most lookups log their own failures and return null or zero.
 * ConvertPropertyToType rethrows instead.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Configuration
{
    public class ManagementObjectManager
    {
        /// <summary>
        /// Maps a lower-cased global id to the class that declared it and is written together with
        /// ItemsByGlobalId. GetSourceType looks keys up exactly as given.
        /// </summary>
        public static Dictionary<string, Type> GlobalIdToType = new Dictionary<string, Type>();
        public static Dictionary<string, HashSet<string>> MethodToGlobalId = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Extra id-to-type entries from AddGeneralDefinition, keyed lower-case.
        /// ConvertPropertyToType checks these before attribute definitions.
        /// </summary>
        public static Dictionary<string, Type> GeneralIdentifiers = new Dictionary<string, Type>();
        public static Dictionary<string, List<BoardItem>> RecommendedActionsBymgmtClass = new Dictionary<string, List<BoardItem>>();

        /// <summary>
        /// Key => Full name of the Management Class
        /// Value => [Key => global Identifier, Value => AttributeInfo of management objects]
        /// </summary>
        public static Dictionary<string, Dictionary<string, Attributes>> Items = new Dictionary<string, Dictionary<string, Attributes>>();

        /// <summary>
        /// Key => AttributeInfo.attributeId
        /// </summary>
        public static Dictionary<int, Attributes> ItemsById = new Dictionary<int, Attributes>();

        /// <summary>
        /// Key => AttributeInfo.managementGlobalIdentifier
        /// </summary>
        public static Dictionary<string, Attributes> ItemsByGlobalId = new Dictionary<string, Attributes>();

        /// <summary>
        /// Key => ClassName which extends AttributeInfo
        /// Value => <key>column-name</key> <value>Attribute configuration</value>
        /// </summary>
        public static Dictionary<string, Dictionary<string, Attributes>> ItemsByAttributeName = new Dictionary<string, Dictionary<string, Attributes>>();
        public static List<ManagementFunctionInfo> VirtualManagementFunctionCache = new List<ManagementFunctionInfo>();
        public static void Load(string path, string nameSpace)
        {
            try
            {

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Items and ItemsByAttributeName must already hold an inner dictionary for the class full
        /// name. Without one, indexing throws, the catch logs it, and ItemsById and the global-id
        /// tables are not updated.
        /// </summary>
        public static void LoadManagementObjectCache(Attributes attributes, Type managementType)
        {
            try
            {
                // The full class name keys the per-class tables. It is null when no type is given,
                // and then the per-class step is skipped.
                var parts = managementType?.FullName;
                // Matches a property by the management attribute name, falling back to the
                // attribute name, ignoring case. For example, "username" finds UserName.
                var prop = managementType?.GetProperties().FirstOrDefault(prop => prop.Name.Equals((attributes.managementAttributeName ?? attributes.attributeName), StringComparison.OrdinalIgnoreCase));
                // A definition is dropped only when it has no global id and also lacks a matching
                // property or an explicit data type. With a global id it is kept even without a
                // property.
                if ((prop == null || attributes.managementDataType == null) && attributes.managementGlobalIdentifier == null)
                {
                    return;
                }
                // Takes the property's declared casing when one was found, so ItemsByAttributeName
                // is keyed by the real property name.
                attributes.managementAttributeName = prop?.Name ?? attributes?.managementAttributeName ?? attributes.attributeName;

                // A definition is updatable exactly when the function name is not null; an empty
                // string still counts.
                attributes.managementCanUpdate = attributes.managementFunction != null;

                // An explicitly configured data type wins over the property's type.
                if (attributes.managementDataType == null)
                {
                    attributes.managementDataType = prop?.PropertyType;
                }
                if (attributes.managementInputType.IsNullOrEmpty())
                {
                    // The input type is derived only when none is configured, so a configured one
                    // is kept even if it disagrees with the data type.
                    attributes.managementInputType = GetInputType(attributes.managementDataType);
                }
                if (attributes.managementInputType == "boolean-button" && attributes.managementDefaultStaticOptionsPropertyName.IsNullOrEmpty())
                {
                    // Boolean buttons without configured options get this default option source.
                    attributes.managementDefaultStaticOptionsPropertyName = "BooleanTransformer_Type:Yes";
                }
                // Every global-id keyed table stores this lower-cased trimmed form.
                // GetInfo(string) lower-cases its argument to match, but it does not trim it.
                attributes.managementGlobalIdentifier = attributes.managementGlobalIdentifier?.ToLower().Trim();

                if (attributes.managementSourceModel != null)
                {
                    attributes.managementSourceModel = attributes.managementSourceModel.Trim();
                }
                if (!attributes.managementFunction.IsNullOrEmpty())
                {
                    attributes.managementFunction = attributes.managementFunction.Trim();
                }

                // Client transformers are registered under the attribute id for every
                // transformation type except dynamic columns.
                if (attributes.dataTransformationType != DataTransformationType.DynamicColumn && !attributes.managementClientTransformer.IsNullOrEmpty())
                {
                    ValueTransformer.ValueTransformer.RegisterComputedTransformerFunc(attributes.managementClientTransformer, attributes.attributeId, true);
                }

                // Per class, the first definition for a global id is kept unless the newcomer is a
                // global date source column, which overwrites it.
                if (parts != null && attributes.managementGlobalIdentifier != null && (Items[parts].NotContainsKey(attributes.managementGlobalIdentifier) || attributes.isGlobalDateSourceColumn))
                {
                    Items[parts][attributes.managementGlobalIdentifier] = attributes;

                    ItemsByAttributeName[parts][attributes.managementAttributeName] = attributes;
                }
                // By id, the latest loaded definition replaces any earlier one.
                ItemsById[attributes.attributeId] = attributes;
                // GlobalIdToType decides whether a global id is already taken, and both tables are
                // written together. A definition loaded with no type stores a null type, which
                // later blocks other types for that id unless they are date source columns.
                if (attributes.managementGlobalIdentifier != null && (GlobalIdToType.NotContainsKey(attributes.managementGlobalIdentifier) || attributes.isGlobalDateSourceColumn))
                {
                    ItemsByGlobalId[attributes.managementGlobalIdentifier] = attributes;
                    GlobalIdToType[attributes.managementGlobalIdentifier] = managementType;

                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        [Obsolete("Consider adding to ManagementAttributeInfo instead")]
        public static void AddGeneralDefinition(string globalIdentifier, Type type)
        {
            // Dictionary.Add throws on a duplicate lower-cased id, and a null id throws in
            // ToLower. Neither is caught here.
            GeneralIdentifiers.Add(globalIdentifier.ToLower(), type);
        }

        /// <summary>
        /// T plays no part; the result depends only on the global id.
        /// </summary>
        public static string GetPropertyName<T>(string globalIdentifier) => GetInfo(globalIdentifier)?.managementAttributeName;

        public static string GetDisplayName(string globalIdentifier) => GetInfo(globalIdentifier)?.attributeDisplayName;

        public static string GetPropertyNameForType(Type type, string globalIdentifier)
        {
            try
            {
                // An unknown id makes GetInfo return null, so this access throws and is logged
                // with the type name, giving null.
                return GetInfo(globalIdentifier).managementAttributeName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, type.FullName + " | " + globalIdentifier);
                return null;
            }
        }

        public static Attributes GetInfo(int id)
        {
            try
            {
                // A missing id throws KeyNotFoundException, which is logged and turned into null.
                return ItemsById[id];
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{id}");
                return null;
            }
        }
        public static Attributes GetInfo(string globalIdentifier)
        {
            try
            {
                // An unknown id is an expected case logged at info level. A null id fails in
                // ToLower and reaches the general handler.
                return ItemsByGlobalId[globalIdentifier.ToLower()];
            }
            catch (KeyNotFoundException)
            {
                Log.Info("No definition found for: " + globalIdentifier);
                return null;
            }
            catch (Exception e)
            {
                Log.Exception(e, globalIdentifier ?? "");
                return null;
            }
        }

        public static Attributes GetInfo<T>(string attributeName)
        {
            // The key is T's exact full name, so T must be the class the definition was loaded
            // under, not a base or derived class.
            string fullName = typeof(T).FullName;
            try
            {
                return ItemsByAttributeName[fullName][attributeName];
            }
            catch (Exception e)
            {
                Log.Exception(e, "type: " + fullName + " | " + attributeName);
                return null;
            }
        }
        public static Attributes GetManagementAttributeInfo(string nameSpace,string attributeName)
        {
            // The class name is resolved outside the try, so a failure in GetBaseTypeFromClassName
            // reaches the caller.
            string fullName = ExcelLoader.GetBaseTypeFromClassName(nameSpace).FullName;
            try
            {
                return ItemsByAttributeName[fullName][attributeName];
            }
            catch (Exception e)
            {
                Log.Exception(e, "Type : " + nameSpace + " | " + attributeName);
                return null;
            }
        }
        public static int GetManagementAttributeCount(string nameSpace)
        {
            // A class with no inner dictionary gives 0, but a failed type resolution is not
            // caught.
            string fullName = ExcelLoader.GetBaseTypeFromClassName(nameSpace).FullName;
            try
            {
                return ItemsByAttributeName[fullName].Count;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        public static string GetPropertyName(string typeFullName, string globalIdentifier)
        {
            try
            {
                // The global id is not lower-cased here, so callers must pass the stored form.
                return Items[typeFullName][globalIdentifier].managementAttributeName;
            }
            catch (Exception e)
            {
                Log.Exception(e, "type: " + typeFullName + " | " + globalIdentifier);
                return null;
            }
        }
        public static Type GetSourceType(string globalIdentifier)
        {
            try
            {
                return GlobalIdToType[globalIdentifier];
            }
            catch (Exception e)
            {
                Log.Exception(e, globalIdentifier ?? "");
                return null;
            }
        }
        /// <summary>
        /// Integral types except byte and sbyte, plus double and their nullable forms, give
        /// number-input. Dates give date-time and bool gives boolean-button. Everything else,
        /// including null, float and decimal, gives text-input.
        /// </summary>
        private static string GetInputType(Type type)
        {
            if (type == null)
            {
                return "text-input";
            }

            /* Number Input */
            if (type.Equals(typeof(int)) || type.Equals(typeof(long)) || type.Equals(typeof(ulong)) || type.Equals(typeof(short)) || type.Equals(typeof(uint)) || type.Equals(typeof(ushort)) || type.Equals(typeof(double))
                || type.Equals(typeof(int?)) || type.Equals(typeof(long?)) || type.Equals(typeof(ulong?)) || type.Equals(typeof(short?)) || type.Equals(typeof(uint?)) || type.Equals(typeof(ushort?)) || type.Equals(typeof(double?))
              )
            {
                return "number-input";
            }

            /* Text Input String */
            if (type.Equals(typeof(string)) || type.Equals(typeof(char)) || type.Equals(typeof(StringBuilder)))
            {
                return "text-input";
            }
            if (type.Equals(typeof(DateTime)) || type.Equals(typeof(DateTimeOffset)) || type.Equals(typeof(DateTime?)) || type.Equals(typeof(DateTimeOffset?)))
            {
                return "date-time";
            }
            if (type.Equals(typeof(bool)) || type.Equals(typeof(bool?)))
            {
                return "boolean-button";
            }

            return "text-input";
        }
        public static object MgmtConvertPropertyToType(string globalIdentifier, object value)
        {
            // The id is matched exactly as given. An unknown id returns the value unchanged.
            if (GeneralIdentifiers.ContainsKey(globalIdentifier) || ItemsByGlobalId.ContainsKey(globalIdentifier))
            {
                return ConvertPropertyToType(globalIdentifier, value);
            }
            return value;
        }
        public static bool IsGlobalIdentifier(string globalIdentifier)
        {
            // Uses the same exact-key check as MgmtConvertPropertyToType, without lower-casing.
            if (GeneralIdentifiers.ContainsKey(globalIdentifier) || ItemsByGlobalId.ContainsKey(globalIdentifier))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null if value is null.
        /// Returns converted value if Globalidentifier configured in management_attribute table
        /// Throws Exception when globalIdentifier is not configured
        /// </summary>
        /// <param name="globalIdentifier"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object ConvertPropertyToType(string globalIdentifier, object value)
        {
            try
            {
                // The id is replaced by its normal reference first, and this mapped form is used
                // for both table lookups.
                globalIdentifier = ManagementGlobalReference.Get(globalIdentifier).normalGlobalReference;
                if (value != null)
                {
                    Type type;
                    // A general definition takes precedence. An id in neither table makes GetInfo
                    // return null and the property access throw.
                    if (GeneralIdentifiers.ContainsKey(globalIdentifier))
                        type = GeneralIdentifiers[globalIdentifier];
                    else
                        type = GetInfo(globalIdentifier).managementDataType;
                    Type value1 = value.GetType();
                    return ConvertValueByType(type, value);
                }
                return null;
            }
            catch (Exception e)
            {
                // The failure is logged with the id and value, then passed on to the caller.
                Log.Exception(e, Log.GetParamInfo(globalIdentifier, value));
                throw e;//Catching here only for debugging purpose
            }
        }

        /// <summary>
        /// Target types passed directly to Convert.ChangeType, in addition to any type that
        /// implements IConvertible.
        /// </summary>
        public static HashSet<Type> ConvertTypes = new HashSet<Type>()
        {
            typeof(bool),
            typeof(char),
           typeof(sbyte),
           typeof(byte),
            typeof(short),
             typeof(ushort),
             typeof(int),
             typeof(uint),
             typeof(long),
             typeof(ulong),
             typeof(float),
             typeof(double),
             typeof(decimal),
             typeof(DateTime),
             typeof(object),
             typeof(string)
        };

        /// <summary>
        /// Converts value to given type. If type is Enum then first converts to numeric value and then into enum type
        /// For Type <b>String</b>, Value of value type is converted by formatting string for suitable reading.
        /// Incase of Complex class types, Converts value to json string and converted to required type.
        /// </summary>
        /// <param name="type">Type of the dotnet class </param>
        /// <param name="value">value in string format which will be converted to type specified</param>
        /// <returns>Converted to Required Type in object format that needs to manually cast to required type</returns>
        public static object ConvertValueByType(Type type, object value)
        {
            try
            {
                // The checks run in order: same type, enum, Guid, string, convertible types, then
                // JSON. The first match decides the result.
                if (value == null) return null;
                Type value1 = value.GetType();
                // A value already of the target type is returned as is, with no conversion.
                if (type == value1) return value;
                if (type.IsEnum)
                {
                    // For an int-backed enum, a long 2 or a string "2" is first converted to int
                    // 2, and ToObject then gives the member whose value is 2.
                    if (System.Enum.GetUnderlyingType(type) != value1) value = Convert.ChangeType(value, System.Enum.GetUnderlyingType(type));
                    return System.Enum.ToObject(type, value);
                }
                // A string not in Guid format throws here and is logged as null below.
                if (type == typeof(Guid) && value1 == typeof(string))
                    return new Guid((string)value);
                // Value types become their ToString text, so 3.5 becomes "3.5" in the current
                // culture. Other objects are serialized to JSON.
                if (type == typeof(string)) return value1.IsValueType ? value.ToString() : Zalmevan.Common.Extensions.GenericExtension.ToJsonString(value);
                // Convertible targets go through ChangeType. For example, the string "12" with
                // target int gives 12.
                if (ConvertTypes.Contains(type) || typeof(System.IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(value, type);
                // Any other type is built from JSON. A string is read as JSON directly; any other
                // value is serialized first and then read back as the target type.
                if (value1 == typeof(string))
                {
                  return ((string)value).DeserializeFromJsonUsingType(type);
                }
                else
                    return Zalmevan.Common.Extensions.GenericExtension.ToJsonString(value).DeserializeFromJsonUsingType(type);

            }
            catch (Exception e)
            {
                // Conversion failures give null here rather than an exception, so callers of
                // ConvertPropertyToType see null for values that cannot be converted.
                Log.Exception(e, $"Type:{type} and Value:{value}");
                return null;
            }
        }
    }
}

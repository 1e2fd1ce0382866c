/*
 * Copies identifying values from an audit object onto a snapshot object by reflection. It relies
 * on two static registries filled beforehand: a class per module holding public static callback
 * methods, and, per snapshot type name, a map from target property to a "source|callback" string.
 * AddParseType and AddPrimaryKeyInfo must run before PrimaryKeyMap; otherwise it logs and returns,
 * or maps nothing. PrimaryKeyMapByIdentifiers sets snapshot properties from a name/value
 * dictionary. GetPropertiesWithValues reads named properties into such a dictionary. Both go
 * through cached property descriptors.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit
{
    public class PrimaryKeyHandler
    {
        /// <summary>
        /// One callback class per module; calling AddParseType again for a module replaces the
        /// earlier type.
        /// </summary>
        private static Dictionary<ModulesEnum, Type> parseClassType = new Dictionary<ModulesEnum, Type>();
        /// <summary>
        /// Outer key is a snapshot type's FullName, inner key a target property name. The value is
        /// "sourceName|callBackMethodName", e.g. "OrderNo|" when there is no callback, because a
        /// null method name concatenates as an empty string.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> primaryIdentifierTransformInfo = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Registers the Module and the corresponding parse type.
        /// Parsetype is used for all the methods of the respective class are invoked.
        /// </summary>
        /// <param name="modulesEnum"></param>
        /// <param name="type"></param>
        public static void AddParseType(ModulesEnum modulesEnum, Type type)
        {
            parseClassType[modulesEnum] = type;
        }

        /// <summary>
        /// Add the Primary Key info to the dictionary.
        /// The Key of the Dictionary is the Snapshot full name.
        /// The value is the Source column|Method name.
        /// If the method name is present, then the Audit column value is passed to the Method.
        /// </summary>
        /// <param name="snapshotName"></param>
        /// <param name="attributeMapper"></param>
        public static void AddPrimaryKeyInfo(string snapshotName, CMAttributeMapper attributeMapper)
        {
            if (primaryIdentifierTransformInfo.NotContainsKey(snapshotName))
                primaryIdentifierTransformInfo[snapshotName] = new Dictionary<string, string>();

            // The stored string always holds a '|', so the split in PrimaryKeyMap yields two
            // parts. A second mapper for the same target property overwrites the first.
            primaryIdentifierTransformInfo[snapshotName][attributeMapper.targetName] = attributeMapper.sourceName + "|" + attributeMapper.callBackMethodName;
        }

        /// <summary>
        /// This function is the main method where the primary information is mapped
        /// from the Audit Row to Snapshot Row using the method - PrimaryKeyMap
        /// Finally the Snapshot row is filled with the Renamed Attributes
        /// </summary>
        /// <param name="auditRow"></param>
        /// <param name="snapshotRow"></param>
        public static void PrimaryKeyMap(object auditRow, object snapshotRow, ModulesEnum modulesEnum)
        {
            Type methodInvokeClassName = null;

            if (parseClassType.ContainsKey(modulesEnum))
            {
                methodInvokeClassName = parseClassType[modulesEnum];
            }
            else
            {
                Log.Error($"Parse class type was not found for the module : {modulesEnum}");
                // Returning here leaves snapshotRow untouched when the module was never registered
                // with AddParseType.
                return;
            }

            var destType = snapshotRow.GetType();
            var sourceType = auditRow.GetType();
            var destName = destType.FullName;

            var destNameType = new Dictionary<string, string>();

            // Lookup uses the runtime type's FullName, so it must match the snapshotName given to
            // AddPrimaryKeyInfo. An unregistered type keeps the empty dictionary and the loop does
            // nothing.
            if (primaryIdentifierTransformInfo.ContainsKey(destName))
                destNameType = primaryIdentifierTransformInfo[destName];

            foreach (var destPropMapper in destNameType)
            {
                var destPropertyColumn = destPropMapper.Key;

                var targetProperty = destType.GetProperty(destPropertyColumn);

                // The try sits inside the loop, so an exception on one property is logged and the
                // remaining properties are still mapped.
                try
                {
                    string[] multipleColumnMap = destPropMapper.Value.Split('|');

                    string sourceColumn = multipleColumnMap[0];
                    string callBackMethod = multipleColumnMap[1];

                    object value = null;

                    if (!callBackMethod.IsNullOrEmpty())
                    {
                        // Only public static methods are found. The callback receives the audit
                        // row's source column value and then the whole audit row.
                        MethodInfo? staticMethod = methodInvokeClassName.GetMethod(callBackMethod, BindingFlags.Static | BindingFlags.Public);

                        if (staticMethod != null)
                        {
                            value = staticMethod.Invoke(null, new object[] { sourceType.GetProperty(sourceColumn).GetValue(auditRow), auditRow });
                        }
                        else
                        {
                            // With no method found, value stays null, and this property is not
                            // set: the null reaches the type check below and ends in the catch.
                            Log.Info("Function " + callBackMethod + " is not present in the class " + methodInvokeClassName.Name);
                        }
                    }
                    else
                    {
                        value = sourceType?.GetProperty(sourceColumn)?.GetValue(auditRow);
                    }


                    // Compares only the type names. For a Nullable target the names always differ,
                    // so the value is converted to the underlying type, e.g. int 5 into a long?
                    // property becomes Convert.ChangeType(5, typeof(long)) = 5L.
                    if (value.GetType().Name != targetProperty.PropertyType.Name)
                        value = Convert.ChangeType(value, Nullable.GetUnderlyingType(targetProperty.PropertyType) ?? targetProperty.PropertyType);

                    targetProperty?.SetValue(snapshotRow, value);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }


        /// <summary>
        /// Sets snapshot properties from a name/value dictionary. Names are matched ignoring case.
        /// Unknown names are logged and skipped. A value whose runtime type is not exactly the
        /// property type goes through ManagementObjectManager.ConvertValueByType before being set.
        /// </summary>
        public static void PrimaryKeyMapByIdentifiers(Type type, object snapshotRow, Dictionary<string, object> identifiers)
        {
            var targetPropertyCollection = PropertyDescriptorCollectionCache.Get(type);

            foreach (var targetProperty in identifiers)
            {
                var propertyDescriptor = targetPropertyCollection.Find(targetProperty.Key, true);

                if (propertyDescriptor == null)
                {
                    Log.PuruleError("The Key " + targetProperty.Key + " is not found in the " + type.FullName);
                    continue;
                }

                object value = null;

                if (targetProperty.Value.GetType() != propertyDescriptor.PropertyType)
                    value = ManagementObjectManager.ConvertValueByType(propertyDescriptor.PropertyType, targetProperty.Value);
                else
                    value = targetProperty.Value;

                propertyDescriptor.SetValue(snapshotRow, value);
            }
        }


        /// <summary>
        /// Reads each listed attribute from obj into a dictionary keyed by attributeName. Unlike
        /// PrimaryKeyMapByIdentifiers, the name match is case-sensitive. Missing attributes are
        /// left out with a dev log, and a repeated attribute name keeps the last read value.
        /// </summary>
        public static Dictionary<string, object> GetPropertiesWithValues(Type type, object obj, List<Attributes> attributes)
        {
            var propertiesWithValues = new Dictionary<string, object>();

            var targetPropertyCollection = PropertyDescriptorCollectionCache.Get(type);

            foreach (var targetProperty in attributes)
            {
                var propertyDescriptor = targetPropertyCollection.Find(targetProperty.attributeName, false);

                if (propertyDescriptor == null)
                {
                    Log.PuruleDev("Attribute " + targetProperty.attributeName + " is not found in the " + type.FullName);
                    continue;
                }

                propertiesWithValues[targetProperty.attributeName] = propertyDescriptor.GetValue(obj);
            }

            return propertiesWithValues;
        }
    }
}

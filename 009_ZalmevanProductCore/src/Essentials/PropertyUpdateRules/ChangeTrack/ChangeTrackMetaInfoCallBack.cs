/*
 * Builds one row of a change-tracking meta table from a snapshot row and the source object it came
 * from, by reflection. CommonCallBackMetaTable creates the destination object and fills each
 * public property from the first matching rule. Properties named as change attributes or change
 * type use the attribute cache, and display properties go through GetDisplayProperty. Other
 * properties come from a registered static callback, or from a same-named property on the snapshot
 * row or the source. GetPersistentFromSnapShot reads a persistent name out of an
 * underscore-separated table name.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class ChangeTrackMetaInfoCallBack
    {
        /// <summary>
        /// Returns the new destinationType instance. A property that no rule covers, or whose value
        /// cannot be converted, is left at its default. For the changed-attribute and change-type
        /// properties, changedAttribute must be a key in the attribute map of SourceType.
        /// </summary>
        public static object CommonCallBackMetaTable(Type snapshotType, object snapshotRow, Type destinationType, object sourceObj, Type SourceType,string changedAttribute)
        {
            var targetObj = Activator.CreateInstance(destinationType);   
            Type snapShotSummaryType = SnapshotConfig.GetSnapshotType(snapshotType.FullName, SnapshotTable.ObjectSummary, true);
            var snapShotPropertyDescriptor = PropertyDescriptorCollectionCache.Get(snapshotType);
            var sourcePropertyDescriptor = PropertyDescriptorCollectionCache.Get(SourceType);

            // A failure on one property is logged and the loop moves on, so the row is still
            // returned with the remaining properties filled.
            foreach (PropertyInfo prop in destinationType.GetProperties())
            {
                try
                {
                    dynamic value = null;
                    var callBackAttribute = SnapshotMetaInfo.GetAttributeCallBack(snapshotType.FullName, prop.Name);
                    var snapshotPropertyDescriptor = snapShotPropertyDescriptor.Find(prop.Name, true);
                    var sourcePropertyDescriptor1 = sourcePropertyDescriptor?.Find(prop.Name, true);
                    // The name checks come before the callback and copy branches, so a callback
                    // registered under one of these names is never invoked.
                    if (prop.Name.Equals(SnapshotConfig.CHANGED_ATTRIBUTES, StringComparison.OrdinalIgnoreCase) || prop.Name.Equals(SnapshotConfig.CHANGE_TYPE, StringComparison.OrdinalIgnoreCase))
                    {
                        var attributeList = AttributesCache.GetAttributesesByNameMap(SourceType.FullName);
                        if (attributeList.ContainsKey(changedAttribute))
                        {
                            var changedAttributeRow = attributeList[changedAttribute];
                            if (prop.Name.Equals(SnapshotConfig.CHANGED_ATTRIBUTES, StringComparison.OrdinalIgnoreCase))
                            {
                                // The bit array's length comes from the roleFlags entry for the
                                // snapshot type, and only the attribute's roleFlag bit is set.
                                // With a length of 8 and roleFlag 3, the result is 00010000.
                                // Convert.ChangeType hands back a non-convertible value only when
                                // its type already matches, so this property must be typed
                                // BitArray.
                                var maxFlags = SnapshotConfig.roleFlags[snapshotType.FullName];
                                BitArray bitArray = new BitArray(maxFlags);
                                bitArray.Set(changedAttributeRow.roleFlag, true);
                                value = bitArray;
                            }
                            else if (prop.Name.Equals(SnapshotConfig.CHANGE_TYPE, StringComparison.OrdinalIgnoreCase))
                            {
                                var versionIdPropertyInfo = snapshotType.GetProperty(SnapshotConfig.VERSION_ID);
                                // The snapshot type must expose the VERSION_ID property with an
                                // integer-parsable value, otherwise this throws and the property
                                // is skipped.
                                int versionID = int.Parse(versionIdPropertyInfo.GetValue(snapshotRow).ToString());
                                value = changedAttributeRow.changeType;
                                // The change type is accepted either as an enum name or as a
                                // numeric string of a defined member.
                                if (value != null && (Enum.IsDefined(typeof(ChangeType), value) || (int.TryParse(((object)value).ToString(), out int changeTypeNumber) && Enum.IsDefined(typeof(ChangeType), Enum.ToObject(typeof(ChangeType), changeTypeNumber)))))
                                {
                                    // Version 1 always maps to 1. Any later version maps to the
                                    // enum's integer value, so an accepted "2" stays 2 when
                                    // versionID is 5.
                                    value = versionID != 1 ? (int)Enum.Parse(typeof(ChangeType), value.ToString()) : 1;
                                }
                                else if (value != string.Empty)
                                {
                                    // A null change type also reaches this branch and becomes 0.
                                    Log.PuruleInfo($"Change type not found for {value}"); 
                                    value = 0;
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (prop.Name.Equals(SnapshotConfig.CHANGED_ATTRIBUTES_COUNT, StringComparison.OrdinalIgnoreCase))
                    {
                        // Each generated row records exactly one changed attribute.
                        value = 1;
                    }
                    else if (prop.Name.Equals(SnapshotConfig.OBJECT_TYPE, StringComparison.OrdinalIgnoreCase))
                    {
                        value = SourceType.FullName;
                    }
                    else if (prop.Name.Equals(SnapshotConfig.DISPLAY_NAME, StringComparison.OrdinalIgnoreCase) || prop.Name.Equals(SnapshotConfig.DISPLAY_ID, StringComparison.OrdinalIgnoreCase))
                    {
                        value = GetDisplayProperty(sourceObj, SourceType.FullName, prop.Name);
                    }
                    else if (callBackAttribute != null)
                    {
                        var callBackImplementationClassName = callBackAttribute.CallBackClassName;
                        var callBackMethodName = callBackAttribute.CallBackMethodName;

                        object[] parms2 = new object[] {snapshotRow, sourceObj};
                        var baseType = ExcelLoader.GetBaseTypeFromClassName(callBackImplementationClassName);
                        var method = baseType.GetMethod(callBackMethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
                        // Invoke is given a null target, so the resolved callback must be static
                        // and accept (snapshotRow, sourceObj).
                        value = method.Invoke(null, parms2);
                    }
                    else if(snapshotPropertyDescriptor != null)
                    {
                        // A snapshot row property with the same name, ignoring case, takes
                        // priority over the source object's property.
                        value = snapshotPropertyDescriptor.GetValue(snapshotRow);
                    }
                    else if(sourcePropertyDescriptor1 != null)
                    {
                        value = sourcePropertyDescriptor1.GetValue(sourceObj);
                    }
                    else
                    {
                        continue;
                    }

                    // A null value for a value-type property makes Convert.ChangeType throw, which
                    // is caught below.
                    prop.SetValue(targetObj, Convert.ChangeType(value, prop.PropertyType));
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Unhandled exception thrown for the table Name: " + destinationType.FullName + " and property name : " + prop.Name);
                }
            }

            return targetObj;
        }

        /// <summary>
        /// Returns null when sourceObj is null, when persistent or displayPropertyName has no
        /// mapping, or when the mapped attribute is not a property of the object's runtime type.
        /// </summary>
        public static object GetDisplayProperty(object sourceObj, string persistent, string displayPropertyName)
        {
            if (sourceObj != null)
            {
                var type = sourceObj.GetType();
                if (SnapshotMetaInfo.displayPropertyMapping.ContainsKey(persistent) && SnapshotMetaInfo.displayPropertyMapping[persistent].ContainsKey(displayPropertyName))
                {
                    var attributename = SnapshotMetaInfo.displayPropertyMapping[persistent][displayPropertyName];
                    // The mapped attribute name is matched case-insensitively against the runtime
                    // type's public properties.
                    var propertyinfo = type.GetProperties().FirstOrDefault(item => item.Name.Equals(attributename, StringComparison.OrdinalIgnoreCase));
                    return propertyinfo?.GetValue(sourceObj);
                }
            }
            return null;
        }

        public static string GetPersistentFromSnapShot(string tableName)
        {
            // With a name like "Snap_Order_Summary", the second segment "Order" is returned. A
            // name with no underscore returns null.
            var spArr = tableName.Split('_');
            return spArr.Length > 1 ? spArr[1] : null;
        }
    }
}

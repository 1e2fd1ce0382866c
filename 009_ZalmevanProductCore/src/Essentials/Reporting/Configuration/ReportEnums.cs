/*
 * Keeps process-wide static enum tables built from an Excel workbook. enumsObjectByEnumName maps
 * an enum name to a table from value to EnumConfig, and enumsByEnumName maps it to a table from
 * name to value. Load first reads the "Meta" sheet into AttributesMetaInfo. It then feeds every
 * other sheet row by row to Prepare, which works out each row's value and files it under the enum
 * name held in the static tempSheetName. Add inserts entries at run time and can mark an enum as
 * dynamic. The lookup methods scan these tables one entry at a time, log any exception and return
 * null when nothing matches.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.ProductCore.Essentials.EnumSpecificConfig;
    using Zalmevan.ProductCore.Essentials.ExcelToTable;
    using NPOI.HSSF.UserModel;

    public class ReportEnums
    {
        /// <summary>
        /// Passes the current enum name from Load to Prepare, because Prepare is called as a row
        /// delegate that receives only the row.
        /// </summary>
        public static string tempSheetName { get; set; }
        public static Dictionary<string, Dictionary<dynamic, EnumConfig>> enumsObjectByEnumName;
        public static Dictionary<string, Dictionary<string, dynamic>> enumsByEnumName;
        public static List<string> dynamicEnumsList { get; set; }
        /// <summary>
        /// Keyed by sheet name. When a sheet name appears twice in Meta, the first row is kept.
        /// </summary>
        public static Dictionary<string, AttributesMeta> AttributesMetaInfo = new Dictionary<string, AttributesMeta>();

        static ReportEnums()
        {
            try
            {
                enumsObjectByEnumName = new Dictionary<string, Dictionary<dynamic, EnumConfig>>();
                enumsByEnumName = new Dictionary<string, Dictionary<string, dynamic>>();
                // "licenseServiceType" is also the one enum whose valueMaskId Prepare uses
                // directly as the value.
                dynamicEnumsList = new List<string> { "licenseServiceType" };
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void Load(string file)
        {
            try
            {
                ExcelUtil excelUtil = new ExcelUtil(file);
                HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                int sheetCount = workbook.NumberOfSheets;

                EnumSpecificConfiguration.InitializeO365Enums(file);

                // Meta has to be read before the loop so that each sheet can look up its row type
                // and full enum name.
                ExcelLoader.LoadExcelSheet1<AttributesMeta>(file, "Meta", delegate(AttributesMeta attributesMeta)
                {
                    if (AttributesMetaInfo.NotContainsKey(attributesMeta.SheetName))
                        AttributesMetaInfo.Add(attributesMeta.SheetName, attributesMeta);
                    return true;
                });

                for (int i = 0; i < sheetCount; i++)
                {
                    string sheetName = workbook.GetSheetAt(i).SheetName;
                    if (sheetName == "Meta" || sheetName == "MasterSheet")
                    {
                        continue;
                    }

                    tempSheetName = sheetName;
                    Type type = null;

                    if (AttributesMetaInfo.ContainsKey(tempSheetName))
                    {
                        type = AttributesMetaInfo[tempSheetName].PersistentType;
                        // The tables are keyed by Meta's FullName when it is set. Rows are still
                        // read from the real sheetName.
                        tempSheetName = AttributesMetaInfo[tempSheetName].FullName ?? sheetName;
                    }

                    // A type that does not derive from EnumConfig is logged, and the sheet is read
                    // as plain EnumConfig rows instead.
                    if (type != null && !type.IsSubclassOf(typeof(EnumConfig)))
                    {
                        Log.Error("Given Type[Name] is not derived from EnumConfig.");
                        type = null;
                    }

                    // Replaces any tables already held under this name, so loading again drops
                    // earlier entries for it, including ones put in by Add.
                    enumsObjectByEnumName[tempSheetName] = new Dictionary<dynamic, EnumConfig>();
                    enumsByEnumName[tempSheetName] = new Dictionary<string, dynamic>();

                    if (type == null)
                    {
                        ExcelLoader.LoadExcelSheet1<EnumConfig>(file, sheetName, Prepare, null, null, excelUtil);
                    }
                    else
                    {
                        // Rows are built as the Meta type and then cast so that Prepare can file
                        // them.
                        ExcelLoader.LoadExcelSheet1ForType(type, file, sheetName, x => Prepare((EnumConfig)x), null,
                            null, excelUtil);
                    }
                }
            }
            catch (Exception e)
            {
                // The first exception stops the load. Sheets filed before it stay in the tables.
                Log.Exception(e, "Error while initializing ReportEnums!!!");
            }
        }

        /// <summary>
        /// Turns valueMaskId into the value. licenseServiceType keeps the parsed int. For other
        /// enums, a non-negative n becomes the string of 1L &lt;&lt; n, and a negative n becomes
        /// the string of n + 1. For example, "3" gives "8", "-1" gives "0" and "-2" gives "-1".
        /// When valueMaskId is empty, the value read from the sheet is kept.
        /// </summary>
        private static bool Prepare(EnumConfig enumConfig)
        {
            long _value;
            bool status;
            try
            {
                if (enumConfig != null)
                {
                    if (!enumConfig.valueMaskId.IsNullOrEmpty())
                    {
                        if (tempSheetName == ("licenseServiceType"))
                        {
                            enumConfig.value = int.Parse(enumConfig.valueMaskId);
                        }
                        else
                        {
                            _value = (int.Parse(enumConfig.valueMaskId) >= 0)
                                ? 1L << int.Parse(enumConfig.valueMaskId)
                                : int.Parse(enumConfig.valueMaskId) + 1;

                            enumConfig.value = _value.ToString();
                        }
                    }

                    // A duplicate value or name makes Dictionary.Add throw, and the method logs it
                    // and returns false. For a duplicate name, the value entry on the line above
                    // has already been added. A null row returns true and files nothing.
                    enumsObjectByEnumName[tempSheetName].Add(enumConfig.value, enumConfig);
                    enumsByEnumName[tempSheetName].Add(enumConfig.name, enumConfig.value);
                }

                status = true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                status = false;
            }

            return status;
        }


        /// <summary>
        /// Creates the enum's tables on first use and, if isDynamicEnum is set, registers the name
        /// as dynamic. Value and name are checked separately: an existing key keeps its entry,
        /// while the other key can still be added.
        /// </summary>
        public static void Add(string enumName, EnumConfig enumConfig, bool isDynamicEnum = true)
        {
            try
            {
                if (!enumsObjectByEnumName.ContainsKey(enumName))
                {
                    enumsObjectByEnumName.Add(enumName, new Dictionary<dynamic, EnumConfig>());
                    enumsByEnumName.Add(enumName, new Dictionary<string, dynamic>());
                    if (isDynamicEnum) dynamicEnumsList.Add(enumName);
                }

                if (!enumsObjectByEnumName[enumName].ContainsKey(enumConfig.value))
                {
                    enumsObjectByEnumName[enumName].Add(enumConfig.value, enumConfig);
                }

                if (!enumsByEnumName[enumName].ContainsKey(enumConfig.name))
                {
                    enumsByEnumName[enumName].Add(enumConfig.name, enumConfig.value);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while Adding the enums from other controllers!!!");
            }
        }

        public static bool IsDynamicEnumType(string typeName)
        {
            try
            {
                if (dynamicEnumsList.Contains(typeName))
                    return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// A BitArray is turned into a number as Length minus the first item from
        /// GetEnabledPosition minus 1. For example, Length 8 with a first item of 2 gives 5. That
        /// number is compared with each stored value converted to int. If a stored value cannot
        /// convert to int, the exception is logged and null is returned. Other values are compared
        /// as strings, so 8 and "8" match.
        /// </summary>
        public static string GetName(string typeName, dynamic value)
        {
            try
            {
                if (enumsByEnumName.ContainsKey(typeName))
                {
                    if (value.GetType() == typeof(System.Collections.BitArray))
                    {
                        var filterValue = value.Length - ((System.Collections.BitArray)value).GetEnabledPosition()
                            .FirstOrDefault() - 1;
                        foreach (KeyValuePair<string, dynamic> pair in enumsByEnumName[typeName])
                        {
                            int pairValue = pair.Value;
                            if (pairValue == filterValue)
                                return pair.Key;
                        }
                    }
                    else
                    {
                        string val = Convert.ToString(value);
                        foreach (KeyValuePair<string, dynamic> pair in enumsByEnumName[typeName])
                        {
                            string pairVal = Convert.ToString(pair.Value);
                            if (pairVal.Equals(val))
                                return pair.Key;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Compares the string form of each stored value key, so a number and its text match the
        /// same entry.
        /// </summary>
        public static string GetDisplayName(string typeName, dynamic value)
        {
            try
            {
                if (enumsObjectByEnumName.ContainsKey(typeName))
                {
                    string val = Convert.ToString(value);
                    foreach (KeyValuePair<dynamic, EnumConfig> pair in enumsObjectByEnumName[typeName])
                    {
                        string pairVal = Convert.ToString(pair.Key);
                        if (pairVal.Equals(val))
                            return pair.Value.displayName;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive match on displayName; the first match in dictionary order wins. An
        /// entry with a null displayName throws, and then the method logs the exception and returns
        /// null.
        /// </summary>
        public static dynamic GetValueByDisplayName(string typeName, string enumDisplayName)
        {
            try
            {
                if (enumsObjectByEnumName.ContainsKey(typeName))
                {
                    foreach (var val in enumsObjectByEnumName[typeName].Values)
                    {
                        if (val.displayName.Equals(enumDisplayName, StringComparison.OrdinalIgnoreCase))
                            return val.value;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive search over names; returns null when the enum or the name is unknown.
        /// </summary>
        public static dynamic GetValue(string typeName, string key)
        {
            try
            {
                if (enumsByEnumName.ContainsKey(typeName))
                {
                    foreach (var val in enumsByEnumName[typeName])
                    {
                        if (val.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                            return val.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Checks only enumsObjectByEnumName, so an enum whose tables were created with no rows
        /// still counts as available.
        /// </summary>
        public static bool IsReportEnumAvailable(string sheetName)
        {
            if (enumsObjectByEnumName.ContainsKey(sheetName))
                return true;
            return false;
        }
    }

    /// <summary>
    /// One row of an enum sheet, or one entry passed to ReportEnums.Add. value is filled from the
    /// sheet or worked out by Prepare. The constructor sets mgmtShowOrder to 1, showOrder to 0, and
    /// value, color, valueMaskId and icon to null.
    /// </summary>
    public class EnumConfig //NOSONAR
    {
        public dynamic value { get; set; }
        public string name { get; set; }
        public string displayName { get; set; }
        public string color { get; set; }
        public int showOrder { get; set; }     //NOSONAR
        public string valueMaskId { get; set; }
        public string icon { get; set; }
        public int mgmtShowOrder { get; set; }
        public string abbreviation { get; set; }
        public string tooltip { get; set; }

        public EnumConfig()
        {
            value = null;
            color = null;
            showOrder = 0;  //NOSONAR
            valueMaskId = null;
            icon = null;
            mgmtShowOrder = 1;
        }
    }
}

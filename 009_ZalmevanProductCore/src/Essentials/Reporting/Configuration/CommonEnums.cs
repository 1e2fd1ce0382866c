/*
 * Builds in-memory lookup tables of enum definitions read from an Excel workbook, one pair per
 * sheet: enumsObjectByEnumName maps a stored value to its EnumConfig row, and enumsByEnumName maps
 * a name to that value. Load reads the Meta sheet first so that a sheet can be filed under a
 * longer name, then loads every other sheet through Prepare. Prepare finds its target tables
 * through the static tempSheetName, which Load sets just before each sheet. Add and Remove change
 * the same tables at run time, and checkEnumValue compares the loaded sheets with enum types in
 * loaded assemblies and logs any difference.
 */
using Zalmevan.ProductCore;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NPOI.HSSF.UserModel;
using Zalmevan.Configurations.Entities;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.EnumSpecificConfig;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class CommonEnums
    {
        public static string tempSheetName { get; set; }
        /// <summary>
        /// The outer key is the sheet's name or its Meta full name. The inner key is an EnumConfig
        /// value compared with object equality, so a string "8" and a number 8 are different keys.
        /// </summary>
        public static Dictionary<string, Dictionary<object, EnumConfig>> enumsObjectByEnumName;
        /// <summary>
        /// Uses the same outer keys as enumsObjectByEnumName; the inner dictionary maps each row
        /// name to its value.
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> enumsByEnumName;
        /// <summary>
        /// Filled from the Meta sheet; the first row for a sheet name is kept and later rows for
        /// that name are ignored.
        /// </summary>
        public static Dictionary<string, AttributesMeta> AttributesMetaInfo = new Dictionary<string, AttributesMeta>();
        static CommonEnums()
        {
            try
            {
                enumsObjectByEnumName = [];
                enumsByEnumName = [];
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
                ExcelUtil excelUtil = new(file);
                HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                // The sheet count comes from this workbook, while ExcelLoader opens the file by
                // path for each sheet read below.
                int count = workbook.NumberOfSheets;
                //Initializing the sheets configured for Common Enums (Query Operator ,LogicalOperator)
                EnumSpecificConfiguration.InitializeCommonEnums(file);
                // Meta has to be read before the loop, because the loop looks up each sheet's full
                // name in AttributesMetaInfo.
                ExcelLoader.LoadExcelSheet1<AttributesMeta>(file, "Meta", attributesMeta =>
                {
                    if (AttributesMetaInfo.NotContainsKey(attributesMeta.SheetName))
                        AttributesMetaInfo.Add(attributesMeta.SheetName, attributesMeta);
                    return true;
                });
                for (int i = 0; i < count; i++)
                {
                    string sheetName = workbook.GetSheetAt(i).SheetName;
                    // Meta and MasterSheet hold no enum rows, so they get no tables.
                    if (sheetName == "Meta" || sheetName == "MasterSheet")
                        continue;
                    // Prepare reads tempSheetName to find its tables, so it must be set before
                    // LoadExcelSheet1 runs for this sheet. Example: sheet "Ops" with a Meta
                    // FullName of "OpsFull" is stored under "OpsFull"; with no Meta row or a null
                    // FullName it stays "Ops".
                    tempSheetName = sheetName;
                    if (AttributesMetaInfo.ContainsKey(tempSheetName))
                        tempSheetName = AttributesMetaInfo[tempSheetName].FullName ?? sheetName;
                    // Fresh tables replace any from an earlier Load, so reloading a sheet drops
                    // its old rows and any rows added through Add.
                    enumsObjectByEnumName[tempSheetName] = [];
                    enumsByEnumName[tempSheetName] = [];
                    ExcelLoader.LoadExcelSheet1<EnumConfig>(file, sheetName, Prepare);
                }
                // Runs after all sheets have loaded; its findings are only logged and never stop
                // loading.
                checkEnumValue(enumsByEnumName);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while initializing ReportEnums!!!");
            }
        }

        /// <summary>
        /// Called once per row of the current sheet. Returns true when the row was handled and
        /// false when it threw, for example on a valueMaskId that int.Parse rejects.
        /// </summary>
        private static bool Prepare(EnumConfig enumConfig)
        {
            try
            {
                if (!enumConfig.valueMaskId.IsNullOrEmpty())
                {
                    // A non-negative mask id becomes a single bit: "3" gives 1L << 3 = 8. A
                    // negative id is shifted up by one: "-1" gives 0 and "-5" gives -4. The result
                    // replaces any value read from the sheet and is stored as a string.
                    long valueMask = int.Parse(enumConfig.valueMaskId) >= 0
                        ? 1L << int.Parse(enumConfig.valueMaskId)
                        : int.Parse(enumConfig.valueMaskId) + 1; // Handling custom enum values
                    enumConfig.value = valueMask.ToString();
                }
                // If two rows share a value or a name, the first row stays in that table. The two
                // tables are checked separately, so a row can land in one and not the other.
                if (enumsObjectByEnumName[tempSheetName].NotContainsKey((object)enumConfig.value))
                    enumsObjectByEnumName[tempSheetName].Add(enumConfig.value, enumConfig);
                if (enumsByEnumName[tempSheetName].NotContainsKey(enumConfig.name))
                    enumsByEnumName[tempSheetName].Add(enumConfig.name, enumConfig.value);
                return true;
            }
            catch (Exception ex1)
            {
                Log.Exception(ex1);
            }
            return false;
        }

        /// <summary>
        /// Removes the row by its value from one table and by its name from the other; a missing
        /// enum name or key is skipped without error.
        /// </summary>
        public static void Remove(string enumName, EnumConfig enumConfig)
        {
            try
            {
                if (enumsObjectByEnumName.ContainsKey(enumName))
                {
                    if (enumsObjectByEnumName[enumName].ContainsKey(enumConfig.value))
                    {
                        enumsObjectByEnumName[enumName].Remove(enumConfig.value);
                    }
                }
                if (enumsByEnumName.ContainsKey(enumName))
                {
                    if (enumsByEnumName[enumName].ContainsKey(enumConfig.name))
                    {
                        enumsByEnumName[enumName].Remove(enumConfig.name);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Failed to Remove enumConfig from cache {enumConfig.ToJsonString()}");
            }
        }

        /// <summary>
        /// Creates the tables for an enum name when they are absent. An existing value or name is
        /// left as it is, so Add never overwrites an entry.
        /// </summary>
        public static void Add(string enumName, EnumConfig enumConfig)
        {
            try
            {
                if (!enumsObjectByEnumName.ContainsKey(enumName))
                {
                    enumsObjectByEnumName[enumName] = new Dictionary<object, EnumConfig>();
                }
                if (!enumsObjectByEnumName[enumName].ContainsKey(enumConfig.value))
                {
                    enumsObjectByEnumName[enumName].Add(enumConfig.value, enumConfig);
                }

                if (!enumsByEnumName.ContainsKey(enumName))
                {
                    enumsByEnumName[enumName] = new Dictionary<string, object>();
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

        /// <summary>
        /// Checks each sheet against a code enum with the same name, ignoring case, found in any
        /// loaded assembly whose module name contains "Zalmevan". Problems are only logged.
        /// </summary>
        public static void checkEnumValue(Dictionary<string, Dictionary<string, object>> EnumsbyValue)
        {
            int i = 0;
            try
            {
                // Only assemblies already loaded into the current AppDomain are searched, so an
                // enum in an assembly not yet loaded is not checked.
                IEnumerable<Assembly> assembliiesWithZalmevanName = AppDomain.CurrentDomain.GetAssemblies().Where(x => x.ManifestModule.Name.Contains("Zalmevan"));
                {
                    foreach (KeyValuePair<string, Dictionary<string, object>> xlEnums in EnumsbyValue)
                    {
                        foreach (Assembly assemblies in assembliiesWithZalmevanName)
                        {
                            // The name match ignores case. The first matching enum type in the
                            // first assembly that has one is used, and the break below skips the
                            // remaining assemblies.
                            Type? type = assemblies.GetTypes().Where(x => x.Name.ToLower() == xlEnums.Key.ToLower() && x.IsEnum).FirstOrDefault();
                            if (type != null)
                            {
                                i++;
                                Dictionary<string, object> enumValuesByName = SerializationUtil.StaticTypeToDictinary(type);
                                // A count difference is logged on its own; the per-entry check
                                // runs only when the counts agree.
                                if (enumValuesByName.Count == xlEnums.Value.Count)
                                {
                                    // Keyed by the sheet's names with spaces trimmed. Two names
                                    // that trim to the same text make ToDictionary throw, which
                                    // ends the whole check through the catch below.
                                    Dictionary<string, KeyValuePair<string, object>> enumValuesByValue = xlEnums.Value.ToDictionary(x => x.Key.Trim());
                                    foreach (KeyValuePair<string, object> enumInfo in enumValuesByName)
                                    {
                                        // Each entry's value from StaticTypeToDictinary, as a
                                        // string, must be one of the sheet's trimmed names;
                                        // otherwise that entry is logged.
                                        if (!enumValuesByValue.ContainsKey(enumInfo.Value.ToString()))
                                        {
                                            Log.Error(enumInfo.Key + " is not match with this " + xlEnums.Key + " Xls sheet");
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Error(xlEnums.Key + " xls sheet and " + xlEnums.Key + " Enum value counts are MissMatched");
                                };
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("exception" + e);
            }
        }
    }
}

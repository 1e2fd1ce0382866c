/*
 * Loads typed records from the worksheets of XLS workbooks and can rewrite a fixed set of
 * workbooks in place. A static constructor runs first and chooses between two ways of finding the
 * stored files: a decrypted GUID mapping, or plain ".ads" files when a skip marker file is
 * present. FileExists and FileGetLastWriteTime resolve a logical path through that choice. The
 * sheet loaders share one flow: the sheet name resolves a class, each row is turned into an
 * instance by PrepareDataForType, and the instance goes to a callback or, failing that, to
 * DBService.Insert. The header is captured by whichever row reaches the converter first, through a
 * column list that callers keep across rows.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Zalmevan.ProductCore.Essentials.ExcelToTable
{
    /// <summary>
    /// Static-only loader; every member is static and all share ExcelUtil.coreBindings and
    /// ExcelUtil.isDevBuild, which the static constructor sets before any member runs.
    /// </summary>
    public class ExcelLoader
    {
        /// <summary>
        /// Runs once, before the first member of ExcelLoader is used, so the mode it sets holds for
        /// every later call in the process.
        /// </summary>
        static ExcelLoader()
        {
            // The marker file's presence alone picks the mode; its content is never read.
            if (!File.Exists(Plugin.Essentials.configDirectory + "\\skip_XLSDecryption.txt"))
            {
                // toRemove reads coreBindings, so it runs only after Initialize reports success;
                // otherwise coreBindings may still be null.
                if (Initialize())
                    toRemove();
            }
            else
            {
                Log.Warn("Loading Development Build...");
                // With this flag set, FileExists and FileGetLastWriteTime look for "name.ads" next
                // to the requested path instead of using the GUID mapping.
                ExcelUtil.isDevBuild = true;
            }
        }

        /// <summary>
        /// Returns true only when the bindings file exists, decrypts and deserializes to a non-null
        /// object; a missing file and any exception both log and return false, so the static
        /// constructor never throws from here.
        /// </summary>
        private static bool Initialize()
        {
            string bindingsFilePath = ProductFolder.configRoot + "\\CoreBindings.adi";
            try
            {
                if (File.Exists(bindingsFilePath))
                {
                    // The file holds encrypted JSON: the bytes are decrypted by EncryptionService
                    // and the resulting text is deserialized into CoreBindings.
                    ExcelUtil.coreBindings = Newtonsoft.Json.JsonConvert.DeserializeObject<CoreBindings>(EncryptionService.DecryptData(File.ReadAllBytes(bindingsFilePath)));
                    // Deserializing the JSON literal null gives null without an exception, so this
                    // check turns that case into the logged failure path below.
                    if (ExcelUtil.coreBindings == null)
                        throw new Exception($"coreBindings object not initialized");
                    Log.Info("Guid Bindings initialized successfully");
                    return true;
                }
                Log.Error($"IMPORTANT: GUID Mapping Config File is missing. This needs to be fixed; otherwise, XLS/Json file loading will be affected.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"IMPORTANT: Exception occured while loading GUID Mapping File. Need to FIX otherwise, XLS/Json file loading will be affected", true);
                return false;
            }
        }

        /// <summary>
        /// Deletes the config files listed for the current product version, then clears the list
        /// and saves the bindings again, so the deletion is done on one start and not repeated on
        /// later starts.
        /// </summary>
        private static void toRemove()
        {
            string bindingsFilePath = ProductFolder.configRoot + "\\CoreBindings.adi";
            try
            {
                // The log line below shows the whole dictionary, but only the entry for the
                // current version is acted on.
                if (ExcelUtil.coreBindings.DeletedFilesInCurrVersion.Count > 0)
                {
                    Log.Info("These config(xls & json) files removed in version-" + ExcelUtil.coreBindings.DeletedFilesInCurrVersion.ToJsonString());
                    // The key is the product version with its dots removed, for example "5.2.1"
                    // becomes "521". If no entry has that key, the indexer throws, the catch logs
                    // it, and the bindings file is left unchanged.
                    foreach (var item in ExcelUtil.coreBindings.DeletedFilesInCurrVersion[InstallationConfig.productVersion.Replace(".", "")])
                    {
                        // Each listed item is a path relative to ProductFolder.configRoot; entries
                        // whose file is already gone are skipped without error.
                        if (File.Exists(Path.Combine(ProductFolder.configRoot, item)))
                        {
                            File.Delete(Path.Combine(ProductFolder.configRoot, item));
                        }
                    }
                    // Reset to an empty dictionary, not null, so the Count check above keeps
                    // working the next time this runs.
                    ExcelUtil.coreBindings.DeletedFilesInCurrVersion = new Dictionary<string, List<string>>();
                    // Written back with the same steps as Initialize in reverse (serialize to
                    // JSON, take the UTF-8 bytes, encrypt), so Initialize can read the file on the
                    // next start.
                    File.WriteAllBytes(bindingsFilePath, EncryptionService.EncryptData(UTF8Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(ExcelUtil.coreBindings))));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }

        /// <summary>
        /// Reports whether a logical config path has a stored file. Outside dev mode it only
        /// consults the in-memory mapping, not the disk.
        /// </summary>
        public static bool FileExists(string fileLocation)
        {
            if (!ExcelUtil.isDevBuild)
            {
                // Worked example: "C:/p/config/sub/objects.xls" becomes
                // "C:\p\config\sub\objects.xls", the segment after the first "config\" is
                // "sub\objects.xls", and the key becomes "sub\objects.ads". The path must contain
                // "config\" (or "config/"), or the [1] index throws.
                string guid = Path.ChangeExtension(fileLocation.Replace('/', '\\').Split("config\\")[1], ".ads");
                return ExcelUtil.coreBindings.guidMapper.ContainsKey(guid);
            }
            else
            {
                return File.Exists(Path.ChangeExtension(fileLocation, ".ads"));
            }
        }
        
        /// <summary>
        /// Gives the write time of the stored file behind a logical path, using the same key
        /// derivation as FileExists.
        /// </summary>
        public static DateTime FileGetLastWriteTime(string fileLocation)
        {
            if (!ExcelUtil.isDevBuild)
            {
                string guid = Path.ChangeExtension(fileLocation.Replace('/', '\\').Split("config\\")[1], ".ads");
                // The stored file is named by the mapped GUID plus ".ads" in the requested file's
                // directory, for example "C:\p\config\sub\<guid>.ads". A key missing from
                // guidMapper makes the indexer throw, so callers should check FileExists first.
                return File.GetLastWriteTime(Path.GetDirectoryName(fileLocation) + "\\" + ExcelUtil.coreBindings.guidMapper[guid].ToString() + ".ads");
            }
            else
            {
                // File.GetLastWriteTime does not throw for a missing file; it returns a fixed
                // placeholder time instead.
                return File.GetLastWriteTime(Path.ChangeExtension(fileLocation, ".ads"));
            }
        }

        /// <summary>
        /// Typed entry point. It chooses how to call back: an instance-method delegate is wrapped
        /// in an object callback, while a static method, or no callback at all, goes through the
        /// MethodInfo path.
        /// </summary>
        public static void LoadExcelFile<T>(string fileLocation, string nameSpace, Func<T, bool> callBack = null, Func<string, Type, bool> sheetCallBack = null)
        {
            MethodInfo methodInfo = null;
            if (callBack != null)
            {
                methodInfo = callBack.GetMethodInfo();
            }
            // MethodInfo.Invoke(null, ...) can only call static methods, and
            // LoadExcelSheet1ForType calls callBackMethod only when it is static. So instance
            // targets (which include methods bound to an object) must be wrapped here, or their
            // records would fall through to database insertion.
            if (methodInfo != null && !methodInfo.IsStatic)
                LoadExcelFileCore(fileLocation, nameSpace, "", null, null, sheetCallBack, obj => callBack((T)obj));
            else
                LoadExcelFile(fileLocation, nameSpace, callBackMethod: methodInfo, sheetCallBack: sheetCallBack);
        }

        /// <summary>
        /// Reflection-based entry point: when methodName and type are both given, a per-sheet
        /// overload of that method is looked up in LoadExcelFileCore; otherwise callBackMethod is
        /// used as passed.
        /// </summary>
        public static void LoadExcelFile(string fileLocation, string nameSpace, string methodName = "", Type type = null, MethodInfo callBackMethod = null, Func<string, Type, bool> sheetCallBack = null)
        {
            LoadExcelFileCore(fileLocation, nameSpace, methodName, type, callBackMethod, sheetCallBack, null);
        }

        /// <summary>
        /// Loads every sheet of one workbook. Each sheet name is resolved to a class in nameSpace,
        /// and one ExcelUtil instance is shared across all sheets so the file is opened once.
        /// </summary>
        private static void LoadExcelFileCore(string fileLocation, string nameSpace, string methodName, Type type, MethodInfo callBackMethod, Func<string, Type, bool> sheetCallBack, Func<object, bool> objCallBack)
        {
            try
            {
                // Any exception here or in the loop is caught below, so a failure on one sheet
                // stops the sheets after it.
                ExcelUtil excelUtil = new(fileLocation);
                HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                {
                    string sheetName = workbook.GetSheetAt(i)?.SheetName;
                    // For example, nameSpace "A.B" and sheet "Users" look up the type "A.B.Users";
                    // a null sheet name gives "A.B.", which resolves to nothing.
                    Type typee = GetBaseTypeFromClassName(nameSpace + "." + sheetName);
                    // The sheet callback is told about every sheet, including those whose type is
                    // null. Its bool result is ignored, so it cannot skip a sheet.
                    sheetCallBack?.Invoke(sheetName, typee);
                    if (methodName != "" && type != null && typee != null)
                    {
                        // Picks the overload of methodName whose single parameter is the sheet's
                        // type. The result replaces callBackMethod for this sheet, and may be null
                        // if no such overload exists.
                        callBackMethod = type.GetMethod(methodName, new Type[] { typee });
                    }
                    else if (typee == null)
                    {
                        Log.Error("Error to get classInstance for sheet - " + sheetName);
                        // Sheets with no matching class are skipped, even when a method name and
                        // type were given.
                        continue;
                    }
                    // The per-sheet loader takes the type resolved from the sheet name.
                    LoadExcelSheet1ForType(typee, fileLocation, sheetName, objCallBack, null, callBackMethod, excelUtil, null, false, null);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }

        /// <summary>
        /// Returns the sheet names in workbook order, leaving out any index for which GetSheetAt
        /// returns null. There is no catch here, so a failure to open the workbook reaches the
        /// caller.
        /// </summary>
        public static List<string> ListSheetNames(string fileLocation)
        {
            ExcelUtil excelUtil = new(fileLocation);
            HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
            List<string> sheetNames = new List<string>();

            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                var sheetName = workbook.GetSheetAt(i);
                if (sheetName != null)
                    sheetNames.Add(sheetName.SheetName);
            }
            return sheetNames;
        }

        /// <summary>
        /// Like LoadExcelFile, but every sheet is read as T whatever its name resolves to; the
        /// resolved type only reaches sheetCallBack.
        /// </summary>
        public static void LoadExcelFileWithSheets<T>(string fileLocation, string nameSpace, Func<string, Type, bool> sheetCallBack, Func<T, bool> recordCallBack = null, Func<T, Dictionary<string, object>, bool> callbackWithMissingProps = null)
        {
            try
            {
                ExcelUtil excelUtil = new(fileLocation);
                HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                {
                    string sheetName = workbook.GetSheetAt(i)?.SheetName;
                    Type typee = GetBaseTypeFromClassName(nameSpace + "." + sheetName);
                    sheetCallBack?.Invoke(sheetName, typee);
                    // LoadExcelSheet1 is the only public method of that name, so GetMethod by name
                    // finds it without ambiguity. Closing it over T lets the typed callbacks be
                    // passed through as plain objects.
                    MethodInfo method = typeof(ExcelLoader).GetMethod(nameof(LoadExcelSheet1)).MakeGenericMethod(typeof(T));
                    // The array must follow LoadExcelSheet1's nine parameters in order; reflection
                    // does not fill in optional defaults, so each one is given explicitly.
                    method.Invoke(null, new object[] { fileLocation, sheetName, recordCallBack, callbackWithMissingProps, null, excelUtil, null, false, null });
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }
        /// <summary>
        /// Typed wrapper. It adapts callBack and callbackWithMissingProps to object-based delegates
        /// by casting each record back to T, keeping null delegates null so the dispatch order in
        /// LoadExcelSheet1ForType is unchanged.
        /// </summary>
        public static void LoadExcelSheet1<T>(string fileLocation, string sheetName, Func<T, bool> callBack = null, Func<T, Dictionary<string, object>, bool> callbackWithMissingProps = null, MethodInfo callBackMethod = null, ExcelUtil excelUtil = null, List<string> optionalSheets = null, bool updateRawValueinExtraProps = false, List<string> skipColumns = null)
        {
            Func<object, bool> callBack1 = callBack == null ? null : (obj) => callBack((T)obj);
            Func<object, Dictionary<string, object>, bool> callbackWithMissingProps1 = callbackWithMissingProps==null? null:(p1, p2) => callbackWithMissingProps((T)p1, p2);
            LoadExcelSheet1ForType(typeof(T), fileLocation, sheetName, callBack1, callbackWithMissingProps1, callBackMethod, excelUtil, optionalSheets, updateRawValueinExtraProps, skipColumns);
        }
        /// <summary>
        /// Reads one sheet with a header row and sends each built record to exactly one
        /// destination, in this priority: callBack, callbackWithMissingProps, a static
        /// callBackMethod, and last DBService.Insert.
        /// </summary>
        public static void LoadExcelSheet1ForType(Type type, string fileLocation, string sheetName, Func<object, bool> callBack = null, Func<object, Dictionary<string, object>, bool> callbackWithMissingProps = null, MethodInfo callBackMethod = null, ExcelUtil excelUtil = null, List<string> optionalSheets = null, bool updateRawValueinExtraProps = false, List<string> skipColumns = null)
        {
            try
            {
                // Reusing the caller's ExcelUtil avoids opening the file again when several sheets
                // of one workbook are loaded.
                excelUtil = excelUtil ?? new ExcelUtil(fileLocation);
                // Shared by every row of this sheet through the closure: it is empty until the
                // converter stores the header cells in it, and later rows are matched against it.
                List<ICell> columnNames = new List<ICell>();
                excelUtil.ReadSheetWithHeader(sheetName, row =>
                {
                    // A new dictionary for each row, so the unmatched columns of one record never
                    // leak into the next one.
                    Dictionary<string, object> missingProps = callbackWithMissingProps != null ? new Dictionary<string, object>() : null;
                    object data = PrepareDataForType(type, row, ref columnNames, missingProps, sheetName, fileLocation, updateRawValueinExtraProps, skipColumns);
                    // Null marks the row that was taken as the header, so no callback or insert
                    // happens for it.
                    if (data != null)
                    {
                        if (callBack != null)
                        {
                            callBack?.Invoke(data);
                        }
                        else if (callbackWithMissingProps != null)
                        {
                            callbackWithMissingProps?.Invoke(data, missingProps);
                        }
                        else if (callBackMethod != null && callBackMethod.IsStatic)
                        {
                            callBackMethod.Invoke(null, new object[] { data });
                        }
                        else if (!DBService.Insert(data))
                        {
                            Log.Error("Database insertion failed and callback not provided for sheet - " + sheetName);
                        }
                    }
                    // Always true, whatever the callback returned, so a callback's result has no
                    // effect on the reading of later rows.
                    return true;
                }, optionalSheets);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
        }

        /// <summary>
        /// Typed front for PrepareDataForType with no skipColumns. Like it, this returns default
        /// (null) for the header row.
        /// </summary>
        public static T PrepareData<T>(IRow row, ref List<ICell> columnNames, Dictionary<string, object> extraProps = null, string sheetName = null, string fileLocation = null, bool updateRawValueinExtraProps = false)
        {
            return (T)PrepareDataForType(typeof(T), row, ref columnNames, extraProps, sheetName, fileLocation, updateRawValueinExtraProps, null);
        }

        /// <summary>
        /// Turns one row into a new instance of type, using header names as property names. The
        /// first call on an empty columnNames only stores the header and returns null; each later
        /// call fills and returns a new object.
        /// </summary>
        public static object PrepareDataForType(Type type, IRow row, ref List<ICell> columnNames, Dictionary<string, object> extraProps = null, string sheetName = null, string fileLocation = null, bool updateRawValueinExtraProps = false, List<string> skipColumns = null)
        {
            if (!columnNames.Any())
            {
                // Only non-blank header cells are kept. Data cell j is then paired with the j-th
                // kept header by position.
                columnNames.AddRange(row.Cells.Where(item => !string.IsNullOrWhiteSpace(item?.ToString())));
            }
            else
            {
                // Needs a constructor without parameters (non-public is fine only for struct
                // types); otherwise this throws to the caller, as it lies outside the per-column
                // try.
                var dataItem = Activator.CreateInstance(type);
                Dictionary<string, object> rawValues = new Dictionary<string, object>();

                // Each column has its own try, so a bad value is logged and the loop moves to the
                // next column; the returned object then keeps the default for that property.
                for (int j = 0; j < columnNames.Count; j++)
                {
                    ICell colvalue = null;
                    try
                    {
                        colvalue = row.GetCell(j);
                        // Whitespace-only cells count as empty, so they leave the property at its
                        // default instead of setting an empty string.
                        if (colvalue != null && (colvalue.ToString().IsNullOrEmpty() || colvalue?.ToString()?.Trim().Length == 0))
                            colvalue = null;

                        string propertName = columnNames[j].ToString().Trim();
                        // The match is case-sensitive and includes non-public properties, so a
                        // header "name" will not fill a property "Name".
                        var propInfo = dataItem.GetType().GetProperty(propertName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // Only the first value seen under a given header name is kept among the
                        // raw values.
                        if (updateRawValueinExtraProps && extraProps != null && rawValues.NotContainsKey(propertName))
                        {
                            rawValues.Add(propertName, colvalue?.ToString()?.Trim());
                        }
                        if (propInfo == null)
                        {
                            // A listed column is dropped silently and does not reach extraProps.
                            if (skipColumns != null && skipColumns.Contains(propertName))
                                continue;
                            if (extraProps != null)
                            {
                                // Dictionary.Add throws on a duplicate header name; the general
                                // catch below logs that and moves on.
                                extraProps.Add(propertName, colvalue?.ToString()?.Trim());
                                continue;
                            }
                            else
                                Log.Error("Unable to parse column: " + propertName);
                        }
                        var val = colvalue?.ToString()?.Trim();
                        var typeOfProperty = propInfo.PropertyType;

                        // Empty cells were set to null above, so a blank cell leaves the property
                        // unset.
                        if (colvalue == null || colvalue.Equals(string.Empty))
                        {
                        }
                        else if (typeOfProperty == typeof(string))
                        {
                            propInfo.SetValue(dataItem, Convert.ChangeType(val, typeOfProperty));
                        }
                        else if ((typeOfProperty == typeof(bool) || typeOfProperty == typeof(bool?)))
                        {
                            // This branch also takes bool? properties, so for both types blank
                            // text gives false and unknown text throws a FormatException that is
                            // logged by the catch.
                            bool boolValue = ParseBoolean(val);
                            propInfo.SetValue(dataItem, boolValue, null);
                        }
                        else if ((typeOfProperty == typeof(bool?)))
                        {
                            bool? boolValue = ParseNullableBoolean(val);
                            propInfo.SetValue(dataItem, boolValue, null);
                        }
                        else if (typeOfProperty == typeof(Type))
                        {
                            // Type.GetType needs an assembly-qualified name unless the type is in
                            // the calling assembly or the core library; otherwise it sets null.
                            propInfo.SetValue(dataItem, Type.GetType(val), null);
                        }
                        else if (typeOfProperty == typeof(Guid))
                        {
                            // Guid.Parse accepts the usual Guid formats; other text throws and is
                            // logged, leaving Guid.Empty.
                            propInfo.SetValue(dataItem, Guid.Parse(val), null);
                        }
                        else if (typeOfProperty.IsEnum && !val.IsNullOrEmpty())
                        {
                            // Enum.Parse is case-sensitive here and also accepts a numeric string
                            // such as "2".
                            propInfo.SetValue(dataItem, Enum.Parse(typeOfProperty, val));
                        }
                        else if (typeOfProperty.IsArray || (typeOfProperty.IsGenericType && typeOfProperty.GetGenericTypeDefinition() == typeof(List<>)))
                        {
                            // First tries the text as JSON, for example "[1,2]" for int[]. When
                            // that yields null, plain comma-separated text is used instead.
                            var arr = TryParseListValue(val, typeOfProperty);
                            if (arr == null)
                            {
                                string[] listArr = val?.Split(',');

                                if (listArr != null)
                                {
                                    // For example, "a, b ,c" becomes ["a","b","c"], which is then
                                    // serialized to JSON and converted to the property type, so
                                    // elements go through the same deserialization as a JSON array
                                    // would.
                                    for (var index = 0; index < listArr.Length; index++) listArr[index] = listArr[index].Trim();
                                }

                                propInfo.SetValue(dataItem, ((string)(listArr.ToJsonString())).DeserializeFromJsonUsingType(typeOfProperty));
                            }
                            else
                            {
                                propInfo.SetValue(dataItem, arr);
                            }
                        }
                        else
                        {
                            // All other property types, numbers and classes among them, get the
                            // cell text handed to DeserializeFromJsonUsingType with the property
                            // type.
                            propInfo.SetValue(dataItem, colvalue != null ? (colvalue?.ToString()).DeserializeFromJsonUsingType(typeOfProperty) : null);
                        }
                    }
                    catch (InvalidCastException ex)
                    {
                        Log.Error($"Type:{type.Name} RowIndex:{row.RowNum} Prop:{columnNames[j]} Value:{colvalue} SheetName: {sheetName} and fileLocation: {fileLocation}");
                        Log.Error($"{type.Name}.{columnNames[j]} Invalid datatype or datatype not handled" + ex);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Type:{type.Name} RowIndex:{row.RowNum} Prop:{columnNames[j]} Value:{colvalue}  SheetName: {sheetName} and fileLocation: {fileLocation}");
                        Log.Error($"{type.Name} Cannot access the variable, Either variable cannot have getter setter or Invalid columnName - {columnNames[j]} " + ex);
                    }
                }
                if(updateRawValueinExtraProps && extraProps != null)
                {
                    // The raw strings are stored under the reserved key "_rawValues", so a sheet
                    // column with that name would be overwritten.
                    extraProps["_rawValues"] = rawValues;
                }
                return dataItem;
            }
            return (null);
        }

        /// <summary>
        /// Returns the first type found with this full name: first through Type.GetType, then in
        /// each assembly loaded in the current AppDomain, in the order GetAssemblies returns them.
        /// Assemblies that are not yet loaded are not searched, and when nothing matches the result
        /// is null.
        /// </summary>
        public static Type GetBaseTypeFromClassName(string classNameWithNameSpace)
        {
            try
            {
                Type objClass = Type.GetType(classNameWithNameSpace);
                if (objClass != null)
                    return objClass;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    objClass = a.GetType(classNameWithNameSpace);
                    if (objClass != null)
                        return objClass;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, true);
            }
            return null;
        }

        /// <summary>
        /// Returns what ExceptionUtil.JustTry gives for a Newtonsoft deserialization of value into
        /// type; the list branch above treats a null result as the cue to fall back to comma
        /// splitting.
        /// </summary>
        public static object TryParseListValue(string value, Type type)
        {
            return ExceptionUtil.JustTry(() => Newtonsoft.Json.JsonConvert.DeserializeObject(value, type));
        }

        /// <summary>
        /// Case-insensitive after trimming: "TRUE", "1" and "=TRUE()" give true, and "false", "0"
        /// and "=FALSE()" give false. Blank input gives false, and anything else throws
        /// FormatException.
        /// </summary>
        private static bool ParseBoolean(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;

            input = input.Trim();
            switch (input.ToLower())
            {
                case "true":
                case "1":
                case "=true()":
                    return true;
                case "false":
                case "0":
                case "=false()":
                    return false;
                default:
                    throw new FormatException("Invalid boolean value: " + input);
            }
        }
        /// <summary>
        /// Same accepted words as ParseBoolean, but blank input gives null instead of false.
        /// </summary>
        private static bool? ParseNullableBoolean(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;

            input = input.Trim();
            switch (input.ToLower())
            {
                case "true":
                case "1":
                case "=true()":
                    return new bool?(true);
                case "false":
                case "0":
                case "=false()":
                    return new bool?(false);
                default:
                    throw new FormatException("Invalid boolean value: " + input);
            }
        }

        /// <summary>
        /// Rewrites a fixed list of workbooks under the logged-in user's DRCODE environment
        /// variable, one after another. Attribute workbooks go to updateForAttributes and report
        /// config workbooks go to updateforReportAttributes.
        /// </summary>
        public static void UpdateCongifForXLS()
        {
            // Paths use forward slashes joined to the variable's value; the value is read again
            // for each file, not cached.
            string filepath1 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/statObjects.xls";
            updateForAttributes(filepath1);

            string filepath2 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/RwsReportObjects.xls";
            updateForAttributes(filepath2);


            string filepath3 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/msolDirectoryObjects.xls";
            updateForAttributes(filepath3);


            string filepath4 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/spoReportObjects.xls";
            updateForAttributes(filepath4);


            string filepath5 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/spodPermissionReportObjects.xls";
            updateForAttributes(filepath5);

            string filepath6 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/SharePointPuRuleTableAttributes.xls";
            updateForAttributes(filepath6);


            string filepath7 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/AppAnalyticsPuRuleTableAttributes.xls";
            updateForAttributes(filepath7);


            string filepath8 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/ExchangePuRuleTableAttributes.xls";
            updateForAttributes(filepath8);


            string filepath9 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/AzureADPuRuleAttributes.xls";
            updateForAttributes(filepath9);

            string filepath10 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/auditRecords.xls";
            updateForAttributes(filepath10);


            string filepath11 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/exoReportObjects.xls";
            updateForAttributes(filepath11);



            string filepath12 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/usageReportObjects.xls";
            updateForAttributes(filepath12);

            string filepath13 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/settingsObjects.xls";
            updateForAttributes(filepath13);

            string filepath14 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/TeamsReportObjects.xls";
            updateForAttributes(filepath14);

            string filepath15 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/TeamsAdvancedReportObject.xls";
            updateForAttributes(filepath15);

            string filepath16 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/intuneReportObjects.xls";
            updateForAttributes(filepath16);

            string filepath17 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/monitoringEntityObjects.xls";
            updateForAttributes(filepath17);

            string filepath18 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/emailAnalyticsReportObject.xls";
            updateForAttributes(filepath18);

            string filepath19 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/directoryObjects.xls";
            updateForAttributes(filepath19);

            string filepath20 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/azureReportConfig.xls";
            // updateforReportAttributes has no catch, so an exception from this call or the later
            // ones like it ends the whole run and leaves the files after it untouched.
            updateforReportAttributes(filepath20);
            string filepath22 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/exchangeReportConfig.xls";
            updateforReportAttributes(filepath22);

            string filepath23 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/auditReportConfig.xls";
            updateforReportAttributes(filepath23);

            string filepath24 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/spoReportConfig.xls";
            updateforReportAttributes(filepath24);

            string filepath25 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/yammerReportConfig.xls";
            updateforReportAttributes(filepath25);

            string filepath26 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/teamsReportConfig.xls";
            updateforReportAttributes(filepath26);

            string filepath27 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/onedriveReportConfig.xls";
            updateforReportAttributes(filepath27);

            string filepath28 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/intuneReportConfig.xls";
            updateforReportAttributes(filepath28);

            string filepath29 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/generalReportConfig.xls";
            updateforReportAttributes(filepath29);

            string filepath30 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/dynamicPersistentModelConfigs.xls";
            updateforReportAttributes(filepath30);

            string filepath31 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/usageReportingConfig.xls";
            updateforReportAttributes(filepath31);

            string filepath32 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/office365/accountAuditReportConfig.xls";
            updateforReportAttributes(filepath32);

            // Files in the activedirectory folder and most in the essentials folder are passed to
            // updateForAttributes, so each needs a "Meta" sheet listing its attribute sheets.
            string filepath201 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/directoryObjects.xls";
            updateForAttributes(filepath201);


            string filepath202 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/auditRecord.xls";
            updateForAttributes(filepath202);

            string filepath203 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/settingsObjects.xls";
            updateForAttributes(filepath203);

            string filepath204 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/monitoringEntityObjects.xls";
            updateForAttributes(filepath204);

            string filepath205 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/dynamicPersistentModelConfigs.xls";
            updateForAttributes(filepath205);

            string filepath206 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/statObjects.xls";
            updateForAttributes(filepath206);
            string filepath221 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/activedirectory/generalReportConfig.xls";
            updateForAttributes(filepath221);

            string filepath306 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/essentials/settingsObjects.xls";
            updateForAttributes(filepath306);
            string filepath405 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/licenseanalytics/licenseAnalyticsObject.xls";
            updateForAttributes(filepath405);
            string filepath406 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/essentials/reportAttributesConfig.xls";
            // These two essentials workbooks are rewritten through their "reportAttributesConfig"
            // sheet instead of a Meta sheet.
            updateforReportAttributes(filepath406);
            string filepath407 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/essentials/reportConfig.xls";
            updateforReportAttributes(filepath407);
            string filepath409 = WindowsUtil.GetLoggedInUsersEnvironmentVariable("DRCODE") + "/resources/config/essentials/dynamicPersistentModelConfigs.xls";
            updateForAttributes(filepath409);

        }
        /// <summary>
        /// Reads the "reportAttributesConfig" sheet row by row and then saves the workbook back
        /// over the same path.
        /// </summary>
        public static void updateforReportAttributes(string path)
        {
            ExcelUtil excelUtil = new(path);
            // The workbook is taken before the sheet is read; the object in hand at that point is
            // the one written out below.
            HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
            List<ICell> columnNames = new List<ICell>();
            excelUtil.ReadSheetWithHeader("reportAttributesConfig", row =>
            {
                // With a string as the third argument, this call binds to the four-parameter void
                // PrepareData overload, not the one that returns a record.
                PrepareData<ReportsAttributes>(row, ref columnNames, "reportAttributesConfig", path);
                return true;
            }, new List<string>());

            // FileMode.Create truncates the existing file, so a failure during Write leaves the
            // workbook file incomplete.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream);
            }
        }
        /// <summary>
        /// Reads the workbook's "Meta" sheet as PersistentModelInfo records. Each record names
        /// another sheet of the same file, which is then read and the workbook saved back, once per
        /// Meta row.
        /// </summary>
        public static void updateForAttributes(string path)
        {
            LoadExcelSheet1<PersistentModelInfo>(path, "Meta", attributeMetaInfo =>
            {
                try
                {
                    // Rows with no name are logged and skipped; returning true keeps this
                    // consistent with the other callbacks.
                    if (attributeMetaInfo == null || attributeMetaInfo.name == null)
                    {
                        Log.PuruleError("attributeInfo became as null in xls " + path);
                        return true;
                    }
                    string sheetName = attributeMetaInfo.name.Trim();
                    if (sheetName.Contains('.'))
                    {
                        // Only the last dot-separated part names the sheet, for example
                        // "A.B.Users" gives "Users".
                        sheetName = sheetName.Split('.').LastOrDefault();
                    }
                    // A new ExcelUtil is opened for every Meta row, so each save writes the
                    // workbook as read at that point, including any earlier rewrite.
                    ExcelUtil excelUtil = new(path);
                    HSSFWorkbook workbook = excelUtil.getExcelWorkBook();
                    List<ICell> columnNames = new List<ICell>();
                    excelUtil.ReadSheetWithHeader(sheetName, row =>
                    {
                        // Binds to the four-parameter void PrepareData overload, as in
                        // updateforReportAttributes.
                        PrepareData<Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes>(row, ref columnNames, sheetName, path);
                        return true;
                    }, new List<string>());

                    using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(stream);
                    }

                }
                catch (Exception ex)
                {
                    // The catch is per Meta row, so a failure on one named sheet is logged and the
                    // remaining rows are still processed.
                    Log.Error("issue " + ex.ToJsonString());
                }
                return true;
            });
        }
        /// <summary>
        /// Overload with no extraProps: on the first call it stores the header cells, and on later
        /// calls it reads each cell under its header name. It returns nothing and logs any per-cell
        /// failure together with the row's first cell.
        /// </summary>
        public static void PrepareData<T>(IRow row, ref List<ICell> columnNames, string sheetName = null, string fileLocation = null)
        {
            if (!columnNames.Any())
            {

                // Same header rule as PrepareDataForType: only non-blank header cells are kept,
                // and later cells are paired with them by position.
                columnNames.AddRange(row.Cells.Where(item => !string.IsNullOrWhiteSpace(item?.ToString())));
            }
            else
            {
                // The first cell is read once per row so each error log below can show it next to
                // the failing cell.
                ICell firstcell = row.GetCell(0);
                var dataItem = Activator.CreateInstance(typeof(T));
                for (int j = 0; j < columnNames.Count; j++)
                {
                    ICell colvalue = null;
                    try
                    {
                        colvalue = row.GetCell(j);
                        // Whitespace-only cells are set to null, as in PrepareDataForType.
                        if (colvalue != null && (colvalue.ToString().IsNullOrEmpty() || colvalue?.ToString()?.Trim().Length == 0))
                            colvalue = null;

                        string propertName = columnNames[j].ToString().Trim();
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged as JSON text and the loop goes on to the next
                        // column.
                        Log.Error($"Issue {firstcell} {ex.ToJsonString()}");

                    }
                }
            }
        }
    }


}

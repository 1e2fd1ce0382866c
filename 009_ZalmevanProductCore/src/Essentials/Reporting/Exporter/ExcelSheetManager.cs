/*
 * Builds an Excel report from rows of attribute values using NPOI, choosing the binary .xls format
 * or the .xlsx format from the file name's last letter. Create must run first: it sets up the
 * workbook and sheet and calls CustomMap, which writes a styled header row and records each
 * column's attribute id and data type. Each Write call then appends one row per dictionary,
 * looking up values by those ids, and saves the whole workbook. _rowNumber carries the next row
 * index across calls, and the .xlsx path reloads the saved file on later calls before appending.
 * Enum-typed .xlsx cells get a cached coloured-font style.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NPOI;
using NPOI.HPSF;
using NPOI.HSSF.Model;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter
{
    public class ExcelSheetManager
    {
        private string _fileLocation;
        private string _sheetName;
        /// <summary>
        /// Index of the next row to create; the header takes row 0, so data rows start at 1 and the
        /// count carries on across Write calls.
        /// </summary>
        private int _rowNumber;
        private int _columnNumber;
        /// <summary>
        /// Attribute ids in header order; column i of every data row reads its value from the row
        /// dictionary under _columnOrder[i].
        /// </summary>
        private long[] _columnOrder;
        private bool _isXlsx;
        /// <summary>
        /// Data type string per column, parallel to _columnOrder, which SetCellValue uses to choose
        /// numeric, boolean, date or text storage.
        /// </summary>
        private string[] _columnType;
        private HSSFWorkbook _excelWorkBook;
        private HSSFSheet _excellSheet;
        private XSSFWorkbook _xlsxWorkBook;
        private XSSFSheet _xlsxSheet;
        /// <summary>
        /// Created on the first date cell and shared by all later ones. A style belongs to one
        /// workbook, so it is cleared when WriteXlsx reloads the file.
        /// </summary>
        private ICellStyle dateTimeCellStyle;
        /// <summary>
        /// Enum cell styles keyed by the value with spaces removed and lower-cased, so each
        /// distinct value gets one style per WriteXlsx call.
        /// </summary>
        private Dictionary<string, ICellStyle> enumCellStyles;

        /// <summary>
        /// Each properties entry maps an attribute id to a list holding header text, data type and
        /// column width, in that order, so the list needs at least three entries. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        public void Create(string fileLocation, Dictionary<long, List<string>> properties, string sheetName = "Sheet1")
        {
            try
            {
                _fileLocation = fileLocation;
                _sheetName = sheetName;

                // A name ending in x or X, such as report.xlsx, gets an XSSF workbook; anything
                // else, such as report.xls, gets the binary HSSF format.
                if (fileLocation.EndsWith("x") || fileLocation.EndsWith("X"))
                {
                    _xlsxWorkBook = new XSSFWorkbook();
                    _xlsxSheet = (XSSFSheet)_xlsxWorkBook.CreateSheet(sheetName);
                    _isXlsx = true;
                    SetAuthor(_xlsxWorkBook, Zalmevan.Configurations.InstallationConfig.productName);
                }
                else
                {
                    _excelWorkBook = HSSFWorkbook.Create(InternalWorkbook.CreateWorkbook());
                    _excellSheet = (HSSFSheet)_excelWorkBook.CreateSheet(sheetName);
                    SetAuthor(_excelWorkBook, Zalmevan.Configurations.InstallationConfig.productName);
                }

                CustomMap(properties);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Switches only the HSSF sheet that WriteXls fills; the .xlsx path uses the sheet set in
        /// Create or reloaded by name.
        /// </summary>
        public void SetSheet(string sheetName)
        {
            _excellSheet = (HSSFSheet)_excelWorkBook.GetSheet(sheetName);
        }

        public void SetAuthor(object workbook, string author)
        {
            try
            {
                if (workbook is XSSFWorkbook)
                {
                    XSSFWorkbook xssfworkbook = workbook as XSSFWorkbook;
                    POIXMLProperties xmlProps = xssfworkbook.GetProperties();
                    CoreProperties coreProps = xmlProps.CoreProperties;
                    coreProps.Creator = author;
                }
                else if (workbook is HSSFWorkbook)
                {
                    HSSFWorkbook hssfworkbook = workbook as HSSFWorkbook;

                    // The binary format keeps the author in the summary property set, which a new
                    // workbook may lack, so one is created and attached when missing.
                    SummaryInformation si = hssfworkbook.SummaryInformation;
                    if (si != null)
                        si.Author = author;
                    else
                    {
                        si = PropertySetFactory.CreateSummaryInformation();
                        si.Author = author;
                        hssfworkbook.SummaryInformation = si;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Columns follow the dictionary's enumeration order, and the header row consumes row 0
        /// through _rowNumber++.
        /// </summary>
        public void CustomMap(Dictionary<long, List<string>> propertyMap)
        {
            try
            {
                _columnOrder = new long[propertyMap.Count];
                _columnType = new string[propertyMap.Count];
                _columnNumber = 0;
                var headerRow = _isXlsx ? _xlsxSheet.CreateRow(_rowNumber++) : _excellSheet.CreateRow(_rowNumber++);
                foreach (var info in propertyMap)
                {
                    long key = info.Key;
                    string headerText = info.Value[0];
                    // A stored width of 0 falls back to 250. NPOI widths count 1/256 of a
                    // character, so 250 gives 250 × 0.13 × 256 = 8320, about 32 characters. A
                    // non-numeric width throws outside the inner try, so the outer catch logs it
                    // and no further headers are written.
                    int defaultColWidth = int.Parse(info.Value[2]) == 0 ? 250 : int.Parse(info.Value[2]);
                    int colWidth = Convert.ToInt32(defaultColWidth * 0.13 * 256);
                    try
                    {
                        _columnOrder[_columnNumber] = key;
                        _columnType[_columnNumber] = info.Value[1];
                        ICell headerCell = headerRow.CreateCell(_columnNumber);
                        // Each header cell gets its own bold black font, sized like the workbook's
                        // default font at index 0, and its own pale blue solid-fill style.
                        IFont headerFont = headerCell.Sheet.Workbook.CreateFont();
                        IFont defaultSheetFont = headerCell.Sheet.Workbook.GetFontAt((short)0);
                        headerFont.FontHeightInPoints = defaultSheetFont.FontHeightInPoints;
                        headerFont.Color = IndexedColors.Black.Index;
                        headerFont.IsBold = true;
                        ICellStyle style = headerCell.Sheet.Workbook.CreateCellStyle();
                        style.FillForegroundColor = IndexedColors.PaleBlue.Index;
                        style.FillPattern = FillPattern.SolidForeground;
                        style.SetFont(headerFont);
                        headerCell.CellStyle = style;
                        headerCell.SetCellValue(headerText);
                        headerCell.Sheet.SetColumnWidth(_columnNumber, colWidth);
                        _columnNumber++;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, headerText);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Dispatches on the format chosen in Create; each row dictionary maps attribute ids to
        /// values.
        /// </summary>
        public bool Write(List<Dictionary<int, object>> objectList)
        {
            return _isXlsx ? WriteXlsx(objectList) : WriteXls(objectList);
        }

        /// <summary>
        /// The HSSF workbook stays in memory between calls, so each call appends after the rows
        /// already written and then rewrites the whole file.
        /// </summary>
        public bool WriteXls(IEnumerable<Dictionary<int, object>> objectList)
        {
            try
            {
                foreach (var dataKeyValue in objectList)
                {
                    var currentRow = _excellSheet.CreateRow(_rowNumber++);
                    _columnNumber = 0;
                    for (int i = 0; i < _columnOrder.Length; i++)
                    {
                        var columNumber = Convert.ToInt32(_columnOrder[i]);
                        object value;
                        // A missing attribute id is logged and written as "-", so the row still
                        // fills every column.
                        if (dataKeyValue.ContainsKey(columNumber))
                        {
                            value = dataKeyValue[columNumber];
                        }
                        else
                        {
                            Log.Error($"{_fileLocation} propId-{columNumber} not found");
                            value = "-";
                        }
                        var cell = currentRow.CreateCell(_columnNumber++);
                        SetCellValue(cell, value, _columnType[i]);
                    }
                }

                // Create truncates any existing file, so each save fully replaces the previous
                // content.
                using (FileStream fs = new FileStream(_fileLocation, FileMode.Create, FileAccess.Write))
                {
                    _excelWorkBook.Write(fs);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the file, sheet and current row and column for context, then reports
                // failure with false.
                Log.Exception(ex, "fileLocation:{0} sheetName:{1} rowNum:{2} columnNum:{3}".FormatWith(_fileLocation, _sheetName, _rowNumber, _columnNumber));
                return false;
            }
        }

        public bool WriteXlsx(List<Dictionary<int, object>> objectList)
        {
            try
            {
                // A value above 1 means an earlier call already wrote and saved data rows. The
                // workbook is reloaded from that file so new rows follow the saved ones. The
                // cached date style is dropped because it belonged to the previous workbook
                // object.
                if (_rowNumber > 1)
                {
                    using (FileStream fs = new FileStream(_fileLocation, FileMode.Open, FileAccess.Read))
                    {
                        _xlsxWorkBook = new XSSFWorkbook(fs);
                        _xlsxSheet = (XSSFSheet)_xlsxWorkBook.GetSheet(_sheetName);
                        dateTimeCellStyle = null;
                    }
                }
                // Enum styles are rebuilt on each call for the same reason: styles from an earlier
                // workbook object can't be applied to the reloaded one.
                enumCellStyles = new Dictionary<string, ICellStyle>();
                foreach (var dataKeyValue in objectList)
                {
                    var currentRow = _xlsxSheet.CreateRow(_rowNumber++);
                    _columnNumber = 0;
                    for (int i = 0; i < _columnOrder.Length; i++)
                    {
                        var columNumber = Convert.ToInt32(_columnOrder[i]);
                        object value;
                        if (dataKeyValue.ContainsKey(columNumber))
                        {
                            value = dataKeyValue[columNumber];
                        }
                        else
                        {
                            Log.Error($"{_fileLocation} propId-{columNumber} not found");
                            value = "-";
                        }
                        // Only attributes whose input type is ps-enums get an enum font colour. It
                        // is applied before the value, so a date column's style set in
                        // SetCellValue replaces it.
                        Attributes attributeInfo = AttributesCache.GetAttributeByAttributeId(_columnOrder[i]);
                        var cell = currentRow.CreateCell(_columnNumber++);
                        if (attributeInfo.inputType.Equals("ps-enums"))
                            SetCellColor(cell, attributeInfo, value);
                        SetCellValue(cell, value, _columnType[i]);
                    }
                }

                using (FileStream fs = new FileStream(_fileLocation, FileMode.Create, FileAccess.Write))
                {
                    _xlsxWorkBook.Write(fs);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "fileLocation:{0} sheetName:{1} rowNum:{2} columnNum:{3}".FormatWith(_fileLocation, _sheetName, _rowNumber, _columnNumber));
                return false;
            }
        }

        /// <summary>
        /// Normalises the value by removing spaces and lower-casing it, so "In Progress" becomes
        /// "inprogress". It then reuses a cached style or finds the enum entry whose name, or
        /// space-free display name, matches. A new style gets a font in that entry's colour and is
        /// cached. Unmatched values are only logged and keep the current style.
        /// </summary>
        public void SetCellColor(ICell cell, Attributes attributeInfo, object value)
        {
            try
            {
                var enumObject = GetEnumObject(attributeInfo);
                if (enumObject != null)
                {
                    string enumValue = value.ToString().Replace(" ", "").ToLower();
                    if (enumCellStyles.ContainsKey(enumValue))
                        cell.CellStyle = enumCellStyles[enumValue];
                    else
                    {
                        var enumConfig = enumObject.Values.FirstOrDefault(x => (x.name != null && x.name.ToLower().Equals(enumValue)) ||
                                                                               (x.displayName != null && x.displayName.Replace(" ", "").ToLower().Equals(enumValue)));
                        if (enumConfig != null)
                        {
                            // Either branch yields a string equal to enumValue, so later cells
                            // with the same value hit the cache.
                            string storeEnum = enumConfig.name.ToLower().Equals(enumValue) ? enumConfig.name.ToLower() : enumConfig.displayName.Replace(" ", "").ToLower();
                            XSSFCellStyle style = (XSSFCellStyle)_xlsxWorkBook.CreateCellStyle();
                            SetFontColorXSSF(style, enumConfig.color, cell);
                            enumCellStyles.Add(storeEnum, style);
                            cell.CellStyle = style;
                        }
                        else
                            Log.Enabled("Enum value: " + enumValue + " doesn't exist in the enum");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Searches the report enums before the common enums and returns the first hit. Boolean
        /// attributes look up by clientTransformer, falling back to
        /// defaultStaticOptionsPropertyName, with colons removed. Other attributes try dataType,
        /// then attributeName. Returns null after logging when nothing matches or an exception
        /// occurs.
        /// </summary>
        public Dictionary<object, EnumConfig> GetEnumObject(Attributes attributeInfo)
        {
            try
            {
                List<Dictionary<string, Dictionary<object, EnumConfig>>> enumsObject = new List<Dictionary<string, Dictionary<object, EnumConfig>>>() {
                        ReportEnums.enumsObjectByEnumName,
                        CommonEnums.enumsObjectByEnumName
                    };
                foreach (var enumObject in enumsObject)
                {
                    if (attributeInfo.dataType.Equals("bool"))
                    {
                        string boolEnum = attributeInfo.clientTransformer ?? attributeInfo.defaultStaticOptionsPropertyName;
                        if (boolEnum != null && enumObject.TryGetValue(boolEnum.Replace(":", ""), out Dictionary<object, EnumConfig> boolEnumObject))
                            return boolEnumObject;
                    }
                    else
                    {
                        if (enumObject.ContainsKey(attributeInfo.dataType))
                            return enumObject[attributeInfo.dataType];
                        else if (enumObject.ContainsKey(attributeInfo.attributeName))
                            return enumObject[attributeInfo.attributeName];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.Enabled("Enum for " + attributeInfo.attributeName + " attribute doesn't exist in the enum object");
            return null;
        }

        /// <summary>
        /// Parses an HTML colour such as "#FF8000" into its red, green and blue bytes (255, 128, 0)
        /// and sets them on a new font, not on the cell fill. The font is 11 points in the
        /// workbook's default font face.
        /// </summary>
        public void SetFontColorXSSF(XSSFCellStyle xlsx_cellStyle, string hexColor, ICell cell)
        {
            try
            {
                XSSFColor fillColor = new XSSFColor(ColorTranslator.FromHtml(hexColor) is var color ? new[] { color.R, color.G, color.B } : null); // argb represented colour
                XSSFFont xlsx_font = (XSSFFont)_xlsxWorkBook.CreateFont();
                xlsx_font.FontHeightInPoints = 11d;
                xlsx_font.FontName = cell.Sheet.Workbook.GetFontAt((short)0).FontName;
                xlsx_font.SetColor(fillColor);
                xlsx_cellStyle.SetFont(xlsx_font);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Stores the value in the cell type that its column's data type calls for when the text
        /// parses; otherwise the value's ToString() is written as text. Null becomes an empty
        /// string.
        /// </summary>
        private void SetCellValue(ICell cell, object value, string dataType)
        {
            try
            {
                if (value == null)
                {
                    cell.SetCellValue("");
                }
                else if (dataType == "int" && int.TryParse(value.ToString(), out var intValue))
                {
                    cell.SetCellValue(intValue);
                }
                else if (dataType == "int" && double.TryParse(value.ToString(), out var doubleValue))
                {
                    // Reached when an int column's text fails int parsing, e.g. "3.5", which is
                    // then stored as the double 3.5.
                    cell.SetCellValue(doubleValue);
                }
                else if (dataType == "bool" && bool.TryParse(value.ToString(), out var boolValue))
                {
                    cell.SetCellValue(boolValue);
                }
                else if (dataType == "datetime" && DateTime.TryParse(value.ToString(), out var dateTimeValue))
                {
                    // Built once per workbook from the current culture's short date and long time
                    // patterns. en-US gives "M/d/yyyy h:mm:ss tt", and its "tt" is swapped for an
                    // Excel AM/PM token.
                    if (dateTimeCellStyle == null)
                    {
                        dateTimeCellStyle = cell.Sheet.Workbook.CreateCellStyle();
                        string practicalDateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
                        if (practicalDateTimeFormat.Contains("tt"))
                        {
                            string pattern = dateTimeValue.ToString("tt", CultureInfo.CurrentCulture);
                            // The case of this value's printed designator picks the token: upper
                            // case gives AM/PM, lower case gives a/p followed by an escaped m, and
                            // anything else drops the designator.
                            string ampmFormat = pattern == "AM" || pattern == "PM" ? "AM/PM" : pattern == "am" || pattern == "pm" ? "a/p\\m" : "";
                            practicalDateTimeFormat = practicalDateTimeFormat.Replace("tt", ampmFormat);
                        }
                        dateTimeCellStyle.DataFormat = cell.Sheet.Workbook.CreateDataFormat().GetFormat(practicalDateTimeFormat);
                        dateTimeCellStyle.Alignment = HorizontalAlignment.Left;
                    }
                    cell.CellStyle = dateTimeCellStyle;
                    cell.SetCellValue(dateTimeValue);
                }
                else
                {
                    cell.SetCellValue(value.ToString());
                }
            }
            catch (ArgumentException)
            {
                // Excel caps cell text at 32,767 characters. A longer string rejected with
                // ArgumentException is cut to that length and written again. Other
                // ArgumentExceptions leave the cell unchanged.
                try
                {
                    if (value.GetType() == typeof(string) && value.ToString().Length > 32767)
                    {
                        cell.SetCellValue(value.ToString().Substring(0, 32767));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}

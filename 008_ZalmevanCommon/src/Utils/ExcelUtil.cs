using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Reads and updates the product's .xls config workbooks. Row 0 of a sheet holds the column
    /// names; data starts at row 1.
    /// </summary>
    public class ExcelUtil
    {
        /// <summary>
        /// Set when the config folder holds the plain development workbooks instead of the
        /// release files named by coreBindings.
        /// </summary>
        public static bool isDevBuild;

        /// <summary>
        /// Maps a release config path below "config\" (with the ".ads" extension) to the Guid that
        /// names its file.
        /// </summary>
        public static CoreBindings coreBindings;

        private readonly HSSFWorkbook workbook;

        /// <summary>
        /// Opens the workbook of fileLocation. A release build reads the file that coreBindings
        /// maps the path to; otherwise the file itself is read, or the ".ads" file of that name
        /// next to it.
        /// </summary>
        public ExcelUtil(string fileLocation)
        {
            using (var stream = new MemoryStream(ReadWorkbookBytes(fileLocation)))
            {
                workbook = new HSSFWorkbook(stream);
            }
        }

        private static byte[] ReadWorkbookBytes(string fileLocation)
        {
            string normalized = fileLocation.Replace('/', '\\');
            if (!isDevBuild && coreBindings != null && normalized.Contains("config\\"))
            {
                string key = Path.ChangeExtension(normalized.Split("config\\")[1], ".ads");
                if (coreBindings.guidMapper.TryGetValue(key, out Guid guid))
                {
                    string mappedFile = Path.Combine(Path.GetDirectoryName(fileLocation) ?? "", guid + ".ads");
                    return EncryptionService.DecryptXLS(File.ReadAllBytes(mappedFile));
                }
            }
            if (File.Exists(fileLocation))
                return File.ReadAllBytes(fileLocation);
            return File.ReadAllBytes(Path.ChangeExtension(fileLocation, ".ads"));
        }

        public HSSFWorkbook getExcelWorkBook()
        {
            return workbook;
        }

        /// <summary>
        /// Passes each row from startRow on to rowCallback, skipping empty rows, until the callback
        /// returns false. A missing sheet is logged.
        /// </summary>
        public void ReadSheet(string sheetName, Func<IRow, bool> rowCallback, int startRow = 1)
        {
            ISheet sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                Log.Error($"Sheet '{sheetName}' not found");
                return;
            }
            ReadRows(sheet, rowCallback, startRow);
        }

        /// <summary>
        /// Like ReadSheet, but starts at the header row. A sheet named in optionalSheets may be
        /// missing without an error being logged.
        /// </summary>
        public void ReadSheetWithHeader(string sheetName, Func<IRow, bool> rowCallback, List<string> optionalSheets = null)
        {
            ISheet sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                if (optionalSheets == null || !optionalSheets.Contains(sheetName))
                    Log.Error($"Sheet '{sheetName}' not found");
                return;
            }
            ReadRows(sheet, rowCallback, 0);
        }

        private static void ReadRows(ISheet sheet, Func<IRow, bool> rowCallback, int startRow)
        {
            for (int i = startRow; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row == null)
                    continue;
                if (!rowCallback(row))
                    break;
            }
        }

        /// <summary>
        /// Applies the updates, keyed by sheet name, to the workbook and returns the names of the
        /// sheets where an update could not be placed: the sheet, its match column or a matching
        /// row is missing. An update column the sheet does not have is skipped. Without a workbook
        /// the file is opened and, when anything changed, written back; a given workbook is only
        /// changed in memory and its owner writes it.
        /// </summary>
        public static List<string> XlsUpdate(string filePath, Dictionary<string, List<RowColumnData>> updates, IWorkbook workbook = null)
        {
            var failedSheets = new List<string>();
            bool ownWorkbook = workbook == null;
            try
            {
                workbook ??= new ExcelUtil(filePath).getExcelWorkBook();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Could not open " + filePath);
                return updates.Keys.ToList();
            }

            bool changed = false;
            foreach (var sheetUpdates in updates)
            {
                ISheet sheet = workbook.GetSheet(sheetUpdates.Key);
                if (sheet == null)
                {
                    failedSheets.Add(sheetUpdates.Key);
                    continue;
                }
                bool failed = false;
                foreach (RowColumnData data in sheetUpdates.Value)
                {
                    int updateColumn = GetColumnIndex(sheet, data.updateColumnName);
                    if (updateColumn < 0)
                    {
                        Log.Warn($"Column '{data.updateColumnName}' not found in sheet '{sheetUpdates.Key}' of {filePath}");
                        continue;
                    }
                    List<IRow> rows = data.updateAllRows
                        ? Enumerable.Range(1, Math.Max(sheet.LastRowNum, 0)).Select(sheet.GetRow).Where(row => row != null).ToList()
                        : FindRows(sheet, data.matchColumnName, data.matchColumnValue);
                    if (rows.Count == 0 && !data.updateAllRows)
                    {
                        failed = true;
                        continue;
                    }
                    foreach (IRow row in rows)
                    {
                        ICell cell = row.GetCell(updateColumn) ?? row.CreateCell(updateColumn);
                        if (!data.overWrite && !string.IsNullOrEmpty(GetCellText(cell)))
                            continue;
                        SetCellValue(cell, data.updateColumnValue);
                        changed = true;
                    }
                }
                if (failed)
                    failedSheets.Add(sheetUpdates.Key);
            }

            if (ownWorkbook && changed)
            {
                try
                {
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(stream);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Could not write " + filePath);
                    return updates.Keys.ToList();
                }
            }
            return failedSheets;
        }

        private static List<IRow> FindRows(ISheet sheet, string matchColumnName, object matchColumnValue)
        {
            var rows = new List<IRow>();
            int matchColumn = matchColumnName == null ? -1 : GetColumnIndex(sheet, matchColumnName);
            if (matchColumn < 0)
                return rows;
            string wanted = ToCellText(matchColumnValue);
            for (int i = 1; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row != null && string.Equals(GetCellText(row.GetCell(matchColumn)), wanted, StringComparison.OrdinalIgnoreCase))
                    rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Index of the header cell (row 0) whose trimmed text is columnName, ignoring case; -1
        /// when there is none.
        /// </summary>
        public static int GetColumnIndex(ISheet sheet, string columnName)
        {
            IRow header = sheet.GetRow(0);
            if (header == null || columnName == null)
                return -1;
            foreach (ICell cell in header.Cells)
            {
                if (string.Equals(GetCellText(cell)?.Trim(), columnName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return cell.ColumnIndex;
            }
            return -1;
        }

        /// <summary>
        /// Index of the first data row whose cell in the column shows the value (compared as text,
        /// ignoring case, so 5 matches a cell holding 5); -1 when there is none.
        /// </summary>
        public static int GetRowIndex(ISheet sheet, int column, object value)
        {
            if (column < 0)
                return -1;
            string wanted = ToCellText(value);
            for (int i = 1; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row != null && string.Equals(GetCellText(row.GetCell(column)), wanted, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes the value with the cell type that fits it: null clears the cell, numbers become
        /// numeric cells, bool a boolean cell, DateTime a date, strings and enums (by name) text,
        /// and any other object its JSON text, which the loader reads back.
        /// </summary>
        public static void SetCellValue(ICell cell, object value)
        {
            switch (value)
            {
                case null:
                    cell.SetBlank();
                    break;
                case bool boolean:
                    cell.SetCellValue(boolean);
                    break;
                case DateTime dateTime:
                    cell.SetCellValue(dateTime);
                    break;
                case string text:
                    cell.SetCellValue(text);
                    break;
                case Enum enumValue:
                    cell.SetCellValue(enumValue.ToString());
                    break;
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    cell.SetCellValue(JsonConvert.SerializeObject(value));
                    break;
            }
        }

        private static string ToCellText(object value)
        {
            return value switch
            {
                null => "",
                IConvertible convertible when value is not string && value is not Enum && value is not bool
                    => FormatNumber(convertible),
                _ => value.ToString()
            };
        }

        private static string FormatNumber(IConvertible value)
        {
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string GetCellText(ICell cell)
        {
            if (cell == null)
                return "";
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue;
                default:
                    return "";
            }
        }
    }
}

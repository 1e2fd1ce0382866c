/*
 * Writes report rows into an Excel file through NPOI, choosing .xlsx or .xls from the file name.
 * Create builds the workbook and a header row from a map of field id to column title. Each Write
 * call then appends one batch of rows and saves the whole workbook to disk. This allows a large
 * report to be written page by page. Row and column counters, and the column order fixed by the
 * header, carry over between calls. Create must therefore run first, and later batches always
 * continue below the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Zalmevan.Common.Utils;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Zalmevan.Common.Extensions;
namespace Zalmevan.Office365.Operations.Reporting.Exporter {
    public class ExcelSheetManager {
        private string _fileLocation;
        private string _sheetName;
        /// <summary>
        /// The next sheet row to fill. It is 1 after the header, then grows with each data row
        /// across every Write call.
        /// </summary>
        private int _rowNumber 				= 0;
        private int _columnNumber 			= 0;
        /// <summary>
        /// Field ids in header order. Each data row reads its values in this same order, so cells
        /// line up under their titles.
        /// </summary>
        private long[] _columnOrder;
		private bool _isXlsx				= false;

        private HSSFWorkbook _excelWorkBook;
        private HSSFSheet _excellSheet;
		private XSSFWorkbook _xlsxWorkBook;
        private XSSFSheet _xlsxSheet;

        public void Create(string fileLocation, Dictionary<long, string> properties,string sheetName = "Sheet1") {
            try {
                this._fileLocation              = fileLocation;
                this._sheetName                 = sheetName;
				// Any path ending in 'x' or 'X', such as "r.xlsx", gets an XSSF workbook. Every
				// other path, such as "r.xls", gets the older HSSF format.
				if (fileLocation.EndsWith("x") || fileLocation.EndsWith("X")) {
					_xlsxWorkBook               = new XSSFWorkbook();
					_xlsxSheet                  = _xlsxWorkBook.CreateSheet(sheetName) as XSSFSheet;
					_isXlsx						= true;
				}
				else {
					_excelWorkBook              = HSSFWorkbook.Create(NPOI.HSSF.Model.InternalWorkbook.CreateWorkbook());
					_excellSheet                = _excelWorkBook.CreateSheet(sheetName) as HSSFSheet;
				}
                this.CustomMap(properties);
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
        }


        /// <summary>
        /// This only switches the HSSF sheet; it has no effect on .xlsx output.
        /// </summary>
        public void SetSheet(string sheetName) {
            this._excellSheet = this._excelWorkBook.GetSheet(sheetName) as HSSFSheet;
        }
        public void CustomMap(Dictionary<long, string> propertyMap) {
            try {
                this._columnOrder               = new long[propertyMap.Count];
                this._columnNumber              = 0;
                // Takes row 0 on a fresh manager and advances _rowNumber to 1, so data starts on
                // the next row.
                IRow row                        = _isXlsx ? this._xlsxSheet.CreateRow(this._rowNumber++) : this._excellSheet.CreateRow(this._rowNumber++); 
                foreach (KeyValuePair<long, string> dataFieldPair in propertyMap) {
                    var dataField = dataFieldPair.Key;
                    var name = dataFieldPair.Value;
                    try {
                        this._columnOrder[_columnNumber]    = dataField;
                        // A title that fails is logged and skipped without moving _columnNumber,
                        // so the next title reuses that cell.
                        row.CreateCell(_columnNumber)       .SetCellValue(name);
                        this._columnNumber++;
                    } catch (Exception ex) {                        
                        LogUtil.ExceptionWriter(Logger.Util, ex, name);
                    }
                }
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
        }

        public bool Write(List<Dictionary<int,object>> objectList) {
			if (!_isXlsx) {
				return this.WriteXls(objectList);
			}
			return WriteXlsx(objectList);
		}

        public bool WriteXls(IEnumerable<Dictionary<int, object>> objectList) {
            try {
                foreach (var obj in objectList) {
                    IRow row = this._excellSheet.CreateRow(this._rowNumber++);
                    this._columnNumber = 0;

                    foreach (var key in _columnOrder) {
                        // Every row dictionary must hold each header key, converted to int. A
                        // missing key, or an id above int.MaxValue, throws, and the catch below
                        // turns that into false.
                        object value = obj[Convert.ToInt32(key)];
                        // Values are written as text through ToString, so numbers and dates appear
                        // as strings in the sheet. A null value gives an empty cell.
                        row.CreateCell(this._columnNumber++).SetCellValue(value == null ? null : value.ToString());
                    }
                }
                // Create truncates any existing file, so each save fully replaces the previous
                // content.
                using (FileStream stream = new FileStream(this._fileLocation, FileMode.Create, FileAccess.Write)) {
                    _excelWorkBook.Write(stream);
                }
                return true;
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex,("fileLocation:{0} sheetName:{1} rowNum:{2} columnNum:{3}"               .FormatWith(this._fileLocation, this._sheetName, this._rowNumber, this._columnNumber)));
                return false;
            }
        }

        public bool WriteXlsx(List<Dictionary<int, object>> objectList) {
            try {
                // A value above 1 means an earlier call already saved data rows. The workbook is
                // then reloaded from that file and the sheet found by name before appending. For
                // example, after the header and a first batch of 2000 rows, _rowNumber is 2001, so
                // the second batch reloads and starts at row 2001.
                if (this._rowNumber > 1) {
                    using (FileStream inputStream = new FileStream(this._fileLocation, FileMode.Open, FileAccess.Read)) {
                        this._xlsxWorkBook = new XSSFWorkbook(inputStream);
                        this._xlsxSheet = this._xlsxWorkBook.GetSheet(this._sheetName) as XSSFSheet;
                    }
                }
                foreach (var obj in objectList) {
                    IRow row = this._xlsxSheet.CreateRow(this._rowNumber++);
                    this._columnNumber = 0;

                    foreach (var key in _columnOrder) {
                        object value = obj[Convert.ToInt32(key)];
                        row.CreateCell(this._columnNumber++).SetCellValue(value == null ? null : value.ToString());
                    }
                }
                // FileMode.Create replaces the file each time with the full workbook, header and
                // all earlier batches included.
                using (FileStream stream = new FileStream(this._fileLocation, FileMode.Create, FileAccess.Write)) {
                    this._xlsxWorkBook.Write(stream);
                }
                return true;
            } catch (Exception ex) {
                LogUtil.ExceptionWriter(Logger.Util, ex, ("fileLocation:{0} sheetName:{1} rowNum:{2} columnNum:{3}"               .FormatWith(this._fileLocation, this._sheetName, this._rowNumber, this._columnNumber)));
                return false;
            }
        }
    }
}

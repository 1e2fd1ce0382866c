/*
 * Writes rows to a CSV file whose columns are chosen and ordered by a map from column keys to
 * header texts. The constructor opens the file and calls CreateCustomMap, which writes the header
 * row and stores the keys in _columnOrder. Write then emits each row's values in that same key
 * order, and Finish disposes the CSV writer. Failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CsvHelper;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporting.Exporter
{
    public class CsvManager<T>
    {
        private string fileName;
        private StreamWriter textWriter;
        private CsvWriter csvWriter;
        private int _rowNumber;
        private int _columnNumber;
        /// <summary>
        /// Column keys in header order, so each data value lines up under its header. For the map
        /// {5:"Name", 2:"Size"} this holds [5,2], and the row {2:10, 5:"a"} is written as a,10.
        /// </summary>
        private long[] _columnOrder;

        public CsvManager(string csvFilePath, Dictionary<long, string> properties)
        {
            try
            {
                fileName = csvFilePath;
                textWriter = new StreamWriter(fileName);
                csvWriter = new CsvWriter(textWriter);
                csvWriter.Configuration.HasHeaderRecord = true;

                CreateCustomMap(properties);
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, csvFilePath);
            }
        }

        public void CreateCustomMap(Dictionary<long, string> propertyMap)
        {
                try
                {
                    
                    // Each header text is written in the map's enumeration order, and its key is
                    // stored at the same index. NextRecord then ends the header row.
                    _columnOrder = new long[propertyMap.Count];
                    _columnNumber = 0;
                    foreach (KeyValuePair<Int64, String> item in propertyMap)
                    {
                        long columnNo = item.Key;
                        string columnValue = item.Value;

                        try
                        {
                            _columnOrder[_columnNumber] = columnNo;
                            csvWriter.WriteField(item.Value);
                            _columnNumber++;
                        }
                        catch (Exception ex)
                        {
                            LogUtil.ExceptionWriter(Logger.Util, ex, columnValue);
                        }
                    }
                    csvWriter.NextRecord();

                }
                catch (Exception ex)
                {
                    LogUtil.ExceptionWriter(Logger.Util, ex);
                }
        }

        public void Write(List<Dictionary<int, object>> objectList)
        {
            try
            {
                foreach (var objectData in objectList)
                {
                    _columnNumber = 0;
                    foreach (var item in _columnOrder)
                    {
                        // A row that lacks one of the keys, or a key beyond int range, throws
                        // here. The catch logs it and the remaining rows are not written.
                        var val = objectData[Convert.ToInt32(item)];
                        csvWriter.WriteField<object>(val);
                        _columnNumber++;
                    }

                    csvWriter.NextRecord();
                }

            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, fileName);
            }
        }
        
        public void Finish()
        {
            csvWriter.Dispose();
        }
    }
}

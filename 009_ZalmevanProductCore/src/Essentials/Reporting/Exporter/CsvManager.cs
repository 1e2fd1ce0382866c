/*
 * Writes rows of values keyed by property id to a CSV file through CsvHelper. The constructor
 * opens the file as UTF-8, reads the delimiter from app config and then calls CreateCustomMap,
 * which writes the header row and records each column's property id and type in header order.
 * Write then emits each row by looking up those ids in that order, and Finish disposes the writer,
 * which closes the file. Errors during construction are only logged, while errors in Write are
 * logged and rethrown.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Dynamic;
using System.Reflection.Emit;
using System.Resources;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using NHibernate;
using System.Linq.Expressions;
using System.Text;
using System.Xml.XPath;
using System.Text.RegularExpressions;
public class CsvManager<T>
{
    private string fileName;
    private StreamWriter textWriter;
    private CsvWriter csvWriter;
    private int _rowNumber;
    /// <summary>
    /// Counts the fields written in the current header or row; Write resets it to zero for each
    /// row.
    /// </summary>
    private int _columnNumber;
    /// <summary>
    /// Property ids in header order; Write uses them as keys into each row dictionary.
    /// </summary>
    private long[] _columnOrder;
    /// <summary>
    /// The second list entry for each property; only the value "datetime" changes how a cell is
    /// written.
    /// </summary>
    private String[] _columnType;
    public CsvManager(string csvFilePath, Dictionary<long, List<String>> properties, FileMode fileMode = FileMode.OpenOrCreate)
    {
        try
        {
            fileName = csvFilePath;
            textWriter = new StreamWriter(new FileStream(fileName, fileMode), System.Text.Encoding.UTF8);
            var configuration = new CsvConfiguration(CultureInfo.CurrentCulture)
            {
                HasHeaderRecord = true,
            };
            // A missing config value falls back to a comma.
            string csvDelimiter = AppConfig.ReadConfig<string>("csvDelimiter") ?? ",";
            // Turns escape sequences into real characters, so a configured value of \t becomes a
            // tab delimiter.
            csvDelimiter = Regex.Unescape(csvDelimiter);
            configuration.Delimiter = csvDelimiter;
            // leaveOpen is false, so disposing this writer also disposes textWriter; Finish
            // depends on that.
            csvWriter = new CsvWriter(textWriter, configuration, false);
            if (csvDelimiter != ",") Log.Info("CSV Delimiter:'" + csvDelimiter + "'");
            CreateCustomMap(properties);
        }
        catch (Exception e)
        {
            Log.Exception(e, csvFilePath);
        }
    }

    
    /**
     * @param propertyMap key is a id and value is a list of two string source,mapped column name
     */
    public void CreateCustomMap(Dictionary<long, List<string>> propertyMap)
    {
        try
        {
            // Both arrays get one slot per dictionary entry, in dictionary enumeration order.
            _columnOrder = new long[propertyMap.Count];
            _columnType = new string[propertyMap.Count];
            _columnNumber = 0;
            foreach (var customSelect in propertyMap)
            {
                long customSelectKey = customSelect.Key;
                string firstValue = customSelect.Value[0];
                try
                {
                    _columnOrder[_columnNumber] = customSelectKey;
                    _columnType[_columnNumber] = customSelect.Value[1];
                    // The first list entry is the header text, e.g. {5: ["Name","string"]} gives
                    // header Name, id 5 and type string.
                    csvWriter.WriteField(customSelect.Value[0]);
                    _columnNumber++;
                }
                catch (Exception e)
                {
                    Log.Exception(e, firstValue);
                }
            }
            // Ends the header row, so it must come before any Write call.
            csvWriter.NextRecord();
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    public void Write(List<Dictionary<int, object>> objectList)
    {
        DateTime dateValue = default;
        try
        {
            foreach (var dictionary in objectList)
            {
                _columnNumber = 0;
                for (int index = 0; index < _columnOrder.Length; index++)
                {
                    // Row dictionaries use int keys, so the long id is converted; an id beyond int
                    // range throws and is rethrown from Write.
                    var intColumnOrder = Convert.ToInt32(_columnOrder[index]);
                    object columnData;
                    if (!dictionary.ContainsKey(intColumnOrder))
                    {
                        Log.Error(fileName + " propId-" + intColumnOrder + " not found");
                        // A missing id does not stop the row: the cell gets this marker and the
                        // error is logged.
                        columnData = "~~Error while CSV generation~~";
                    }
                    else
                    {
                        columnData = dictionary[intColumnOrder];
                        // Date strings in datetime columns that parse in the current culture are
                        // rewritten in a fixed year-month-day 24-hour format.
                        if (_columnType[index] == "datetime" && columnData is string dateText &&
                            DateTime.TryParse(dateText, out dateValue))
                            columnData = dateValue.ToString("yyyy-MM-dd HH:mm:ss"); //default datetime csv format
                        else if (columnData is string monthText && 
                            Regex.IsMatch(monthText,"(?i)(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)")  &&
                            DateTime.TryParse(monthText, out dateValue)
                        )
                            columnData = "=\"" + columnData + "\""; //excel may convert such a string as a date, this format keep it as text
                    }

                    // Null values become empty fields.
                    csvWriter.WriteField(columnData ?? "");
                    _columnNumber++;
                }
                csvWriter.NextRecord();
            }
        }
        catch (Exception e)
        {
            Log.Exception(e, fileName);
            throw;
        }
    }

    public void Finish()
    {
        // Flushes the pending output and closes the file stream; call it once, after the last
        // Write.
        csvWriter.Dispose();
    }
}

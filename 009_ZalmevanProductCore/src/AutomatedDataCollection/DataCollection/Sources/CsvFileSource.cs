using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources
{
    /// <summary>
    /// A CSV file uploaded to a workflow: the first row holds the column names, every other row
    /// one record. Rows with fewer or more values than the header are not given out; their row
    /// numbers (the header is row 1) are kept in unableToProcessRowNos.
    /// </summary>
    public class CsvFileSource : BaseSource
    {
        private readonly IFormFile formFile;
        /// <summary>
        /// Property name to value, set on every record that SyncData stores (batch id, defaults…).
        /// </summary>
        private readonly Dictionary<string, object> specialPropertiesWithValues;
        /// <summary>
        /// Column name of the file to property name of the persistent model.
        /// </summary>
        private Dictionary<string, string> csvHeadersToPropertyNames = new Dictionary<string, string>();

        public bool hasDuplicateHeaderColumns;
        public Dictionary<string, List<long>> unableToProcessRowNos = new Dictionary<string, List<long>>();

        public CsvFileSource(IFormFile formFile, Dictionary<string, object> specialPropertiesWithValues)
        {
            this.formFile = formFile;
            this.specialPropertiesWithValues = specialPropertiesWithValues ?? new Dictionary<string, object>();
        }

        public void init(Dictionary<string, string> csvHeadersToPMmapping)
        {
            csvHeadersToPropertyNames = csvHeadersToPMmapping ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads the file from its start: the header fills propertyNames (and hasDuplicateHeaderColumns),
        /// then each well-formed row is given as column name to value.
        /// </summary>
        public override IEnumerable<Dictionary<string, string>> GetData()
        {
            unableToProcessRowNos = new Dictionary<string, List<long>>();

            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                BadDataFound = null,
                MissingFieldFound = null,
                DetectColumnCountChanges = false
            };

            using (var reader = new StreamReader(formFile.OpenReadStream()))
            using (var csv = new CsvReader(reader, config))
            {
                if (!csv.Read())
                    yield break;
                csv.ReadHeader();

                string[] headers = csv.HeaderRecord.Select(header => header.Trim()).ToArray();
                propertyNames = headers.ToList();
                hasDuplicateHeaderColumns = headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length;

                while (csv.Read())
                {
                    string[] values = csv.Parser.Record;
                    if (values.Length < headers.Length)
                    {
                        AddUnableToProcessRowNo("lessColsPresentInRow", csv.Parser.Row);
                        continue;
                    }
                    if (values.Length > headers.Length)
                    {
                        AddUnableToProcessRowNo("moreColsPresentInRow", csv.Parser.Row);
                        continue;
                    }

                    Dictionary<string, string> row = new Dictionary<string, string>();
                    for (int i = 0; i < headers.Length; i++)
                    {
                        row[headers[i]] = values[i];
                    }
                    yield return row;
                }
            }
        }

        private void AddUnableToProcessRowNo(string reason, long rowNo)
        {
            if (!unableToProcessRowNos.ContainsKey(reason))
                unableToProcessRowNos[reason] = new List<long>();
            unableToProcessRowNos[reason].Add(rowNo);
        }

        /// <summary>
        /// Stores every row of the file as a record of the persistent model: the columns that init
        /// mapped to a property, plus the special properties. Conversion and validation errors are
        /// kept on the record (DataCollectionManager.GetToBeUpdatedRecords). Returns the number of
        /// records stored.
        /// </summary>
        public long SyncData(string persistentModel)
        {
            long storedRows = 0;
            foreach (Dictionary<string, string> rowData in GetData())
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                foreach (var cell in rowData)
                {
                    if (csvHeadersToPropertyNames.TryGetValue(cell.Key, out string propertyName))
                        properties[propertyName] = cell.Value;
                }
                foreach (var specialProperty in specialPropertiesWithValues)
                {
                    properties[specialProperty.Key] = specialProperty.Value;
                }

                object record = DataCollectionManager.GetToBeUpdatedRecords(persistentModel, null, properties, true);
                if (DBService.Insert(record))
                    storedRows++;
                else
                    Log.Error($"A row of the file {formFile.FileName} could not be stored in {persistentModel}");
            }
            return storedRows;
        }
    }
}

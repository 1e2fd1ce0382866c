/*
 * Turns a JSON array of objects into BaseSource's propertyNames, property types and sampleData
 * rows for a view. GetData yields nothing, so rows are reachable only through sampleData.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources
{
    public class JsonFileSource: BaseSource
    {
        public override IEnumerable<Dictionary<string, string>> GetData()
        {
            return Enumerable.Empty<Dictionary<string, string>>();
        }

        public void ProcessData(string rawData, ViewInfo viewInfo)
        {
            // The array must have at least one element, because its first object defines the
            // columns.
            JArray jarray = JArray.Parse(rawData);
            JObject first = (JObject)(jarray.ElementAt(0));
            List<string> jsonNames = new List<string>();
            foreach (var firstEntry in first.Properties())
            {
                // Names are sanitized for storage, but values are looked up by the raw JSON name,
                // so every object needs every property of the first.
                string propertyName = ToValidVariableName(firstEntry.Name);
                jsonNames.Add(firstEntry.Name);
                propertyNames_To_PropertyTypes.Add(propertyName, "");
                propertyNames.Add(propertyName);
            }

            foreach (var obj in jarray)
            {
                List<string> values = new List<string>();
                foreach (var name in jsonNames)
                {
                    values.Add(obj[name].ToString());
                }

                sampleData.Add(values);
            }

            // Types start empty and are filled in once all rows are collected.
            FindPropertyTypes();
            computePropertyDetails(viewInfo);
        }

    }
}

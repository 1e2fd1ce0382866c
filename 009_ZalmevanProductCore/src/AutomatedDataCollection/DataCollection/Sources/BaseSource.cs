using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources
{
    /// <summary>
    /// A source of rows for the ETL tables: each row is a map of column name to the value as text.
    /// Sources that define a new table also fill propertyNames and sampleData, from which
    /// FindPropertyTypes works out the type of each column and computePropertyDetails writes the
    /// columns into the ViewInfo.
    /// </summary>
    public abstract class BaseSource
    {
        public List<string> propertyNames = new List<string>();
        public Dictionary<string, string> propertyNames_To_PropertyTypes = new Dictionary<string, string>();
        /// <summary>
        /// Rows of values, each in the order of propertyNames_To_PropertyTypes.Keys.
        /// </summary>
        public List<List<string>> sampleData = new List<List<string>>();

        public abstract IEnumerable<Dictionary<string, string>> GetData();

        /// <summary>
        /// Turns a column name into a name that a generated property may take: letters, digits and
        /// '_' stay, every other character becomes '_', and a name that would start with a digit
        /// (or is empty) gets a leading '_'.
        /// </summary>
        public static string ToValidVariableName(string name)
        {
            StringBuilder validName = new StringBuilder();
            foreach (char c in name ?? "")
            {
                validName.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            if (validName.Length == 0 || char.IsDigit(validName[0]))
                validName.Insert(0, '_');
            return validName.ToString();
        }

        /// <summary>
        /// Gives each column the narrowest type (of DataType) that all its non-empty sample values
        /// parse as; a column with no value, or with values of no single type, is a string.
        /// </summary>
        public void FindPropertyTypes()
        {
            List<string> names = propertyNames_To_PropertyTypes.Keys.ToList();
            for (int i = 0; i < names.Count; i++)
            {
                List<string> values = sampleData.Where(row => row.Count > i && !string.IsNullOrWhiteSpace(row[i])).Select(row => row[i].Trim()).ToList();
                propertyNames_To_PropertyTypes[names[i]] = FindType(values);
            }
        }

        private static string FindType(List<string> values)
        {
            if (values.Count == 0) return DataType.StringType;
            if (values.All(v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) return DataType.IntType;
            if (values.All(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) return DataType.LongType;
            if (values.All(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return DataType.FloatType;
            if (values.All(v => bool.TryParse(v, out _))) return DataType.BoolType;
            if (values.All(v => Guid.TryParse(v, out _))) return DataType.GuidType;
            if (values.All(v => DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out _))) return DataType.DateTimeType;
            return DataType.StringType;
        }

        /// <summary>
        /// Writes each column, with the type FindPropertyTypes gave it, as a normal property of the
        /// view.
        /// </summary>
        public void computePropertyDetails(ViewInfo viewInfo)
        {
            foreach (var nameAndType in propertyNames_To_PropertyTypes)
            {
                viewInfo.normalPropertiesDetails[nameAndType.Key] = new PropertyDetails(nameAndType.Key, string.IsNullOrEmpty(nameAndType.Value) ? DataType.StringType : nameAndType.Value);
            }
        }

        /// <summary>
        /// ConvertStringToParticularType for a type given by its full name. An unknown type name is
        /// returned as an exception like any other failure.
        /// </summary>
        public static object ConvertStringToParticularType(object value, string typeFullName)
        {
            Type type = Type.GetType(typeFullName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeFullName)).FirstOrDefault(t => t != null);
            if (type == null)
                return new ArgumentException($"Unknown type {typeFullName} for the value {value}");
            return ConvertStringToParticularType(value, type);
        }

        /// <summary>
        /// Converts a value (mostly the text of a cell) to the type of the property it goes in. A
        /// value that can't be converted is not thrown: the exception is returned in place of the
        /// value, for the caller to record against the row.
        /// </summary>
        public static object ConvertStringToParticularType(object value, Type type)
        {
            try
            {
                return ObjectUtil.ConvertToType(value is string text ? text.Trim() : value, type);
            }
            catch (Exception ex)
            {
                return new FormatException($"'{value}' is not a valid {(Nullable.GetUnderlyingType(type) ?? type).Name}", ex);
            }
        }

        /// <summary>
        /// The value of a management attribute given as text, converted to type (the attribute's
        /// data type). A value that does not convert gives null, and is logged.
        /// </summary>
        public static object Transform(Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute, Type type, string value)
        {
            object convValue = ConvertStringToParticularType(value, type ?? typeof(string));
            if (convValue is Exception convException)
            {
                Log.Error($"Value of {attribute?.attributeName} can't be transformed: {convException.Message}");
                return null;
            }
            return convValue;
        }
    }
}

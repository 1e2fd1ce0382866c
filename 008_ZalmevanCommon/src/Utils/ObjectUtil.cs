using System;
using System.Collections;
using System.Collections.Specialized;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Common.Utils
{
    public static class ObjectUtil
    {
        /// <summary>
        /// The object as text: null stays null, a string is returned as it is, anything else
        /// through its ToString.
        /// </summary>
        public static string GetAsString(object obj)
        {
            if (obj == null) return null;
            return obj as string ?? obj.ToString();
        }

        /// <summary>
        /// The named public properties of the object as "name: value" pairs joined by ", ", e.g.
        /// "initUrl: https://..., isDeltaLink: True"; a name the object has no property for is left out.
        /// </summary>
        public static string GetAsString(this object source, string propertyName, params string[] propertyNames)
        {
            if (source == null) return null;
            var type = source.GetType();
            return string.Join(", ", new[] { propertyName }.Concat(propertyNames)
                .Select(name => (name, property: type.GetProperty(name)))
                .Where(x => x.property != null && x.property.GetIndexParameters().Length == 0)
                .Select(x => $"{x.name}: {GetAsString(x.property.GetValue(source))}"));
        }

        /// <summary>
        /// The value under key in a query string, query collection, name-value collection or
        /// dictionary, as text; null when the key is not there.
        /// </summary>
        public static string GetAsString(object source, string key)
        {
            switch (source)
            {
                case null:
                    return null;
                case QueryString queryString:
                    return queryString.HasValue && QueryHelpers.ParseQuery(queryString.Value).TryGetValue(key, out var queryValues) ? queryValues.ToString() : null;
                case IQueryCollection query:
                    return query.TryGetValue(key, out var values) ? values.ToString() : null;
                case NameValueCollection nameValues:
                    return nameValues[key];
                case IDictionary dictionary:
                    return dictionary.Contains(key) ? GetAsString(dictionary[key]) : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the value to the given type: null gives null (or the default of a value type),
        /// a value already of the type is returned as it is, enums are read from their name or
        /// number, Guids from text, simple values through Convert.ChangeType and anything else
        /// through JSON.
        /// </summary>
        public static object ConvertToType(this object value, Type type)
        {
            if (type == null) return value;
            Type targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull || (value is string s && s.Length == 0 && targetType != typeof(string)))
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (targetType.IsInstanceOfType(value)) return value;
            if (value is JToken token) return token.ToObject(targetType);
            if (targetType.IsEnum)
                return value is string enumText ? Enum.Parse(targetType, enumText, true) : Enum.ToObject(targetType, Convert.ChangeType(value, Enum.GetUnderlyingType(targetType)));
            if (targetType == typeof(Guid)) return Guid.Parse(value.ToString());
            if (targetType == typeof(string)) return value.ToString();
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
                return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
            string json = value as string ?? JsonConvert.SerializeObject(value);
            return JsonConvert.DeserializeObject(json, targetType);
        }

        public static T ConvertToType<T>(object value)
        {
            return (T)ConvertToType(value, typeof(T));
        }
    }
}

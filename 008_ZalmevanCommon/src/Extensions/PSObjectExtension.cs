using System.Collections;
using System.Management.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Common.Extensions
{
    public static class PSObjectExtension
    {
        /// <summary>
        /// The PowerShell object as an instance of T: each of its properties is set on the member of
        /// T with the same name (case ignored). Nested objects and lists are carried over as such; a
        /// value that does not fit its member leaves that member at its default. Gives default(T)
        /// when the object is null or cannot be converted, logging why when printException is set.
        /// </summary>
        public static T PsObjectToCSObject<T>(this PSObject psObject, bool printException = false)
        {
            if (psObject == null) return default;
            try
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings
                {
                    Error = (sender, args) => args.ErrorContext.Handled = true
                });
                return ToJToken(psObject, 0).ToObject<T>(serializer);
            }
            catch (Exception e)
            {
                if (printException)
                    Log.Exception(e, $"Unable to convert the PowerShell object to {typeof(T).Name}");
                return default;
            }
        }

        private const int MaxDepth = 8;

        private static JToken ToJToken(object value, int depth)
        {
            if (value is PSObject psObject)
            {
                // Objects from a remote session come back as property bags; their properties are
                // on the wrapper, not on the base object.
                if (psObject.BaseObject is PSCustomObject || psObject.BaseObject == null || depth == 0)
                {
                    var properties = new JObject();
                    foreach (var property in psObject.Properties)
                    {
                        object propertyValue;
                        try { propertyValue = property.Value; }
                        catch (GetValueException) { continue; }
                        properties[property.Name] = depth < MaxDepth ? ToJToken(propertyValue, depth + 1) : JValue.CreateNull();
                    }
                    return properties;
                }
                value = psObject.BaseObject;
            }
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case string or bool or char or DateTime or DateTimeOffset or Guid or TimeSpan or Uri or decimal or double or float:
                    return new JValue(value);
                case Enum:
                    return new JValue(value.ToString());
                case var primitive when primitive.GetType().IsPrimitive:
                    return new JValue(primitive);
                case IDictionary dictionary:
                    var entries = new JObject();
                    foreach (DictionaryEntry entry in dictionary)
                        entries[Convert.ToString(entry.Key)] = depth < MaxDepth ? ToJToken(entry.Value, depth + 1) : JValue.CreateNull();
                    return entries;
                case IEnumerable items:
                    var list = new JArray();
                    foreach (var item in items)
                        list.Add(depth < MaxDepth ? ToJToken(item, depth + 1) : JValue.CreateNull());
                    return list;
                default:
                    return new JValue(value.ToString());
            }
        }
    }
}

/*
 * Lets a string property carry raw JSON. On read, any JSON token is kept as compact text; on
 * write, that text goes out unquoted.
 */
using System;
using Newtonsoft.Json;

#nullable enable

namespace Zalmevan.Common.Utils
{
    public class RawJsonStringConverter : JsonConverter<string>
    {
        public override string ReadJson(JsonReader reader, Type objectType, string? existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // Reads the whole token, whether object, array or scalar, and writes it back out
            // without indentation.
            return Newtonsoft.Json.Linq.JToken.ReadFrom(reader).ToString(Formatting.None);
        }

        public override void WriteJson(JsonWriter writer, string? value, JsonSerializer serializer)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The value is written as it is, with no escaping, so it must already be valid
                // JSON.
                writer.WriteRawValue(value);
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}

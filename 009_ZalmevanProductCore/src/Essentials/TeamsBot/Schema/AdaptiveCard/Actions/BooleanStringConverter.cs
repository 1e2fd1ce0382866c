using System;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    /// <summary>
    /// Reads a bool that the card may hold as true/false or as the strings "true"/"false", and
    /// writes it as a bool.
    /// </summary>
    public class BooleanStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool) || objectType == typeof(bool?) || objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType == JsonToken.Boolean)
                return (bool)reader.Value;
            return bool.Parse(reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue(value is bool b ? b : bool.Parse(value.ToString()));
        }
    }
}

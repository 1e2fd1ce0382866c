/*
 * Stores a Json.NET JObject in MessagePack as its JSON text, with nil standing for null, and
 * parses that text back into a JObject when reading. Any resolver that lists this formatter can
 * then carry JObject values, which otherwise have no MessagePack representation of their own.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public class JObjectFormatter : IMessagePackFormatter<JObject>
    {
        public void Serialize(ref MessagePackWriter writer, JObject value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
            }
            else
            {
                // JToken.ToString produces indented JSON, so the stored string includes
                // whitespace.
                string jsonString = value.ToString();
                writer.Write(jsonString);
            }
        }

        public JObject Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // TryReadNil consumes the nil token only when one is present, so a null written above
            // comes back as null.
            if (reader.TryReadNil())
            {
                return null;
            }
            else
            {
                string jsonString = reader.ReadString();
                // JObject.Parse throws if the text is not a JSON object.
                return JObject.Parse(jsonString);
            }
        }
    }
}

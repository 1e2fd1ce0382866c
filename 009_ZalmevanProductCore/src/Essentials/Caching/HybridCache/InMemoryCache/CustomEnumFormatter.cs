/*
 * Writes an enum to MessagePack as a 32-bit integer and rebuilds it from that integer, so the
 * payload holds the numeric value rather than the member name.
 */
using System;
using MessagePack;
using MessagePack.Formatters;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public class CustomEnumFormatter<T> : IMessagePackFormatter<T> where T : Enum
    {
        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            // Convert.ToInt32 throws OverflowException for an enum value outside the int range.
            writer.Write(Convert.ToInt32(value));
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (T) Enum.ToObject(typeof(T), reader.ReadInt32());
        }
    }
}

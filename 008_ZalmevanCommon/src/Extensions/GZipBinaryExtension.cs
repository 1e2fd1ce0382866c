using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalmevan.Common.Extensions;

/// <summary>
/// Binary-formatter serialization, gzip-compressed, for the types that BinarySerializationExtension
/// can't hand to MessagePack (NHibernate criteria and the types registered there).
/// </summary>
public static class GZipBinaryExtension
{
#pragma warning disable SYSLIB0011
    public static byte[] ConvertToBinaryWithGZipCompression(this object obj)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        {
            new BinaryFormatter().Serialize(gzip, obj);
        }
        return output.ToArray();
    }

    public static object ConvertToObjectWithUnGZipCompressionForType(this Stream stream, Type type)
    {
        using var gzip = new GZipStream(stream, CompressionMode.Decompress, true);
        var obj = new BinaryFormatter().Deserialize(gzip);
        if (obj != null && !type.IsInstanceOfType(obj))
            throw new InvalidCastException($"{obj.GetType().FullName} is not {type.FullName}");
        return obj;
    }

    public static object ConvertToObjectWithUnGZipCompressionForType(this byte[] data, Type type)
    {
        using var stream = new MemoryStream(data);
        return stream.ConvertToObjectWithUnGZipCompressionForType(type);
    }
#pragma warning restore SYSLIB0011

    /// <summary>
    /// Rough size in bytes of a dictionary key or value: strings count two bytes a character,
    /// primitives their own size, anything else its JSON length plus one reference.
    /// </summary>
    public static long GetObjectSize<T>(this T obj)
    {
        switch (obj)
        {
            case null: return IntPtr.Size;
            case string s: return 20 + (long)s.Length * 2;
            case bool: case byte: case sbyte: return 1;
            case char: case short: case ushort: return 2;
            case int: case uint: case float: return 4;
            case long: case ulong: case double: case DateTime: case TimeSpan: return 8;
            case decimal: case Guid: return 16;
            default: return IntPtr.Size + System.Text.Encoding.UTF8.GetByteCount(Newtonsoft.Json.JsonConvert.SerializeObject(obj));
        }
    }
}

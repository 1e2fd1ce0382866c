/*
 * Picks a serialization format for each type and uses the same choice when writing and reading. A
 * type takes the ConvertToBinaryWithGZipCompression / ConvertToObjectWithUnGZipCompressionForType
 * path when its assembly full name or its assembly-qualified name is in one of two static sets.
 * Every other type goes through MessagePackSerializer. Serialize decides by the object's runtime
 * type and DeserializeForType by the requested type, so a payload must be read as the type it was
 * written with, under the same registrations. Registrations should therefore happen before any
 * payload is written or read.
 */
using System.Collections.Concurrent;
using System.Reflection;
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;

namespace Zalmevan.Common.Extensions;

public static class BinarySerializationExtension
{
    /// <summary>
    /// Starts with the NHibernate assembly that holds DetachedCriteria, so all of its types take
    /// the compressed path without being registered.
    /// </summary>
    static HashSet<string> _assembliesRequiredBinaryFormatter = new HashSet<string>
    {
        typeof(NHibernate.Criterion.DetachedCriteria).Assembly.FullName,
    };

    static HashSet<string> _typesRequiredBinaryFormatter = new HashSet<string>();

    /// <summary>
    /// Matching uses the exact full-name string, so a different assembly version produces a
    /// different name; adding a name twice has no effect.
    /// </summary>
    public static void RegisterAssembly(string assemblyFullName)
         => _assembliesRequiredBinaryFormatter.Add(assemblyFullName);

     public static void RegisterType(string assemblyQualifiedName)
         => _typesRequiredBinaryFormatter.Add(assemblyQualifiedName);

     static void NeedToUseBinaryFormatter(Type type, out bool useBinaryFormatter)
         => useBinaryFormatter = IsBinaryFormattableAssembly(type) || IsBinaryFormattableType(type);

     static bool IsBinaryFormattableAssembly(Type type)
         => _assembliesRequiredBinaryFormatter.Contains(type.Assembly.FullName);

     static bool IsBinaryFormattableType(Type type)
        => _typesRequiredBinaryFormatter.Contains(type.AssemblyQualifiedName);

     #region Object Serialization for all

     static byte[] _BinarySerialization<T>(this T obj) {
         return MessagePackSerializer.Serialize(obj);
     }

     public static byte[] Serialize(this object obj)
     {
         // Uses the runtime type, so an object typed as object is still routed by its concrete
         // type; a null obj throws here.
         NeedToUseBinaryFormatter(obj.GetType(), out bool useBinaryFormatter);

         if (useBinaryFormatter)
             return obj.ConvertToBinaryWithGZipCompression();

         return obj._BinarySerialization();
     }

     #endregion

     #region Object Deserialization for all

     /// <summary>
     /// The cast to T throws if the decoded object is not assignable to T.
     /// </summary>
     public static T Deserialize<T>(this object data)
        => (T) data.DeserializeForType(typeof(T));

     static T BinaryDeserialization<T>(this byte[] data)
     {
         return (T) data.BinaryDeserializationForType(typeof(T));
     }

     static T BinaryDeserialization<T>(this Stream stream)
     {
         return (T) stream.BinaryDeserializationForType(typeof(T));
     }
     
     static object BinaryDeserializationForType(this Stream stream,Type type)
     {
         return MessagePackSerializer.Deserialize(type, stream);
     }
     
     static object BinaryDeserializationForType(this byte[] data,Type type)
     {
         return MessagePackSerializer.Deserialize(type, data);
     }

     
     public static object DeserializeForType(this object data, Type type)
     {
         // The format is chosen from the requested type because the raw bytes carry no marker of
         // which format wrote them.
         NeedToUseBinaryFormatter(type, out bool useBinaryFormatter);
         
         if (data is Stream stream)
         {
             if (useBinaryFormatter)
             {
                 return stream.ConvertToObjectWithUnGZipCompressionForType(type);
             }
             
             return stream.BinaryDeserializationForType(type);
         }
         else if (data is byte[] bytes)
         {
             if (useBinaryFormatter)
                 return bytes.ConvertToObjectWithUnGZipCompressionForType(type);

             return bytes.BinaryDeserializationForType(type);
         }
        
         // Any input other than a Stream or a byte[] is rejected.
         throw new Exception($"{data.GetType().AssemblyQualifiedName} should not be deserialized type should be stream or byte[]");
     }
     #endregion
}

#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#endregion

namespace Zalmevan.Common.Utils
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Round-trips the object through binary serialization, so every type in the graph must be
        /// serializable.
        /// </summary>
        public static T DeepClone<T>(this T obj)
            where T : class
        {
            if (obj == null) return default;
            var formatter = new System.Runtime.Serialization.Formatters.Binary.
                BinaryFormatter();
            //Mark the unserializable objects with [NonSerialized]
            using (var stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, obj);
                stream.Seek(0, System.IO.
                    SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }

        public static T ToObject<T>(this IDictionary<string, object> source)
            where T : class, new()
        {
            var someObject = new T();
            var someObjectType = someObject.GetType();

            // Every dictionary key must name a public property of T with a compatible type;
            // otherwise GetProperty or SetValue throws.
            foreach (var item in source) someObjectType.GetProperty(item.Key).SetValue(someObject, item.Value, null);

            return someObject;
        }

        public static IDictionary<string, object> AsDictionary(this object source,
            BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
        {
            // By default only public instance properties declared on the runtime type itself are
            // included, not inherited ones.
            return source.GetType().GetProperties(bindingAttr).ToDictionary
            (
                propInfo => propInfo.Name,
                propInfo => propInfo.GetValue(source, null)
            );
        }
    }
}

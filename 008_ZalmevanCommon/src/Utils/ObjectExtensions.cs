/*
 * Adds object helpers: a deep copy that hands the work to GenericExtension.DeepCopy, and
 * reflection-based conversion between an object and a name-to-value dictionary of its properties.
 */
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
        /// A copy of the whole object graph (GenericExtension.DeepCopy): the runtime no longer has the
        /// binary serialization that this copy once round-tripped through.
        /// </summary>
        public static T DeepClone<T>(this T obj)
            where T : class
        {
            if (obj == null) return default;
            return Zalmevan.Common.Extensions.GenericExtension.DeepCopy(obj);
        }

        public static T ToObject<T>(this IDictionary<string, object> source)
            where T : class, new()
        {
            var someObject = new T();
            var someObjectType = someObject.GetType();

            // Each key must name a public property of T; otherwise GetProperty returns null and
            // SetValue throws. Each value must also be assignable to that property's type.
            foreach (var item in source) someObjectType.GetProperty(item.Key).SetValue(someObject, item.Value, null);

            return someObject;
        }

        public static IDictionary<string, object> AsDictionary(this object source,
            BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
        {
            // By default, only public instance properties declared on the runtime type itself are
            // read, so inherited properties are left out.
            return source.GetType().GetProperties(bindingAttr).ToDictionary
            (
                propInfo => propInfo.Name,
                propInfo => propInfo.GetValue(source, null)
            );
        }
    }
}

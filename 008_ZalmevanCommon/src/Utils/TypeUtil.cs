/*
 * Resolves type names and classifies collection types. Name lookup tries Type.GetType first, then
 * scans the assemblies loaded into the current AppDomain and returns the first match, or null.
 */
using System;
using System.Linq;
using System.Collections;
using Zalmevan.Common;

namespace Zalmevan.Common.Utils
{
    public static class TypeUtil
    {
        public static Type GetType(string typeName)
        {
            try
            {
                // Without an assembly-qualified name, this searches only the calling assembly and
                // mscorlib, which is why the loop below scans the other loaded assemblies.
                var type = Type.GetType(typeName);
                if (type != null)
                {
                    return type;
                }

                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = a.GetType(typeName);
                    if (type != null)
                    {
                        return type;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Rewraps any failure, such as a null name, keeping the message and the original
                // as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        public static bool IsMultiValuedType(this Type type)
        {
            if (type.IsArray) //works for arrays or objects that are derived from arrays
            {
                return true;
            }

            // Any non-generic IEnumerable counts, so lists and dictionaries do. String is excluded
            // even though it is enumerable.
            if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
            {
                return true;
            }

            return false;
        }

        public static bool IsEnumerableOf(Type enumerableType, Type itemType)
        {
            if (enumerableType == null || itemType == null)
            {
                return false;
            }

            if (enumerableType == typeof(string))
            {
                return false;
            }

            // Requires an implemented IEnumerable<> whose argument is exactly itemType: List<int>
            // with int is true, and with object is false.
            return enumerableType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>) && i.GetGenericArguments()[0] == itemType);
        }
    }
}

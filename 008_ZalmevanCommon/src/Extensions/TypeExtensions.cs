/*
 * Reflection helpers: finding a public method by name and genericness, producing and caching a
 * type's default value, and testing for Guid or Guid?.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Specialized;


namespace Zalmevan.Common.Extensions
{
    public static class TypeExtensions
    {
        static HybridDictionary defaultValueMap = new HybridDictionary();

        public static MethodInfo GetMethod(this Type type, string name, bool generic)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Returns the first public method with that name whose IsGenericMethod matches, or
            // null when none does; among overloads, whichever GetMethods lists first wins.
            return type.GetMethods().FirstOrDefault(method => method.Name == name && method.IsGenericMethod == generic);
        }

        /// <summary>
        /// returns default corresponding to T if available else null
        /// </summary>
        public static object? GetDefaultValue(this Type type)
        {
            // Reference types give null; a value type's zeroed default is created once with
            // Activator.CreateInstance and cached per Type in defaultValueMap.
            if (!type.IsValueType)
            {
                return null;
            }

            if (defaultValueMap.Contains(type))
            {
                return defaultValueMap[type];
            }

            object? defaultValue = Activator.CreateInstance(type);
            defaultValueMap[type] = defaultValue;
            return defaultValue;
        }

        public static bool IsGuidOrNullableGuid(this Type type)
        {
            return (type == typeof(Guid) || Nullable.GetUnderlyingType(type) == typeof(Guid));
        }
    }
}

using System.Collections;
using System.Reflection;
using Newtonsoft.Json;

namespace Zalmevan.Common.Extensions
{
    public static class GenericExtension
    {
        /// <summary>
        /// The object as JSON, indented unless isPrettyFormat is false; null-valued members are left out when serializeNull is false.
        /// A member that refers back to an object being written is left out, so objects such as the PowerShell results that
        /// callers log (a PSObject's methods refer to it) serialize instead of throwing.
        /// </summary>
        public static string ToJsonString<T>(this T obj, bool isPrettyFormat = true, bool serializeNull = true)
        {
            return JsonConvert.SerializeObject(obj, isPrettyFormat ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = serializeNull ? NullValueHandling.Include : NullValueHandling.Ignore, ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
            /// <summary>
        /// A copy of the whole object graph: every object reachable from obj is copied once (shared and
        /// cyclic references stay shared and cyclic in the copy); strings, delegates and reflection members (types, methods) are
        /// shared.
        /// </summary>
        public static T DeepCopy<T>(this T obj)
        {
            return (T)DeepCopyObject(obj, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object DeepCopyObject(object source, Dictionary<object, object> copies)
        {
            if (source == null) return null;
            var type = source.GetType();
            if (type.IsPrimitive || type.IsEnum || source is string || source is Delegate || source is MemberInfo || source is decimal || source is DateTime) return source;
            if (copies.TryGetValue(source, out var done)) return done;
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!type.GetElementType().IsPrimitive)
                {
                    for (long i = 0; i < array.Length; i++)
                    {
                        var indices = new int[array.Rank];
                        long rest = i;
                        for (int d = array.Rank - 1; d >= 0; d--)
                        {
                            indices[d] = (int)(rest % array.GetLength(d)) + array.GetLowerBound(d);
                            rest /= array.GetLength(d);
                        }
                        arrayCopy.SetValue(DeepCopyObject(array.GetValue(indices), copies), indices);
                    }
                }
                return arrayCopy;
            }
            var copy = memberwiseClone.Invoke(source, null);
            copies[source] = copy;
            for (var t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsPrimitive || field.FieldType.IsEnum) continue;
                    field.SetValue(copy, DeepCopyObject(field.GetValue(source), copies));
                }
            }
            return copy;
        }

        /// <summary>
        /// A copy made by writing the object as JSON and reading it back as its own type, so only what
        /// JSON carries is copied.
        /// </summary>
        public static T CloneByJson<T>(this T obj)
        {
            if (obj == null) return default;
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(obj), obj.GetType());
        }

        /// <summary>
        /// The object's public properties by name; a dictionary gives its own entries.
        /// </summary>
        public static Dictionary<string, object> ObjectToDictionary(this object obj)
        {
            if (obj == null) return null;
            if (obj is IDictionary<string, object> stringDictionary) return new Dictionary<string, object>(stringDictionary);
            var result = new Dictionary<string, object>();
            if (obj is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary) result[entry.Key.ToString()] = entry.Value;
                return result;
            }
            foreach (var property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetIndexParameters().Length == 0 && property.CanRead)
                    result[property.Name] = property.GetValue(obj);
            }
            return result;
        }

        public static bool EqualsAnyOf<T>(this T value, params T[] values)
        {
            return values != null && values.Contains(value);
        }

        /// <summary>
        /// The object as compact JSON with null-valued members left out.
        /// </summary>
        public static string ToNonNullJson<T>(this T obj) => obj.ToJsonString(false, false);

        /// <summary>
        /// Copies every public property value of source to the target's public property of the same
        /// name, where the target has a setter and the value fits its type.
        /// </summary>
        public static void CopyPropertiesTo<TSource, TTarget>(this TSource source, TTarget target)
            => CopyProperties(source, target, (sourceValue, targetValue) => true);

        /// <summary>
        /// Like CopyPropertiesTo, but only fills the target's properties that still hold their
        /// default (null, 0, false, ...); values already set on the target stay.
        /// </summary>
        public static void CopyPropertiesIfDefault<TSource, TTarget>(this TSource source, TTarget target)
            => CopyProperties(source, target, (sourceValue, targetValue) => IsDefault(targetValue));

        /// <summary>
        /// Like CopyPropertiesTo, but only copies the source's values that are neither null nor their
        /// type's default; the target keeps its value for the others.
        /// </summary>
        public static void CopyPropertiesIfNotNullAndDefault<TSource, TTarget>(this TSource source, TTarget target)
            => CopyProperties(source, target, (sourceValue, targetValue) => !IsDefault(sourceValue));

        private static void CopyProperties(object source, object target, Func<object, object, bool> shouldCopy)
        {
            if (source == null || target == null) return;
            // A property hidden by one of the same name ("new") in a derived class is listed twice;
            // the derived one, listed first, is used.
            var targetProperties = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .GroupBy(property => property.Name).ToDictionary(group => group.Key, group => group.First());
            foreach (var sourceProperty in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                         .GroupBy(property => property.Name).Select(group => group.First()))
            {
                if (!sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length != 0) continue;
                if (!targetProperties.TryGetValue(sourceProperty.Name, out var targetProperty) || !targetProperty.CanWrite || targetProperty.GetSetMethod() == null
                    || targetProperty.GetIndexParameters().Length != 0) continue;
                var sourceValue = sourceProperty.GetValue(source);
                if (sourceValue == null ? targetProperty.PropertyType.IsValueType && Nullable.GetUnderlyingType(targetProperty.PropertyType) == null
                                        : !targetProperty.PropertyType.IsInstanceOfType(sourceValue)) continue;
                if (shouldCopy(sourceValue, targetProperty.CanRead ? targetProperty.GetValue(target) : null))
                    targetProperty.SetValue(target, sourceValue);
            }
        }

        private static bool IsDefault(object value)
            => value == null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));
    }
}

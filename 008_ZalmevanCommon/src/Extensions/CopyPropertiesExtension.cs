using System.Reflection;

namespace Zalmevan.Common.Extensions
{
    /// <summary>
    /// Copies public properties from one object to another by name; the two objects may be of
    /// different types, and a property is copied only when the target has a writable property of that
    /// name whose type can hold the value.
    /// </summary>
    public static class CopyPropertiesExtension
    {
        /// <summary>
        /// Fills every property of target that still holds its type's default value (null for
        /// references) from the source's property of the same name; values already set survive.
        /// </summary>
        public static void CopyPropertiesIfDefault<TSource, TTarget>(this TSource source, TTarget target)
        {
            CopyProperties(source, target, (sourceValue, targetValue, type) => IsDefault(targetValue, type));
        }

        /// <summary>
        /// Copies every property of source whose value is neither null nor its type's default onto
        /// target, overriding what target held.
        /// </summary>
        public static void CopyPropertiesIfNotNullAndDefault<TSource, TTarget>(this TSource source, TTarget target)
        {
            CopyProperties(source, target, (sourceValue, targetValue, type) => !IsDefault(sourceValue, type));
        }

        /// <summary>
        /// Copies every property of source onto target, whatever either side holds.
        /// </summary>
        public static void CopyPropertiesTo<TSource, TTarget>(this TSource source, TTarget target)
        {
            CopyProperties(source, target, (sourceValue, targetValue, type) => true);
        }

        private static bool IsDefault(object value, Type type)
        {
            return value == null || Equals(value, type.GetDefaultValue());
        }

        private static void CopyProperties(object source, object target, Func<object, object, Type, bool> shouldCopy)
        {
            if (source == null || target == null)
                return;
            foreach (PropertyInfo sourceProperty in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length > 0)
                    continue;
                PropertyInfo targetProperty = target.GetType().GetProperty(sourceProperty.Name, BindingFlags.Public | BindingFlags.Instance);
                if (targetProperty == null || !targetProperty.CanWrite || !targetProperty.CanRead
                    || !targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    continue;
                object sourceValue = sourceProperty.GetValue(source);
                object targetValue = targetProperty.GetValue(target);
                if (shouldCopy(sourceValue, targetValue, targetProperty.PropertyType))
                    targetProperty.SetValue(target, sourceValue);
            }
        }
    }
}

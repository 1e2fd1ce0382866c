using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.Common.Utils
{
    public static class SerializationUtil
    {
        /// <summary>
        /// Maps each public static field of the type to its value, keyed by name, so an enum or a
        /// class of constants can be sent to the client. Enum members give their number, e.g.
        /// Months.January gives 1, and other fields give the value as it is.
        /// </summary>
        public static Dictionary<string, object> StaticTypeToDictinary(this Type type)
        {
            var result = new Dictionary<string, object>();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                object value = field.GetValue(null);
                if (value != null && value.GetType().IsEnum)
                {
                    value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
                }
                result[field.Name] = value;
            }
            return result;
        }
    }
}

/*
 * Names a property together with its CLR type, for use in usage-mapping descriptions. It shares
 * its name with System.Reflection.PropertyInfo, which the factory gets back from Type.GetProperty.
 * Equality and hashing depend on PropertyName alone.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema
{
    public class PropertyInfo
    {
        public string PropertyName { get; set; } = string.Empty;

        public string TypeFullName
        {
            get
            {
                return Type.FullName;
            }
        }

        /// <summary>
        /// Defaults to object, so TypeFullName gives System.Object when no type is set.
        /// </summary>
        public Type Type { get; set; } = typeof(object);

        public PropertyInfo()
        {
        }

        public PropertyInfo(string propertyName)
        {
            this.PropertyName = propertyName;
        }

        public PropertyInfo(string propertyName, Type type)
        {
            this.PropertyName = propertyName;
            this.Type = type;
        }

        public static PropertyInfo CreatePropertyInfo<T>(string propertyName)
        {
            return CreatePropertyInfo(typeof(T), propertyName);
        }

        public static PropertyInfo CreatePropertyInfo(Type type, string propertyName)
        {
            // GetProperty searches public properties by exact name and throws
            // AmbiguousMatchException if more than one matches.
            var prop = type.GetProperty(propertyName);
            if (prop == null)
            {
                throw new ArgumentException($"Property '{propertyName}' not found on type '{type.FullName}'");
            }

            return new PropertyInfo(propertyName, prop.PropertyType);
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>()
            {
                this.PropertyName
            }).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj?.GetType() == typeof(PropertyInfo))
            {
                var objectInfo = (PropertyInfo)obj;
                // Type is not compared, so two properties with the same name but different types
                // are equal.
                if (objectInfo?.PropertyName == this.PropertyName) return true;
            }

            return false;
        }
    }
}

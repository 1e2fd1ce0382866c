/*
 * A Json.NET contract resolver that includes nulls by default, omits them only for types
 * registered through AddIgnoreNullAttributesType, and marks no property as required.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Configurations.Serializers
{
    // Custom contract resolver that ignores null and missing members
    public class IgnoreNullAndMissingResolver : DefaultContractResolver
    {
        private static HashSet<Type> _registeredNullableTypes = new HashSet<Type>();

        public static void AddIgnoreNullAttributesType(Type type)
        {
            _registeredNullableTypes.Add(type);
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            JsonProperty[] properties = base.CreateProperties(type, memberSerialization).ToArray();

            // Default
            for (int i = 0; i < properties.Length; i++)
            {
                properties[i].NullValueHandling = NullValueHandling.Include;

                // Matches only the exact type being resolved, not its subclasses. A type
                // registered after its contract was built keeps the earlier null handling, because
                // DefaultContractResolver caches contracts per type.
                if (_registeredNullableTypes.Contains(type))
                    properties[i].NullValueHandling = NullValueHandling.Ignore;

                // Resets any required setting coming from attributes, so missing members do not
                // fail deserialization.
                properties[i].Required = Required.Default;

            }

            return properties;
        }
    }
}

/*
 * Json.NET contract resolver that keeps the listed properties out of serialized output and leaves
 * the rest of the default contract unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.Common.ContractResolver
{
	public class IgnorePropertiesResolver : DefaultContractResolver
	{
		private readonly HashSet<string> ignoreProps;

		public IgnorePropertiesResolver(IEnumerable<string> propNamesToIgnore)
		{
			// Names go through the default HashSet comparer, so matching is case-sensitive and
			// duplicate names collapse into one.
			ignoreProps = new HashSet<string>(propNamesToIgnore);
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			JsonProperty property = base.CreateProperty(member, memberSerialization);
			// The check uses the JSON name after any renaming, and only ShouldSerialize changes,
			// so these properties are still read during deserialization.
			if (ignoreProps.Contains(property.PropertyName))
			{
				property.ShouldSerialize = _ => false;
			}

			return property;
		}
	}
}

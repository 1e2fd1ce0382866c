/*
 * Records how members of a source type K map onto members of a destination table type T. Each
 * MapProperty call passes the text of both lambda bodies to
 * CompiledAccessorUtils.GetMemberAccessor and stores source accessor to destination accessor.
 * Readers get the result through GetComputedMapping.
 */
using Zalmevan.Common.Utils.Runtime;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Security;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Impl
{
    public class ObjectMapping<T, K> : IObjectMapping where T : ICommonDestinationTable where K : class
    {
        private Dictionary<string, string> ComputedMapping = new Dictionary<string, string>();

        public Dictionary<string, string> GetComputedMapping() => ComputedMapping;

        public Type GetDestinationType() => typeof(T);

        public Type GetMappedType() => typeof(K);

        public void MapProperty<TProperty, KProperty>(Expression<Func<T, TProperty>> primary, Expression<Func<K, KProperty>> secondary)
        {
            var field = CompiledAccessorUtils.GetMemberAccessor(primary.Body.ToString());
            var mappedField = CompiledAccessorUtils.GetMemberAccessor(secondary.Body.ToString());

            // The dictionary is keyed by the K-side accessor, so if a source member is mapped
            // twice only the first target is kept. GetComputedMapping returns this same
            // dictionary.
            if (!ComputedMapping.ContainsKey(mappedField))
                ComputedMapping.Add(mappedField, field);
        }
    }
}

/*
 * Builds MessagePack resolvers that try a JObject formatter and an enum formatter first and fall
 * back to the contractless standard resolver for every other type. The shared Instance is built
 * once, in the static constructor, for PURecordingTypes. GetMessagePackResolverForEnum builds the
 * same arrangement for any enum type on each call.
 */
using System;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache
{
    public static class CustomMessagePackResolver
    {
        public static readonly IFormatterResolver Instance;
        static CustomMessagePackResolver()
        {
            IMessagePackFormatter[] customFormatters = new IMessagePackFormatter[2]
            {
                new JObjectFormatter(),
                new CustomEnumFormatter<PURecordingTypes>()
            };
            // CompositeResolver checks the listed formatters before the fallback resolvers, so
            // JObject and the enum get the custom handling, while other types are serialized by
            // ContractlessStandardResolver without needing attributes.
            Instance = CompositeResolver.Create(customFormatters, new IFormatterResolver[]{ContractlessStandardResolver.Instance});
        }

        public static IFormatterResolver GetMessagePackResolverForEnum<T>() where T : Enum
        {
            IMessagePackFormatter[] customFormatters = new IMessagePackFormatter[]
            {
                new JObjectFormatter(),
                new CustomEnumFormatter<T>()
            };
            // A new composite resolver is created on every call and nothing is cached, so callers
            // that want reuse must keep the result.
            var Instance = CompositeResolver.Create(customFormatters, new IFormatterResolver[]{ContractlessStandardResolver.Instance});
            return Instance;
        }
    }
}

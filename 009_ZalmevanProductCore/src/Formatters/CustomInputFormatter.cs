/*
 * Reads JSON request bodies with Newtonsoft exactly as the stock input formatter does, passing
 * every constructor argument straight through. It then replaces the contract resolver with
 * IgnoreNullAndMissingResolver, so every body this formatter reads is deserialised with that
 * resolver.
 */
using System.Buffers;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;

using Newtonsoft.Json;

using Zalmevan.Configurations.Serializers;

namespace Zalmevan.ProductCore.Formatters;
public class CustomInputFormatter : NewtonsoftJsonInputFormatter
{
    public CustomInputFormatter(ILogger logger,
                                JsonSerializerSettings serializerSettings,
                                ArrayPool<char> charPool,
                                ObjectPoolProvider objectPoolProvider,
                                MvcOptions options,
                                MvcNewtonsoftJsonOptions jsonOptions)
                                : base(logger, serializerSettings, charPool, objectPoolProvider, options, jsonOptions)
    {
        // Runs after the base constructor, so it overrides any ContractResolver that arrived
        // through serializerSettings.
        SerializerSettings.ContractResolver = new IgnoreNullAndMissingResolver();
    }
}

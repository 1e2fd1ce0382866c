using System;

namespace Zalmevan.ProductCore.Filters.Encode
{
    /// <summary>
    /// Marks a controller or action whose responses ResponseTransformerMiddleware passes through
    /// unchanged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class SkipResponseTransformAttribute : Attribute
    {
    }
}

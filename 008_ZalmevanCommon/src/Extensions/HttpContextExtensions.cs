/*
 * Reads three request headers as strings, so callers can get the tenant id, base address and app
 * instance from the current HttpContext.
 */
using Microsoft.AspNetCore.Http;

namespace Zalmevan.Common.Extensions
{
    public static class HttpContextExtensions
    {        
        public static string GetGlobalTenantId(this HttpContext context)
        {
            // Casting the header's StringValues gives null when the header is absent and joins
            // repeated values with commas.
            return (string)context.Request.Headers["x-global-tenant-id"];
        }

        public static string GetBaseAddress(this HttpContext context)
        {
            return (string)context.Request.Headers["x-base-Address"];
        }

        public static string GetGlobalAppInstance(this HttpContext context)
        {
            return (string)context.Request.Headers["x-global-app-instance"];
        }

    }
}

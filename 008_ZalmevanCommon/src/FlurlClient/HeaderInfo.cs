/*
 * Collects three custom HTTP header names as constants so callers share one spelling.
 */
namespace Zalmevan.Common.FlurlClient
{
    public class HeaderInfo
    {
        public const string GlobalTenant = "x-global-tenant-id";
        public const string BaseAddress = "x-base-Address";
        public const string GloabalAppInstance = "x-global-app-instance";
    }
}

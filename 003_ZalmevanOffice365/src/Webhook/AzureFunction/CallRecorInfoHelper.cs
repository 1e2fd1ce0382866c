/*
 * Holds the prefix that starts persistent call-record cache keys.
 */
namespace Zalmevan.Office365.Webhook.AzureFunction
{
    public static class CallRecorInfoHelper
    {
        public static string prefixForCallRecordPersistentCache = "featureV-callRecord-";
    }
}

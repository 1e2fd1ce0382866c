/*
 * Holds the prefix that call-record code puts before persistent cache keys.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call
{
    public static class CallRecorInfoHelper
    {
        public static string prefixForCallRecordPersistentCache = "featureV-callRecord-";
    }
}

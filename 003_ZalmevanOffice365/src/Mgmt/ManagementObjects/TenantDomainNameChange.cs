/*
 * Requests a tenant domain prefix change and keeps the scheduled UTC time as a string, so no date
 * parsing happens here.
 */
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class TenantDomainNameChange
    {
        [JsonProperty("TargetDomainPrefix")]
        public string TargetDomainPrefix { get; set; }
        [JsonProperty("ScheduledDateTimeInUtc")]
        public string ScheduledDateTimeInUtc { get; set; }
    }
}

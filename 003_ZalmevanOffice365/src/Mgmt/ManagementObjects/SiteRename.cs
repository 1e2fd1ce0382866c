/*
 * Carries a site rename job, mapping SourceUrl and TargetUrl to the JSON keys SourceSiteUrl and
 * TargetSiteUrl.
 */
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class SiteRename
    {
        [JsonProperty("SourceSiteUrl")]
        public string SourceUrl { get; set; }
        [JsonProperty("TargetSiteUrl")]
        public string TargetUrl { get; set; }
        public string JobState { get; set; }
    }
}

/*
 * Holds SharePoint tenant admin settings, each wrapped in a Setting<T>, so the JSON carries every
 * setting as an object with a "Value" key rather than as a bare value. Only
 * AvailableManagedPathsForSiteCreation is a plain list. A setting missing from the JSON leaves its
 * wrapper null, so readers must check the wrapper before reading Value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class SPOTenantAdminSettings
    {
        [JsonProperty("AutoQuotaEnabled")]
        public Setting<bool> AutoQuotaEnabled { get; set; }
        public List<string> AvailableManagedPathsForSiteCreation { get; set; }
        public Setting<bool> CommentsOnSitePagesDisabled { get; set; }
        public Setting<string> CustomFormUrl { get; set; }
        public Setting<bool> DisableGroupify { get; set; }
        public Setting<bool> DisableSelfServiceSiteCreation { get; set; }
        public Setting<bool> EnableAutoNewsDigest { get; set; }
        public Setting<bool> IncludeAtAGlanceInShareEmails { get; set; }
        public Setting<string> MailFromAddress { get; set; }
        public Setting<bool> MobileNotificationIsEnabledForSharepoint { get; set; }
        public Setting<string> NewSiteManagedPath { get; set; }
        public Setting<bool> NewSubsiteInModernOffForAll { get; set; }
        public Setting<bool> NewSubsiteInModernOffForModernTemplates { get; set; }
        public Setting<string> NewTeamSiteManagedPath { get; set; }
        public Setting<string> ParentSiteUrl { get; set; }
        public Setting<string> PolicyOption { get; set; }
        public Setting<bool> RequireSecondaryContact { get; set; }
        public Setting<bool> ShowSelfServiceSiteCreation { get; set; }
        /// <summary>
        /// The quota uses long, so values beyond the int range still fit.
        /// </summary>
        public Setting<long> SiteCreationDefaultStorageQuota { get; set; }
        public Setting<bool> SiteCreationNewUX { get; set; }
        public Setting<bool> SitePagesEnabled { get; set; }
        public Setting<string> SmtpServer { get; set; }
        public Setting<int> TenantDefaultTimeZoneId { get; set; }
    }

    public class Setting<T>
    {
        /// <summary>
        /// Bound to the JSON key "Value"; if the key is absent, Value keeps default(T), for example
        /// false for Setting&lt;bool&gt; and null for Setting&lt;string&gt;.
        /// </summary>
        [JsonProperty("Value")]
        public T Value {get; set;}
    }
}

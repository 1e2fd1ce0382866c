/*
 * Holds the sharing-link options for cloud storage and derives warning flags from them and from
 * the tenant's own link expiry limit.
 */
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SharingLinkSettings
    {
        public int SharingCapabilities { get; set; }

        public SharingLinkScope Scope { get; set; }

        public bool ShowDownloadType { get; set; }

        public bool ShowEditType { get; set; }

        public bool IsPasswordRequired { get; set; }
        public int ExpireDays { get; set; }

        public bool AllowExpireDaysChange { get; set; }

        public bool RestrictAnyoneOption
        {
            get
            {
                // True for every capability value other than ExternalUserAndGuestSharing.
                return !(SharingCapabilities == (int)Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExternalUserAndGuestSharing);
            }
        }

        public bool DisplayAnyoneWarning
        {
            get
            {
                return (RestrictAnyoneOption && Scope == SharingLinkScope.Anyone) ? true : false;
            }
        }

        public bool ShowExpireDaysWarning
        {
            get
            {
                // A tenant limit of -1 falls back to 720 days, so ExpireDays 800 shows the
                // warning. With a limit of 30, ExpireDays 30 does not, since the test is strictly
                // greater.
                return (Scope == SharingLinkScope.Anyone && (ExpireDaysInO365 == -1 ? (ExpireDays > 720) : (ExpireDays > ExpireDaysInO365))) ? true : false;
            }
        }

        public int ExpireDaysInO365 { get; set; }

        /// <summary>
        /// Left out of JSON by Newtonsoft, and false unless code sets it.
        /// </summary>
        [JsonIgnore]
        public bool PersistLinkSettings { get; set; } = false;
    }
}

/*
 * Holds the product's public web links as static fields. The static constructor runs Initialize,
 * which builds host-relative and license-host URLs from UrlConfig overrides or built-in defaults
 * and fills socialMediaLinks with SocialMediaList entries. UpdateProductNameInWebSiteLinks later
 * rewrites the support email and the link of existing entries. Calling Initialize again discards
 * those updates, because it resets supportEmail and replaces the six built-in social media
 * entries.
 */
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Configurations
{
    /// <summary>
    /// One social link: a display name, two CSS icon class strings and its URL.
    /// UpdateProductNameInWebSiteLinks rewrites link in place.
    /// </summary>
    public class SocialMediaList
    {
        public string name;
        public string iconClass;
        public string boxIconClass;
        public string link;
        public SocialMediaList(string name, string iconClass, string boxIconClass,string link)
        {
            this.name = name;
            this.iconClass = iconClass;
            this.boxIconClass = boxIconClass;
            this.link = link;
        }
    }
    public static class WebSiteLink
    {
        public static string host;
        public static string uninstallFeedback;
        public static string downloadPage;

        public static string staticAssetsHost = "https://downloads.vendor.example";
        /// <summary>
        /// Built once when the type initializes and not rebuilt by Initialize, so changing
        /// staticAssetsHost afterwards leaves it unchanged.
        /// </summary>
        public static string downloadExe = staticAssetsHost + "/downloads/Reporter 365.exe";

        public  static string blog = "https://blog.vendor.example";
        public  static string demo = "https://demo.vendor.example";
        public  static string supportEmail = "support@vendor.example";

        public  static string m365Scripts = "https://scripts.vendor.example/";
        public  static string o365Reports = "https://reports.vendor.example/";

        public static string discord = "https://discord.com/";
        public  static string ad_discord_invite = discord + "invite/INVITE_CODE";

        public static string gitHub = "https://github.com/";
        public  static string zalmevanCommunity_gitHub = gitHub + "vendor-community/";

        public  static string twitter = "https://twitter.com/vendor";
        public  static string youtube = "https://www.youtube.com/@vendor";
        public  static  string reddit = "https://www.reddit.com/r/Vendor";
        public  static string facebook = "https://facebook.com/vendor";
        public  static string linkedin = "https://www.linkedin.com/company/vendor";
        public  static string g2Reviews = "https://www.g2.com/products/vendor/reviews";

        public  static string paypalFormUrl;
        public  static string paypalBusinessEmail;
        /// <summary>
        /// These are null until Initialize assigns them, and the static constructor runs Initialize
        /// before any member is read.
        /// </summary>
        public  static string supportUrl;
        public  static string storeUrl;
        public  static string needHelpUrl;
        public  static string technicalQueriesUrl;
        public  static string featureRequestUrl;
        public  static string installationErrorUrl;
        public  static string productRegistrationUrl;
        public  static string installationLogUrl;
        public  static string licenseUrl;
        public  static string onlineSettingsUrl;
        public  static string pricingPage;
        public  static string editionComparisonpage;
        public  static string productReleaseNotesUrl;
        public  static string licenseHost = "https://license.vendor.example/";
        public  static string authHost = "https://auth.vendor.example/";
        public static string aiHost = "https://ai.vendor.example";
        /// <summary>
        /// Values are SocialMediaList objects stored as object; UpdateProductNameInWebSiteLinks
        /// casts them back.
        /// </summary>
        public static Dictionary<string, object> socialMediaLinks = new Dictionary<string, object>();

        /// <summary>
        /// Sets supportEmail first. Then, for each outer key, it sets the matching entry's link to
        /// the inner "link" value as text, or to null if that value is null. A key absent from
        /// socialMediaLinks, or an inner map without "link", throws and stops the loop there, after
        /// supportEmail and earlier entries have already changed.
        /// </summary>
        public static void UpdateProductNameInWebSiteLinks(Dictionary<string, Dictionary<string,object>> socialMediaLink, string mailId)
        {
            ExceptionUtil.Try(() =>
            {
                supportEmail = mailId;
                foreach(var link in socialMediaLink)
                {
                    ((SocialMediaList)socialMediaLinks[link.Key]).link = socialMediaLink[link.Key]["link"]?.ToString();
                }

            });
        }

        /// <summary>
        /// Field initializers run before this body, so Initialize starts from the default
        /// licenseHost, authHost and aiHost values.
        /// </summary>
        static WebSiteLink()
        {
            Initialize();
        }

        public static void Initialize(string tempHost=null)
        {
            // The tempHost argument comes first, then UrlConfig's hostURL, then the built-in
            // default. Paths are appended directly, so the host must end with a slash; a host H
            // gives H followed by download for downloadPage.
            host = tempHost ?? UrlConfig.Configuration.hostURL ?? "https://vendor.example/";
            // A config value wins; otherwise the current value is kept, which on a repeat call may
            // be a value set earlier.
            licenseHost = UrlConfig.Configuration.licenseHostUrl ?? licenseHost;
            authHost = UrlConfig.Configuration.authHostUrl ?? authHost;
            aiHost = UrlConfig.Configuration.aiHostUrl ?? aiHost; 

            uninstallFeedback = host + "support/uninstallfeedback";
            downloadPage = host + "download";
            pricingPage = "{0}pricing".FormatWith(host);
            // These reset any earlier changes, including a supportEmail set by
            // UpdateProductNameInWebSiteLinks.
            blog = "https://blog.vendor.example";
            demo = "https://demo.vendor.example";
            supportEmail = "support@vendor.example";
            supportUrl = $"{host}support";
            storeUrl = $"{host}store";
            needHelpUrl = $"{host}support";
            technicalQueriesUrl = $"{host}support#technical-queries";
            featureRequestUrl = $"{host}support#feature-request";
            installationErrorUrl = $"{host}support/installationIssue";
            // The API endpoints are built on licenseHost, not host.
            productRegistrationUrl=$"{licenseHost}api/product/install";
            installationLogUrl = $"{licenseHost}api/installationLog/";
            licenseUrl=$"{licenseHost}api/license/update";
            onlineSettingsUrl = $"{licenseHost}api/onlineSettings/getSettings";
            editionComparisonpage = $"{host}pricing#/?showEditionCompare=true";
            productReleaseNotesUrl = $"{host}office-365-reporter-release-notes";

            // These lowercase keys are the ones UpdateProductNameInWebSiteLinks can address. Each
            // call creates new entries from the current static link fields.
            socialMediaLinks["linkedin"] = new SocialMediaList("Linkedin", "fa fa-linkedin", "custom-icon-linkedin-solid", linkedin);
            socialMediaLinks["reddit"]   = new SocialMediaList("Reddit", "custom-icon-reddit", "custom-icon-reddit-box", reddit);
            socialMediaLinks["twitter"]  = new SocialMediaList("Twitter", "custom-icon-new-twitter-logo", "custom-icon-new-twitter-filled", twitter);
            socialMediaLinks["facebook"] = new SocialMediaList("Facebook", "fa fa-facebook", "custom-icon-facebook-box", facebook);
            socialMediaLinks["youtube"]  = new SocialMediaList("Youtube", "custom-icon-youtube", "custom-icon-youtube-box", youtube);
            socialMediaLinks["blog"] = new SocialMediaList("Blog", "custom-icon-notepad-solid", "custom-icon-notepad-solid-background", blog);

        }
    }
}

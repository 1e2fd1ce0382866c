/*
 * Holds the product's white-label branding in ProductConfigInfo and the on/off switches for
 * branding elements in BrandingControl. CreateFromTemplateConfig makes per-service copies of
 * ProductConfigInfo. Each copy starts from ProductConfig.currentWhiteLabelConfig and takes the
 * user's default product from MicroserviceConfigCache. Its product name comes from the requested
 * service, with the company name filled in.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class ProductConfigInfo
    {
        public string companyName { get; set; }
        public Dictionary<string, string> companyPronoun { get; set; }
        public string companyPortalName { get; set; }
        public string productName { get; set; }
        public string mailId { get; set; }
        public string imgSrc { get; set; }
        public string imgName { get; set; }
        public string imgUrl { get; set; }

        public string loginImg { get; set; }
        public string loginImgUrl { get; set; }
        public string loginImgName { get; set; }
        public string sideBarLogo { get; set; }
        public string sideBarLogoImgUrl { get; set; }
        public string sideBarLogoImgName { get; set; }
        public Dictionary<string, bool> imgPreference;
        public Dictionary<string, int> selectedUploadMethodIds { get; set; }
        public Dictionary<string, string> selectedUploadMethodNames { get; set; }
        public Dictionary<string, Dictionary<string, object>> socialMediaLinks;
        public bool showSocialMediaLinks;
        public bool isWhiteLabelApplied;
        public string websiteLink { get; set; }
        public int defaultProductId;
        public MicroserviceInfo defaultProduct;

        /// <summary>
        /// SetDefaultProduct keeps this in step with defaultProductId, so readers of either field
        /// see the same value.
        /// </summary>
        [Obsolete("use defaultProductId")]
        public int defaultInstallationProductId;
        [Obsolete("use defaultProduct")]
        public MicroserviceInfo defaultInstallationProductInfo;
        public MicroserviceInfo currentServiceInfo = null;

        /// <summary>
        /// Set default product info and its id in this object
        /// </summary>
        public void SetDefaultProduct()
        {
            // One info object fills both the obsolete and the current fields; a null result would
            // throw on ServiceId below.
            MicroserviceInfo info = MicroserviceConfigCache.GetDefaultProductForUser();
            defaultInstallationProductId = info.ServiceId;
            defaultInstallationProductInfo = info;
            defaultProduct = info;
            defaultProductId = info.ServiceId;
        }

        /// <summary>
        /// Create new instance with currentWhiteLabelConfig as base and update with the requested service info
        /// </summary>
        /// <param name="serviceInfo">Requested service info</param>
        /// <returns>new instance of ProductConfigInfo [deep copy for currentWhiteLabelConfig]</returns>
        public static ProductConfigInfo CreateFromTemplateConfig(MicroserviceInfo serviceInfo)
        {
            // Working on a copy keeps the changes below to productName and currentServiceInfo out
            // of the shared template.
            ProductConfigInfo info = ProductConfig.currentWhiteLabelConfig.DeepCopy(); // take common details from current while label config instance via. deep copy

            // The default product is looked up per user when the copy is made, not taken from the
            // template.
            info.SetDefaultProduct();

            //update the service name dynamically
            info.productName = serviceInfo.ProductName.Replace("{companyname}", info.companyName);
            info.currentServiceInfo = serviceInfo;

            return info;
        }
    }

    public class BrandingControl
    {
        public BrandingControl(bool isWhiteLabelEnabled = false,
                               bool showCopyright = true,
                               bool showFooterTagline = true,
                               bool showMspSupportMail = false)
        {
            this.isWhiteLabelEnabled = isWhiteLabelEnabled;
            this.showCopyright = showCopyright;
            this.showFooterTagline = showFooterTagline;
            this.showMspSupportMail = showMspSupportMail;
        }
        public bool isWhiteLabelEnabled { get; set; }
        public bool showCopyright { get; set; }
        public bool showFooterTagline { get; set; }
        public bool showMspSupportMail { get; set; }
    }
}

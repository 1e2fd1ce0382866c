using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.MicroserviceManagement;

namespace Zalmevan.ProductCore.AppEnvironment
{
    /// <summary>
    /// The names, logo and links the product shows: the installation's own by default, or the
    /// white-label ones a super admin sets (kept in the persistent cache). The branding control
    /// and the partner-account switch come with the licence.
    /// </summary>
    public static class ProductConfig
    {
        private static readonly string productConfigKey = "product-config";
        private static readonly string brandingControlKey = "brandingControl";
        private static readonly string managePartnerAccountKey = "isManagePartnerAccountEnabled";

        /// <summary>
        /// The white-label template shared by all products; CreateFromTemplateConfig copies it per
        /// product.
        /// </summary>
        public static ProductConfigInfo currentWhiteLabelConfig;

        public static BrandingControl brandingControl = new BrandingControl();

        public static bool isManagePartnerAccountEnabled;

        private static ProductConfigInfo Template => currentWhiteLabelConfig ?? CreateDefaultConfig();

        public static string companyName => Template.companyName ?? InstallationConfig.companyName;

        /// <summary>
        /// The name of the product of the current call, else of the template.
        /// </summary>
        public static string productName
        {
            get
            {
                try
                {
                    return GetCurrentProductConfig()?.productName ?? Template.productName ?? InstallationConfig.productName;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    return Template.productName ?? InstallationConfig.productName;
                }
            }
        }

        public static string websiteLink => Template.websiteLink;
        public static string mailId => Template.mailId;
        public static string imgSrc => Template.imgSrc;
        public static string loginImg => Template.loginImg;
        public static Dictionary<string, bool> imgPreference => Template.imgPreference;
        public static Dictionary<string, Dictionary<string, object>> socialMediaLinks => Template.socialMediaLinks ?? new Dictionary<string, Dictionary<string, object>>();
        public static bool showSocialMediaLinks => Template.showSocialMediaLinks;
        public static bool isWhiteLabelApplied => Template.isWhiteLabelApplied;

        /// <summary>
        /// Content id of the logo inlined in mails.
        /// </summary>
        public static string productImageName => Template.imgName;

        /// <summary>
        /// The logo bytes when imgSrc holds a base64 data URL ("data:image/png;base64,...");
        /// null otherwise.
        /// </summary>
        public static byte[] imageAsByteArray
        {
            get
            {
                var src = Template.imgSrc;
                if (src.IsNullOrEmpty() || !src.StartsWith("data:"))
                    return null;
                int comma = src.IndexOf(',');
                if (comma < 0 || !src.Substring(0, comma).Contains(";base64"))
                    return null;
                return ExceptionUtil.Try(() => Convert.FromBase64String(src.Substring(comma + 1)), null);
            }
        }

        /// <summary>
        /// The logo as an inline mail attachment keyed by its content id; null when there is no
        /// logo to inline.
        /// </summary>
        public static Dictionary<string, byte[]> imageAsinlineAttachment
        {
            get
            {
                var bytes = imageAsByteArray;
                if (bytes == null || productImageName.IsNullOrEmpty())
                    return null;
                return new Dictionary<string, byte[]> { { productImageName, bytes } };
            }
        }

        /// <summary>
        /// Loads the stored white-label config and the licence's branding switches; without a
        /// stored config the installation's own names are used.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                currentWhiteLabelConfig = CacheManager.Get<ProductConfigInfo>(productConfigKey) ?? CreateDefaultConfig();
                brandingControl = ProductSettings.GetCustomProperty<BrandingControl>(brandingControlKey) ?? new BrandingControl();
                isManagePartnerAccountEnabled = ProductSettings.GetCustomProperty<bool>(managePartnerAccountKey);
                ApplyToWebSiteLinks();
                Log.Info($"ProductConfig initialized. White label applied: {currentWhiteLabelConfig.isWhiteLabelApplied}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        private static ProductConfigInfo CreateDefaultConfig()
        {
            return new ProductConfigInfo
            {
                companyName = InstallationConfig.companyName,
                productName = InstallationConfig.productName,
                mailId = WebSiteLink.supportEmail,
                websiteLink = WebSiteLink.host,
                socialMediaLinks = WebSiteLink.socialMediaLinks.ToDictionary(
                    link => link.Key,
                    link => new Dictionary<string, object> { { "link", ((SocialMediaList)link.Value).link }, { "show", true } }),
                showSocialMediaLinks = true,
                isWhiteLabelApplied = false
            };
        }

        /// <summary>
        /// A white-labelled support mail and social links replace the vendor's in WebSiteLink;
        /// the default config puts the vendor's back.
        /// </summary>
        private static void ApplyToWebSiteLinks()
        {
            WebSiteLink.Initialize();
            if (currentWhiteLabelConfig?.isWhiteLabelApplied == true && currentWhiteLabelConfig.socialMediaLinks != null)
                WebSiteLink.UpdateProductNameInWebSiteLinks(currentWhiteLabelConfig.socialMediaLinks, currentWhiteLabelConfig.mailId);
        }

        /// <summary>
        /// The config of the product of the current call.
        /// </summary>
        public static ProductConfigInfo GetCurrentProductConfig()
        {
            return GetProductConfigByServiceId(MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId());
        }

        public static ProductConfigInfo GetProductConfigByServiceId(int serviceId)
        {
            var serviceInfo = MicroserviceConfigCache.GetMicroserviceById(serviceId);
            if (serviceInfo == null)
                return null;
            currentWhiteLabelConfig ??= CreateDefaultConfig();
            return ProductConfigInfo.CreateFromTemplateConfig(serviceInfo);
        }

        /// <summary>
        /// Stores the given names, logo and links as the white-label config.
        /// </summary>
        public static ApiResponse SetProductConfig(ProductConfigInfo productConfig)
        {
            if (productConfig == null || productConfig.companyName.IsNullOrEmpty())
                return new ApiResponse(ApiResponse.ERROR_CODE, "Company name is required.");

            productConfig.isWhiteLabelApplied = true;
            productConfig.currentServiceInfo = null;
            CacheManager.Put(productConfigKey, productConfig, true);
            currentWhiteLabelConfig = productConfig;
            ApplyToWebSiteLinks();
            Log.Info($"White label config set for {productConfig.companyName}");
            return new ApiResponse(ApiResponse.SUCCESS_CODE, "Product name updated.", GetProductConfigByServiceId(MicroserviceConfigCache.defaultInstallationProductId));
        }

        /// <summary>
        /// Drops the white-label config and goes back to the installation's own names.
        /// </summary>
        public static ApiResponse SetDefaultConfig()
        {
            var defaultConfig = CreateDefaultConfig();
            CacheManager.Put(productConfigKey, defaultConfig, true);
            currentWhiteLabelConfig = defaultConfig;
            ApplyToWebSiteLinks();
            Log.Info("White label config reverted to default");
            return new ApiResponse(ApiResponse.SUCCESS_CODE, "Product name reverted.", GetProductConfigByServiceId(MicroserviceConfigCache.defaultInstallationProductId));
        }

        public static void SetBrandingControl(BrandingControl control)
        {
            brandingControl = control;
            ProductSettings.SetCustomProperty(brandingControlKey, control);
        }

        public static void SetManagePartnerAccountState(bool isEnabled)
        {
            isManagePartnerAccountEnabled = isEnabled;
            ProductSettings.SetCustomProperty(managePartnerAccountKey, isEnabled);
        }

        public static Dictionary<string, object> GetWhiteLabelInfo()
        {
            return new Dictionary<string, object>
            {
                { "isWhiteLabelApplied", isWhiteLabelApplied },
                { "brandingControl", brandingControl },
                { "isManagePartnerAccountEnabled", isManagePartnerAccountEnabled }
            };
        }

        /// <summary>
        /// Fills the "{productName}" and "{companyName}" placeholders of a text. With
        /// replaceDefaultNames, a white-labelled installation also has the installation's own
        /// product and company names in the text replaced; mail templates pass false, since their
        /// links and markup may hold those names.
        /// </summary>
        public static string ReplaceProductName(string text, bool replaceDefaultNames = true)
        {
            if (text.IsNullOrEmpty())
                return text;

            var currentProductName = productName;
            var currentCompanyName = companyName;
            text = text.Replace("{productName}", currentProductName).Replace("{companyName}", currentCompanyName);
            if (replaceDefaultNames && isWhiteLabelApplied)
            {
                text = text.Replace(InstallationConfig.productName, currentProductName);
                if (InstallationConfig.companyName != InstallationConfig.productName)
                    text = text.Replace(InstallationConfig.companyName, currentCompanyName);
            }
            return text;
        }
    }
}

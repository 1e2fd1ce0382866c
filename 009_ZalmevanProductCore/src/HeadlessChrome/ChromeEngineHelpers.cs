/*
 * Builds the local web endpoint for the configured installation site, optionally reduced to scheme
 * and host, and holds two shared settings key names.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    public class ChromeEngineHelpers
    {
        public static string ExportConfigKey = "ExportSettings";

        public static string ExportRendringKey = "ExportRendringLimit";

        public static string GetLocalAppEndPoint(bool isHostAlone = false)
        {
            string result = WebServerUtil.GetLocalHostEndPoint(InstallationConfig.siteName);

            if (isHostAlone)
            {
                var uri = new Uri(result);
                return uri.Scheme + "://" + uri.Host;
            }

            return result;
        }
    }
}

/*
 * Exposes one shared instance bound from the UrlConfig app settings section on first use of the
 * type. If that binding returns null, an empty instance is used and every URL stays null.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Configurations
{
    public class UrlConfig
    {
        #region Accessors

        public static UrlConfig Configuration { get; set; } =
            AppGlobalContext.AssignAppSettings<UrlConfig>("UrlConfig") ?? new UrlConfig();

        public string hostURL { get; set; }
        public string authHostUrl { get; set; }
        public string licenseHostUrl { get; set; }
        public string aiHostUrl { get; set; }
        #endregion Accessors
    }
}

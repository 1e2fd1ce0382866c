/*
 * Maps seven named Azure clouds (General, Germany, China, USGovernment, GCC, DOD, DODCON) to their
 * login, token, authorize, Graph, mail, sign-out, Outlook and management URLs, and exposes the
 * selected cloud's values through public static fields. The static constructor first builds the
 * per-cloud lookup table, then loads the General cloud into the fields, then derives the proxy
 * URLs from authorizationProxyServer. That order matters because loading reads the table.
 * LoadAzureEnvironmentSettings switches the shared fields for every caller in the process, while
 * the Get methods read the table directly by cloud name and leave the fields untouched. Cloud
 * names and endpoint keys are case-sensitive, and an unknown cloud name or a missing key throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Configurations
{
    public class AzureAppSettings
    {
        /// <summary>
        /// The static constructor appends "auth/handler", "auth/authCode" and "auth/refreshToken"
        /// to this value with no separator, so a proxy URL has a slash before "auth" only when this
        /// value ends in "/".
        /// </summary>
        public static string authorizationProxyServer = WebSiteLink.authHost;
        public static string authTokenProxyUrl;
        public static string refreshTokenProxyUrl;
        public static string authHandlerUrl;

        public static string graphApiVersion = "1.5";

        /// <summary>
        /// Cloud name to (endpoint key to URL or {0} template). It is null until
        /// CacheEnvironmentSettings runs, so every lookup below depends on the static constructor
        /// having completed.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> allEnvironmentEndpoints;
        /// <summary>
        /// The static constructor runs before any static member is first used and loads the General
        /// cloud. The token, Graph, beta, mail, sign-out and Outlook literals here are replaced
        /// before other code can read them, while authEndpoint, loginEndpoint, managementEndpoint
        /// and graphApiVersion keep their literals.
        /// </summary>
        private static string tokenEndpoint = "https://login.windows.net/{0}/oauth2/token/";
        public static string graphEndpoint = "https://graph.windows.net/";
        public static string authEndpoint = "https://login.windows.net/";
        public static string managementEndpoint = "";
        public static string microsoftGrpahEndpoint = "https://graph.microsoft.com";
        /// <summary>
        /// Recomputed by LoadAzureEnvironmentSettings from the chosen cloud's Graph host.
        /// </summary>
        public static string microsoftGraphBetaEndPoint = microsoftGrpahEndpoint + "/beta";
        public static string sendMailByGraphEndpoint = "https://graph.microsoft.com/v1.0/me/microsoft.graph.sendmail";
        /// <summary>
        /// The {0} slot appears twice and is directly followed by "login/index", so the value put
        /// in it has to end in "/" to form a path.
        /// </summary>
        public static string office365SignoutEndpoint = "https://login.windows.net/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index";
        public const string DefaultAzureEndpoint = "General";
        /// <summary>
        /// Records the last cloud name passed to LoadAzureEnvironmentSettings and starts as
        /// General.
        /// </summary>
        public static string chosenAzureEndpoint = DefaultAzureEndpoint;
        public static string outlookEndpoint = "https://outlook.office365.com";
        public static string loginEndpoint = "https://login.microsoftonline.com";



        public static string azureGraphFullScope
        {
            get { return graphEndpoint + "/.default"; }
        }
        public static string microsoftGrpahFullScope
        {
            get { return microsoftGrpahEndpoint.TrimEnd('/') + "/.default"; }
        }
        static AzureAppSettings()
        {
            // Must come before LoadAzureEnvironmentSettings, which indexes
            // allEnvironmentEndpoints. In the reverse order that call would hit a null table and
            // the type would fail to initialise.
            CacheEnvironmentSettings();
            LoadAzureEnvironmentSettings(DefaultAzureEndpoint);
            // The three proxy URLs are concatenated once here. Changing authorizationProxyServer
            // afterwards does not update them.
            authHandlerUrl = authorizationProxyServer + "auth/handler";
            authTokenProxyUrl = authorizationProxyServer + "auth/authCode";
            refreshTokenProxyUrl = authorizationProxyServer + "auth/refreshToken";
        }

        /// <summary>
        /// Overwrites the shared static fields with the named cloud's values, so the change is
        /// visible to all code in the process. It returns the cached inner dictionary itself, not a
        /// copy, so edits a caller makes to it alter every later lookup for that cloud.
        /// </summary>
        public static Dictionary<string, string> LoadAzureEnvironmentSettings(string azureEnvironment)
        {
            // Assigned before the lookup. For an unknown name, chosenAzureEndpoint is already
            // changed when KeyNotFoundException is thrown, while the other fields keep the
            // previous cloud's values.
            chosenAzureEndpoint = azureEnvironment;
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            // Every one of the seven tables contains the six keys read here, so these lookups
            // succeed for any registered cloud name.
            tokenEndpoint = azureEndpoints["tokenEndpoint"];
            graphEndpoint = azureEndpoints["graphEndpoint"];
            microsoftGrpahEndpoint = azureEndpoints["microsoftGrpahEndpoint"];
            microsoftGraphBetaEndPoint = microsoftGrpahEndpoint.TrimEnd('/') + "/beta";
            sendMailByGraphEndpoint = azureEndpoints["sendMailByGraphEndpoint"];
            office365SignoutEndpoint = azureEndpoints["office365SignoutEndpoint"];
            outlookEndpoint = azureEndpoints["outlookEndpoint"];
            return azureEndpoints;
        }

        public static string GetMicrosoftGrpahFullScope(string azureEnvironment)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["microsoftGrpahEndpoint"] + ".default";
        }

        /// <summary>
        /// The result depends only on the General cloud and the "common" tenant, whatever tenantId
        /// is passed. The int overloads below follow the same pattern.
        /// </summary>
        public static string GetTokenEndpoint(int tenantId)
        {
            return GetTokenEndpoint(DefaultAzureEndpoint, "common");
        }
        public static string GetTokenEndpoint(string azureEnvironment = DefaultAzureEndpoint, string tenant = "common", string version = "")
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["tokenEndpoint" + version].FormatWith(tenant);
        }

        public static string GetAuthorityUrl(string azureEnvironment = DefaultAzureEndpoint, string tenant = "common", string version = "")
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["authorityEndpoint"].FormatWith(tenant);
        }

        /// <summary>
        /// Same key-suffix rule as GetTokenEndpoint: "V2" selects the "/oauth2/v2.0/authorize/"
        /// template, and every table has both variants.
        /// </summary>
        public static string GetAuthorizationEndpoint(string azureEnvironment = DefaultAzureEndpoint, string tenant = "common", string version = "")
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["authorizeEndpoint" + version].FormatWith(tenant);
        }

        /// <summary>
        /// Only the General and China tables contain "azureapi", so any other cloud name throws
        /// KeyNotFoundException here.
        /// </summary>
        [Obsolete("partially added azureapi across environment urls")]
        public static string GetAzureRestEndpoint(string azureEnvironment = DefaultAzureEndpoint)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["azureapi"];
        }

        public static string GetAzureGraphEndpoint(int tenantId)
        {
            return GetAzureGraphEndpoint(DefaultAzureEndpoint);
        }
        /// <summary>
        /// Returns the stored value as is, and the trailing slash varies: Germany's ends in "/"
        /// while the others do not. Callers concatenating paths must allow for both.
        /// </summary>
        public static string GetAzureGraphEndpoint(string azureEnvironment = DefaultAzureEndpoint)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["graphEndpoint"];
        }
        /// <summary>
        /// Table values all end in "/", unlike the static loginEndpoint field, which has none and
        /// is not touched by LoadAzureEnvironmentSettings.
        /// </summary>
        public static string GetLoginEndpoint(string azureEnvironment = DefaultAzureEndpoint)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["loginEndpoint"];
        }
        public static string GetMicrosoftGraphEndpoint(string azureEnvironment = DefaultAzureEndpoint)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["microsoftGrpahEndpoint"];
        }

        public static string GetMailByGraphEndpoint(int tenantId)
        {
            return GetMailByGraphEndpoint(DefaultAzureEndpoint);
        }

        /// <summary>
        /// China's entry points at a partner.outlook.cn host rather than a Graph host, so the mail
        /// URL does not always share its host with the cloud's Graph endpoint.
        /// </summary>
        public static string GetMailByGraphEndpoint(string azureEnvironment = DefaultAzureEndpoint)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["sendMailByGraphEndpoint"];
        }

        public static string GetOffice365SignoutEndpoint(int tenantId)
        {
            return GetOffice365SignoutEndpoint(DefaultAzureEndpoint);
        }
        /// <summary>
        /// Returns the template with its {0} slots unfilled, so the caller must format it. Version
        /// "V2" selects the v2.0 logout URL, but the GCC table has no V2 entry and throws.
        /// </summary>
        public static string GetOffice365SignoutEndpoint(string azureEnvironment = DefaultAzureEndpoint, string version = "")
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["office365SignoutEndpoint" + version];
        }

        public static string GetOutlookEndpoint(int tenantId)
        {
            return GetOutlookEndpoint(DefaultAzureEndpoint);
        }
        public static string GetOutlookEndpoint(string azureEnvironment)
        {
            var azureEndpoints = allEnvironmentEndpoints[azureEnvironment];
            return azureEndpoints["outlookEndpoint"];
        }

        /// <summary>
        /// Builds one table per cloud. Values containing {0} are templates that callers fill with a
        /// tenant or a base URL.
        /// </summary>
        private static void CacheEnvironmentSettings()
        {
            var generalEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.com/"},
                {"tokenEndpoint", "https://login.windows.net/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.com/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.com/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.com/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.com/{0}/"},
                {"graphEndpoint", "https://graph.windows.net"},
                {"microsoftGrpahEndpoint", "https://graph.microsoft.com/"},
                {"sendMailByGraphEndpoint", "https://graph.microsoft.com/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.windows.net/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.microsoftonline.com/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook.office365.com"},
                {"azureapi", "https://management.azure.com/"}
            };
            var chinaEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.chinacloudapi.cn/"},
                {"tokenEndpoint", "https://login.chinacloudapi.cn/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.chinacloudapi.cn/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.chinacloudapi.cn/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.chinacloudapi.cn/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.chinacloudapi.cn/{0}/"},
                {"graphEndpoint", "https://graph.chinacloudapi.cn"},
                {"microsoftGrpahEndpoint", "https://microsoftgraph.chinacloudapi.cn/"},
                {"sendMailByGraphEndpoint", "https://partner.outlook.cn/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.chinacloudapi.cn/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.chinacloudapi.cn/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://partner.outlook.cn"},
                {"azureapi", "https://management.chinacloudapi.cn/"}
            };
            var germanyEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.de/"},
                {"tokenEndpoint", "https://login.microsoftonline.de/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.de/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.de/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.de/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.de/{0}/"},
                {"graphEndpoint", "https://graph.cloudapi.de/"},
                {"microsoftGrpahEndpoint", "https://graph.microsoft.de/"},
                {"sendMailByGraphEndpoint", "https://graph.microsoft.de/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.microsoftonline.de/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.microsoftonline.de/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook.office.de"}
            };
            var usGovernmentEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.us/"},
                {"tokenEndpoint", "https://login.microsoftonline.us/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.us/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.us/{0}/"},
                {"graphEndpoint", "https://graph.windows.net"},
                {"microsoftGrpahEndpoint", "https://graph.microsoft.com/"},
                {"sendMailByGraphEndpoint", "https://graph.microsoft.com/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.microsoftonline.us/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.microsoftonline.us/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook.office.de"}
            };
            // GCC repeats General's hosts except for its v1 token URL, and has neither
            // "office365SignoutEndpointV2" nor "azureapi".
            var gccEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.com/"},
                {"tokenEndpoint", "https://login.microsoftonline.com/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.com/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.com/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.com/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.com/{0}/"},
                {"graphEndpoint", "https://graph.windows.net"},
                {"microsoftGrpahEndpoint", "https://graph.microsoft.com/"},
                {"sendMailByGraphEndpoint", "https://graph.microsoft.com/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.microsoftonline.com/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook.office365.com"}
            };
            var dodEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.us/"},
                {"tokenEndpoint", "https://login.microsoftonline.us/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.us/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.us/{0}/"},
                {"graphEndpoint", "https://graph.windows.net"},
                {"microsoftGrpahEndpoint", "https://dod-graph.microsoft.us/"},
                {"sendMailByGraphEndpoint", "https://dod-graph.microsoft.us/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.microsoftonline.us/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.microsoftonline.us/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook-dod.office365.us"}
            };
            var dodconEndpoints = new Dictionary<string, string>
            {
                {"loginEndpoint", "https://login.microsoftonline.us/"},
                {"tokenEndpoint", "https://login.microsoftonline.us/{0}/oauth2/token/"},
                {"tokenEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/token/"},
                {"authorizeEndpoint", "https://login.microsoftonline.us/{0}/oauth2/authorize/"},
                {"authorizeEndpointV2", "https://login.microsoftonline.us/{0}/oauth2/v2.0/authorize/"},
                {"authorityEndpoint", "https://login.microsoftonline.us/{0}/"},
                {"graphEndpoint", "https://graph.windows.net"},
                {"microsoftGrpahEndpoint", "https://graph.microsoft.us/"},
                {"sendMailByGraphEndpoint", "https://graph.microsoft.us/v1.0/me/microsoft.graph.sendmail"},
                {"office365SignoutEndpoint", "https://login.microsoftonline.us/common/oauth2/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"office365SignoutEndpointV2", "https://login.microsoftonline.us/common/oauth2/v2.0/logout?post_logout_redirect_uri={0}login/index&redirect_uri={0}login/index"},
                {"outlookEndpoint", "https://outlook.office365.us"}
            };

            // These keys are the only cloud names every method accepts. They use the default
            // ordinal comparer, so "china" is not "China". A new cloud needs at least the six keys
            // LoadAzureEnvironmentSettings reads.
            allEnvironmentEndpoints = new Dictionary<string, Dictionary<string, string>>
            {
                {DefaultAzureEndpoint, generalEndpoints},
                {"Germany", germanyEndpoints},
                {"China", chinaEndpoints},
                {"USGovernment", usGovernmentEndpoints},
                {"GCC", gccEndpoints},
                {"DOD", dodEndpoints},
                {"DODCON", dodconEndpoints}
            };
        }

    }

}

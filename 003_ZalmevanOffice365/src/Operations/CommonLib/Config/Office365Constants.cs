using Zalmevan.Configurations;

namespace Zalmevan.Office365.Operations.CommonLib.Config
{
    /// <summary>
    /// Names and endpoints of the Azure AD Graph API (the directory REST API that takes the
    /// api-version query parameter), as set in AzureAppSettings for the chosen cloud.
    /// </summary>
    public static class Office365Constants
    {
        public static class EndPoint
        {
            public static string graphApi => AzureAppSettings.graphEndpoint.TrimEnd('/');
        }

        public static class QueryParameter
        {
            public const string apiVersion = "api-version";
        }

        public static class Configurations
        {
            public static string graphApiVersion => AzureAppSettings.graphApiVersion;
        }

        /// <summary>
        /// The kind of policy a mail traffic policy row counts (MailTrafficPolicyTransform.PolicyType).
        /// </summary>
        public static class enReportingPolicyType
        {
            public const int DLP = 0;
            public const int TransportRule = 1;
        }
    }
}

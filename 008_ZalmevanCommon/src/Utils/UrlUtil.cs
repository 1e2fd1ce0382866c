namespace Zalmevan.Common.Utils
{
    public class UrlUtil
    {
        /// <summary>
        /// Scheme, host and port of the url with a trailing "/", e.g. "https://host:8443/" for
        /// "https://host:8443/a/b?c=d"; a default port is left out. Callers join paths such as
        /// "office365/authorize/..." straight onto it, as onto the configured app endpoint.
        /// </summary>
        public static string GetHostNameWithPort(Uri url)
        {
            return url.GetLeftPart(UriPartial.Authority) + "/";
        }
    }
}

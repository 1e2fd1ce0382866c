namespace Zalmevan.Common.Utils
{
    public class UrlUtil
    {
        /// <summary>
        /// Scheme, host and port of the url, e.g. "https://host:8443" for
        /// "https://host:8443/a/b?c=d"; a default port is left out.
        /// </summary>
        public static string GetHostNameWithPort(Uri url)
        {
            return url.GetLeftPart(UriPartial.Authority);
        }
    }
}

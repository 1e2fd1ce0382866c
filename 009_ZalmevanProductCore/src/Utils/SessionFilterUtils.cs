/*
 * Reads the current request's session cookie, named by EnvironmentConstants.GetSessionKey(). Its
 * value is split on '/' into a session id and a logged-in time.
 */
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.ProductCore.Utils
{
    public class SessionFilterUtils
    {
        private static string GetSessionCookie()
        {
            // Throws ArgumentNullException when there is no current HttpContext, as when called
            // outside a request.
            var context = (HttpContextAccessorProxy.GetCurrentContext() ?? throw new ArgumentNullException("http context"));
            var cookie = context.Request.Cookies[EnvironmentConstants.GetSessionKey()];
            return cookie;
        }

        public static string GetSessionIdFromHttpContext()
        {
            var cookie = GetSessionCookie();
            if (cookie != null)
            {
                var sessionData = cookie.ToString();
                // For the value abc/1700 the id is abc; a value without '/' is returned whole.
                var parts = sessionData.Split('/');
                return parts[0];
            }
                
            return String.Empty;
        }

        public static long GetUserLoggedInTimeFromHttpContext()
        {
            var cookie = GetSessionCookie();
            if (cookie != null)
            {
                var sessionData = cookie.ToString();
                var parts = sessionData.Split('/');
                // The part after the first '/' must exist and be a number, otherwise the index or
                // Int64.Parse throws; a missing cookie gives Int64.MinValue instead.
                return Int64.Parse(parts[1]);
            }

            return Int64.MinValue;
        }
    }
}

using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.Configurations.Hooks
{
    /// <summary>
    /// Static slots so that code without access to DI can read or change the session cookie
    /// lifetime. Registering again replaces the earlier hook.
    /// </summary>
    public class FormsAuthenticationHooks
    {
        private static Action<TimeSpan> _changeExpirationTime { set; get; }
        private static Func<TimeSpan> _getExpireTimeFunc { set; get; }

        /// <summary>
        /// Registers a hook for changing expiration time of app session
        /// </summary>
        /// <param name="hook">hook action</param>
        public static void RegisterExpirationTimeHook(Action<TimeSpan> hook)
        {
            ExceptionUtil.Try(() => {
                _changeExpirationTime = hook;
            });
        }

        /// <summary>
        /// Registers a function for getting expire time
        /// </summary>
        /// <param name="func">expire time function</param>
        public static void RegisterGetFormsAppExpireTime(Func<TimeSpan> func)
        {
            ExceptionUtil.Try(() => {
                _getExpireTimeFunc = func;
            });
        }

        /// <summary>
        /// Returns the Session TimeSpan
        /// </summary>
        /// <returns>Expire Time</returns>
        public static TimeSpan GetExpirationTime()
        {
            try
            {
                if (_getExpireTimeFunc == null)
                    throw new Exception("change expiration time hook is not registered so not able to process...");

                return _getExpireTimeFunc();
            }
            catch (Exception e)
            {
                Log.Exception(e, fatal: true);
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Update the current cookie expiration time
        /// </summary>
        /// <param name="expirationTime">Updated Expiration Time</param>
        /// <returns>success</returns>
        public static bool UpdateCookieExpirationTime(TimeSpan expirationTime)
        {
            try
            {
                if (_changeExpirationTime == null)
                    throw new Exception("change expiration time hook is not registered so not able to process...");

                _changeExpirationTime(expirationTime);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, fatal: true);
            }
            return false;
        }
    }

}

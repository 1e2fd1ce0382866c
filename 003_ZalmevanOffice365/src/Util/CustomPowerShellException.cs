/*
 * Try runs an action and rethrows a CustomPowerShellException unchanged, while it logs and
 * swallows any other exception.
 */
using Zalmevan.Common.Utils;
using System;

namespace Zalmevan.Office365.Util
{
    [Serializable]
    public class CustomPowerShellException : Exception
    {
        public CustomPowerShellException(string exception) : base(exception) { }

        public static void Try(Action func)
        {
            try
            {
                func();
            }
            catch (Exception e)
            {
                if (e is CustomPowerShellException)
                    throw e;
                Log.Exception(e);
            }
        }
    }
}

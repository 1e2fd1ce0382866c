using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Filters
{
    /// <summary>
    /// Whether request and response bodies go through the encode/decode middlewares; the
    /// "disableEncode" app config turns it off.
    /// </summary>
    public class EncodeDecodeUtils
    {
        public static bool IsEnabled()
        {
            return !AppConfig.HasEncodingDisabled();
        }
    }
}

/*
 * Keeps a static map from signature strings to data dictionaries. Register makes a new random
 * signature from a GUID in base64. GetProtectedData hands back a signature's data once, removing
 * the entry so a second lookup returns null.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Rasterizer
{
    class ReportEngine
    {
        static Dictionary<string, Dictionary<string, object>> signatures = new Dictionary<string, Dictionary<string, object>>();
        public static string Register()
        {
            var signature = Common.Utils.RandomUtil.GuidAsBase64();
            return signature;
        }

        public static Dictionary<string, object>? GetProtectedData(string signature)
        {
            if (signatures.ContainsKey(signature))
            {
                var data = signatures[signature];
                signatures.Remove(signature);
                return data;
            }
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// The product's IIS site and application pool, through Microsoft.Web.Administration. A site or
    /// pool that IIS does not hold gives "NotFound", false, or the default that the caller passes.
    /// </summary>
    public static class WebServerUtil
    {
        /// <summary>
        /// Ports that browsers refuse to open, so a portal bound to one of them could not be reached.
        /// </summary>
        private static readonly int[] restrictedPorts =
        {
            1, 7, 9, 11, 13, 15, 17, 19, 20, 21, 22, 23, 25, 37, 42, 43, 53, 69, 77, 79, 87, 95, 101, 102, 103, 104,
            109, 110, 111, 113, 115, 117, 119, 123, 135, 137, 139, 143, 161, 179, 389, 427, 465, 512, 513, 514, 515,
            526, 530, 531, 532, 540, 548, 554, 556, 563, 587, 601, 636, 989, 990, 993, 995, 1719, 1720, 1723, 2049,
            3659, 4045, 5060, 5061, 6000, 6566, 6665, 6666, 6667, 6668, 6669, 6697, 10080
        };

        public static List<int> RestrictedPorts() => restrictedPorts.ToList();

        public static bool isPortRestricted(int port) => restrictedPorts.Contains(port);

        public static string GetAppPoolStatus(string appPoolName)
        {
            using var serverManager = new ServerManager();
            var appPool = serverManager.ApplicationPools[appPoolName];
            // "Running" is what the installer waits for once the pool has started.
            return appPool == null ? "NotFound" : appPool.State == ObjectState.Started ? "Running" : appPool.State.ToString();
        }

        public static bool StartAppPool(string appPoolName) => WithAppPool(appPoolName, appPool => appPool.Start());

        public static bool StopAppPool(string appPoolName) => WithAppPool(appPoolName, appPool => appPool.Stop());

        public static bool RestartAppPool(string appPoolName) => WithAppPool(appPoolName, appPool => appPool.Recycle());

        public static bool RestartIISWebsite(string siteName)
        {
            try
            {
                using var serverManager = new ServerManager();
                var site = serverManager.Sites[siteName];
                if (site == null)
                {
                    Log.Error($"Site {siteName} not found in IIS");
                    return false;
                }
                site.Stop();
                site.Start();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, siteName);
                return false;
            }
        }

        public static int GetSitePortInIIS(string siteName, int defaultPort = 80)
        {
            return GetBinding(siteName)?.EndPoint?.Port ?? defaultPort;
        }

        public static string GetSiteProtocoltInIIS(string siteName, string defaultProtocol = "http")
        {
            return GetBinding(siteName)?.Protocol ?? defaultProtocol;
        }

        /// <summary>
        /// The address at which this machine reaches the site, e.g. "https://localhost:8443".
        /// </summary>
        public static string GetLocalHostEndPoint(string siteName)
        {
            return $"{GetSiteProtocoltInIIS(siteName)}://localhost:{GetSitePortInIIS(siteName)}";
        }

        /// <summary>
        /// An https binding is preferred, as the portal redirects to it when it has one.
        /// </summary>
        private static Binding GetBinding(string siteName)
        {
            try
            {
                using var serverManager = new ServerManager();
                var bindings = serverManager.Sites[siteName]?.Bindings.ToList();
                return bindings?.FirstOrDefault(b => b.Protocol == "https") ?? bindings?.FirstOrDefault(b => b.Protocol == "http");
            }
            catch (Exception e)
            {
                Log.Exception(e, siteName);
                return null;
            }
        }

        private static bool WithAppPool(string appPoolName, Action<ApplicationPool> action)
        {
            try
            {
                using var serverManager = new ServerManager();
                var appPool = serverManager.ApplicationPools[appPoolName];
                if (appPool == null)
                {
                    Log.Error($"Application pool {appPoolName} not found in IIS");
                    return false;
                }
                action(appPool);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, appPoolName);
                return false;
            }
        }
    }
}

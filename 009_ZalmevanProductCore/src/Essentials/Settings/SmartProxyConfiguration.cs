/*
 * Chooses whether WebRequest traffic goes direct or through the configured proxy by probing
 * internet connectivity, and repeats that choice whenever a network address changes.
 * Proxy.Initialize calls Initialize when a proxy is enabled. Initialize creates a single
 * AppNetworkListUser, which subscribes to NetworkChange.NetworkAddressChanged, and that handler
 * calls SmartProxySetup. UseProxy is the shared record of the current mode. Only
 * WebRequest.DefaultWebProxy is switched; HttpClient.DefaultProxy stays as Proxy set it.
 */
using System;
using Zalmevan.Common.Utils;
using System.Resources;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Http;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.Settings
{
    public class SmartProxyConfiguration
    {
        static AppNetworkListUser networkListener;
        /// <summary>
        /// True while WebRequest.DefaultWebProxy points at the configured proxy; SmartProxySetup
        /// tries the opposite mode whenever the first probe fails.
        /// </summary>
        public static bool UseProxy;

        public static void Initialize()
        {
            Log.Info("Initializing SmartProxyConfiguration");
            // Switching is on unless the app config explicitly sets "smartProxy" to false.
            bool isEnabled = !AppConfig.HasConfig("smartProxy") || AppConfig.ReadConfig<bool>("smartProxy");
            if (isEnabled) Log.Info("Enabling SmartProxy...");
            else Log.Warn("SmartProxy is Disabled");

            // The listener is created once per process, and later calls only rerun the setup.
            // UseProxy starts true because Proxy.Initialize has just installed the proxy.
            if (isEnabled && networkListener == null)
            {
                networkListener = new AppNetworkListUser();
                UseProxy = true;
            }
            if (isEnabled) SmartProxySetup();
        }

        public static bool IsInitialized() {
            return networkListener != null;
        }

        public static bool SmartProxySetup()
        {
            // If the current setting already reaches the internet, nothing changes and true is
            // returned.
            bool isAviable = NetworkUtil.CheckForInternetConnection();
            if (isAviable)
            {
                Log.Enabled("Direct Internet Connection is Available");
                return isAviable;
            }
            Settings.Proxy.ProxySettings data = Proxy.Get();
            if (data == null)
            {
                return false;
            }

            // The first probe failed, so the opposite of the current mode is tried; when the proxy
            // is disabled in settings, neither branch runs.
            if (!UseProxy & data.isEnabled)
            {
                Log.Enabled("Trying to switch to Proxy Network");
                if (!data.isAuthEnabled)
                    WebRequest.DefaultWebProxy = new WebProxy(data.server);
                else
                    WebRequest.DefaultWebProxy = new WebProxy(data.server, false, new string[] { }, new NetworkCredential(data.userName, data.password));
                UseProxy = true;
            }
            else if (data.isEnabled)
            {
                Log.Enabled("Trying to switch to NonProxy Network");
                WebRequest.DefaultWebProxy = null;
                UseProxy = false;
            }
            // Second probe: if it also fails, the previous mode is restored (e.g. proxy fails,
            // direct fails, back to proxy). The result of this probe is returned.
            isAviable = NetworkUtil.CheckForInternetConnection();
            Log.Enabled($"Auto ProxySetup > FinalStatus:{isAviable}");
            if (!isAviable && data.isEnabled)
            {
                if (UseProxy)
                {
                    Log.Enabled("Switching back to NonProxy Network");
                    WebRequest.DefaultWebProxy = null;
                    UseProxy = false;
                }
                else
                {
                    Log.Enabled("Switching back to Proxy Network");
                    if (!data.isAuthEnabled)
                        WebRequest.DefaultWebProxy = new WebProxy(data.server);
                    else
                        WebRequest.DefaultWebProxy = new WebProxy(data.server, false, new string[] { }, new NetworkCredential(data.userName, data.password));
                    UseProxy = true;
                }
            }
            return isAviable;
        }
    }

    /// <summary>
    /// Owns the NetworkAddressChanged subscription; the finalizer removes it.
    /// </summary>
    class AppNetworkListUser
    {
        public AppNetworkListUser()
        {
            if (Log.IsDebugEnabled) ListConnectedNetworks();
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        ~AppNetworkListUser()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        public static void ListConnectedNetworks()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface netInterface in interfaces)
            {
                // Only interfaces that are up and are neither loopback nor tunnel are listed.
                if (netInterface.OperationalStatus == OperationalStatus.Up && netInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && netInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    Log.Enabled("Connected Network : " + netInterface.Name);
            }
        }

        /// <summary>
        /// Runs on every address change, such as a Wi-Fi switch or VPN connect, re-probing and
        /// possibly switching modes.
        /// </summary>
        public static void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (AppConfig.IsDebugMode) ListConnectedNetworks();
            SmartProxyConfiguration.SmartProxySetup();
        }
    }
}

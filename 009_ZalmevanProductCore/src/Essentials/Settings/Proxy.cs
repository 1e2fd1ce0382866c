/*
 * Reads proxy settings from the "proxy.config" init file, where the password is stored encrypted,
 * and applies them to both WebRequest.DefaultWebProxy and HttpClient.DefaultProxy. It also mirrors
 * them into the system WinHTTP proxy by running netsh. Set checks its input and fills in a missing
 * password from the current settings. It then updates WinHTTP, writes the file with the password
 * encrypted, and calls Initialize so the new file is read back and applied. Get clones the static
 * settings that Initialize loads, so Initialize must run first. When a proxy is enabled,
 * SmartProxyConfiguration is started and may later switch WebRequest between going through the
 * proxy and going direct.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Net.Sockets;

namespace Zalmevan.ProductCore.Essentials.Settings
{
    public class Proxy
    {
        /// <summary>
        /// Last settings read from disk, with the password decrypted; only Initialize assigns it,
        /// and Get copies it.
        /// </summary>
        static ProxySettings proxySettings;
        public static void Initialize()
        {
            try
            {
                // Read returns a disabled default when no config file exists, or null if reading
                // throws; a null result falls into the disabled branch below.
                proxySettings = Read();

                if (Plugin.Essentials.IsInitialized("proxy.config"))
                {
                    Log.Info("Applying Proxy Settings");
                    if (proxySettings != null && proxySettings.isEnabled)
                    {
                        if (!proxySettings.isAuthEnabled)
                        {
                            // Both defaults are set, so WebRequest and HttpClient callers go
                            // through the same proxy.
                            WebRequest.DefaultWebProxy = new WebProxy(proxySettings.server);
                            HttpClient.DefaultProxy = new WebProxy(proxySettings.server);
                        }
                        else
                        {
                            // An empty bypass list with bypassOnLocal false sends every address,
                            // local ones included, through the proxy with these credentials.
                            WebRequest.DefaultWebProxy = new WebProxy(proxySettings.server, false, new string[] { }, new NetworkCredential(proxySettings.userName, proxySettings.password));
                            HttpClient.DefaultProxy = new WebProxy(proxySettings.server, false, new string[] { }, new NetworkCredential(proxySettings.userName, proxySettings.password));
                        }
                        // Runs after the defaults are set, because SmartProxy may immediately
                        // switch WebRequest.DefaultWebProxy to direct if the probe fails through
                        // the proxy.
                        SmartProxyConfiguration.Initialize();
                        // The parameterless overload reads through Get, so proxySettings must
                        // already hold the new values here.
                        SetWinHttpConfig();
                    }
                    else
                    {
                        WebRequest.DefaultWebProxy = null;
                        // An empty WebProxy with no address sends HttpClient traffic directly;
                        // WebRequest uses null for the same effect.
                        HttpClient.DefaultProxy = new WebProxy();
                        // Rather than clearing WinHTTP, this imports the Internet Explorer proxy
                        // settings.
                        ReSetWinHttpConfig();
                        Log.Info("Proxy Settings is Disabled");
                    }
                }
                else
                {
                    WebRequest.DefaultWebProxy = null;
                    HttpClient.DefaultProxy = new WebProxy();
                    Log.Info("No Proxy Settings is Applied");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while initializing proxy!");
            }
        }

        public static bool Set(bool isEnabled, string server, bool isAuthEnabled = false, string userName = null, string password = null)
        {
            // Enabling with an empty server is refused and returns false with nothing changed;
            // disabling needs no server.
            if (!string.IsNullOrEmpty(server) || isEnabled == false)
            {
                Log.Info($"Setting Proxy... {isEnabled} {isAuthEnabled}");
                ProxySettings data = new ProxySettings(isEnabled, server, isAuthEnabled, userName, password);
                // Auth was requested but neither username nor password was given, so auth is
                // turned off instead of saving empty credentials.
                if (isAuthEnabled && data.userName.IsNullOrEmpty() && data.password.IsNullOrEmpty())
                {
                    isAuthEnabled = false;
                    data.isAuthEnabled = false;
                }
                else if (isAuthEnabled && data.password.IsNullOrEmpty())
                {
                    ProxySettings currentProxy = Get();
                    if (currentProxy != null && currentProxy.password != null)
                    {
                        data.password = currentProxy.password;
                    }
                }

                // Fires only on first setup, while no proxy.config exists yet.
                if (!Plugin.Essentials.IsInitialized("proxy.config"))
                {
                    Tracker.Notify("ProxySetup", "Done");
                }
                // WinHTTP is changed before anything is saved; if netsh throws, the file is not
                // written and Set returns false.
                bool result = data.isEnabled ? SetWinHttpConfig(data) : ReSetWinHttpConfig();
                if (result)
                {
                    CacheManager.Put("App.Settings.Proxy", proxySettings);
                    Tracker.UpdateUserEvent("ProxySettings", isEnabled ? "Set" : "Reset");
                    // Encrypted just before it is written; the in-memory plaintext copy is rebuilt
                    // by Initialize through Read.
                    data.password = SecurityHelper.EncryptToString(data.password);
                    Plugin.Essentials.CreateInitFile("proxy.config", data.ToJsonString(true), false);
                    // Re-reads the file just written and reapplies the defaults and the WinHTTP
                    // config, which also restarts the SmartProxy check.
                    Initialize();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decrypts the password on load, so everything that reads proxySettings sees plaintext.
        /// </summary>
        private static ProxySettings Read()
        {
            try
            {
                if (Plugin.Essentials.IsInitialized("proxy.config"))
                {
                    ProxySettings res = Plugin.Essentials.ReadConfigFile<ProxySettings>("proxy.config", false);
                    res.password = SecurityHelper.Decrypt(res.password);
                    return res;
                }
                else
                    return new ProxySettings(false, null, false, null, null);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static ProxySettings Get()
        {
            // A deep copy lets callers change fields, such as the password in Set, without
            // touching the cached settings.
            return proxySettings.DeepClone();
        }

        public static string GetWyUpdateProxyFlag()
        {
            ProxySettings data = Get();
            string proxyFlags = data != null && data.isEnabled ? $"-proxy:\"{data.server}\"{(data.isAuthEnabled ? $" -proxyp:\"{data.password}\" -proxyu:\"{data.userName}\"" : "")}" : "";
            return proxyFlags;
        }

        public static bool SetWinHttpConfig()
        {
            return SetWinHttpConfig(Get());
        }

        private static bool SetWinHttpConfig(ProxySettings proxy)
        {
            try
            {
                string server = proxy.server.EndsWith("/") ? proxy.server.Remove(proxy.server.Length - 1) : proxy.server;
                server = server.Replace("\"", "");

                Log.Info("Setting WinHttpConfig...");
                // The current WinHTTP setting is captured before the change so the before and
                // after states both go into the tracker log.
                string past = ProcessUtil.ExecuteProcessWithResult(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh", "winhttp show proxy", false);
                string command = "winhttp set proxy proxy-server=\"" + server + "\"";

                // An optional bypass list taken from the cache, with quotes stripped the same way.
                if (!CacheManager.Get<string>("config-proxybypasslist").IsNullOrEmpty())
                {
                    command += " bypass-list=\"" + CacheManager.Get<string>("config-proxybypasslist").Replace("\"", "") + "\"";
                }

                string post = ProcessUtil.ExecuteProcessWithResult(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh", command, false);
                string log = $"past:\n{past} \n\npost:{post}";
                Tracker.UpdateAppEvent("Proxy-SetWinHttp", log);
                Log.Info("Proxy Updated: " + log);
                // True means netsh ran without throwing; its output is only logged, not parsed.
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        public static bool ReSetWinHttpConfig()
        {
            try
            {
                Log.Info("Resetting WinHttpConfig...");

                string past = ProcessUtil.ExecuteProcessWithResult(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh", "winhttp show proxy", false);
                string post = ProcessUtil.ExecuteProcessWithResult(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh", "winhttp import proxy source=ie", false);
                string log = $"past:\n{past} \n\npost:{post}";

                Tracker.UpdateAppEvent("Proxy-ReSetWinHttp", log);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Serialized as JSON into proxy.config; password holds plaintext in memory and the
        /// encrypted string on disk.
        /// </summary>
        [Serializable]
        public class ProxySettings
        {
            public bool isEnabled;
            public bool isAuthEnabled;
            public string server;
            public string userName;
            public string password;

            public ProxySettings(bool isEnabled, string server, bool isAuthEnabled, string userName, string password)
            {
                this.isEnabled = isEnabled;
                this.server = server;
                this.isAuthEnabled = isAuthEnabled;
                this.userName = userName;
                this.password = password;
            }
        }
    }
}

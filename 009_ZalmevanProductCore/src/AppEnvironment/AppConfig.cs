/*
 * Holds process-wide settings as public static fields, filled from a dictionary loaded from the
 * config file and optionally overridden by online settings. The static constructor runs
 * Initialize, which copies each known key that is present into its field and then applies the dev
 * and debug logging switches. HasConfig and ReadConfig both call Initialize first, so any of them
 * can trigger the first load. UpdateConfig writes a key back to the same file, but only debug and
 * productMode reach their fields at once; other fields change only when Initialize(true) runs
 * again.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Settings;

namespace Zalmevan.ProductCore.AppEnvironment;
public class AppConfig
{
    /// <summary>
    /// Expanded from an environment-variable macro once, when the type loads. Initialize and
    /// UpdateConfig read and write demoConfigFile, not this path.
    /// </summary>
    public static readonly string FileLocation = EnvironmentUtil.ExpandEnvironmentVariablesWithFallback(
        $"{ProductFolder.installedRootMacro}\\config\\app.config");

    private static string demoConfigFile = $"{ProductFolder.configRoot}\\app.config";

    /// <summary>
    /// Stays null until the first load, and is null or empty when the file is missing, which makes
    /// every HasConfig return false.
    /// </summary>
    private static Dictionary<string, object> data = null;

    private static bool IsInitialized = false;

    /// <summary>
    /// Set from the demo key, which UpdateConfig always refuses to change.
    /// </summary>
    public static bool IsDemoMode = false;

    public static bool IsDebugMode = false;

    public static bool IsDevMode = false;

    public static bool IsRecoveryMode = false;

    public static bool IsTroubleshootMode = false;

    public static string ProductMode = "release";

    public static bool IsInternalLicense = false;
    public static bool IsReminderDev = false;

    public static string azureEnvironment = "General";

    public static bool AutoUpdateEnabled = true;
    public static bool ImproveChartPerformance = true;
    public static bool AdvancedColumnMergeTest = false;
    public static bool SharepointBeta = false;
    public static bool ExchangeBeta = true;
    public static bool TeamsBeta = false;

    private static bool DisableEncode = false;

    /// <summary>
    /// C# runs all static field initializers before this body, including those declared below it,
    /// so the values Initialize assigns are not reset afterwards.
    /// </summary>
    static AppConfig()
    {
            Initialize();
    }

    public static int port = default;

    public static int siteId = default;

    public static string protocol = default;

    public static string root = default;

    public static bool Dbupgrade = default;

    public static string adminSite = default;

    public static bool skipAuth = false;
    public static bool multiGeo = false;

    public static bool isInclude = default;

    public static string siteurl = default;

    public static int spoSyncFlow = 1;

    public static bool multiContainerMode = false;

    public static bool ShowRowCountInQVInDashboards = false;

    public static bool allowCustomDashboardCustomization = false;

    public static bool isAutoLicenseRevokeEnabled = false;
    public static int ReportChartQueryTimeout = 45;

    /// <summary>
    /// Returns true when a non-empty config was read, and false when the file is missing or empty
    /// or loading threw. Repeat calls do nothing unless forceInitialize is set.
    /// </summary>
    public static bool Initialize(bool forceInitialize = false)
    {
        try
        {
            if (IsInitialized && !forceInitialize)
                return true;

            // The flag is set before loading because the HasConfig and ReadConfig calls below
            // re-enter Initialize. With the flag already true, those calls return at once instead
            // of recursing.
            IsInitialized = true;
            data = ConfigHelper.Load(demoConfigFile);
                
            if (data != null && data.Keys.Count > 0)
            {
                Log.Info("Initializing the App Config...");

                // HasConfig looks only at the file data, while ReadConfig checks online settings
                // first. A key must therefore exist in the file to be read here, but its value may
                // come from online settings.
                if (HasConfig("demo"))
                    IsDemoMode = ReadConfig<bool>("demo");

                if (HasConfig("debug"))
                    IsDebugMode = ReadConfig<bool>("debug");

                if (HasConfig("dev"))
                    IsDevMode = ReadConfig<bool>("dev");

                if (HasConfig("autoUpdate"))
                    AutoUpdateEnabled = ReadConfig<bool>("autoUpdate");

                if (HasConfig("improveChartPerformance"))
                {
                    ImproveChartPerformance = ReadConfig<bool>("improveChartPerformance");
                    Log.Info($"ImproveChartPerformance: {ImproveChartPerformance}");
                }

                    if (HasConfig("advancedColumnMergeTest"))
                    {
                        AdvancedColumnMergeTest = ReadConfig<bool>("advancedColumnMergeTest");
                    }

                    if (HasConfig("sharepointBeta"))
                    {
                        SharepointBeta = ReadConfig<bool>("sharepointBeta");
                    }

                    if (HasConfig("exchangeBeta"))
                    {
                        ExchangeBeta = ReadConfig<bool>("exchangeBeta");
                    }

                    if (HasConfig("teamsBeta"))
                    {
                        TeamsBeta = ReadConfig<bool>("teamsBeta");
                    }

                    if (HasConfig("productMode"))
                {
                    ProductMode = ReadConfig<string>("productMode");
                    Log.Info("ProductMode: "+ProductMode);
                }

                if (HasConfig("reminderDev"))
                {
                    IsReminderDev = ReadConfig<bool>("reminderDev");
                }
                
                if (HasConfig("ShowRowCountInQVInDashboards"))
                {
                    ShowRowCountInQVInDashboards = ReadConfig<bool>("ShowRowCountInQVInDashboards");
                }
                
                if (HasConfig("allowCustomDashboardCustomization"))
                {
                    allowCustomDashboardCustomization = ReadConfig<bool>("allowCustomDashboardCustomization");
                }

                if (HasConfig("azureEnvironment"))
                {
                    azureEnvironment = ReadConfig<string>("azureEnvironment");
                }

                if (HasConfig("internalLicense"))
                    IsInternalLicense = (bool)ReadConfig<bool>("internalLicense");
                
                // The exclude key is read after the include key, so when both are present the
                // exclude URL and isInclude false win.
                if (HasConfig("spoSiteInc"))
                {
                    isInclude = true;
                    siteurl = ReadConfig<string>("spoSiteInc");
                }

                if (HasConfig("spoSiteExc"))
                {
                    isInclude = false;
                    siteurl = ReadConfig<string>("spoSiteExc");
                }

                if (HasConfig("spoSyncFlow"))
                {
                    spoSyncFlow = (int)ReadConfig<int>("spoSyncFlow");
                }

                if (HasConfig("port"))
                    port = (int)ReadConfig<int>("port");

                if (HasConfig("siteId"))
                    siteId = (int)ReadConfig<int>("siteId");

                if (HasConfig("protocol"))
                    protocol = ReadConfig<string>("protocol");

                if (HasConfig("root"))
                    root = ReadConfig<string>("root");

                if (HasConfig("licenseSite"))
                {
                    string sitestring = ReadConfig<string>("licenseSite");
                    Log.Info("LicenseSitelink will be overridden to '" + sitestring + "'");
                    WebSiteLink.licenseHost = sitestring;
                }

                if (HasConfig("authSite"))
                {
                    string sitestring = ReadConfig<string>("authSite");
                    Log.Info("AuthSitelink will be overridden to '" + sitestring + "'");
                    WebSiteLink.authHost = sitestring;
                }

                if (HasConfig("site"))
                {
                    string sitestring = ReadConfig<string>("site");
                    Log.Info("Sitelink will be overridden to '" + sitestring + "'");
                    WebSiteLink.Initialize(sitestring);
                }

                if (HasConfig("disableEncode"))
                {
                    DisableEncode = ReadConfig<bool>("disableEncode");
                }

                    // Giving an admin site also turns skipAuth on; skipAuth is not set anywhere
                    // else here.
                    if (HasConfig("adminSite"))
                    {
                        adminSite = ReadConfig<string>("adminSite");
                        skipAuth = true;
                    }
                        if (HasConfig("multiGeo"))
                    {
                        multiGeo = ReadConfig<bool>("multiGeo");
                    }

                    if (HasConfig("dbUpgrade"))
                    Dbupgrade = ReadConfig<bool>("dbUpgrade");

                if (HasConfig("recoveryMode"))
                    IsRecoveryMode = ReadConfig<bool>("recoveryMode");
                
                if (HasConfig("multi-container-mode"))
                    multiContainerMode = ReadConfig<bool>("multi-container-mode");
                
                    IsInitialized = true;

                if (HasConfig("isLicenseRevocationAllowed"))
                {
                    isAutoLicenseRevokeEnabled = (bool)ReadConfig<bool>("isLicenseRevocationAllowed");
                }

                // For example, 120 replaces the default 45, while 0 or 250 keeps 45.
                if (HasConfig("reportChartQueryTimeoutInSeconds"))
                {
                    int chartQueryTimeout = (int)ReadConfig<int>("reportChartQueryTimeoutInSeconds");
                    if (chartQueryTimeout > 0 && chartQueryTimeout <= 200) // if value is not between 1 and 200 use default
                        ReportChartQueryTimeout = chartQueryTimeout;
                }
            }
            else
            {
                Log.Info("WARNING: App.Config file is not available");
                // Clearing the flag lets a later HasConfig or ReadConfig retry the load, and makes
                // UpdateConfig refuse writes while the file is still missing.
                IsInitialized = false;
            }

            if (IsDemoMode)
                Log.Warn("WARNING: Product is running in --DEMO-- mode");

            // Dev mode also turns debug on unless the file sets debug explicitly. Dev true alone
            // gives debug true, while dev true with debug false keeps debug off.
            if (IsDevMode)
            {
                Log.Info("WARNING: Product is running in --DEV-- mode");
                Log.IsDevEnabled = true;
                Common.Utils.CustomLogger.IsDevEnabled = true;
                Common.Extensions.StringExtensions.SetDebugMode();
                if (!HasConfig("debug"))
                    IsDebugMode = true;
            }

            if (IsDebugMode)
            {
                Log.IsDebugEnabled = IsDebugMode;
                Common.Utils.CustomLogger.IsDebugEnabled = IsDebugMode;
                Log.Info("WARNING: Product is running in --DEBUG-- mode");
            }
        }
        catch (Exception ex)
        {
                // A failure keeps whatever fields were already read and reports the load as
                // failed.
                Log.Exception(ex, " ");
                IsInitialized = false;
        }
        return IsInitialized;
    }


    /// <summary>
    /// True only for keys in the loaded file; settings that exist only online are not seen here.
    /// </summary>
    public static bool HasConfig(string key)
    {
            Initialize();
            return data != null && data.ContainsKey(key);
    }

    public static T ReadConfig<T>(string key)
    {
        return ReadConfig(key, default(T));
    }

    /// <summary>
    /// Online settings take precedence over the file. A file value that is already of type T is
    /// returned as is. An IConvertible value goes through Convert.ChangeType, so a long 8080
    /// becomes an int, or the string "true" becomes a bool. Anything else, such as a nested object,
    /// is round-tripped through JSON into T. Missing keys, null values and any failure during
    /// lookup or conversion return defaultValue, and failures are logged with the key.
    /// </summary>
    public static T ReadConfig<T>(string key, T defaultValue)
    {
        try
            {
                Initialize();
                if (OnlineSettings.HasSetting(key))
                    return OnlineSettings.Get<T>(key, defaultValue);
                if (data.ContainsKey(key) && data[key] != null)
                {
                    if (data[key] is T)
                        return (T)data[key];

                    IConvertible convertible = data[key] as IConvertible;

                    if (convertible == null) // ensure convertibility
                        return data[key].ToJsonString().DeserializeFromJson<T>();

                    return (T)Convert.ChangeType(data[key], typeof(T));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, key);
            }
            return defaultValue;
    }

    public static readonly List<string> restrictedKeys = new() { "demo", "autoUpdate", "site", "dev" };

    /// <summary>
    /// Returns true only after the whole dictionary has been saved to the file. Adding a key and
    /// overwriting one differ only in the log line.
    /// </summary>
    public static bool UpdateConfig(string key, object value)
    {
        try
        {
                if (!Initialize())
                {
                    Log.Info("Unable to update config as the app.config file is not available yet.");
                    return false;
                }

                // The demo key is refused without logging; the other restricted keys are refused
                // with a log line.
                if (key == "demo")
                    return false;

                if (restrictedKeys.Contains(key))
                {
                    Log.Info("Permission is missing!");
                    return false;
                }
                if (HasConfig(key))
                {
                    Log.Info($"Overwriting the configuration for {key}: OldValue>{data[key]} NewValue>{value}");
                    data[key] = value;
                }
                else
                {
                    Log.Info($"Adding a new configuration  '{key}: {value}'");
                    data.Add(key, value);
                }

                ConfigHelper.Save(demoConfigFile, data);

                // Only these two keys update their static fields immediately; other keys take
                // effect on the next Initialize(true).
                if (key == "debug")
                    IsDebugMode = (bool)value;

                if (key == "productMode")
                    ProductMode = (string)value;
                
                return true;
        }
        catch (Exception ex)
        {
                Log.Exception(ex);
        }
        return false;
    }

    public static bool HasEncodingDisabled() { return DisableEncode; }

    /// <summary>
    /// True only when neither debug nor dev mode is on, taking into account that dev mode may have
    /// forced debug on during Initialize.
    /// </summary>
    public static bool isProductionMode
    {
        get
        {
            return !IsDebugMode && !IsDevMode;
        }
    }
}

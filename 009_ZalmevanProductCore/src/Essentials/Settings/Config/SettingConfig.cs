/*
 * Loads setting definitions from the "meta" sheet of ProductSettingsConfig.xls into one static
 * dictionary keyed by Id; the first row wins when Ids repeat. Get returns the shared instance for
 * an Id and fills in its SettingData on every call. It does this by reflection: it resolves a type
 * from the SettingDataFetcherMethod text and invokes that method with optional JSON-supplied
 * arguments. Initialize must run before Get; until then every lookup logs an error and returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
namespace Zalmevan.ProductCore.Essentials.Settings.Config
{
    public class SettingConfig
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string ComponentName { get; set; } = string.Empty;
        public string SettingDataFetcherMethod { get; set; } = string.Empty;
        /// <summary>
        /// This starts as a fresh object, and LoadSettingData replaces it after each successful
        /// call to the fetcher.
        /// </summary>
        public object SettingData { get; set; } = new object();
        public string DependencySettingsId { get; set; } = string.Empty;

        public int Id { get; set; }
        public bool IsConfigured { get; set; }

        /// <summary>
        /// Parses the comma-separated Id list on every read. For example, "3,5" gives {3, 5} and an
        /// empty string gives an empty set. An empty entry such as in "3,,5" makes int.Parse throw.
        /// </summary>
        public HashSet<int> DependencySettings { get { return !DependencySettingsId.IsNullOrEmpty() ? new HashSet<int>(DependencySettingsId.Split(',').Select(int.Parse)) : new HashSet<int>(); } }



        public const string ConfigFileName = "ProductSettingsConfig.xls";

        /// <summary>
        /// This is shared by every caller and is filled only through AddSettingConfig.
        /// </summary>
        private static Dictionary<int, SettingConfig> _settingConfigs = new Dictionary<int, SettingConfig>();

        public static void Initialize()
        {
            try
            {
                // ExcelLoader calls the callback for each row it reads. Any exception is logged
                // rather than rethrown, so the rows already added stay loaded.
                ExcelLoader.LoadExcelSheet1<SettingConfig>(
                        Plugin.Essentials.configDirectory + "/" + ConfigFileName, "meta",
                        settingConfig => { return AddSettingConfig(settingConfig); }
                    );
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static bool AddSettingConfig(SettingConfig settingConfig)
        {
            // If Initialize runs again, every existing Id is logged as a duplicate and the loaded
            // entry is kept.
            if (_settingConfigs.NotContainsKey(settingConfig.Id))
            {
                _settingConfigs.Add(settingConfig.Id, settingConfig);
                return true;
            }
            Log.Error("Duplicate setting entry found, settingConfig:" + settingConfig.ToJsonString());
            return false;
        }

        public static SettingConfig Get(int id, string settingDataFetcherMethodProps = null)
        {
            SettingConfig result;
            if (_settingConfigs.TryGetValue(id, out result))
            {
                // The stored instance itself is changed and returned, so callers who ask for the
                // same Id share its SettingData and IsConfigured values.
                result.LoadSettingData(settingDataFetcherMethodProps);
                return result;
            }
            Log.Error($"Setting config not found, id:{id}");
            return null;
        }

        private void LoadSettingData(string settingDataFetcherMethodProps)
        {
            if (string.IsNullOrWhiteSpace(SettingDataFetcherMethod)) return;

            try
            {                
                // Example: "A.B.C.Fetch" gives the type name "A.B.C" and the method "Fetch". Text
                // with no dot makes Substring throw, and the catch below logs that.
                var methodNameLastDotIndex = SettingDataFetcherMethod.LastIndexOf('.');
                var methodNamespace = SettingDataFetcherMethod.Substring(0, methodNameLastDotIndex);
                var methodName = SettingDataFetcherMethod.Substring(methodNameLastDotIndex + 1);

                // The first two dotted parts of the type name are used as the assembly name, so
                // "A.B.C" resolves as "A.B.C, A.B". A type name with fewer than three parts makes
                // IndexOf return -1, and Substring then throws.
                var assemblyNamespaceFirstTwoPart = methodNamespace.Substring(0, methodNamespace.IndexOf('.', methodNamespace.IndexOf('.') + 1));
                var classType = methodNamespace + ", " + assemblyNamespaceFirstTwoPart;
                var type = Type.GetType(classType);
                if (type == null) throw new Exception("Type '" + classType + "' not found.");


                // The values of the JSON object are passed as positional arguments in the order
                // they appear. A blank props string passes null instead.
                var props = string.IsNullOrWhiteSpace(settingDataFetcherMethodProps) ? null : settingDataFetcherMethodProps.DeserializeFromJson<Dictionary<string, object>>(true, false)?.Values;
                SettingData = GenericUtil.InvokeMethod(
                    methodName,
                    type,
                    null,
                    props != null ? props.ToArray() : null
                );               

                // This runs only after a successful call; if the call throws, SettingData and
                // IsConfigured keep their earlier values.
                IsConfigured = SettingData != null && !SettingData.Equals(new object());
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Failed to load setting data, id:{this.Id}");
            }
        }
        public static Dictionary<int, SettingConfig> GetAllSettingConfig()
        {
            return _settingConfigs;
        }
    }
}

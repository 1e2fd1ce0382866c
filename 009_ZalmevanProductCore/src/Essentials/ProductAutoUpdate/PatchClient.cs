using System;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;

namespace Zalmevan.ProductCore.Essentials.ProductAutoUpdate
{
    /// <summary>
    /// Detects, at start, that new program files run over an older installation (the version in
    /// version.info differs from the installed product version) and tells every registered plugin
    /// through OnPatch. The first run after setup is never a patch.
    /// </summary>
    public class PatchClient
    {
        private const string versionFile = "version.info";

        public static bool IsPatch { get; private set; }

        public static void Patcher(bool isFirstRun)
        {
            if (isFirstRun) return;
            string oldVersion = Plugin.Essentials.IsInitialized(versionFile) ? Plugin.Essentials.ReadInitFile(versionFile)?.Trim() : null;
            string currentVersion = InstallationConfig.productVersion;
            // Without a version file the old version is unknown: no patch runs.
            if (string.IsNullOrEmpty(oldVersion) || oldVersion == currentVersion) return;

            IsPatch = true;
            Log.Info($"Patch detected: {oldVersion} -> {currentVersion}");
            foreach (var plugin in PluginManager.RegisterdPlugins)
            {
                try
                {
                    plugin.Value.OnPatch(oldVersion, currentVersion);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "OnPatch of " + plugin.Key);
                }
            }
        }

        /// <summary>
        /// Records the installed version as the patched one, so the next start is no patch.
        /// </summary>
        public static void Updated()
        {
            Plugin.Essentials.CreateInitFile(versionFile, InstallationConfig.productVersion);
            UpdateChecker.UpdateProgressTracker("*", InstallationConfig.productVersion, "Patch Applied");
        }
    }
}

/*
 * Finds, for each plugin, the patch class named after the step from the supported version to the
 * installed version, and runs its phase methods by reflection. The static constructor builds the
 * plugin-to-type map once from the plugin registry and the loaded assemblies; each public method
 * looks the type up and invokes a static, parameterless method of the given name. A plugin without
 * a matching class, or a class without the requested method, is skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public static class VersionPatchHandler
    {
        /// <summary>
        /// After construction holds one entry per registered plugin; the value is null when no
        /// class was found.
        /// </summary>
        private static Dictionary<string, Type> pluginVersionPatchTypes;

        static VersionPatchHandler()
        {
            pluginVersionPatchTypes = new Dictionary<string, Type>();
            var pluginNames = Plugin.GetPlugin.Keys;
            foreach (var pluginName in pluginNames)
            {
                var classForVersionHandler =
                    $"{pluginName}_Version_{InstallationConfig.patchSupported.Replace(".", "")}_to_{InstallationConfig.productVersion.Replace(".", "")}";

                // Every loaded assembly is searched; if several contain a match, the last one
                // found wins.
                foreach (var assembly in PluginManager.LoadedAssemblies)
                {
                    var candidateType = DotNetUtil.LoadType(assembly, classForVersionHandler);
                    if (candidateType != null)
                        pluginVersionPatchTypes[pluginName] = candidateType;
                }

                if (!pluginVersionPatchTypes.ContainsKey(pluginName))
                {
                    Log.Warn($"File is missing currentVersionHandler {classForVersionHandler} for plugin {pluginName} so No patch code ran");
                    // Storing null keeps the key present, and the invoke methods then do nothing
                    // for this plugin.
                    pluginVersionPatchTypes[pluginName] = null;
                }
            }
        }

        public static Type getLatestPatchClassForPlugin(string pluginName)
        {
            if (pluginVersionPatchTypes.ContainsKey(pluginName))
            {
                return pluginVersionPatchTypes[pluginName];
            }
            return null;
        }

        public static void NoPatch(string pluginName)
        {
            Type patchClass = getLatestPatchClassForPlugin(pluginName);
            // GetMethod without binding flags finds only public methods; Invoke with null target
            // and arguments makes a static, parameterless call, and exceptions thrown inside
            // arrive wrapped in TargetInvocationException.
            if (patchClass != null)
                patchClass.GetMethod("NoPatch")?.Invoke(null, null);
        }

        public static void DoPreLoadPatch(string pluginName)
        {
            Type patchClass = getLatestPatchClassForPlugin(pluginName);
            if (patchClass != null)
                patchClass.GetMethod("DoPreLoadPatch")?.Invoke(null, null);
        }

        public static void DoPatch(string pluginName)
        {
            Type patchClass = getLatestPatchClassForPlugin(pluginName);
            if (patchClass != null)
                patchClass.GetMethod("DoPatch")?.Invoke(null, null);
        }

        public static void DoPostPatch(string pluginName)
        {
            Type patchClass = getLatestPatchClassForPlugin(pluginName);
            if (patchClass != null)
                patchClass.GetMethod("DoPostPatch")?.Invoke(null, null);
        }
    }
}

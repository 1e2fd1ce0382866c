/*
 * Works out, at run time, which version-to-version patch class applies to a plugin, and forwards
 * each patch phase to that class's static method of the same name through reflection. Each phase
 * resolves the type again. If the type is missing, the miss is logged; if the method is missing,
 * the phase is skipped without a message.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using System.Reflection;

namespace Zalmevan.Office365.Helpers.Patch
{
    public static class Office365VersionPatchHandler
    {
        static readonly System.Type LatestPatchClass;
        public static System.Type getLatestPatchClass(string pluginName)
        {
            var className = $"{pluginName}_Version_{InstallationConfig.patchSupported.Replace(".", "")}_to_{InstallationConfig.productVersion.Replace(".", "")}";

            // Without an assembly qualifier, Type.GetType looks only in the calling assembly and
            // the core library. A patch class must therefore sit in this namespace and assembly;
            // otherwise the result is null.
            Type type = Type.GetType(typeof(Office365VersionPatchHandler).Namespace + '.' + className);
            if (type == null)
            {
                Log.Error($"File is missing currentVersionHandler {className} for plugin {pluginName} so No patch code ran");
            }
            return type;
        }
        public static void NoPatch(string pluginName)
        {
            Type editedClassType = getLatestPatchClass(pluginName);
            // GetMethod with default flags finds public members only. Invoke with a null target
            // and no arguments suits static parameterless methods, and it runs the target's static
            // constructor first if it has not yet run.
            editedClassType?.GetMethod("NoPatch")?.Invoke(null, null);
        }
        public static void DoPreLoadPatch(string pluginName)
        {
            Type editedClassType = getLatestPatchClass(pluginName);

            editedClassType?.GetMethod("DoPreLoadPatch")?.Invoke(null, null);
        }
        public static void DoPatch(string pluginName)
        {
            Type editedClassType = getLatestPatchClass(pluginName);
            editedClassType?.GetMethod("DoPatch")?.Invoke(null, null);
        }
        public static void DoPostPatch(string pluginName)
        {
            Type editedClassType = getLatestPatchClass(pluginName);
            editedClassType?.GetMethod("DoPostPatch")?.Invoke(null, null);
        }
    }


}

/*
 * Chooses a patch class by name and forwards three static calls to it by reflection. The type is
 * resolved once, when the class is first used. Each public method looks up the same-named public
 * static method on that type and invokes it with no arguments. When the type has no such method,
 * the call does nothing.
 */
using Zalmevan.Common.Utils;
using System;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Helpers.Patch
{
    public static class VersionPatchHandler
    {
        private static readonly Type LatestPatchClass;
        static VersionPatchHandler()
        {
            // Dots are stripped from both versions, so "1.2" and "1.3" give "Version_12_to_13",
            // looked up in this namespace.
            string patchClass = string.Format("Version_{0}_to_{1}",
                InstallationConfig.patchSupported.Replace(".", ""),
                InstallationConfig.productVersion.Replace(".", "")
            );

            Log.Dev(string.Format("Loading Patch Handler - '{0}'", patchClass));

            LatestPatchClass = Type.GetType(string.Format("{0}.{1}", typeof(VersionPatchHandler).Namespace, patchClass));
        }

        public static void NoPatch()
        {
            var method = LatestPatchClass.GetMethod("NoPatch");
            method?.Invoke(null, null);
        }

        public static void DoPreLoadPatch()
        {
            var method = LatestPatchClass.GetMethod("DoPreLoadPatch");
            method?.Invoke(null, null);
        }

        public static void DoPatch()
        {
            var method = LatestPatchClass.GetMethod("DoPatch");
            method?.Invoke(null, null);
        }
    }
}

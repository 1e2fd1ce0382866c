/*
 * Gives this build's three entry points for upgrading to 3630. Each one logs a marker and then
 * delegates to Version_3610_to_3620. The preload and main steps are rerun only when the database
 * reports the "3620_PostgreSqlConfErrorFix.done" marker as initialized.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3620_to_3630
    {
        public static void NoPatch()
        {
            Log.Info("3630 - OnlyBuild - NoPatch");
            Version_3610_to_3620.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            Log.Info("3630 - OnlyBuild - DoPreLoadPatch");

            // When the marker is present the 3620 preload steps are rerun and an app event records
            // the outcome. Otherwise only an app event is recorded.
            if(Plugin.Database.IsInitialized("3620_PostgreSqlConfErrorFix.done"))
            {
                Version_3610_to_3620.DoPreLoadPatch();

                Tracker.UpdateAppEvent("3620-Patch-PostgreSqlConf", "ErrorFoundAndResolved");
            }
            else
            {
                Tracker.UpdateAppEvent("3620-Patch-PostgreSqlConf", "NoErrorFound-NoPatchDone");
            }
        }

        public static void DoPatch()
        {
            Log.Info("3630 - OnlyBuild - DoPatch");

            // Uses the same marker as DoPreLoadPatch, but the outcome here is only logged, not
            // tracked.
            if (Plugin.Database.IsInitialized("3620_PostgreSqlConfErrorFix.done"))
            {
                Version_3610_to_3620.DoPatch();

                Log.Info("3620-Patch-PostgreSqlConf -- ErrorFoundAndResolved");
            }
            else
            {
                Log.Info("3620-Patch-PostgreSqlConf -- NoErrorFound-NoPatchDone");
            }
        }
    }
}

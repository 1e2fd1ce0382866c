/*
 * Base class for every plugin's controller, exposing the lifecycle and job hooks that
 * PluginManager calls during start-up and job control. It also holds process-wide static
 * load-progress state: UpdateLoadProgress counts steps against a fixed total, GetLoadProgress
 * exposes the details and IsLoadFinished reports whether END was reached.
 */
namespace Zalmevan.ProductCore.AppEnvironment.Plugins
{
    using Zalmevan.Common.Utils;
    using Zalmevan.ProductCore.Essentials.Tracking;

    public abstract class PluginStateController
    {
        //Plugins should optionally provide an empty constructor

        public bool isFirstTimeSetup = false;

        public abstract void OnApplicationStart();

        public abstract void AfterApplicationStart();

        public abstract void PostApplicationStart();

        public abstract void OnFirstTimeSetup();

        public abstract void DailyMaintenance();

        public abstract void DailyMorningJob();

        public abstract void OnPatch(string oldVersion, string currentVersion);

        public abstract bool HasRunningJob();

        public abstract void PauseJobs(string reason = "");

        public abstract void ResumeJobs();

        /// <summary>
        /// Invoked when license has been expired
        /// </summary>
        public abstract void OnLicenseExpiry(bool isTrial = true);

        /// <summary>
        /// Invoked when license has been activated
        /// </summary>
        public abstract void OnActivateLicense(bool isRenewal = false);

        #region product core load

        private static string currentState = "Initializing...";

        /// <summary>
        /// The total is fixed and the count is never capped, so more than 14 updates give a
        /// percentage above 100.
        /// </summary>
        private static int totalLoadProgressState = 14;

        private static int completedLoadProgressCount = 0;

        private static Dictionary<string, object> currentLoadProgressDetail = new Dictionary<string, object>();

        public static void UpdateLoadProgress(string loadStatus)
        {
            currentState = loadStatus;
            completedLoadProgressCount++;
            currentLoadProgressDetail["currentState"] = currentState;
            currentLoadProgressDetail["completedProgressCount"] = completedLoadProgressCount;
            currentLoadProgressDetail["totalLoadProgressState"] = totalLoadProgressState;
            // For example, 1 of 14 gives 7.14, which rounds to 7, and 7 of 14 gives 50.
            currentLoadProgressDetail["completedPercentage"] = Math.Round((double)completedLoadProgressCount / totalLoadProgressState * 100);
            Log.Info(loadStatus);
        }

        /// <summary>
        /// Returns the live shared dictionary, so callers see later updates.
        /// </summary>
        public static Dictionary<string, object> GetLoadProgress()
        {
            Tracker.VerifyRegistration();
            return currentLoadProgressDetail;
        }

        public static bool IsLoadFinished()
        {
            // Exact case-sensitive match against the status PluginManager records in its finally
            // block.
            if (currentState == "END") return true;
            else return false;
        }

        #endregion
    }
}

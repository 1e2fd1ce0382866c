using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.ProductCore
{
    /// <summary>
    /// Start and end of the web application: the start time is kept so the end can report how
    /// long the application ran, and the end is told to the tracker.
    /// </summary>
    public static class WebPortalApplicationEndHook
    {
        private static DateTime appStartTime;

        public static void SetAppStartTime()
        {
            appStartTime = DateTime.UtcNow;
        }

        public static void OnApplicationEnd(string stopReason)
        {
            Log.Info($"Application stopping: {stopReason}. Ran since {appStartTime:u} ({DateTime.UtcNow - appStartTime})");
            Tracker.AppStop(stopReason, Environment.StackTrace);
        }

        /// <summary>
        /// Runs OnApplicationEnd when the host begins to stop.
        /// </summary>
        public static WebApplication AddAppDisposeHook(this WebApplication app)
        {
            app.Lifetime.ApplicationStopping.Register(() => OnApplicationEnd("Host Stopping"));
            return app;
        }
    }
}

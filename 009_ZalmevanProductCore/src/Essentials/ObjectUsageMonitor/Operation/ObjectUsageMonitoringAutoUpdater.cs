/*
 * Starts an hourly timer whose Elapsed handler asks ObjectUsageMonitoringOperations to refresh
 * usage monitoring; setup errors are logged, not thrown.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Timers;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation
{
    public class ObjectUsageMonitoringAutoUpdater
    {
        public static void Initialize()
        {
            try
            {
                var autoUpdateIntervalInHours = 1;
                Log.Info($"{nameof(ObjectUsageMonitoringAutoUpdater)} started. Interval:{autoUpdateIntervalInHours} hours");

                var autoUpdateTimer = new System.Timers.Timer();
                // 1 hour becomes 1 × 60 × 60 × 1000 = 3,600,000 milliseconds, the unit
                // Timer.Interval expects.
                autoUpdateTimer.Interval = autoUpdateIntervalInHours * 60 * 60 * 1000;

                autoUpdateTimer.Enabled = true;
                autoUpdateTimer.Elapsed += new ElapsedEventHandler(AutoUpdate);
                autoUpdateTimer.Start();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, since the timer has no synchronizing object; AutoReset
        /// defaults to true, so it repeats every interval.
        /// </summary>
        private static void AutoUpdate(object sender, ElapsedEventArgs e)
        {
            ObjectUsageMonitoringOperations.AutoUpdateObjectUsageMonitoring();
        }
    }
}

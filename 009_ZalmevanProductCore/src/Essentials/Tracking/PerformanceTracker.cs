/*
 * Times the stages of a run. The constructor starts a stopwatch, each UpdateAction reports
 * milliseconds since the previous call, and UpdateFinal reports whole seconds since construction.
 * Each result is sent as an app event and logged.
 */
using System.Diagnostics;

namespace Zalmevan.ProductCore.Essentials.Tracking
{
    public class PerformanceTracker
    {
        private Stopwatch watch;
        private int lastTime = 0;
        private string moduleName;

        public PerformanceTracker(string moduleName)
        {
            watch = new Stopwatch();
            watch.Start();
            this.moduleName = moduleName;
        }

        public void UpdateAction(string action)
        {
            // lastTime holds the previous mark, so marks at 120 ms and 450 ms report 120 and 330.
            // The int cast truncates fractions, and UpdateFinal truncates seconds the same way
            // (2.9 s gives 2).
            int currentTime = (int)watch.Elapsed.TotalMilliseconds;
            Tracker.UpdateAppEvent("Perf." + this.moduleName, action, value: currentTime - lastTime);
            Common.Utils.Log.Info($"Perf.{this.moduleName} - {action} -  {currentTime - lastTime}");
            lastTime = currentTime;
        }

        public void UpdateFinal()
        {
            Tracker.UpdateAppEvent("Perf." + this.moduleName, "TotalTime", value: (int)watch.Elapsed.TotalSeconds);
            Common.Utils.Log.Info($"Perf.{this.moduleName} - TotalTime:{(int)watch.Elapsed.TotalSeconds}");
        }
    }
}

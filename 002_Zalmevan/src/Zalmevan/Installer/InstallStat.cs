/*
 * Collects timestamped installer metrics and reports them. AddMetric appends rows keyed by a
 * running counter, and each row carries the milliseconds since the instance was created.
 * PostMetrics adds a label row holding the installation id, can send the whole set over HTTP, and
 * always records it as an app event. Errors caught in either method are logged and tracked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using ZalmeVan.Essentials.Core.Logging;
using Zalmevan.ProductCore.Essentials.Tracking;
using Newtonsoft.Json;

namespace Zalmevan.Installer
{
    public class InstallStat
    {
        /// <summary>
        /// Started in the constructor, so every elapsed value counts from when this instance was
        /// created.
        /// </summary>
        private Stopwatch watch;
        public Dictionary<int, string> stat;
        public int rowCount;
        public InstallStat()
        {
            watch = Stopwatch.StartNew();
            stat = new Dictionary<int, string>();
        }

        public void AddMetric(string key, object value, bool addTime = false)
        {
            try
            {
                // A row reads as key, value, then elapsed milliseconds, for example "download - 5
                // - 1200".
                string metric = "{0} - {1} - {2}".FormatWith(key, value, watch.ElapsedMilliseconds);
                // Post-increment makes the keys 0, 1, 2 and so on, in call order.
                stat[rowCount++] = metric;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Installer.ErrorTracker(e);
            }
        }

        public void PostMetrics(string type, bool sendMail = true)
        {
            string statString = "";
            try
            {
                // Each call appends another label row, so posting twice includes the first label
                // as well.
                AddMetric("label", Tracker.installationId);
                statString = stat.ToJsonString(isPrettyFormat: false);
                if (sendMail)
                {
                    // The type, followed by indented JSON of every row, is sent as the "metrics"
                    // query value.
                    string mailSubject = $"{type}:\n\n{JsonConvert.SerializeObject(stat, Formatting.Indented)}";
                    HttpUtil.Get(WebSiteLink.productRegistrationUrl, new Dictionary<string, string> { {"statType", "Installation"},
                    { "id",Tracker.installationId},{"version", InstallationConfig.productVersion },{ "metrics", mailSubject } },
                    null, true, false, null, false);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Installer.ErrorTracker(e);
            }
            finally
            {
                // Runs even when serialization or the request fails; statString stays empty if
                // serialization never completed.
                Tracker.UpdateAppEvent(type, statString);
            }
        }
    }
}

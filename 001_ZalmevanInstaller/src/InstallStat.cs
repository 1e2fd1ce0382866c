/*
 * Collects installation metrics as numbered text rows, each stamped with the milliseconds elapsed
 * since the instance was created. PostMetrics turns the rows into JSON, can send them to the
 * product registration URL, and then passes the compact JSON to Tracker under the given type.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zalmevan.Installer
{
    public class InstallStat
    {
        Stopwatch watch;
        /// <summary>
        /// Keys count up from 0 in call order. For example, a first AddMetric("ember", "extracted")
        /// at 1200 ms stores stat[0] = "ember - extracted - 1200".
        /// </summary>
        public Dictionary<int, string> stat;
        public int rowCount = 0;
        public InstallStat()
        {
            watch = Stopwatch.StartNew();
            this.stat = new Dictionary<int, string>();
        }
       
        public void AddMetric(string key, object value, bool addTime = false)
        {
            try
            {
                var timeStamp = "{0} - {1} - {2}".FormatWith(key, value, this.watch.ElapsedMilliseconds);

                // The post-increment gives every call a new key, so reusing a metric name such as
                // "iis_setup" adds another row instead of overwriting the earlier one.
                stat[rowCount++] = timeStamp;
            }
            catch (Exception exception)
            {
                LogUtil.ExceptionWriter(Logger.Util, exception);
                Installer.ErrorTracker(exception);
            }
        }
        public void PostMetrics(string type, bool sendMail = true)
        {
            string statString = "";
            try
            {
                // Each PostMetrics call appends one more "label" row before serializing.
                AddMetric("label", Tracker.installationId);
                statString = this.stat.ToJsonString(false);
                if (sendMail)
                {
                    var statText = Newtonsoft.Json.JsonConvert.SerializeObject(this.stat, Newtonsoft.Json.Formatting.Indented);
                    HttpUtil.Get(WebSiteLink.productRegistrationUrl, new Dictionary<string, string> { { "statType", type }, { "id", Tracker.installationId }, { "version", InstallationConfig.productVersion }, { "metrics", statText } }, null, true);
                }
            }
            catch (Exception ex)
            {

                LogUtil.ExceptionWriter(Logger.Util, ex, "");
                Installer.ErrorTracker(ex);
            }
            finally
            {
                // This runs in finally, so Tracker still gets an update. If serialization threw
                // before statString was assigned, it gets an empty string.
                Tracker.Update(type, statString);
            }
        }
    }
}

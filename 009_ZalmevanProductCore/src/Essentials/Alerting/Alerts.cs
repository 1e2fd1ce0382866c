/*
 * Represents a triggered alert row and creates it. CreateAlert copies the policy's id, portal,
 * severity, settings, report id and label. It picks the alert id and generated time one way for
 * temporary policies and another way for regular ones. It then records the evaluated window times
 * and sets the status and severity flag columns. Finally it inserts the row and stores the new id
 * on the policy as prevAlertId. Alert settings are held both as a JSON string and as an object,
 * and the two properties keep each other in step. Two alerts are equal when alertId and
 * policyPortalId match; regular alert ids are drawn per portal.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class Alerts
    {
        /// <summary>
        /// Property names, for criteria and projections.
        /// </summary>
        public static class Fields
        {
            /// <summary>
            /// nameof keeps these criteria strings in step if a property is renamed.
            /// </summary>
            public const string alertPolicyId = nameof(Alerts.alertPolicyId);
            public const string generatedTime = nameof(Alerts.generatedTime);
            public const string severity = nameof(Alerts.severity);
            public const string status = nameof(Alerts.status);
        }

        public virtual long alertId { get; set; }
        public virtual int status { get; set; }
        public virtual long alertPolicyId { get; set; }
        public virtual DateTime generatedTime { get; set; }
        public virtual DateTime generatedTimeLocal { get; set; }
        public virtual string alertMessage { get; set; }
        public virtual DateTime modifiedDate { get; set; }
        public virtual long count { get; set; }
        /// <summary>
        /// Stays 0 unless the caller passes a comparison count to CreateAlert.
        /// </summary>
        public virtual long prevCount { get; set; } = 0;
        public virtual string reportDetails { get; set; }
        public virtual int severity { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        public virtual DateTime eventStartDateTime { get; set; }
        public virtual DateTime eventEndDateTime { get; set; }
        /// <summary>
        /// CreateAlert sets each of these columns to 1 or 0: one flag for each status and one for
        /// each severity value. AlertSummary carries fields with the same names.
        /// </summary>
        public virtual long openStatus { get; set; }
        public virtual long investigatingStatus { get; set; }
        public virtual long closeStatus { get; set; }
        public virtual long severeSeverity { get; set; }
        public virtual long highSeverity { get; set; }
        public virtual long mediumSeverity { get; set; }
        public virtual long lowSeverity { get; set; }
        public virtual long infoSeverity { get; set; }
        public virtual int reportId { get; set; }
        public virtual string label { get; set; }
        public virtual int policyPortalId { get; set; }
        private string _alertSettingsString { get; set; }

        /// <summary>
        /// The getter re-serializes the current object, so changes made through alertSettings show
        /// up here. The setter parses the string straight away.
        /// </summary>
        public virtual string alertSettingsString
        {
            get { return _alertSettings.ToJsonString(); }
            set
            {
                _alertSettingsString = value;
                _alertSettings = _alertSettingsString != null ? JsonConvert.DeserializeObject<AlertSettings>(_alertSettingsString) : null;
            }
        }
        private AlertSettings _alertSettings { get; set; }
        /// <summary>
        /// The getter parses the stored string lazily when no object is held yet. The setter stores
        /// the object and serializes it into the string.
        /// </summary>
        public virtual AlertSettings alertSettings
        {
            get
            {
                if (_alertSettings == null)
                {
                    _alertSettings = _alertSettingsString != null ? JsonConvert.DeserializeObject<AlertSettings>(_alertSettingsString) : null;
                }
                return _alertSettings;
            }
            set
            {
                _alertSettings = value;
                _alertSettingsString = value.ToJsonString();
            }
        }

        public static Alerts CreateAlert(AlertPolicy alertPolicy, long count, ReportDetails reportDetails, string alertMessage, Dictionary<string, DateTime> startAndEndTimes, long prevCount = 0)
        {
            Alerts data = new Alerts();
            data.alertPolicyId = alertPolicy.id;
            data.policyPortalId = alertPolicy.addedFromPortal;
            data.count = count;
            data.prevCount = prevCount;
            // A temporary policy takes its id from the temporary sequence and its time from the
            // policy's possible fire time at the window end. "EndDateTime" is indexed directly, so
            // a missing key throws here.
            if (alertPolicy.isTemporary)
            {
                data.alertId = AlertEngine.GetNextTempAlertId();
                data.generatedTime = AlertScheduler.PossibleFireTime(alertPolicy, startAndEndTimes["EndDateTime"]);
            }
            else
            {
                // A regular policy takes the next id for its portal and the current UTC time.
                data.alertId = AlertEngine.GetNextAlertId(data.policyPortalId);
                data.generatedTime = DateTime.UtcNow;
            }
            // The local copy is converted using the server's time zone.
            data.generatedTimeLocal = data.generatedTime.ToLocalTime();
            data.reportDetails = reportDetails.ToJsonString();
            DynamicPersistentModelUsageTracker.updateUsageInfo("triggeredAlertId:" + data.alertId, new ReportDetails(), reportDetails);
            data.alertMessage = alertMessage;
            data.severity = alertPolicy.severity;
            // Any missing key leaves its field at default(DateTime).
            data.startDateTime = startAndEndTimes.ContainsKey(AlertEngine.START_DATE_TIME) ? startAndEndTimes[AlertEngine.START_DATE_TIME] : new DateTime();
            data.endDateTime = startAndEndTimes.ContainsKey(AlertEngine.END_DATE_TIME) ? startAndEndTimes[AlertEngine.END_DATE_TIME] : new DateTime();
            data.eventStartDateTime = startAndEndTimes.ContainsKey(AlertEngine.EVENT_START_DATE_TIME) ? startAndEndTimes[AlertEngine.EVENT_START_DATE_TIME] : new DateTime();
            data.eventEndDateTime = startAndEndTimes.ContainsKey(AlertEngine.EVENT_END_DATE_TIME) ? startAndEndTimes[AlertEngine.EVENT_END_DATE_TIME] : new DateTime();

            // A new alert always starts open.
            data.openStatus = 1;
            data.investigatingStatus = 0;
            data.closeStatus = 0;
            // Each severity code sets one flag. For example, severity 30 gives mediumSeverity 1
            // and 0 for the rest. A code outside 10, 20, 30, 40 and 50 leaves all five at 0.
            data.severeSeverity = alertPolicy.severity == 10 ? 1 : 0;
            data.highSeverity = alertPolicy.severity == 20 ? 1 : 0;
            data.mediumSeverity = alertPolicy.severity == 30 ? 1 : 0;
            data.lowSeverity = alertPolicy.severity == 40 ? 1 : 0;
            data.infoSeverity = alertPolicy.severity == 50 ? 1 : 0;
            data.alertSettings = alertPolicy.alertSettings;
            data.reportId = alertPolicy.reportId;
            data.label = alertPolicy.label;

            var result = DBService.Insert(data);
            // The policy records the id before the insert result is checked, so it keeps the id
            // even when the insert fails.
            alertPolicy.prevAlertId = data.alertId;
            Log.Preview(alertPolicy.idForLog + " AlertId "
                + data.alertId + " GeneratedTime: "
                + data.generatedTime.ToString("o")
                + " and " + data.ToJsonString());
            // On a failed insert, alertId is reset to 0 and the object is still returned, so
            // callers detect failure by alertId being 0.
            if (!result)
            {
                Log.Error(alertPolicy.idForLog + " AlertId "
                + data.alertId + " insertion error occurred "
                + data.ToJsonString());
                data.alertId = 0;
            }
            return data;
        }

        public override bool Equals(object obj)
        {
            if (obj is Alerts)
            {
                Alerts c = (Alerts)obj;
                return c?.alertId == alertId && c?.policyPortalId == policyPortalId;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, joined by "|".
            return (string.Join("|", new List<object> { policyPortalId, alertId }).ToString()).GetHashCode();
        }
    }

    /// <summary>
    /// Holds a policy id, a status, and status and severity values under the same names as the flag
    /// columns on Alerts.
    /// </summary>
    public class AlertSummary
    {
        public long alertPolicyId { get; set; }
        public virtual int status { get; set; }
        public long openStatus { get; set; }
        public long investigatingStatus {get; set; }
        public long closeStatus {get; set; }
        public long severeSeverity {get; set; }
        public long highSeverity {get; set; }
        public long mediumSeverity {get; set; }
        public long lowSeverity {get; set; }
        public long infoSeverity {get; set; }
    }
}

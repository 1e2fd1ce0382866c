/*
 * Represents a persisted alert policy: identity, status, schedule times, notification settings and
 * two JSON-backed parts, the alert settings and the report details. Each JSON-backed part is kept
 * both as a string and as a lazily deserialized object. GetIntervalFilter and CreateReportRule
 * turn a time window into report rules on the report's intelligent filter column, built through
 * reflection for the report's class type. GetIntervalFilter, GetDurationInMinutes and
 * SetAccuracyMinutes all read alertSettings, so it must be present before they are called. Static
 * fetchers and VerifyWriteAccess read the database and the current delegation context.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Caching;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Notification.Config;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Implements ITableCache through an explicit string id and INotify through the Notify*
    /// properties.
    /// </summary>
    public class AlertPolicy :ITableCache, INotify
    {
        /// <summary>
        /// Property names, for criteria and projections.
        /// </summary>
        public static class Fields
        {
            public const string id = nameof(AlertPolicy.id);
        }

        #region R : REQUIRED PROPERTIES

        /// <summary>
        /// reporting log is the Id
        /// </summary>
        public virtual long id { get; set; }
        public virtual string name { get; set; }
        public virtual bool isTemporary { get; set; }

        public virtual DateTime createdDate { get; set; }

        /// <summary>
        /// The last time AlertPolicy was changed
        /// should be updated on status change, alertSettings and filters configuration changes
        /// </summary>
        public virtual DateTime modifiedDate { get; set; }
        public virtual string description { get; set; }

        /// <summary>
        /// account Id of the user who added the policy
        /// </summary>
        public virtual long addedBy { get; set; }

        public virtual int addedByScopeType { get; set; }
        public virtual int addedByScopeId { get; set; }


        /// <summary>
        /// This links to column, forms, rules
        /// </summary>
        public virtual string dynamicScope { get; set; }

        public virtual int filterDetailsVersionId { get; set; }

        /// <summary>
        /// initial status mostly will be AlertPolicyStatus.Enabled
        /// </summary>
        public virtual int status { get; set; }

        public virtual int onHoldReason { get; set; }

        public virtual int templateId { get; set; }

        /// <summary>
        /// starts with 1
        /// </summary>
        public virtual int versionId { get; set; }

        /// <summary>
        /// last time checking report available
        /// </summary>
        public virtual DateTime recentExecution { get; set; }

        public virtual DateTime lastTriggeredTime { get; set; }

        public virtual DateTime lastCheckedTime { get; set; }

        public virtual string label { get; set; }


        /// <summary>
        /// to store similar alert id to be delete on change of rules/report
        /// maintain manually before update
        /// eg: deleting group, delete enabled => insert one more instance in pause added report and pause added report id here
        /// while updating those simultaneously update
        /// </summary>
        public virtual long prevAlertId { get; set; }
        public virtual int severity { get; set; }

        #endregion R : REQUIRED PROPERTIES

        #region O : OPTIONAL PROPERTIES

        /// <summary>
        /// sequential id of files by alert id
        /// </summary>
        public virtual int seqId { get; set; }

        public virtual int accuracyMinutes { get; set; }

        /// <summary>
        /// This is compared against the count in AlertNotificationCount, where a count equal to
        /// this limit already counts as reached.
        /// </summary>
        public virtual int dailyNotificationLimit { get; set; }

        public virtual bool includeAttachments { get; set; }
        public virtual string localFilesContainer { get; set; }

        public virtual string alertSettingsInfo { get; set; }

        /// <summary>
        /// set by preview
        /// </summary>
        public virtual int alertSettingsType { get; set; }
        public virtual int reportId { get; set; }

        /// <summary>
        /// true if report is derived for the commoncode else 0
        /// </summary>
        public virtual bool isInternal { get; set; }


        public virtual DateTime nextExecution { get; set; }
        public virtual long totalRaisedAlerts { get; set; }

        public virtual int mailReportAs { get; set; }

        public virtual bool isDeployed { get; set; }

        #endregion O : OPTIONAL PROPERTIES

        #region Notification

        public virtual bool IsNotifyEnabled { get; set; }
        public virtual int NotifyId { get; set; }
        public virtual int NotifyVersion { get; set; }
        public virtual Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; }
        public virtual string RecipientsString { get; set; }
        public virtual bool sendNotification { get; set; }

        public virtual string recipients { get; set; }


        /// <summary>
        /// Copied into AlertNotificationCount.policyPortalId when counts are recorded.
        /// </summary>
        public virtual int addedFromPortal { get; set; }

        #endregion Notification

        [JsonIgnore]
        public virtual string idForLog
        {
            get
            {
                // The prefix depends on the two flags: temporary and internal gives
                // "TemplatesPreview", temporary only gives "Preview", and any non-temporary policy
                // stays "Normal". For example, a temporary, non-internal policy with id 42 logs as
                // "Preview:42".
                var temp = "Normal";

                if (this.isInternal && this.isTemporary)
                    temp = "TemplatesPreview";
                else if (!this.isInternal && this.isTemporary)
                    temp = "Preview";

                temp += $":{this.id}";
                return temp;
            }
        }

        #region !!! DON'T CHANGE CASE OR RENAME VARIABLE BELOW!!!
        //alertSettings required to deserialize while inserting
        private string _alertSettingsString { get; set; }
        [JsonProperty(nameof(alertSettingsString))]
        public virtual string alertSettingsString
        {
            // The getter serializes the current object, not the stored string, so changes made
            // through the alertSettings object show up here.
            get { return this._alertSettings.ToJsonString(); }
            set
            {
                _alertSettingsString = value;
                // Setting the string deserializes it at once, replacing any object already held; a
                // null string clears both.
                _alertSettings = value != null ? JsonConvert.DeserializeObject<AlertSettings>(this._alertSettingsString) : null;
            }
        }

        private string _reportsDetailsString { get; set; }
        [JsonProperty(nameof(reportsDetailsString))]
        public virtual string reportsDetailsString
        {
            // This uses the same pairing as alertSettingsString: reading serializes the current
            // ReportDetails object.
            get { return this._reportDetails.ToJsonString(); }
            set
            {
                _reportsDetailsString = value;
                _reportDetails = value != null ? JsonConvert.DeserializeObject<ReportDetails>(this._reportsDetailsString) : null;
            }
        }

        [JsonIgnore]
        private ReportDetails _reportDetails { get; set; }
        [JsonIgnore]

        public virtual ReportDetails reportDetails
        {
            get
            {
                if (this._reportDetails == null)
                {
                    // Falls back to deserializing the stored string when no object is held yet.
                    this._reportDetails = this._reportsDetailsString != null ? JsonConvert.DeserializeObject<ReportDetails>(this._reportsDetailsString) : null;
                }

                return this._reportDetails;
            }
            set
            {
                this._reportDetails = value;
                // Keeps the string field in step with the new object.
                this._reportsDetailsString = value.ToJsonString();
            }
        }
        #endregion !!! DON'T CHANGE CASE OR RENAME VARIABLE BELOW!!!

        #region ADDITIONAL PROPERTIES FOR PRIVATE

        /// <summary>
        /// SHOULD BE 'null' ONLY FOR VIEW, THIS WILL RECONSTRUCT ALERTSETTINGSSTRING AUTOMATICALLY SO NO PROBLEM
        /// </summary>
        [JsonIgnore]
        private AlertSettings _alertSettings { get; set; }

        [JsonIgnore]
        public virtual AlertSettings alertSettings
        {
            get
            {
                if (this._alertSettings == null)
                {
                    this._alertSettings = this._alertSettingsString != null ? JsonConvert.DeserializeObject<AlertSettings>(this._alertSettingsString) : null;
                }
                return this._alertSettings;
            }
            set
            {
                this._alertSettings = value;
                this._alertSettingsString = value.ToJsonString();
            }
        }

        #endregion

        #region ITableCache

        //IMPLEMENT MANUALLY for "string","DateTime", enums and primitive types only
        string ITableCache.id { get => this.id.ToString(); set { } }

        #endregion

        #region Methods

        public AlertPolicy()
        { }

        public virtual object Clone()
        {
            // MemberwiseClone is shallow. The clone shares the same AlertSettings, ReportDetails
            // and NotifyStatusAndRecipientsInfo instances, so changing them through one copy
            // changes the other.
            return this.MemberwiseClone();
        }

        public virtual List<ReportRule> GetIntervalFilter(DateTime endDateTime)
        {
            List<ReportRule> rules = null;
            ReportRule rule = null;
            // The window opens at the last check. A default lastCheckedTime is only logged, and
            // the window then starts at DateTime.MinValue.
            var startDateTime = lastCheckedTime;

            if (lastCheckedTime == default(DateTime))
            {
                Log.Error(this.idForLog+" lastCheckedTime is empty. This should not come!");
            }

            Log.Preview($"{this.idForLog} Preparing Interval Filter for startDateTime:{startDateTime:o} endDateTime:{endDateTime:o}");
            // Only NewEvents and Threshold settings get rules; for any other type an error is
            // logged and rules stays null.
            if (this.alertSettings.type == AlertSettingsType.NewEvents || alertSettings.type == AlertSettingsType.Threshold)
            {
                rules = new List<ReportRule>();

                // The report configuration is looked up in ReportConfigCache by the report id held
                // in reportDetails, so reportDetails must be set.
                var reportDetails = ReportConfigCache.Get(this.reportDetails.reportId);
                string intelligentFilterColumn = reportDetails.GetIntelligentFilterColumn();

                // CreateMethodInfo is closed over the report's class type so the rule targets that
                // type. It is invoked with a null target, i.e. as a static method.
                var ruleCreationMethod = ReportRule.CreateMethodInfo.MakeGenericMethod(reportDetails.classType);

                // SpecifyKind relabels the time as UTC without converting it, and "o" then writes
                // it in round-trip form ending in Z. For example, a lastCheckedTime of 10:00
                // becomes a GT rule on 10:00Z.
                rule = (ReportRule)ruleCreationMethod.Invoke(null, new object[] { reportDetails.intelligentFilterColumnName, ComparisonOperator.GT, $"{DateTime.SpecifyKind(startDateTime, DateTimeKind.Utc):o}" });
                rules.Add(rule);

                // A default endDateTime leaves the window open-ended with only the GT rule;
                // otherwise an LT rule closes it. A window from 10:00 to 10:15 yields GT 10:00Z
                // and LT 10:15Z.
                if (endDateTime != default(DateTime))
                {
                    rule = (ReportRule)ruleCreationMethod.Invoke(null, new object[] { reportDetails.intelligentFilterColumnName, ComparisonOperator.LT, $"{DateTime.SpecifyKind(endDateTime, DateTimeKind.Utc):o}" });
                    rules.Add(rule);
                }
            }
            else
            {
                Log.Error("ReportsRules are implemented only for Simple and Threshold handling!");
            }

            Log.Info("ReportRules " + rules.ToJsonString());
            Log.Preview(this.idForLog+" Prepared Interval Filter is " + rules.ToJsonString());

            return rules;
        }

        public virtual bool VerifyWriteAccess()
        {
            Account currentUser = DelegationContext.GetCurrentContext().user;
            // With no user in the context, only the system scope may write.
            if (currentUser == null) return DelegationContext.GetCurrentContext().isSystemScope;

            // A signed-in user may write if they are a super admin or the account that added the
            // policy.
            return currentUser.isSuperAdmin || addedBy == currentUser.id;
        }

        public virtual bool IsInOnHoldStatus()
        {
            // Both on-hold statuses count, removed and failed; any other status returns false.
            if (status == (int)AlertPolicyStatus.OnHold_Removed || status == (int)AlertPolicyStatus.OnHold_Failed)
            {
                return true;
            }
            return false;
        }



        public static List<ReportRule> CreateReportRule(ReportConfig reportInfo, DateTime start, DateTime end)
        {
            // Unlike GetIntervalFilter, this always adds both bounds and formats start and end
            // with their own DateTimeKind. The "o" output therefore ends in Z only for UTC values,
            // carries an offset for local ones and has neither for unspecified ones.
            List<ReportRule> rules = new List<ReportRule>();

            string intelligentFilterColumn = reportInfo.GetIntelligentFilterColumn();

            var ruleCreationMethod = ReportRule.CreateMethodInfo.MakeGenericMethod(reportInfo.classType);
            var rule = (ReportRule)ruleCreationMethod.Invoke(null, new object[] { reportInfo.intelligentFilterColumnName, ComparisonOperator.GT, $"{start:o}" });
            rules.Add(rule);

            rule = (ReportRule)ruleCreationMethod.Invoke(null, new object[] { reportInfo.intelligentFilterColumnName, ComparisonOperator.LT, $"{end:o}" });
            rules.Add(rule);

            return rules;
        }



        public virtual int GetDurationInMinutes()
        {
            // Converts to minutes by unit: 3 hours gives 180, 2 days gives 2880, and any other
            // unit returns duration unchanged.
            if (alertSettings.durationUnit == AlertDurationUnit.Hours)
            {
                return alertSettings.duration * 60;
            }
            else if (alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                return alertSettings.duration * 60 * 24;
            }
            return alertSettings.duration;
        }

        public virtual void SetAccuracyMinutes()
        {
            int durationInMinutes = GetDurationInMinutes();

            // Day-based durations always get 1440-minute accuracy, whatever the number of days.
            if (alertSettings.durationUnit == AlertDurationUnit.Day)
            {
                accuracyMinutes = 1440;
            }
            else
            {
                // Otherwise accuracy is the duration divided by AlertEngine.ACCURACY_INTERVAL_UNIT
                // using integer division, floored at 1. A duration shorter than one unit still
                // gets 1.
                accuracyMinutes = (durationInMinutes / AlertEngine.ACCURACY_INTERVAL_UNIT) == 0 ? 1 : durationInMinutes / AlertEngine.ACCURACY_INTERVAL_UNIT;
            }
            Log.Info($"{accuracyMinutes} for {alertSettings.duration} {alertSettings.durationUnit.ToString()}");
        }

        public static List<AlertPolicy> GetAlertPolicies()
        {
            try
            {
                // Fetches only policies with an id above 100000, and returns null rather than an
                // empty list if the query throws.
                return DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.Gt("id", 100000L)).ToList();
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return null;
            }
        }

        public static AlertPolicy GetAlertPolicy(int id)
        {
            try
            {
                // Returns the first policy with this id, or null when none matches or the query
                // throws.
                return DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.Eq("id", id)).FirstOrDefault();
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return null;
            }
        }
        #endregion Methods

        #region Notification Implementation

        public virtual void UpdateNotifyPropsUsingNotifyBasicInfo(NotifyBasicInfo notifyBasicInfo)
        {
            // Copies the five notification values from the given info. The dictionary reference is
            // taken over, not copied, and sendNotification, recipients and addedFromPortal are
            // left as they were.
            this.IsNotifyEnabled = notifyBasicInfo.IsNotifyEnabled;
            this.NotifyId = notifyBasicInfo.NotifyId;
            this.NotifyVersion = notifyBasicInfo.NotifyVersion;
            this.NotifyStatusAndRecipientsInfo = notifyBasicInfo.NotifyStatusAndRecipientsInfo;
            this.RecipientsString = notifyBasicInfo.RecipientsString;
        }
        #endregion Notification Implementation
    }
}

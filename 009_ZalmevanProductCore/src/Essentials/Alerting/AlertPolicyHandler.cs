/*
 * Manages alert policies and the alerts they raise. Policies are read from DBService or
 * TableCache, then created and updated with license checks that decide whether each one runs or is
 * placed on hold. They are scheduled or unscheduled through AlertScheduler and deleted together
 * with their recipients, alerts, result history and filter versions. Alert rows are listed,
 * counted per policy and status, status-updated and deleted through NHibernate criteria narrowed
 * by delegation rules, date windows or easy filters. For threshold policies the lastCheckedTime
 * pointer is moved forward after each run, and the static constructor registers label callbacks
 * before first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.AlertExtension;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// All members are static; policy state lives in AlertPolicy objects held by TableCache or read
    /// from the database, and the handler only reads and rewrites them.
    /// </summary>
    public class AlertPolicyHandler
    {
        /// <summary>
        /// AlertPolicy.status (AlertPolicyStatus) under the names this class uses: a created policy
        /// runs, a disabled one is paused, and either can be on hold.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Each running status has an on-hold twin. AddNew starts a blocked policy as
            /// OnHoldCreated. Update moves Created to OnHoldCreated and Disabled to OnHoldDisabled
            /// on a license failure, and back again when the checks pass, so the enabled or
            /// disabled choice survives a hold.
            /// </summary>
            Created = (int)AlertPolicyStatus.Enabled,
            Disabled = (int)AlertPolicyStatus.Disabled,
            OnHoldCreated = (int)AlertPolicyStatus.EnabledOnHold,
            OnHoldDisabled = (int)AlertPolicyStatus.DisabledOnHold
        }

        /// <summary>
        /// AlertPolicy.status values as plain numbers: a policy in use runs.
        /// </summary>
        public static class AlertPolicyStatusEnum
        {
            /// <summary>
            /// Same integer as Status.Created, so comparing AlertPolicy.status against either
            /// constant gives the same result.
            /// </summary>
            public const int InUse = (int)AlertPolicyStatus.Enabled;
        }

        /// <summary>
        /// Report ids whose cached ReportConfig supplies the property info that easy-filter JSON is
        /// resolved against. GetAlertPolicies filters policies with the config of
        /// AllAlertPolicyReportId, and BulkDeleteOrUpdateAlerts filters alert rows with that of
        /// OnlyPositiveAlertsReportId. The fields are static and writable, so a change here alters
        /// every later lookup.
        /// </summary>
        public static int OnlyPositiveAlertsReportId = 100000;
        public static int AllAlertPolicyReportId = 100001;
        public static int AllAlertsReportId = 100002;

        /// <summary>
        /// Unicode code points per severity; GetSeverityEmoji turns the chosen one into a string
        /// with char.ConvertFromUtf32. Every value here is above 0xFFFF, so each result is a
        /// two-char surrogate pair, not a single char.
        /// </summary>
        public static Dictionary<AlertSeverity, int> severityEmoji = new Dictionary<AlertSeverity, int>
        {
            {AlertSeverity.Severe,    128308},
            {AlertSeverity.High,      128992},
            {AlertSeverity.Medium,    128993},
            {AlertSeverity.Low,       128994},
            {AlertSeverity.Info,      128309},
        };

        /// <summary>
        /// Three colour strings per severity for mail notifications. GetSeverityColorForMail
        /// returns the list stored here, not a copy, so a caller that edits the returned list
        /// changes it for every later mail.
        /// </summary>
        public static Dictionary<AlertSeverity, List<string>> severityColorForMailNotification = new Dictionary<AlertSeverity, List<string>>
        {
            {AlertSeverity.Severe,    new List<string>{"red", "#f6e4e4", "#f7c4c4"}},
            {AlertSeverity.High,      new List<string>{"#f75c1e", "#f5eae6", "#f5d6ca"}},
            {AlertSeverity.Medium,    new List<string>{"#e59d37", "#f3e6d5", "#f0daba"}},
            {AlertSeverity.Low,       new List<string>{"#008000", "#e4ece8", "#c4dacf"}},
            {AlertSeverity.Info,      new List<string>{"#3F51B5", "#dfe1ed", "#a5add8"}},
        };

        /// <summary>
        /// Any int casts to AlertSeverity without a range check. A value that is not one of the
        /// five keys makes the dictionary indexer throw KeyNotFoundException, which is logged and
        /// turned into a null return, so callers must handle null. Example: the int of
        /// AlertSeverity.High returns the two-char string for its code point.
        /// </summary>
        public static string GetSeverityEmoji(int severity)
        {
            try
            {
                AlertSeverity alertSeverity = (AlertSeverity) severity;
                string emojiSymbol = char.ConvertFromUtf32(severityEmoji[alertSeverity]);
                return emojiSymbol;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Same lookup rule as GetSeverityEmoji: an unknown severity is logged and yields null
        /// instead of a colour list.
        /// </summary>
        public static List<string> GetSeverityColorForMail(int severity)
        {
            try
            {
                return severityColorForMailNotification[(AlertSeverity) severity];
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        #region Policy Code
        /// <summary>
        /// Set by UpdateTenantGlobalFilter from GlobalAttributeReference and read a few steps later
        /// in the same call to build the tenant filter rule; no other method here touches it.
        /// </summary>
        private static Attributes attribute;
        /// <summary>
        /// Registers GetAlertPolicyLabelsString as the reader and UpdateLabel as the writer of an
        /// AlertPolicy's label string with the Label module. As a static constructor it runs once,
        /// before the first access to any static member of this class.
        /// </summary>
        static AlertPolicyHandler()
        {
            Label.RegisterLabelModificationCallbacks<AlertPolicy>(GetAlertPolicyLabelsString, UpdateLabel);
        }
        /// <summary>
        /// Reads straight from the database rather than from TableCache. Returns null both when no
        /// row has the id and when the fetch throws, so callers cannot tell the two cases apart.
        /// </summary>
        public static AlertPolicy GetAlertPolicy(long id)
        {
            try
            {
                return DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.Eq("id", id)).FirstOrDefault();
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }

            return null;
        }

        /// <summary>
        /// Fills in an empty conjunction when none is given and hands it to
        /// ConfigurationProfileServiceIdMap.AlertPoliciesFetchRequest, so whatever that call adds
        /// applies to the fetch. It then delegates to FetchAlertPolicies. The caller's conjunction
        /// object is modified in place, so reusing it for another query carries these restrictions
        /// along.
        /// </summary>
        public static List<AlertPolicy> FetchPortalSpecificAlertPolicies(Conjunction criteria = null, List<Order> sortOption = null, bool isTemporary = false)
        {
            if(criteria == null)
            {
                criteria = new Conjunction();
            }
            ConfigurationProfileServiceIdMap.AlertPoliciesFetchRequest(criteria);
            return FetchAlertPolicies(criteria, sortOption, isTemporary);
        }

        /// <summary>
        /// Always adds an isTemporary equality, so the defaults return only permanent policies and
        /// temporary ones need isTemporary true. Unlike FetchPortalSpecificAlertPolicies it applies
        /// no portal restriction; CleanUpTempTrigger, Delete by login and BulkDeleteOrUpdateAlerts
        /// use this wider scope.
        /// </summary>
        public static List<AlertPolicy> FetchAlertPolicies(Conjunction criteria = null, List<Order> sortOption = null, bool isTemporary = false)
        {
            if(criteria == null)
            {
                criteria = new Conjunction();
            }
            criteria.Add(Restrictions.Eq("isTemporary", isTemporary));

            return DBService.FetchDatabaseItems<AlertPolicy>(criteria, sortOption).ToList();
        }

        /// <summary>
        /// Returns policies filtered by search text, easy filter and the isInternal flag. Before
        /// returning, it repairs stale next-execution times and, under an impersonated role, keeps
        /// only policies whose report the role can access.
        /// </summary>
        public static List<AlertPolicy> GetAlertPolicies(string searchStr = null, bool isInternal = false, string easyFilter = "")
        {
            List<AlertPolicy> allAlertPolicies = null;

            try
            {
                // Default order is newest first by createdDate. An empty searchStr is not null, so
                // it still adds a name-or-description match with the pattern "%%".
                List<Order> sortOption = new List<Order>{Order.Desc("createdDate")};
                Conjunction conjunction = new Conjunction();

                if (searchStr != null)
                {
                    conjunction.Add(Restrictions.Or(
                        Restrictions.InsensitiveLike("name", "%" + searchStr + "%"),
                        Restrictions.InsensitiveLike("description", "%" + searchStr + "%")));
                }

                // Easy-filter rules are resolved against the ReportConfig of
                // AllAlertPolicyReportId and added to the same conjunction, so they combine by AND
                // with the search text and isInternal.
                UpdateEasyFilters(easyFilter, conjunction, AllAlertPolicyReportId);

                conjunction.Add(Restrictions.Eq("isInternal", isInternal));

                // Internal policies are listed by seqId ascending instead of newest first; both
                // branches then go through the portal-specific fetch.
                if (isInternal)
                {
                    sortOption = new List<Order>{Order.Asc("seqId")};
                    allAlertPolicies = FetchPortalSpecificAlertPolicies(conjunction, sortOption).ToList();
                }
                else
                {
                    allAlertPolicies = FetchPortalSpecificAlertPolicies(conjunction, sortOption).ToList();
                }

                DelegationContext delegationContext = DelegationContext.GetCurrentContext();
                List<AlertPolicy> temporalAlertPolicies = new List<AlertPolicy>();

                foreach(AlertPolicy policy in allAlertPolicies)
                {
                    long alertId = policy.id;

                    // Repairs non-internal policies whose nextExecution is more than ten minutes
                    // in the past and not already DateTime.MinValue. Example: nextExecution 09:00
                    // UTC checked at 09:11 UTC qualifies; at 09:09 it does not. Notification
                    // policies get a fresh fire time from AlertScheduler. Other policies not
                    // waiting in the TaskManager queue are reset to MinValue, which keeps this
                    // branch from firing for them again. Both cases write the policy back to
                    // TableCache with the extra true flag.
                    if (!isInternal && policy.nextExecution.AddMinutes(10) < DateTime.UtcNow && policy.nextExecution != DateTime.MinValue)
                    {
                        if (policy.alertSettings.type == AlertSettingsType.Notification)
                        {
                            policy.nextExecution = AlertScheduler.GetNextFireTime(policy.id);
                            TableCache.Put<AlertPolicy>(policy, true);
                        }
                        else if(!Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskManager.IsQueued<ScheduledAlertJob>((int)alertId))
                        {
                            Log.Info($"{policy.idForLog} policy not executed on scheduled time {policy.nextExecution} and not in queue.");
                            policy.nextExecution = DateTime.MinValue;
                            TableCache.Put<AlertPolicy>(policy, true);
                        }
                    }


                    // Under an impersonated role, only policies whose report passes
                    // ReportAccessVerifier are collected. If none pass, the empty list is
                    // returned.
                    if(DelegationContext.GetCurrentContext().impersonation.isSet && delegationContext.impersonation.roleId != 0)
                    {
                        if(ReportAccessVerifier.Verify(policy.reportId))
                            temporalAlertPolicies.Add(policy);
                    }
                }

                // Under an impersonated role the filtered list replaces the full list. Otherwise the
                // method returns allAlertPolicies, which is still null if the fetch threw an exception.
                if(delegationContext.impersonation.isSet && delegationContext.impersonation.roleId != 0)
                    return temporalAlertPolicies;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in retrieving Alert Policy");
            }

            return allAlertPolicies;
        }

        /// <summary>
        /// Does nothing for an empty or null filter. Otherwise the JSON must deserialize to a list
        /// of ReportRule, and the rules become restrictions added to conjuct, built against the
        /// property info of the given report's cached config. Errors here, such as malformed JSON
        /// or a missing config, are handled by ExceptionUtil.Try rather than by a try block in this
        /// method.
        /// </summary>
        public static void UpdateEasyFilters(string easyFilter, Conjunction conjuct, int reportId)
        {
            ExceptionUtil.Try(() => {
                if(easyFilter != "" && easyFilter != null){
                    ReportConfig reportConfig = ReportConfigCache.Get(reportId);
                    List<ReportRule> customFiltersList = JsonConvert.DeserializeObject<List<ReportRule>>(easyFilter);
                    CustomFilterHelper.SetCustomFilterCriteria(customFiltersList, reportConfig.propertyInfo, conjuct);
                }
            });
        }

        /// <summary>
        /// Builds the alerts dashboard payload from the non-internal policies visible to the caller
        /// and the parsed date window. It copies two entries from AlertSummaryHelper's result and
        /// flags whether any policy exists. If anything throws, the entries added so far are
        /// returned. If GetAlertPolicies returned null, the ToList call throws and the dictionary
        /// comes back empty.
        /// </summary>
        public static object GetAlertsOverview(string dateComponentSelectedValue = "", string easyFilter = "")
        {
            Dictionary<string, object> alertsOverview = new Dictionary<string, object>();

            try
            {
                List<Order> sortOption = new List<Order>{Order.Desc("createdDate")};
                Conjunction conjunction = new Conjunction();

                List<AlertPolicy> policies = GetAlertPolicies().ToList();

                Dictionary<string, DateTime> datePeriod = ParseDateTimeValue(dateComponentSelectedValue);

                Dictionary<string, object> graphValues = AlertSummaryHelper.GetAlertsOverview(policies,  datePeriod, true, easyFilter);

                alertsOverview.Add("dateComponentSelectedValue", dateComponentSelectedValue);
                alertsOverview.Add("AlertSummaryByStatus", graphValues["AlertSummaryByStatus"]);
                alertsOverview.Add("InvolvedAlertPoliciesBySeverityWise", graphValues["InvolvedAlertPoliciesBySeverityWise"]);
                alertsOverview.Add("isAnyPoliciesAvailable", policies.Count > 0);

            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in retrieving Alert Policy");
            }

            return alertsOverview;
        }

        /// <summary>
        /// Reads every policy from TableCache and returns true at the first one that is custom (id
        /// at or above AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE) and not temporary. The current
        /// user must also be a super admin or the one who added the policy. Returns false when none
        /// match, including when the cache is empty.
        /// </summary>
        public static bool GetIsAnyCustomPoliciesAvailable()
        {
            List<AlertPolicy> policies = TableCache.GetAll<AlertPolicy>();
            Account user = DelegationContext.GetCurrentContext().user;

            for (int i = 0; i < policies.Count; i++)
            {
                if (policies[i].id >= AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE
                        && !policies[i].isTemporary
                        && (user.isSuperAdmin || policies[i].addedBy == user.id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the payload for the policies list: non-internal portal policies matching the
        /// optional search text, newest first, with per-policy alert status counts and recent-alert
        /// mini graphs. When searchStr.IsNullOrEmpty() is true no search restriction is added.
        /// Entries added before an exception are still returned.
        /// </summary>
        public static object GetAlertPoliciesOverView(string searchStr = null, string dateComponentSelectedValue = "")
        {
            Dictionary<string, object> alertPoliciesOverview = new Dictionary<string, object>();

            try
            {
                List<Order> sortOption = new List<Order>{Order.Desc("createdDate")};
                AbstractCriterion searchStrCriteria = !searchStr.IsNullOrEmpty() ? Restrictions.Or(
                    Restrictions.InsensitiveLike("name", "%" + searchStr + "%"),
                    Restrictions.InsensitiveLike("description", "%" + searchStr + "%")) : null;
                
                Conjunction conjunction = new Conjunction(); 
                conjunction.Add(Restrictions.Eq("isInternal", false));
                if(searchStrCriteria!=null) conjunction.Add(searchStrCriteria);  
                
                List<AlertPolicy> alertPolicies = FetchPortalSpecificAlertPolicies(conjunction, sortOption).ToList();

                var datePeriod = ParseDateTimeValue(dateComponentSelectedValue);
                Log.Info("DatePeriod: "+datePeriod.ToJsonString());

                alertPoliciesOverview.Add("searchString", searchStr);
                alertPoliciesOverview.Add("dateComponentSelectedValue", dateComponentSelectedValue);
                alertPoliciesOverview.Add("AllAlertPolicies", alertPolicies);
                alertPoliciesOverview.Add("PolicyWiseAlertStatus", AlertSummaryHelper.GetAlertPoliciesOverView(alertPolicies, datePeriod, true));
                alertPoliciesOverview.Add("RecentAlerts", GetRecentAlerts(alertPolicies));

            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in retrieving Alert Policy");
            }

            return alertPoliciesOverview;
        }

        /// <summary>
        /// Builds one MiniGraph per policy from AlertNotificationCount rows, trying six windows in
        /// the listed order. Each generatedDate is added to a policy's graph only once across all
        /// windows. Each time a new date is added, the graph's datePeriod and dateValue are
        /// overwritten with the current window, so the graph ends up labelled with the last window
        /// that contributed a new date. Example: if one date first appears in Last7Days and another
        /// first in Last90Days, the label ends as Last90Days when no later window adds a new date.
        /// </summary>
        public static Dictionary<long, MiniGraph> GetRecentAlerts(List<AlertPolicy>alertPolicies)
        {
            Dictionary<long, MiniGraph> recentAlerts = new Dictionary<long, MiniGraph>();
            List<DatePeriod> recentAlertDates = new List<DatePeriod>
            {
                DatePeriod.Last7Days, DatePeriod.Yesterday, DatePeriod.Last90Days, DatePeriod.Last15Days, DatePeriod.Last180Days, DatePeriod.Last30Days
            };
            Dictionary<long, AlertPolicy> alertPoliciesDict = new Dictionary<long, AlertPolicy>();
            // Dictionary.Add throws on a duplicate policy id. This runs before the try block, so a
            // list with a repeated id makes the exception reach the caller.
            alertPolicies.ForEach(policy => {
                alertPoliciesDict.Add(policy.id, policy);
            });
            try
            {
                Dictionary<long, List<DateTime>> totalResult = new Dictionary<long, List<DateTime>>();
                foreach (DatePeriod index in recentAlertDates)
                {
                    // With no policies the loop ends at once and an empty dictionary is returned,
                    // so no query with an empty IN list is sent.
                    if(alertPoliciesDict.Count == 0) {
                        break;
                    }
                    Conjunction criteria = new Conjunction();

                    // Window bounds come from DateRangeUtil's duration map: element 0 is the start
                    // and element 1 the end, and both are inclusive in the query.
                    var dateRange = DateRangeUtil.Compute(default, default, true);

                    criteria.Add(Restrictions.Ge("generatedDate", dateRange.duration[index][0]));
                    criteria.Add(Restrictions.Le("generatedDate", dateRange.duration[index][1]));
                    criteria.Add(Restrictions.In("policyId", alertPoliciesDict.Keys.ToList().Cast<object>().ToArray()));

                    List<AlertNotificationCount> alertCount = DBService.FetchDatabaseItems<AlertNotificationCount>(criteria)?.ToList();
                
                    foreach (AlertNotificationCount alertsCount in alertCount)
                    {
                        var policyId = alertsCount.policyId;
                        var generatedDate = alertsCount.generatedDate;
                        MiniGraph miniGraph = recentAlerts.ContainsKey(policyId) ? recentAlerts[policyId] : new MiniGraph();
                        // totalResult tracks, per policy, the dates already added. The same
                        // generatedDate returned again by a wider later window is skipped, so its
                        // count is not added twice.
                        totalResult[policyId] = totalResult.NotContainsKey(policyId) ? new List<DateTime>() : totalResult[policyId];
                        if(!totalResult[policyId].Contains(generatedDate)){
                            miniGraph.dateValue = ParseDateTimeValue(((int) index).ToString());
                            miniGraph.datePeriod = index;
                            miniGraph.data.Add(new MiniGraphData
                            {
                                date = generatedDate,
                                total = alertsCount.count
                            });
                            totalResult[policyId].Add(generatedDate);
                        }
                        if (recentAlerts.NotContainsKey(policyId))
                        {
                            recentAlerts.Add(policyId, miniGraph);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return recentAlerts;
        }

        /// <summary>
        /// Returns a MiniGraph for one policy over the window parsed from
        /// dateComponentSelectedValue. The value must be a plain integer DatePeriod, because it is
        /// also converted with int.Parse. A custom "start,end" or "n:k" value passes the query but
        /// then throws FormatException, which is logged and leaves a graph with dateValue set and
        /// no data.
        /// </summary>
        public static MiniGraph GetRecentAlert(long policyId, string dateComponentSelectedValue)
        {
            MiniGraph miniGraph = new MiniGraph();
            try
            {
                Dictionary<string, DateTime> datePeriod = ParseDateTimeValue(dateComponentSelectedValue);
                Log.Info("DatePeriod: "+datePeriod.ToJsonString());

                Conjunction criteria = new Conjunction();

                var dateRange = DateRangeUtil.Compute(default, default, true);

                criteria.Add(Restrictions.Ge("generatedDate", datePeriod["startDate"]));
                criteria.Add(Restrictions.Le("generatedDate", datePeriod["endDate"]));
                criteria.Add(Restrictions.Eq("policyId", policyId));

                List<AlertNotificationCount> alertCount = DBService.FetchDatabaseItems<AlertNotificationCount>(criteria)?.ToList();
                
                miniGraph.dateValue = datePeriod;
                miniGraph.datePeriod = (DatePeriod) int.Parse(dateComponentSelectedValue);
                foreach (AlertNotificationCount alertsCount in alertCount)
                {
                    miniGraph.data.Add(new MiniGraphData
                    {
                        date = alertsCount.generatedDate,
                        total = alertsCount.count
                    });
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return miniGraph;
        }

        /// <summary>
        /// Checks the name against every cached policy that is neither temporary nor internal,
        /// comparing trimmed names exactly. Case differences therefore count as distinct names,
        /// while surrounding spaces do not. The policy's own id is excluded, so an update that
        /// keeps its name passes. A null name on either side is logged and skipped; when
        /// policy.name is null every entry is skipped and the result is false.
        /// </summary>
        public static bool CheckIsDuplicatePolicyName(AlertPolicy policy)
        {
            List<AlertPolicy> policies = TableCache.GetAll<AlertPolicy>();

            foreach (AlertPolicy tempPolicy in policies)
            {
                if(tempPolicy.name == null || policy.name == null) {
                    Log.Error(tempPolicy.name == null ? "tempPolicy.name is null " + tempPolicy.ToJsonString() : "policy.name is null " + policy.ToJsonString());
                    continue;
                }
                if(!tempPolicy.isTemporary && !tempPolicy.isInternal && tempPolicy.name.Trim() == policy.name.Trim()
                && tempPolicy.id != policy.id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates a policy in these steps: assign an id, store a filter details version, run the
        /// license checks that choose Status.Created or Status.OnHoldCreated, and store it in
        /// TableCache. A running policy is then scheduled and stored again. A policy placed on hold
        /// is still stored, but the response is an ApiResponse.Error carrying it. Any exception
        /// inside the try returns a generic error, even if the policy was already stored.
        /// </summary>
        public static ApiResponse AddNew(long createdBy, AlertPolicy alertPolicy)
        {
            ApiResponse response = ApiResponse.Success("OK");

            // Runs before the try block, so an exception from this call reaches the caller instead
            // of becoming an error response.
            ConfigurationProfileServiceIdMap.CreateAlertPolicyRequest(alertPolicy);
            try
            {
                // Temporary and permanent policies draw ids from separate AlertEngine sequences.
                if (alertPolicy.isTemporary)
                    alertPolicy.id = AlertEngine.GetNextTempAlertPolicyId();
                else alertPolicy.id = AlertEngine.GetNextAlertPolicyId();

                // Notification policies keep their own sort options; others are sorted on the
                // report's intelligent filter column by ForceSortOptions.
                if(alertPolicy.alertSettings.type != AlertSettingsType.Notification)
                    ForceSortOptions(alertPolicy.reportDetails);

                // lastCheckedTime starts at the creation time; for a running threshold policy it
                // is moved back further below. The settings type and report id are copied onto
                // plain fields of the policy, and reportId is what GetAlertPolicies later passes
                // to ReportAccessVerifier.
                alertPolicy.lastCheckedTime = DateTime.UtcNow;
                alertPolicy.alertSettingsType = (int) alertPolicy.alertSettings.type;
                alertPolicy.reportId = alertPolicy.reportDetails.reportId;

                // The version is created from the policy and its versionId is linked before the
                // first cache write, so the stored policy already references it.
                FilterDetailsVersion filterDetailsVersion = FilterDetailsVersion.AddNew(alertPolicy);  
                

                alertPolicy.filterDetailsVersionId = filterDetailsVersion.versionId;
                // Only permanent policies start the alerts capability trial. When the manage
                // capability is active but the pack does not yet allow alerts,
                // AlertPolicyLicensing is reloaded from the alerts feature pack of the portal the
                // policy was added from. This happens before the checks below read
                // AlertPolicyLicensing.Pack.
                if (!alertPolicy.isTemporary)
                {
                    ComputedLicenseDetails.StartCapabilityTrial(alertPolicy.addedFromPortal, "manage", "Alerts");
                    if (LicenseManagement.IsCapabilityActivated("manage", alertPolicy.addedFromPortal) && !AlertPolicyLicensing.Pack.isAllowed)
                    {
                        AlertPolicyLicensing.Initialize(LicenseManagement.GetFeaturePack(FeatureNames.AlertsFeature, "", alertPolicy.addedFromPortal), alertPolicy.addedFromPortal);
                    }
                }
                // The policy runs only when its report can be used (CanUsedAsFree) and the Pro
                // Plus feature checks pass. In addition, either the pack must be fully allowed
                // (isAllowed and not isPartiallyAllowed) or the free limit must still be unused.
                // Example: a partially allowed pack with the free limit used puts the policy on
                // hold even if every feature check passes. Temporary policies skip the Pro Plus
                // check, which stays true.
                bool isQualitfiedForFree = AlertPolicyLicensing.UtilizedFreeLimit(alertPolicy);
                bool isUsersPackReportsAvailable = AlertPolicyLicensing.CanUsedAsFree(alertPolicy);
                bool isProPlusCheckPassed = true;
                if (!alertPolicy.isTemporary)
                {
                    isProPlusCheckPassed = IsProPlusCheckPassed(alertPolicy);
                }
                if (isUsersPackReportsAvailable && isProPlusCheckPassed && ((AlertPolicyLicensing.Pack.isAllowed && !AlertPolicyLicensing.Pack.isPartiallyAllowed) || !isQualitfiedForFree))
                {
                    alertPolicy.status = (int) Status.Created;
                }
                else
                {
                    alertPolicy.status = (int) Status.OnHoldCreated;
                    alertPolicy.onHoldReason = (int) OnHoldReason.LicenseRestriction;

                    // The message reports the first failed check in this order. Pro Plus features
                    // come first. Report availability comes next, worded by whether the active
                    // product pack is licensed. The free policy limit comes last, worded by
                    // whether the user may have a free policy at all.
                    if (!isProPlusCheckPassed)
                    {
                        response = ApiResponse.Error(
                            "AlertPolicy created and placed on hold due to license restriction. To enable the alert policy you need to purchase Pro Plus edition with Management capabilities.",
                            new List<object>{alertPolicy});
                    }
                    else if (!isUsersPackReportsAvailable)
                    {
                        response = LicenseManagement.GetActiveProductPack().isLicensed ? ApiResponse.Error("AlertPolicy created and placed on hold as it uses a report that is not included in your current edition.",
                        new List<object>{alertPolicy}) : ApiResponse.Error("AlertPolicy created and placed on hold as it contains a premium report.",
                        new List<object>{alertPolicy});
                    }
                    else
                    {
                        if(!AlertPolicyLicensing.UserHasAccessToFreePolicy())
                            response = ApiResponse.Error(
                            "AlertPolicy created and placed on hold due to license restriction. To enable the alert policy you need to purchase Pro edition with Management capabilities.",
                            new List<object>{alertPolicy});
                        else response = ApiResponse.Error(
                            "AlertPolicy created and placed on hold due to license restriction. To have more than one alert policy you need to purchase Pro edition with Management capabilities.",
                            new List<object>{alertPolicy});
                    }
                }
                // The first write stores the policy with its status. When it fails, every later
                // step is skipped and "Failed to create alert policy" is returned.
                bool cacheEntryStatus = TableCache.Put<AlertPolicy>(alertPolicy);

                if(cacheEntryStatus)
                {
                    // Same condition as above, so only a running policy is scheduled. A permanent
                    // threshold policy has lastCheckedTime moved back so the first run covers at
                    // least one new bucket, and a notification policy gets its notification rule.
                    // The second Put saves these changes, and the response becomes a success
                    // carrying the policy and its nextExecution.
                    if (isUsersPackReportsAvailable && isProPlusCheckPassed && ((AlertPolicyLicensing.Pack.isAllowed && !AlertPolicyLicensing.Pack.isPartiallyAllowed) || !isQualitfiedForFree))
                    {
                        AlertScheduler.CreateScheduler(alertPolicy, true);

                        if (!alertPolicy.isTemporary) {

                            if (alertPolicy.alertSettings.type == AlertSettingsType.Threshold)
                            {
                                DateTime lastCheckedTime = ValidLastCheckedTimeAtleastOneNewBucketInvolved(alertPolicy, alertPolicy.lastCheckedTime); 
                                alertPolicy.lastCheckedTime = lastCheckedTime;
                                Log.Preview(alertPolicy.idForLog + " Set lastCheckedTime " + alertPolicy.lastCheckedTime.ToString("o"));
                            }
                            else if (alertPolicy.alertSettings.type == AlertSettingsType.Notification)
                            {
                                NotificationPolicy.AddNotificationRule(alertPolicy);
                            }
                        }
                        TableCache.Put<AlertPolicy>(alertPolicy);
                        response = ApiResponse.Success("AlertPolicy created successfully.", new List<object>{alertPolicy, alertPolicy.nextExecution});
                    }

                    // Permanent policies get recipient rows, label usage tracking, an audit entry
                    // and a permission recompute. Temporary ones only get a
                    // DelegatedItemPermissionInfo row of type TempAlertPolicy tied to createdBy,
                    // inserted directly in the database.
                    if (!alertPolicy.isTemporary)
                    {
                        AlertPolicyToRecipient.Update(alertPolicy);

                        Label.UpdateLabelUsageTrack(alertPolicy.label, alertPolicy);

                        AccountAuditTracker.AddAccountAuditTrack(createdBy, ModulesEnum.Alert, SubModulesEnum.AlertPolicy, ActionName.Created, 
                                                                alertPolicy.name, alertPolicy.id, alertPolicy, alertPolicy.alertSettingsInfo);

                        AlertPolicyPermissionManager.Recompute(alertPolicy.id);
                    }
                    else
                    {
                        DelegatedItemPermissionInfo delegatedInfo = new DelegatedItemPermissionInfo((int)SubModulesEnum.TempAlertPolicy, alertPolicy.id, createdBy);
                        DBService.Insert(delegatedInfo);
                    }

                    // ComparePolicy.UpdatePreviousResult runs for Compare policies whether or not
                    // the policy was placed on hold.
                    if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                    {
                        ComparePolicy.UpdatePreviousResult(alertPolicy);
                    }

                    // A permanent policy created from a template marks that template as deployed
                    // in TableCache. If the template is not in the cache, the null access throws
                    // and the method returns the generic creation failure, although the new policy
                    // is already stored.
                    if (alertPolicy.templateId != 0 && alertPolicy.id > 0 && !alertPolicy.isTemporary) {
                        AlertPolicy alert = TableCache.Get<AlertPolicy>(alertPolicy.templateId.ToString());
                        alert.isDeployed = true;
                        TableCache.Put(alert);
                    }
                }
                else
                {
                    response = ApiResponse.Error("Failed to create alert policy");
                }

                Log.Preview(response.ToJsonString());
                // Usage is recorded as a change from an empty ReportDetails to the policy's report
                // details, under the key "alertId:" followed by the id.
                DynamicPersistentModelUsageTracker.updateUsageInfo("alertId:"+alertPolicy.id, new ReportDetails(), alertPolicy.reportDetails);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in adding new Alert Policy");
                return ApiResponse.Error("AlertPolicy creation failure occurred.");
            }

            return response;
        }

        /// <summary>
        /// ANDs the feature checks that apply: on-change alerts for notification policies, the
        /// N-days date filter when one is applied, and query-rule filters when unsaved query rules
        /// exist or the view has one. If a Notify exists, an enabled Teams notification adds the
        /// TeamsBot check. Otherwise an enabled advanced email adds the mail-editor custom-template
        /// check, or the default-template check when TemplateId is the default alert policy
        /// template. Teams takes precedence, so an advanced email is not checked when Teams is on.
        /// With no applicable feature the result is true.
        /// </summary>
        private static bool IsProPlusCheckPassed(AlertPolicy alertPolicy)
        {
            Notify notify = Notify.Get(alertPolicy);
            bool isProPlusCheckPassed = true;

            if (alertPolicy.alertSettings.type == AlertSettingsType.Notification)
            {
                isProPlusCheckPassed = LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.OnChangeAlerts);
            }

            if (alertPolicy.reportDetails.IsDynamicNDaysFilterApplied())
            {
                isProPlusCheckPassed = LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, $"{FeatureNames.Filters}."
                    + $"{FeatureNames.DateTimeFilters}.{FeatureNames.N_DaysFilter}") && isProPlusCheckPassed;
            }

            if (alertPolicy.reportDetails.unsavedQueryRules != null || alertPolicy.reportDetails.IsQueryRulePresentInView())
            {
                isProPlusCheckPassed = LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.ReportsQueryRuleFilters) && isProPlusCheckPassed;
            }

            if(notify != null)
            {
                TeamsNotifyInfo teamsNotifyInfo = notify.GetNotifyInfo<TeamsNotifyInfo>();
                EmailNotifyInfo emailNotifyInfo = notify.GetNotifyInfo<EmailNotifyInfo>();
                if (teamsNotifyInfo.IsEnabled)
                    return LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.TeamsBot) && isProPlusCheckPassed;
                else if (emailNotifyInfo.IsEnabled && emailNotifyInfo.MailContentType == MailContentType.Advanced)
                {
                    return LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack,
                        emailNotifyInfo.TemplateId != (int)DefaultTemplate.DefaultAlertPolicyTemplate
                            ? $"{FeatureNames.MailEditor}.{FeatureNames.CustomizeTemplate}"
                            : $"{FeatureNames.MailEditor}.{FeatureNames.DefaultTemplate}") && isProPlusCheckPassed;
                }
            }

            return isProPlusCheckPassed;
        }

        /// <summary>
        /// Applies an edited policy and needs a non-null policy that passes VerifyWriteAccess,
        /// otherwise it returns null. It re-runs the license checks to lift or impose a hold,
        /// reschedules running policies and stores the policy. It then updates recipients, labels
        /// against oldPolicy.label, permissions, audit, compare and notification rules, and usage
        /// against oldPolicy.reportDetails. It returns null when the cache write fails or an
        /// exception comes before it; once the write succeeds, a later exception still yields a
        /// success response.
        /// </summary>
        public static ApiResponse Update(long createdBy, AlertPolicy alertPolicy, AlertPolicy oldPolicy)
        {
            ApiResponse response = null;

            bool cacheEntryStatus = false;
            try
            {
                if (alertPolicy != null && alertPolicy.VerifyWriteAccess())
                {
                    // Unlike AddNew, sort options are forced for every settings type, notification
                    // policies included. The filter details version is looked up through
                    // GetFilterDetailsVersion instead of being created.
                    ForceSortOptions(alertPolicy.reportDetails);

                    FilterDetailsVersion filterDetailsVersion = FilterDetailsVersion.GetFilterDetailsVersion(alertPolicy);
                    alertPolicy.filterDetailsVersionId = filterDetailsVersion.versionId;
                    alertPolicy.alertSettingsType = (int)alertPolicy.alertSettings.type;
                    alertPolicy.reportId = alertPolicy.reportDetails.reportId;

                    bool isProPlusCheckPassed = IsProPlusCheckPassed(alertPolicy);
                    bool isUsersPackReportsAvailable = AlertPolicyLicensing.CanUsedAsFree(alertPolicy);

                    // Lifts a hold when every check passes: OnHoldCreated becomes Created,
                    // OnHoldDisabled becomes Disabled, and the hold reason is cleared.
                    if (alertPolicy.IsInOnHoldStatus() && isUsersPackReportsAvailable && isProPlusCheckPassed && ((AlertPolicyLicensing.Pack.isAllowed && !AlertPolicyLicensing.Pack.isPartiallyAllowed) || !AlertPolicyLicensing.UtilizedFreeLimit(alertPolicy)))
                    {
                        if(alertPolicy.status == (int)Status.OnHoldCreated)
                            alertPolicy.status = (int)Status.Created;
                        else if(alertPolicy.status == (int)Status.OnHoldDisabled)
                            alertPolicy.status = (int)Status.Disabled;

                        alertPolicy.onHoldReason = (int) OnHoldReason.None;
                    }
                    else if(!alertPolicy.IsInOnHoldStatus()
                        && (!(isProPlusCheckPassed && isUsersPackReportsAvailable != false)
                        || (AlertPolicyLicensing.Pack.isPartiallyAllowed && AlertPolicyLicensing.UtilizedFreeLimit(alertPolicy))))
                    {
                        if(alertPolicy.status == (int)Status.Created)
                            alertPolicy.status = (int)Status.OnHoldCreated;
                        else if(alertPolicy.status == (int)Status.Disabled)
                            alertPolicy.status = (int)Status.OnHoldDisabled;

                        alertPolicy.onHoldReason = (int) OnHoldReason.LicenseUpdated;
                        AlertScheduler.Unschedule(alertPolicy);
                        
                    }

                    // Hold messages follow the same order as in AddNew but are returned as
                    // ApiResponse.Success rather than Error.
                    if (alertPolicy.IsInOnHoldStatus())
                    {
                        if (!isProPlusCheckPassed)
                        {
                            response =  ApiResponse.Success("AlertPolicy updated and placed on hold due to license restriction. To enable the alert policy you need to purchase Pro Plus edition with Management capabilities.",
                            new List<object>{alertPolicy});
                        }
                        else if (!isUsersPackReportsAvailable)
                        {
                            response = LicenseManagement.GetActiveProductPack().isLicensed ? ApiResponse.Success("AlertPolicy updated and placed on hold as it uses a report that is not included in your current edition.",
                            new List<object>{alertPolicy}) :
                            ApiResponse.Success("AlertPolicy updated and placed on hold as it contains a premium report.",
                            new List<object>{alertPolicy});
                        }
                        else
                        {
                            if(!AlertPolicyLicensing.UserHasAccessToFreePolicy())
                                response = ApiResponse.Success(
                                    "AlertPolicy updated and placed on hold due to license restriction. To enable the alert policy you need to purchase Pro edition with Management capabilities.",
                                    new List<object>{alertPolicy});
                            else response = ApiResponse.Success(
                                    "AlertPolicy updated and placed on hold due to license restriction. To have more than one alert policy you need to purchase Pro edition with Management capabilities.",
                                    new List<object>{alertPolicy});
                        }
                    }

                    // Only a policy not on hold is rescheduled; a policy just put on hold was
                    // unscheduled above.
                    if (!alertPolicy.IsInOnHoldStatus()) AlertScheduler.Reschedule(alertPolicy);

                    cacheEntryStatus = TableCache.Put<AlertPolicy>(alertPolicy);

                    // A failed cache write returns null before any of the side effects below run.
                    if (!cacheEntryStatus) return null;

                    AlertPolicyToRecipient.Update(alertPolicy, true);

                    Label.UpdateLabelUsageTrack(alertPolicy.label, alertPolicy, oldPolicy.label);

                    AlertPolicyPermissionManager.Recompute(alertPolicy.id);

                    AccountAuditTracker.AddAccountAuditTrack(createdBy, ModulesEnum.Alert, SubModulesEnum.AlertPolicy, ActionName.Updated, 
                                                                alertPolicy.name, alertPolicy.id, alertPolicy, alertPolicy.alertSettingsInfo);

                    if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                    {
                        ComparePolicy.UpdatePreviousResult(alertPolicy);
                    }
                    if (alertPolicy.alertSettings.type == AlertSettingsType.Notification)
                    {
                        NotificationPolicy.UpdateNotificationRule(alertPolicy);
                    }
                    DynamicPersistentModelUsageTracker.updateUsageInfo("alertId:"+alertPolicy.id, oldPolicy.reportDetails, alertPolicy.reportDetails);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in updating Alert Policy");
            }

            return cacheEntryStatus ? (response ?? ApiResponse.Success("AlertPolicy updated successfully.", new List<object>{alertPolicy})) : null;
        }

        /// <summary>
        /// Label module callback. It reloads the policy from the database by the passed object's
        /// id, so only that id is used, then replaces the label string and writes the policy to
        /// TableCache. A missing policy makes the assignment throw, which is logged.
        /// </summary>
        public static void UpdateLabel(object policy, string labels)
        {
            try
            {
                AlertPolicy alertPolicy = GetAlertPolicy(((AlertPolicy) policy).id);
                alertPolicy.label = labels;
                TableCache.Put<AlertPolicy>(alertPolicy);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Unable to update labels string for AlertPolicy");
            }
        }

        /// <summary>
        /// Label module callback. It returns the label stored in the database for the passed
        /// policy's id, not the label on the passed object. It returns null when no row exists or
        /// on exception.
        /// </summary>
        public static string GetAlertPolicyLabelsString(object policy)
        {
            try
            {
                AlertPolicy  alertPolicy = (AlertPolicy) policy;
                return GetAlertPolicy(alertPolicy.id)?.label;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Can not get labels string from AlertPolicy.");
            }
            return null;
        }

        /// <summary>
        /// Changes a policy's status after two license gates that apply only when enabling: the
        /// parameterless UtilizedFreeLimit when the pack is not allowed, and the Pro Plus feature
        /// checks. Both refuse before the write-access check. A missing policy gives false; when
        /// enabling, IsProPlusCheckPassed throws on it and the exception is logged. Any status
        /// change also resets lastCheckedTime to now and reschedules. Returns true once all steps
        /// finish without an exception.
        /// </summary>
        public static bool UpdateStatus(long alertPolicyId, int status, OnHoldReason onHoldReason = OnHoldReason.None)
        {
            bool statusUpdated = false;
            try
            {
                var alertPolicy = GetAlertPolicy(alertPolicyId);

                if (status == (int)Status.Created && !AlertPolicyLicensing.Pack.isAllowed && AlertPolicyLicensing.UtilizedFreeLimit())
                    return false;
                
                if (status == (int)Status.Created && !IsProPlusCheckPassed(alertPolicy))
                    return false;


                if (alertPolicy != null && alertPolicy.VerifyWriteAccess())
                {
                    alertPolicy.status = status;
                    alertPolicy.onHoldReason = (int)onHoldReason;
                    alertPolicy.modifiedDate = DateTime.UtcNow;
                    alertPolicy.lastCheckedTime = DateTime.UtcNow;
                    AlertScheduler.Reschedule(alertPolicy);
                    statusUpdated = TableCache.Put<AlertPolicy>(alertPolicy);
                    NotificationPolicy.UpdateStatus(alertPolicyId, status);

                    DelegationContext cxt = DelegationContext.GetCurrentContext();
                    // System-scope calls skip the account audit entry but still record the user
                    // event through Tracker. Any status other than Disabled, including the on-hold
                    // ones, is audited as Enabled.
                    if(!cxt.isSystemScope)
                        AccountAuditTracker.AddAccountAuditTrack(cxt.userId, ModulesEnum.Alert, SubModulesEnum.AlertPolicy, status == (int)Status.Disabled ? ActionName.Disabled : ActionName.Enabled, 
                                                                alertPolicy.name, alertPolicy.id, alertPolicy);
                    Tracker.UpdateUserEvent("AlertPolicy-StatusUpdated", $"id:{alertPolicy.id}-{status}-{alertPolicy.name}-{alertPolicy.description}");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Sets the field on the given object only; no cache or database write happens here.
        /// </summary>
        public static void UpdateLastTriggeredTime(AlertPolicy alertPolicy, DateTime triggeredTime)
        {
            alertPolicy.lastTriggeredTime = triggeredTime;
        }

        /// <summary>
        /// Clears intelligentFilters on the report details before storing, so they are not kept on
        /// the cached policy. Example: a lastCheckedTime of 10:00:00 is stored as 10:00:01 while
        /// the log line shows 10:00:00. Returns the result of TableCache.Put, or false after a
        /// logged exception.
        /// </summary>
        public static bool UpdateLastCheckedTime(AlertPolicy alertPolicy, DateTime lastCheckedTime)
        {
            try
            {
                alertPolicy.reportDetails.intelligentFilters = null;
                alertPolicy.lastCheckedTime = lastCheckedTime.AddSeconds(1); // updated to add 1 second to give buffer for not repeating already checked alerts.
                Log.Preview(alertPolicy.idForLog + " updated lastChecked time as "+ lastCheckedTime.ToString("o"));
                return TableCache.Put(alertPolicy);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        // one new bucket means at least one new Alert within current bucket
        private static DateTime ValidLastCheckedTimeAtleastOneNewBucketInvolved(AlertPolicy alertPolicy, DateTime timeUsedInQuery)
        {
            // Returns the query time moved back by the policy duration minus twice
            // accuracyMinutes. Example: a 60-minute duration with 5 accuracy minutes gives 50, so
            // a query time of 12:00 returns 11:10.
            int durationInMinutes = alertPolicy.GetDurationInMinutes() - alertPolicy.accuracyMinutes;

            durationInMinutes -= alertPolicy.accuracyMinutes; // as per the accuracy time mismatch could happen.

            return timeUsedInQuery.AddMinutes(-durationInMinutes);
        }

        // Moves the lastCheckedTime to 2 times the alert frequency
        // Used for policy that has not triggered when lastCheckedTime is lagging
        private static DateTime GetPossibleValidLastCheckedTime(AlertPolicy alertPolicy, DateTime timeUsedInQuery)
        {
            // Example: a 60-minute duration with 5 accuracy minutes gives 2*60-5 = 115 minutes,
            // plus AlertScheduler.auditCollectionDelay because the unit is not Day. If
            // GetDurationInMinutes returns 1440 for a one-day policy, the result is 2*1440-5 =
            // 2875 minutes with no delay added.
            int sameBucketInMinutes = (2 * alertPolicy.GetDurationInMinutes()) - alertPolicy.accuracyMinutes;  // As per accuracy time alert might not come on same time every day

            if(alertPolicy.alertSettings.durationUnit != AlertDurationUnit.Day) // Because next bucket for other intervals other than day will not start immediately if less than 24 hours
            {
                sameBucketInMinutes += AlertScheduler.auditCollectionDelay;
            }

            return timeUsedInQuery.AddMinutes(-sameBucketInMinutes);
        }

        /// <summary>
        /// Advances lastCheckedTime after a threshold run and never moves it back. With no
        /// triggers, it takes the forward-looking candidate from GetPossibleValidLastCheckedTime
        /// only if that is later than the current value. With triggers, it takes the latest of the
        /// current value and each trigger's EndDateTime, then stores the later of that and the
        /// candidate through UpdateLastCheckedTime, which adds one second. Example: current 08:00,
        /// candidate 07:30, triggers ending 08:20 and 08:40 give 08:40, stored as 08:40:01.
        /// </summary>
        public static bool UpdateLastCheckedTimeForThresholdPolicy(AlertPolicy alertPolicy, List<Dictionary<string, DateTime>> triggerParamsList, bool tempTrigger, DateTime latestDateTimeInResult, DateTime timeUsedInQuery)
        {

            bool needReRun = false;
            DateTime prevLastCheckedTime =  alertPolicy.lastCheckedTime;
            DateTime possibleValidLastCheckedTime = GetPossibleValidLastCheckedTime(alertPolicy, timeUsedInQuery);

            Log.Preview($"{alertPolicy.idForLog} prevLastCheckedTime:{prevLastCheckedTime.ToString("o")} and possibleValidLastCheckedTime:{possibleValidLastCheckedTime.ToString("o")}");
            if(triggerParamsList.Count <= 0) // If raised alert not available after all retries
            {
                if(possibleValidLastCheckedTime > prevLastCheckedTime)
                {
                    UpdateLastCheckedTime(alertPolicy, possibleValidLastCheckedTime);
                    Log.Preview($"{alertPolicy.idForLog} Updated lastCheckedTime from possibleValidCheckedTime:{possibleValidLastCheckedTime.ToString("o")}");
                }
                else 
                {
                    Log.Preview(alertPolicy.idForLog + " not modified lastCheckedTime, as there is no alert is raised and no possibleValidLastCheckedTime to move this pointer");
                }
            }
            else
            {

                foreach (var trigger in triggerParamsList)
                {
                    // Triggers without an EndDateTime key are ignored.
                    if (trigger.ContainsKey("EndDateTime") && trigger["EndDateTime"] > prevLastCheckedTime)
                    {
                        prevLastCheckedTime = trigger["EndDateTime"];
                    }
                }
                Log.Preview($"{alertPolicy.idForLog} Alert raised from there prevLastCheckedTime:{prevLastCheckedTime.ToString("o")}");

                if (possibleValidLastCheckedTime > prevLastCheckedTime) //checking forwardLooking distance is greater than current lastCheckedTime
                {
                    UpdateLastCheckedTime(alertPolicy, possibleValidLastCheckedTime);
                    Log.Preview($"{alertPolicy.idForLog} Updated lastCheckedTime from possibleValidCheckedTime:{possibleValidLastCheckedTime.ToString("o")} alert raised case");
                }
                else
                {
                    UpdateLastCheckedTime(alertPolicy, prevLastCheckedTime);
                    Log.Preview($"{alertPolicy.idForLog} Updated lastCheckedTime from prevLastCheckedTime:{prevLastCheckedTime.ToString("o")} alert raise case");
                }
            }

            return needReRun;
        }

        /// <summary>
        /// Looks the policy up in TableCache and deletes it through DeleteAlertPolicies. Returns
        /// that bool boxed as object, or null after a logged exception.
        /// </summary>
        public static object Delete(long loginId, int alertPolicyId)
        {
            try
            {
                AlertPolicy alertPolicy = TableCache.Get<AlertPolicy>(alertPolicyId.ToString());
                return DeleteAlertPolicies(new List<AlertPolicy>{alertPolicy});
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in deleting Alert Policy");
            }

            return null;
        }

        /// <summary>
        /// Deletes policies in two passes. The first pass checks write access for every permanent
        /// policy; a single refusal returns false before the bulk deletes, although earlier
        /// policies in the loop have already lost their notification rules and label tracks. The
        /// bulk deletes remove recipients, alerts, result history and filter versions. The second
        /// pass clears schedules and cache entries.
        /// </summary>
        public static bool DeleteAlertPolicies(List<AlertPolicy> alertPolicies, bool isTemporaryPolicies=false)
        {
            Log.Info($"Cleaning up the alertPolicies {alertPolicies.Count} and forTempAlertPolcy {isTemporaryPolicies}");
            try
            {
                long[] policies = alertPolicies.Select(p => p.id).ToArray();

                foreach (AlertPolicy policy in alertPolicies)
                {
                    if (!policy.isTemporary && !policy.VerifyWriteAccess())
                    {
                        Log.Error("AlertPolicy "+policy.ToJsonString()+"  VerifyAccess check failed so not deleted alert policies "+policies.ToJsonString());
                        return false;
                    }

                    // Only policies whose dynamicProperties hold a notificationEvent key have a
                    // notification rule to remove.
                    if (policy.alertSettings.dynamicProperties != null)
                    {
                        if (policy.alertSettings.dynamicProperties.ContainsKey("notificationEvent"))
                        {
                            NotificationPolicy.DeleteNotificationRule(policy);
                        }
                    }
                    
                    Label.DeleteLabelUsageTracks(policy.label, policy);
                }

                Log.Info("Cleaning up alertPolicies are "+policies.ToJsonString());
                // One IN restriction on alertPolicyId is reused for recipients, result history and
                // filter versions. Alerts and sub-alerts go through DeleteAlertsByPolicy, which
                // applies delegation rules and audits unless the batch is temporary. An exception
                // anywhere in this try is logged and the cache cleanup below still runs.
                AbstractCriterion conjunction = Restrictions.In("alertPolicyId", policies);
                DBService.DeleteDatabaseItems<AlertPolicyToRecipient>(conjunction);
                DeleteAlertsByPolicy(policies, isTemporaryPolicies);
                DBService.DeleteDatabaseItems<AlertPolicyResultHistory>(conjunction);
                DBService.DeleteDatabaseItems<FilterDetailsVersion>(conjunction);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in deleting Alert Policy");
                Log.Exception(e);
            }

            // Each policy gets its own try, so one failure does not stop the rest. Null entries
            // and permanent policies failing write access are skipped, and scheduler cleanup runs
            // only for a non-temporary batch. The cache entry is removed and usage moves to an
            // empty ReportDetails.
            foreach(AlertPolicy policy in alertPolicies){
                try
                {
                    if (policy != null && (policy.isTemporary || policy.VerifyWriteAccess()))
                    {
                        if(!isTemporaryPolicies)
                            AlertScheduler.Cleanup(policy);
                        TableCache.Delete<AlertPolicy>(policy.id.ToString(), false);
                        DynamicPersistentModelUsageTracker.updateUsageInfo("alertId:"+policy.id, policy.reportDetails, new ReportDetails());
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Exception in deleting Alert Policy");
                    Log.Exception(e);
                }
            }
            // true is returned unless an access check refused the batch; logged exceptions do not
            // change it.
            return true;
        }

        /// <summary>
        /// Deletes every permanent policy whose addedBy equals loginId, with no portal restriction.
        /// Returns the DeleteAlertPolicies bool as object, or null on exception.
        /// </summary>
        public static object Delete(long loginId)
        {
            try
            {
                Conjunction conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("addedBy", loginId));

                List<AlertPolicy> alertPolicies = FetchAlertPolicies(conjunction);
                return DeleteAlertPolicies(alertPolicies);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in deleting Alert Policy");
            }

            return null;
        }

        /// <summary>
        /// Both keys are always present. A value that matches no format yields DateTime default
        /// values, which GetAlerts and BulkDeleteOrUpdateAlerts read as no date restriction.
        /// </summary>
        public static Dictionary<string, DateTime> ParseDateTimeValue(string value = "")
        {
            List<DateTime> dateList = ParseToDateTime(value);
            return new Dictionary<string, DateTime> { 
                { "startDate", dateList[0] },
                { "endDate", dateList[1] }
            };
        }

        /// <summary>
        /// Accepts three formats. An integer that is a defined DatePeriod other than -1 takes its
        /// range from DateRangeUtil, while -1 leaves both dates at default. "n:k", with n a defined
        /// DynamicNValue, uses DateRangeUtil.GetDynamicNValues, and k falls back to 1 when it is
        /// not a number. Any other non-empty value must be two round-trip date strings separated by
        /// a comma, and an empty value gives two default dates.
        /// </summary>
        public static List<DateTime> ParseToDateTime(string value = "")
        {
            DateTime startDate = new DateTime();
            DateTime endDate = new DateTime();
            
            if (int.TryParse(value, out int i) && Enum.IsDefined(typeof(DatePeriod), i))
            {
                if(i != -1)
                {
                    DateRangeUtil durationMap = null;
                    
                    durationMap = DateRangeUtil.Compute(default, default, true);

                    startDate = durationMap.duration[(DatePeriod) i][0];
                    // Subtracting DateTimeOffset.Now.Offset shifts both bounds by the server's
                    // local offset. Example: with an offset of +05:30, a start of 00:00 becomes
                    // 18:30 on the previous day.
                    startDate = startDate.Subtract(DateTimeOffset.Now.Offset);
                    
                    endDate = durationMap.duration[(DatePeriod) i][1];
                    endDate = endDate.Subtract(DateTimeOffset.Now.Offset);
                }                
            }
            else if(int.TryParse(value?.Split(":")[0], out int j) && Enum.IsDefined(typeof(DynamicNValue), j))
            {
                // An integer with no colon that is a DynamicNValue but not a DatePeriod has no
                // second part. Indexing [1] then throws IndexOutOfRangeException, which is not
                // caught here.
                List<DateTime> durationMap = DateRangeUtil.GetDynamicNValues(j, int.TryParse(value?.Split(":")[1], out int k) ? k : 1);
                startDate = durationMap[0];
                endDate = durationMap[1];
            }
            else if(value != "")
            {
                // A null value also reaches this branch, since null is not equal to "", and the
                // Split call then throws NullReferenceException. A value with no comma throws on
                // the [1] index.
                startDate = DateTime.Parse(value.Split(',')[0], null, DateTimeStyles.RoundtripKind);
                endDate = DateTime.Parse(value.Split(',')[1], null, DateTimeStyles.RoundtripKind);
            }

            Log.PreviewDetail($"Value:{value} is converted to startDate:{startDate.ToString("o")} and endDate:{endDate.ToString("o")}");
            return new List<DateTime> {startDate, endDate};
        }

        /// <summary>
        /// Reads the policy's labels with a raw SQL join of the label table and the policy-to-label
        /// link table, with the policy id formatted into the text. Columns map by position: id,
        /// name, color, and user_defined, which is negated into isDefault. The fifth column is read
        /// but not used. On exception the labels gathered so far are returned.
        /// </summary>
        public static List<Label> GetAlertPolicyLabelsList(AlertPolicy alertPolicy)
        {
            List<Label> policyLabels = new List<Label>();
            try
            {
                string sql = "select {0}.id,{0}.name,{0}.color,{0}.user_defined,{1}.alert_policy_id from {0} join {1} on {0}.id = {1}.alert_label_id where {1}.alert_policy_id={2}".FormatWith("productcore_alert_label", "productcore_alert_policy_to_label", alertPolicy.id);
                using (ISession session = DBService.GetSession())
                {
                    ISQLQuery query = session.CreateSQLQuery(
                        sql
                    );
                    
                    List<object> list = (List<object>)query.List();
                    Log.PreviewDetail(alertPolicy.idForLog + " Result: " + list.ToJsonString());

                    foreach (object listItem in list)
                    {
                        var item = (object[]) listItem;
                        policyLabels.Add(new Label
                        {
                            profileId = (int) item[0],
                            name = (string) item[1],
                            color = (string) item[2] ,
                            isDefault = !(bool) item[3]
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return policyLabels;
        }

        /// <summary>
        /// Groups the Alerts rows matching conjuctCriteria by policy and status and counts them,
        /// largest groups first. Each group adds to its status tile, to the total tile under key -1
        /// when includeTotalCount, and to severity sub-counts and per-severity policy counts for
        /// policies found in alertPoliciesDict. The per-policy, per-status count is stored too.
        /// Example: groups (7, A, 3), (7, B, 2), (9, A, 1), with policy 7 High and 9 Low, give A 4,
        /// B 2, total 6, and one policy each for High and Low. Groups of unknown policies count
        /// toward status and total only.
        /// </summary>
        public static Dictionary<string, object> GetAlertPolicyOverViewStats(Conjunction conjuctCriteria, Dictionary<long, AlertPolicy> alertPoliciesDict
            , bool includeTotalCount)
        {
            Dictionary<long, Dictionary<int, AlertStatProps>> policyWiseAlertStatusDict = new Dictionary<long, Dictionary<int, AlertStatProps>>();
            Dictionary<int, AlertStatProps> overviewTileProps = new Dictionary<int, AlertStatProps>();
            Dictionary<int, AlertStatProps> involvedAlertPolicySeverityWise = new Dictionary<int, AlertStatProps>();
            List<long> alEx = new List<long>();
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();
                    criteria.Add(conjuctCriteria);

                    ICriteria projectionCriteria = CriteriaTransformer.Clone(criteria);

                    ProjectionList projectionList = Projections.ProjectionList()
                        .Add(Projections.GroupProperty("alertPolicyId"))
                        .Add(Projections.GroupProperty("status"))
                        .Add(Projections.Count("alertPolicyId"));

                    projectionCriteria.AddOrder(Order.Desc(Projections.Count("alertPolicyId")));
                    projectionCriteria.SetProjection(projectionList);
                    IList<object> projectedRows = projectionCriteria.List<object>();
                    foreach (object obj in projectedRows)
                    {
                        object[] obs = (object[]) obj;

                        long alertPolicyId = Convert.ToInt64(obs[0]);
                        int status = Convert.ToInt32(obs[1]);
                        int count = Convert.ToInt32(obs[2]);

                        AlertStatProps overviewTileProp = overviewTileProps.ContainsKey(status) ? overviewTileProps[status] : new AlertStatProps();
                        overviewTileProp.count += count;
                        
                        AlertStatProps totalTileProp = null;
                        if(includeTotalCount)
                        {
                            totalTileProp = overviewTileProps.ContainsKey(-1) ? overviewTileProps[-1] : new AlertStatProps();
                            totalTileProp.count += count;
                        }

                        AlertPolicy alertPolicy = null;

                        bool isSuccess = alertPoliciesDict.TryGetValue(alertPolicyId, out alertPolicy);

                        if(isSuccess)
                        {
                            AlertStatProps severityTileCountProp = overviewTileProp.severityDict.ContainsKey(alertPolicy.severity) ? overviewTileProp.severityDict[alertPolicy.severity] : new AlertStatProps();
                            severityTileCountProp.count += count;
                            overviewTileProp.severityDict[alertPolicy.severity] = severityTileCountProp;

                            if(includeTotalCount)
                            {
                                AlertStatProps severityTotalCountProp = totalTileProp.severityDict.ContainsKey(alertPolicy.severity) ? totalTileProp.severityDict[alertPolicy.severity] : new AlertStatProps();
                                severityTotalCountProp.count += count;
                                totalTileProp.severityDict[alertPolicy.severity] = severityTotalCountProp;
                            }

                            // alEx records the policies already counted, so a policy with alerts
                            // in several statuses adds one to its severity, not one per status.
                            if(!alEx.Contains(alertPolicyId)) {
                                    
                                AlertStatProps involvedAlertsSeverity = involvedAlertPolicySeverityWise.ContainsKey(alertPolicy.severity) ? involvedAlertPolicySeverityWise[alertPolicy.severity] : new AlertStatProps();
                                involvedAlertsSeverity.count += 1;
                                involvedAlertPolicySeverityWise[alertPolicy.severity] = involvedAlertsSeverity;
                                
                                alEx.Add(alertPolicyId);
                            }
                        }

                        overviewTileProps[status] = overviewTileProp;
                        overviewTileProps[-1] = totalTileProp;
                        
                        Dictionary<int, AlertStatProps> policyWiseAlertStatus = policyWiseAlertStatusDict.ContainsKey(alertPolicyId) ? policyWiseAlertStatusDict[alertPolicyId] : new Dictionary<int, AlertStatProps>();
                        AlertStatProps alertStatProps = policyWiseAlertStatus.ContainsKey(status) ? policyWiseAlertStatus[status] : new AlertStatProps();
                        // Plain assignment is enough because each (policy, status) pair appears in
                        // only one grouped row.
                        alertStatProps.count = count;
                        policyWiseAlertStatus[status] = alertStatProps;

                        policyWiseAlertStatusDict[alertPolicyId] = policyWiseAlertStatus;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            Dictionary<string, object> results = new Dictionary<string, object>();
            results.Add("PolicyWiseAlertStatus", policyWiseAlertStatusDict);
            results.Add("AlertSummaryByStatus", overviewTileProps);
            results.Add("InvolvedAlertPoliciesBySeverityWise", involvedAlertPolicySeverityWise);
            return results;
        }

        /// <summary>
        /// Pages Alerts with the newest alertId first. The date window applies only when both
        /// parsed bounds are non-default, and the criteria then go to
        /// ConfigurationProfileServiceIdMap.ListAlertRequest. totalCount is the size of the full
        /// unpaged result, and the page starts at pageIndex * pageSize. Example: pageIndex 2 with
        /// pageSize 25 returns rows 50 to 74. On exception the dictionary may lack both keys.
        /// </summary>
        public static Dictionary<string, object> GetAlerts(int pageIndex, int pageSize, string dateComponentSelectedValue = "")
        {
            Dictionary<string, object> alertListResult = new Dictionary<string, object>();
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();

                    Dictionary<string, DateTime> datePeriodList = ParseDateTimeValue(dateComponentSelectedValue);

                    Conjunction conjunction = new Conjunction();
                    if(datePeriodList["startDate"] != default(DateTime) && datePeriodList["endDate"] != default(DateTime))
                    {
                        conjunction.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.GreaterThanEquals, datePeriodList["startDate"]));
                        conjunction.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.LessThanEquals, datePeriodList["endDate"]));                        
                        criteria.Add(conjunction);
                    }

                    ConfigurationProfileServiceIdMap.ListAlertRequest(criteria);

                    criteria.AddOrder(Order.Desc("alertId"));

                    int totalCount = criteria.List().Count;

                    IList<Alerts> records = criteria.SetFirstResult(pageIndex * pageSize).SetMaxResults(pageSize).List<Alerts>();

                    alertListResult.Add("totalCount", totalCount);
                    alertListResult.Add("records", records);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return alertListResult;
        }

        /// <summary>
        /// Builds the SET part of a bulk update: the status number, three 0/1 flags for open, close
        /// and investigating, and modifiedDate as a quoted UTC time. At most one flag is 1. Each
        /// property name is converted by StringUtil.CamelCaseToUnderscroreCase. A status other than
        /// those three sets all flags to 0.
        /// </summary>
        private static string GetAlertStatusUpdateString(AlertStatus alertStatus)
        {
            return $"{StringUtil.CamelCaseToUnderscroreCase("status")} = {(int)alertStatus}, "+
                    $"{StringUtil.CamelCaseToUnderscroreCase("openStatus")} = {(alertStatus == AlertStatus.Open ? 1 : 0)}, "+
                    $"{StringUtil.CamelCaseToUnderscroreCase("closeStatus")} = {(alertStatus == AlertStatus.Close ? 1 : 0)}, "+
                    $"{StringUtil.CamelCaseToUnderscroreCase("investigatingStatus")} = {(alertStatus == AlertStatus.Investigating ? 1 : 0)}, "+
                    $"{StringUtil.CamelCaseToUnderscroreCase("modifiedDate")} = '"+DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")+"'";
        }

        /// <summary>
        /// Updates the status of the given alerts, narrowed by delegation rules, with the SET text
        /// from GetAlertStatusUpdateString. For a single id the alert is fetched first so the audit
        /// can name it by alertMessage. For several ids the name lists them as "#1, #2" and the
        /// audit object id is the updated row count. Returns true only when at least one row
        /// changed, and writes no audit otherwise.
        /// </summary>
        public static bool UpdateAlertStatus(List<long> alertList, AlertStatus alertStatus)
        {
            try
            {
                Alerts alert = null;
                if(alertList.Count == 1)
                    alert = GetAlert(alertList[0]);
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();
                    criteria.Add(Restrictions.In("alertId", alertList.Cast<object>().ToArray()));

                    DelegationRuleManager.UpdateDelegationRules(criteria, true);
                    int recordsUpdated = criteria.Update(GetAlertStatusUpdateString(alertStatus));
                    if(recordsUpdated > 0)
                    {
                        ActionName action = alertList.Count == 1 ? ActionName.UpdatedAlertStatus : ActionName.BulkUpdatedAlertStatus;
                        long objectId = alertList.Count == 1 ? alertList[0] : recordsUpdated;
                        string objectName = alert == null ? "#"+string.Join(", #",alertList) : alert.alertMessage;
                        AccountAuditTracker.AddAccountAuditTrack(AppAuthenticator.GetLoggedInUserId(), ModulesEnum.Alert, SubModulesEnum.Alert,
                                                                action, alertStatus.ToString(), objectId, new Dictionary<string, object>{{"alertList", alertList}, {"alertStatus", alertStatus}},
                                                                objectName);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Bulk status change by date window and easy filter through BulkDeleteOrUpdateAlerts. Both
        /// its -1 failure value and 0 return false without an audit.
        /// </summary>
        public static bool UpdateAlertStatus(string dateComponentSelectedValue, string easyFilter, AlertStatus alertStatus)
        {
            try
            {
                int recordsUpdated = BulkDeleteOrUpdateAlerts(dateComponentSelectedValue, easyFilter, GetAlertStatusUpdateString(alertStatus));
                if(recordsUpdated>0)
                {
                    AccountAuditTracker.AddAccountAuditTrack(AppAuthenticator.GetLoggedInUserId(), ModulesEnum.Alert, SubModulesEnum.Alert,
                                                            ActionName.BulkUpdatedAlertStatus, alertStatus.ToString(), recordsUpdated, 
                                                            new Dictionary<string, object>{{"dateComponentSelectedValue", dateComponentSelectedValue}, {"easyFilter", easyFilter}, {"alertStatus", alertStatus}},
                                                            ValueTransformer.ValueTransformer.CountTransformer(recordsUpdated, "alert", "alerts")+" marked as "+alertStatus.ToString().ToLower());
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Shared by bulk delete and bulk status update. Alerts are narrowed by the parsed date
        /// window, by easy-filter rules resolved against the OnlyPositiveAlertsReportId config, and
        /// to policies from FetchAlertPolicies, which covers every permanent policy with no portal
        /// restriction. With updateParams null it deletes; otherwise it runs the update. Returns
        /// the affected row count, or -1 after a logged exception.
        /// </summary>
        public static int BulkDeleteOrUpdateAlerts(string dateComponentSelectedValue, string easyFilter, string updateParams = null)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();

                    Dictionary<string, DateTime> datePeriodList = ParseDateTimeValue(dateComponentSelectedValue);

                    Conjunction conjunction = new Conjunction();
                    if(datePeriodList["startDate"] != default(DateTime) && datePeriodList["endDate"] != default(DateTime))
                    {
                        conjunction.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.GreaterThanEquals, datePeriodList["startDate"]));
                        conjunction.Add(ReportHelper.GetRestriction("generatedTime", ComparisonOperator.LessThanEquals, datePeriodList["endDate"]));
                    }

                    if(!easyFilter.IsNullOrEmpty())
                    {
                        ReportConfig reportConfig = ReportConfigCache.Get(OnlyPositiveAlertsReportId);
                        List<ReportRule> customFiltersList = JsonConvert.DeserializeObject<List<ReportRule>>(easyFilter);
                        CustomFilterHelper.SetCustomFilterCriteria(customFiltersList, reportConfig.propertyInfo, conjunction);
                    }
                    criteria.Add(conjunction);

                    List<AlertPolicy> alertPolicies = FetchAlertPolicies().ToList();

                    criteria.Add(Restrictions.In("alertPolicyId", alertPolicies.Select(item => item.id).Cast<object>().ToArray()));

                    if(updateParams==null)
                    {
                        // Sub-alerts are deleted first through a subquery on the ids of the
                        // matching alerts, because that subquery needs those alert rows to still
                        // exist. The alerts are deleted afterwards and their count is returned.
                        ICriteria idCriteria = (ICriteria) criteria.Clone();
                        idCriteria.SetProjection(new IProjection[]{Projections.Property("alertId")});

                        using(ISession subAlertSession = DBService.GetSession())
                        {
                            ICriteria subAlertCriteria = subAlertSession.CreateCriteria<SubAlerts>();
                            subAlertCriteria.Add(Subqueries.PropertyIn("alertId", new ConvertedDetachedCriteria(idCriteria)));
                            subAlertCriteria.Delete();
                        }

                        return criteria.Delete();
                    }

                    return criteria.Update(updateParams);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return -1;
        }

        /// <summary>
        /// Bulk deletes alerts by date window and easy filter, auditing the count. Returns false
        /// when nothing was deleted or the delete failed.
        /// </summary>
        public static bool DeleteAlertAll(string dateComponentSelectedValue = "", string easyFilter = "")
        {
            try
            {
                int recordsUpdated = BulkDeleteOrUpdateAlerts(dateComponentSelectedValue, easyFilter);
                if(recordsUpdated>0)
                {
                    AccountAuditTracker.AddAccountAuditTrack(AppAuthenticator.GetLoggedInUserId(), ModulesEnum.Alert, SubModulesEnum.Alert,
                                                            ActionName.BulkDeletedAlert, ValueTransformer.ValueTransformer.CountTransformer(recordsUpdated, "alert", "alerts")+" deleted", recordsUpdated,
                                                            new Dictionary<string, object>{{"dateComponentSelectedValue", dateComponentSelectedValue}, {"easyFilter", easyFilter}});
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Deletes alerts by id under delegation rules, then their sub-alerts in a second session
        /// only when at least one alert row was removed. Temporary-policy cleanup skips both the
        /// alert lookup and the audit. Audit naming follows UpdateAlertStatus: one id uses the
        /// alert's message, while several list the ids and use the deleted count.
        /// </summary>
        public static bool DeleteAlert(List<long> alertList, bool isTemporaryPolicies=false)
        {
            try
            {
                Alerts alert = null;
                if(!isTemporaryPolicies && alertList.Count == 1)
                    alert = GetAlert(alertList[0]);
                using (ISession session = DBService.GetSession())
                {
                    object[] alertArray = alertList.Cast<object>().ToArray();

                    ICriteria criteria = session.CreateCriteria<Alerts>();
                    criteria.Add(Restrictions.In("alertId", alertArray));

                    DelegationRuleManager.UpdateDelegationRules(criteria, true);
                    int result = criteria.Delete();

                    long accountId = AppAuthenticator.GetLoggedInUserId();

                    if (result > 0)
                    {
                        using (ISession subAlertSession = DBService.GetSession())
                        {
                            ICriteria subAlerts = subAlertSession.CreateCriteria<SubAlerts>();
                            subAlerts.Add(Restrictions.In("alertId", alertArray));

                            DelegationRuleManager.UpdateDelegationRules(subAlerts, true);
                            subAlerts.Delete();
                        }

                        if(!isTemporaryPolicies)
                        {
                            ActionName action = alertList.Count == 1 ? ActionName.DeletedAlert : ActionName.BulkDeletedAlert;
                            long objectId = alertList.Count == 1 ? alertList[0] : result;
                            string objectName = alert == null ? "#"+string.Join(", #",alertList) : alert.alertMessage;
                            AccountAuditTracker.AddAccountAuditTrack(accountId, ModulesEnum.Alert, SubModulesEnum.Alert,
                                                                action, ValueTransformer.ValueTransformer.CountTransformer(result, "alert", "alerts")+" deleted", objectId, new Dictionary<string, object>{{"alertList", alertList}},
                                                                objectName);
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Same pattern as DeleteAlert but keyed by policy ids, and sub-alerts are deleted only
        /// when some alert row went. For one policy the audit object id is that policy id,
        /// otherwise the deleted alert count. Returns false when no alert row matched, even though
        /// nothing failed.
        /// </summary>
        public static bool DeleteAlertsByPolicy(long[] alertPolicyArray, bool isTemporaryPolicies=false)
        {
            try{

                using (ISession session = DBService.GetSession())
                {
                    ICriteria criteria = session.CreateCriteria<Alerts>();
                    criteria.Add(Restrictions.In("alertPolicyId", alertPolicyArray));

                    DelegationRuleManager.UpdateDelegationRules(criteria, true);
                    int result = criteria.Delete();

                    Log.Info("ALerts table delete Response : " + result);

                    long accountId = AppAuthenticator.GetLoggedInUserId();

                    if (result > 0)
                    {
                        using (ISession subAlertSession = DBService.GetSession())
                        {
                            ICriteria subAlerts = subAlertSession.CreateCriteria<SubAlerts>();
                            subAlerts.Add(Restrictions.In("alertPolicyId", alertPolicyArray));
                            
                            DelegationRuleManager.UpdateDelegationRules(subAlerts, true);
                            int subResult = subAlerts.Delete();
                            Log.Info("SubAlerts table delete Response : " + subResult);
                        }

                        if(!isTemporaryPolicies)
                        {
                            ActionName action = alertPolicyArray.Length == 1 ? ActionName.DeletedAlert : ActionName.BulkDeletedAlert;
                            long objectId = alertPolicyArray.Length == 1 ? alertPolicyArray[0] : result;
                            AccountAuditTracker.AddAccountAuditTrack(accountId, ModulesEnum.Alert, SubModulesEnum.Alert,
                                                                action, ValueTransformer.ValueTransformer.CountTransformer(result, "alert", "alerts")+" deleted", objectId, new Dictionary<string, object>{{"alertList", alertPolicyArray}});
                        }

                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Fetches one alert by id, restricted to the current product id through policyPortalId. An
        /// alert of another portal therefore returns null, just like a missing one.
        /// </summary>
        public static Alerts GetAlert(long alertId)
        {
            try
            {
                Conjunction conjunction = new Conjunction();
                conjunction.Add(ReportHelper.GetRestriction("alertId", ComparisonOperator.Equal, alertId));
                conjunction.Add(ReportHelper.GetRestriction("policyPortalId", ComparisonOperator.Equal, MicroserviceContext.GetCurrentContext().GetCurrentProductId()));
                
                var alert = DBService.FetchDatabaseFirstItem<Alerts>(conjunction);
                return alert;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Sub-alerts must match both the alert id and the policy id. An empty list means there are
        /// none, while null means the fetch threw.
        /// </summary>
        public static List<SubAlerts> GetSubAlerts(long alertId, long alertPolicyId)
        {
            try
            {
                Conjunction conjunction = new Conjunction();
                conjunction.Add(ReportHelper.GetRestriction("alertId", ComparisonOperator.Equal, alertId));
                conjunction.Add(ReportHelper.GetRestriction("alertPolicyId", ComparisonOperator.Equal, alertPolicyId));

                return DBService.FetchDatabaseItems<SubAlerts>(conjunction).ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static bool GetAlertDetailedView(long alertId)
        {
            try
            {
                Alerts alert = DBService.FetchDatabaseFirstItem<Alerts>(Restrictions.Eq("alertId", alertId));

                AlertPolicy alertPolicy = TableCache.Get<AlertPolicy>(alert.alertPolicyId.ToString());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Replaces the whole sortOptions with one entry on the report's intelligent filter column:
        /// 1 for ascending, -1 for descending. When the report has no such column, the existing
        /// options are left unchanged. There is no try block, so a failing config lookup reaches
        /// the caller.
        /// </summary>
        public static void ForceSortOptions(ReportDetails reportDetails, bool isAscending = true)
        {
            Dictionary<string, int> sortOptions = new Dictionary<string, int>();
            ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);

            string intelligentColumn = reportConfig.GetIntelligentFilterColumn();

            if (intelligentColumn.IsNullOrEmpty()) return;

            if (isAscending)
            {
                sortOptions.Add(intelligentColumn, 1);
            }
            else
            {
                sortOptions.Add(intelligentColumn, -1);
            }

            reportDetails.sortOptions = sortOptions;
        }
        
        /// <summary>
        /// Sets a tenant restriction as the report's only global filter, built on the attribute
        /// GlobalAttributeReference returns for the report class and the tenant delegation control
        /// name. A parsed scope supplies its filter value and condition. Otherwise the scope is
        /// expanded to ids for policy.addedBy and written as a bracketed list with IncludedIn; ids
        /// 4 and 7 give "[4,7]". Existing global filters are replaced. An exception raised before
        /// the assignment is logged and leaves globalFilters as they were.
        /// </summary>
        public static void UpdateTenantGlobalFilter(AlertPolicy policy, ReportDetails reportDetails)
        {
            try
            {
                Log.Preview(policy.idForLog + " dynamicScope:" + policy.dynamicScope);
                ScopeData parsedScope = DynamicScopeManager.ParseScopeString(policy.dynamicScope);
                string filterValue = "";
                int filterCondition = 0;
                
                ReportConfig reportConfig = ReportConfigCache.Get(reportDetails.reportId);
                attribute = GlobalAttributeReference.Get(reportConfig.classType, AppSettings.DelegationControlNameForTenant(policy.dynamicScope));
                    
                Log.Preview($"{policy.idForLog} parsedScope:{parsedScope}");
                if(parsedScope != null)
                {
                    filterValue = parsedScope.filter.value;
                    filterCondition = parsedScope.filter.condition;
                }
                else
                {
                    List<int> expandedData = DynamicScopeManager.GetExpandedScopeData(policy.dynamicScope, policy.addedBy);
                    filterValue = "[" + string.Join(",", expandedData)  + "]";
                    filterCondition = (int)ComparisonOperator.IncludedIn;
                }
                
                reportDetails.globalFilters = new List<ReportRule>{
                    new ReportRule
                    {
                        id = attribute.attributeId,
                        condition = filterCondition,                        
                        value = filterValue
                    }
                };

                Log.Preview($"{policy.idForLog} Updated tenant filters to Global : " + reportDetails.globalFilters.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Failed to Update tenant global filter for policy - {policy.id}: {policy.name}");
            }
        }

        /// <summary>
        /// Deletes every temporary policy with isTemporaryPolicies true, so scheduler cleanup and
        /// alert deletion audits are skipped for them.
        /// </summary>
        public static void CleanUpTempTrigger()
        {
            try
            {
                List<AlertPolicy> alertPolicies = FetchAlertPolicies(null, null, true);
                DeleteAlertPolicies(alertPolicies, true);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Sends the success summary mail for a cached policy only when Notify.IsNotifyEnabled
        /// allows it; otherwise it logs and returns.
        /// </summary>
        public static void sendPolicySuccessSummary(long policyId, string nextFiringTime = "")
        {
            AlertPolicy policy = TableCache.Get<AlertPolicy>(policyId.ToString());
            if(!Notify.IsNotifyEnabled(policy))
            {
                Log.Preview("Notify disabled for " + policy.idForLog + ". Policy success summary not sent because notifications are disabled.");
                return;
            }
            Log.Preview($"Sending alert policy success summary -- {policyId} -- {policy.alertSettingsInfo} ");

            SendTemplateMail.SendAlertPolicySuccessSummary(policy);
        }
    }
}

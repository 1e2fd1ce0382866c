/*
 * Keeps alert policies in line with the alerts feature pack of the current product. It caches one
 * pack per service id, puts policies the pack no longer covers on hold and notifies their owners,
 * and brings on-hold policies back when the pack allows them again. OnLicenseChange is the entry
 * point. It stores the new pack through Initialize before HandleActivation and HandleExpiry run,
 * since both read the shared Pack property. Status moves from 0 to 2 and from 1 to 3 on hold, and
 * back again on activation, with onHoldReason recording the cause. The other methods answer single
 * licensing questions and build the mail bodies and report filters used for on-hold notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.MailTemplates;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    ///     Class to hold all the license related for alert Policies
    /// </summary>
    public class AlertPolicyLicensing
    {
        /// <summary>
        /// Count of active policies used as the fallback in HandleExpiry, and the value passed to
        /// ReportAccessVerifier by CanUsedAsFree and IsReportCanbeUsed.
        /// </summary>
        public const int FreeLimit = 1;

        /// <summary>
        /// Cached pack for service id 1. It is null until Pack is first read or Initialize stores
        /// one.
        /// </summary>
        private static FeaturePack m365Pack;

        /// <summary>
        /// Cached pack for service id 101. It is filled the same way as m365Pack.
        /// </summary>
        private static FeaturePack adPack;

        public static FeaturePack Pack
        {
            get
            {
                var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                // Loads lazily only for ids 1 and 101, and only while that slot is empty. After
                // that, only Initialize replaces the cached pack.
                if ((serviceId == 1 && m365Pack == null) || (serviceId == 101 && adPack == null))
                    Initialize(LicenseManagement.GetFeaturePack(FeatureNames.AlertsFeature,
                        productId: serviceId), serviceId);

                switch (serviceId)
                {
                    case 1: return m365Pack;
                    case 101: return adPack;
                }
                // Any other service id gets a new default pack on every read, and nothing is
                // cached for it.
                return new FeaturePack(); //returning empty pack for error case.

            }
        }


        /// <summary>
        /// Stores the pack in the slot for the given service id and ignores other ids. Passing null
        /// empties the slot, so the next Pack read loads it again.
        /// </summary>
        public static void Initialize(FeaturePack licensePack, int serviceId)
        {
            if (serviceId == 1)
                m365Pack = licensePack;
            else if (serviceId == 101)
                adPack = licensePack;
        }

        public static void OnLicenseChange(FeaturePack alertsFeature, bool isTrial, int serviceId)
        {
            // When the "manage" capability is off for this service, the given pack is replaced by
            // the one taken from global features, and the checks below use that one.
            if (!LicenseManagement.IsCapabilityActivated("manage", serviceId))
            {
                alertsFeature = LicenseManagement.GetFeaturePackFromGlobalFeatures(FeatureNames.AlertsFeature,
                    serviceId: serviceId);
            }

            if (alertsFeature != null)
            {
                // Must come before the hooks below, because HandleActivation and HandleExpiry read
                // Pack and would otherwise see the previous pack.
                Initialize(alertsFeature, serviceId);
                if (alertsFeature.isAllowed)
                {
                    HandleActivation();
                    // A partly allowed pack or differing capability editions can still exclude
                    // some policies. After every eligible policy is resumed, the expiry pass puts
                    // back on hold whatever this pack does not cover.
                    if (alertsFeature.isPartiallyAllowed || LicenseManagement.IsCapabilityEditionsDiffer(PackCapability.Alert))
                    {
                        //handle activation & expiry
                        HandleExpiry(isTrial);
                    }
                }
                else
                    HandleExpiry(isTrial); //handle expiry
                Log.Info("Executed Alerts Check Successfully.");
            }
            else
            {
                // With no pack at all, policies are checked as under an expired license.
                HandleExpiry(isTrial); //handle expiry
                Log.Info("Alerts Restricted Successfully.");
            }
        }

        /// <summary>
        ///     Method that handles all the steps that needs to be taken while license is expired and made
        ///     this.Pack.isAllowed=false
        /// </summary>
        public static void HandleExpiry(bool isTrial)
        {
            Log.Info("Executing..");
            // Groups the policies put on hold by creator, so each creator gets one notification
            // listing only their own policies.
            var userWiseDisabledPolicies = new Dictionary<long, List<AlertPolicy>>();
            var disabledPolicies = new List<AlertPolicy>();
            var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            var criteria = new Conjunction();
            // Only status 0 or 1 policies are examined here. Policies already at 2 or 3 are left
            // to HandleActivation.
            criteria.Add(Restrictions.Or(Restrictions.Eq(nameof(AlertPolicy.status), 0), Restrictions.Eq(nameof(AlertPolicy.status), 1)));
            criteria.Add(Restrictions.Eq(nameof(AlertPolicy.isTemporary), false));
            criteria.Add(Restrictions.Eq(nameof(AlertPolicy.isInternal), false));
            criteria.Add(Restrictions.Eq(nameof(AlertPolicy.addedFromPortal), serviceId));
            // Newest-triggered first, so when a usage limit applies, the most recently triggered
            // policies are the ones kept running.
            var order = Order.Desc(Projections.Property(nameof(AlertPolicy.lastTriggeredTime)));

            // Number of status 0 policies kept within the limit so far in this pass.
            var alertsWithoutModuleAndRuleCount = 0;

            foreach (var policy in DBService.FetchDatabaseItems<AlertPolicy>(criteria, new List<Order>() { order }, 1000))
            {
                var isNewPolicy = false;
                // The checks run in order and stop at the first one that flags the policy:
                // change-notification alerts, query rule filters, the dynamic N-days filter,
                // report access or any other premium part, and last the usage limit.
                if(policy.alertSettings.type == AlertSettingsType.Notification && !LicenseManagement.CheckIsFeatureAllowed(Pack, FeatureNames.OnChangeAlerts))
                {
                    isNewPolicy = true;
                }

                if (!isNewPolicy && (policy.reportDetails.unsavedQueryRules != null || policy.reportDetails.IsQueryRulePresentInView()) && !LicenseManagement.CheckIsFeatureAllowed(Pack, FeatureNames.ReportsQueryRuleFilters))
                {
                    isNewPolicy = true;
                }
                if (!isNewPolicy && policy.reportDetails.IsDynamicNDaysFilterApplied() &&
                    !LicenseManagement.CheckIsFeatureAllowed(Pack,
                        $"{FeatureNames.Filters}.{FeatureNames.DateTimeFilters}.{FeatureNames.N_DaysFilter}"))
                {
                    isNewPolicy = true;
                }
                if (!isNewPolicy && (!IsReportCanbeUsed(policy) || IsPolicyContainsPremium(policy)))
                {
                    isNewPolicy = true;
                }
                // Only status 0 policies count against the limit, so a status 1 policy that passes
                // the earlier checks is not put on hold here. The limit applies when the pack sets
                // a usage limit or is not allowed.
                if (!isNewPolicy && policy.status == 0 && (Pack.usageLimit != null || !Pack.isAllowed))
                {
                    // An allowed pack reaching here always has a usageLimit, because the branch
                    // needs it non-null or the pack not allowed. A pack that is not allowed gives
                    // 0, so every status 0 policy is flagged. Example: usageLimit 2 and four
                    // status 0 policies passing the earlier checks keeps the two newest-triggered
                    // and flags the other two.
                    var limit = Pack.isAllowed ? Pack.usageLimit ?? FreeLimit : 0;
                    if (alertsWithoutModuleAndRuleCount < limit && CanUsedAsFree(policy) && !IsPolicyContainsPremium(policy))
                    {
                        alertsWithoutModuleAndRuleCount++;
                        // Kept policies skip the on-hold block and stay scheduled.
                        continue;
                    }
                    isNewPolicy = true;
                }
                if(isNewPolicy)
                {
                    // Maps 0 to 2 and 1 to 3, which HandleActivation reverses. onHoldReason
                    // becomes 1 for a trial and 2 otherwise, the same values
                    // GetReportRuleForOnHoldPolicy filters on.
                    policy.status = policy.status == 0 ? 2 : 3;
                    policy.onHoldReason = isTrial ? 1 : 2;
                    policy.lastCheckedTime = DateTime.UtcNow;
                    // Unscheduling and the cache write happen per policy, so if the loop fails
                    // later, the policies before it are already on hold.
                    AlertScheduler.Unschedule(policy);
                    TableCache.Put(policy, true);
                    disabledPolicies.Add(policy);
                    if (userWiseDisabledPolicies.ContainsKey(policy.addedBy))
                        userWiseDisabledPolicies[policy.addedBy].Add(policy);
                    else
                        userWiseDisabledPolicies[policy.addedBy] = new List<AlertPolicy>() { policy };
                }
            }
            // Notifications and the tracking event go out only when at least one policy was put on
            // hold: one entry for super admins with every name, then one per creator with that
            // creator's names.
            if (disabledPolicies.Count > 0)
            {
                Log.Info($"Disabled alert policies count : {disabledPolicies.Count}");
                ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(serviceId,
                    nameof(License.Mailing.LicenseNotification.PrepareMacroDataForFeaturePacks),
                    new Dictionary<string, List<string>>()
                    {
                        [typeof(AlertPolicy).FullName] = disabledPolicies.Select(s => s.name).ToList()
                    });
                foreach (var result in userWiseDisabledPolicies)
                {
                    ExpiryNotificationManager.AddNotificationEntryForAdmin(serviceId, result.Key,
                        nameof(License.Mailing.LicenseNotification.PrepareMacroDataForFeaturePacks),
                        typeof(AlertPolicy).FullName, result.Value.Select(p => p.name).ToList());
                }
                Tracker.UpdateAppEvent("AlertPolicy-PackExpiry", $"Alert policies {disabledPolicies.Count} is changed to OnHold and notification sent");
            }
        }

        /// <summary>
        /// Returns true at the first licensed feature the policy uses that the current Pack does
        /// not allow: change-notification alerts, the Teams bot, advanced mail content, query rule
        /// filters or the dynamic N-days filter. Any exception is logged and yields false, so a
        /// policy whose check throws counts as having no premium parts.
        /// </summary>
        public static bool IsPolicyContainsPremium(AlertPolicy policy)
        {
            try
            {
                if (policy.alertSettings.type == AlertSettingsType.Notification && !LicenseManagement.CheckIsFeatureAllowed(Pack, FeatureNames.OnChangeAlerts))
                {
                    return true;
                }
                if (policy.IsNotifyEnabled)
                {
                    var emailNotifyInfo = Notify.GetNotifyInfo<EmailNotifyInfo>(policy);
                    var teamsNotifyInfo = Notify.GetNotifyInfo<TeamsNotifyInfo>(policy);
                    if (teamsNotifyInfo.IsEnabled && !LicenseManagement.CheckIsFeatureAllowed(Pack, FeatureNames.TeamsBot))
                    {
                        return true;
                    }
                    // Advanced mail needs the default-template feature when TemplateId is 6000,
                    // and the customize-template feature for any other id.
                    if (emailNotifyInfo.IsEnabled && emailNotifyInfo.MailContentType == MailContentType.Advanced
                        && !LicenseManagement.CheckIsFeatureAllowed(Pack,
                        emailNotifyInfo.TemplateId != 6000 ? FeatureNames.MailEditor + "." + FeatureNames.CustomizeTemplate
                        : FeatureNames.MailEditor + "." + FeatureNames.DefaultTemplate))
                    {
                        return true;
                    }
                }
                if ((policy.reportDetails.unsavedQueryRules != null || policy.reportDetails.IsQueryRulePresentInView()) && !LicenseManagement.CheckIsFeatureAllowed(Pack, FeatureNames.ReportsQueryRuleFilters))
                {
                    return true;
                }

                if (policy.reportDetails.IsDynamicNDaysFilterApplied() && !LicenseManagement.CheckIsFeatureAllowed(Pack,
                    $"{FeatureNames.Filters}.{FeatureNames.DateTimeFilters}.{FeatureNames.N_DaysFilter}"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when no more active policies may be added or resumed: the pack is not
        /// allowed, the given policy fails CanUsedAsFree, or active policies already reach
        /// usageLimit. With no usage limit it returns false. On any exception it logs and returns
        /// true.
        /// </summary>
        public static bool UtilizedFreeLimit(AlertPolicy alertPolicy = null)
        {
            try
            {
                if (!Pack.isAllowed) return true; //i.e. if expired policy is been used.
                if (alertPolicy != null)
                {
                    if (!CanUsedAsFree(alertPolicy)) return true;
                }
                if (Pack.usageLimit != null)
                {
                    var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                    // Counts status 0 policies of this service from the cache, leaving out the
                    // given policy so that re-saving an existing one does not count itself. With
                    // no policy given, nothing is left out. Example: usageLimit 2 with two other
                    // active policies gives 2 >= 2, so true; with one other it gives false.
                    var counted = TableCache.Get<AlertPolicy>()
                        .Count(policy => policy.status == 0 && !policy.isTemporary && !policy.isInternal && policy.addedFromPortal == serviceId
                                         && !(policy.id == alertPolicy?.id));

                    return counted >= Pack.usageLimit;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return true;
            }
        }

        /// <summary>
        /// Checks the policy's report against the license, passing FreeLimit. IsReportCanbeUsed
        /// below runs the same check.
        /// </summary>
        public static bool CanUsedAsFree(AlertPolicy alertPolicy)
        {
            var cid = alertPolicy.reportDetails.reportId;
            return ReportAccessVerifier.VerifyReportAccessByLicense(cid, FreeLimit);
        }

        public static bool IsReportCanbeUsed(AlertPolicy alertPolicy)
        {
            var cid = alertPolicy.reportDetails.reportId;
            return ReportAccessVerifier.VerifyReportAccessByLicense(cid, FreeLimit);
        }

        /// <summary>
        /// Super admins always pass. For other users, the first active policy of this service found
        /// in the cache is taken as the free one. The user lacks access when
        /// AlertPolicyHandler.GetAlertPolicy returns null for its id, and passes when there is no
        /// such policy.
        /// </summary>
        public static bool UserHasAccessToFreePolicy()
        {
            var user = DelegationContext.GetCurrentContext().user;
            if (user.isSuperAdmin == false)
            {
                var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                var freePolicy = TableCache.Get<AlertPolicy>().FirstOrDefault(
                    policy => policy.status == 0 && !policy.isTemporary && !policy.isInternal && policy.addedFromPortal == serviceId);
                if (freePolicy != null)
                    if (AlertPolicyHandler.GetAlertPolicy(freePolicy.id) == null)
                        return false;
            }

            return true;
        }

        /// <summary>
        /// The free policy is whichever active, non-temporary, non-internal policy of this service
        /// the cache yields first, so the answer depends on the cache's order. With none, the
        /// result is false.
        /// </summary>
        public static bool IsFreePolicy(long alertPolicyId)
        {
            var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            var freePolicy = TableCache.Get<AlertPolicy>().FirstOrDefault(
                policy => policy.status == 0 && !policy.isTemporary && !policy.isInternal && policy.addedFromPortal == serviceId);
            return freePolicy != null && freePolicy.id == alertPolicyId;
        }

        /// <summary>
        /// Called when renewed (if isAllowed==true)
        /// </summary>
        public static void HandleActivation()
        {
            Log.Info("Executing..");
            // Guard for callers that arrive with a pack that is not allowed; nothing is changed
            // then.
            if (!Pack.isAllowed)
            {
                Log.Info("Activation hook incorrectly called while license is expired. " + Pack.ToJsonString());
                return;
            }
            using (ISession session = DBService.GetSession())
            {
                // Uses the current-or-default installation product id, while HandleExpiry uses the
                // current product id.
                var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();

                // Selects status 2 or 3 policies of this service, except those with onHoldReason
                // 16, which this pass never resumes. The && joins the status and service criteria
                // into one conjunction.
                var criteria = Restrictions.And(Restrictions.Not(Restrictions.Eq(nameof(AlertPolicy.onHoldReason), 16))
                    , Restrictions.Or(
                                  Restrictions.Eq(nameof(AlertPolicy.status), 2), //On Hold
                                  Restrictions.Eq(nameof(AlertPolicy.status), 3)) //On Hold But Draft
                                  && Restrictions.Eq(nameof(AlertPolicy.addedFromPortal), serviceId));
                var result = session.CreateCriteria<AlertPolicy>().Add(criteria).List<AlertPolicy>();
                Log.Info($"All policies with onhold count is {result.Count} and its details {result.ToJsonString()}");
                List<AlertPolicy> activatedAlertPolicy = new List<AlertPolicy>();
                foreach (AlertPolicy policy in result)
                {
                    // Only policies with no premium feature and a report that passes the access
                    // check are resumed: 2 maps to 0 and 3 to 1, onHoldReason is cleared and the
                    // policy is scheduled again. The usage limit is not checked here, and
                    // OnLicenseChange runs HandleExpiry afterwards for partly allowed packs.
                    if (!IsPolicyContainsPremium(policy) && IsReportCanbeUsed(policy))
                    {
                        policy.status = policy.status == 2 ? 0 : 1;
                        policy.onHoldReason = 0;
                        policy.lastCheckedTime = DateTime.UtcNow;
                        TableCache.Put(policy, true);
                        AlertScheduler.CreateScheduler(policy);
                    }
                    else
                    {
                        // Policies still blocked stay on hold, get a fresh lastCheckedTime and are
                        // unscheduled again.
                        policy.lastCheckedTime = DateTime.UtcNow;
                        AlertScheduler.Unschedule(policy);
                        TableCache.Put(policy, true);
                    }
                    activatedAlertPolicy.Add(policy);
                }
                // Every policy found is added to the list, so the event fires whenever any on-hold
                // policy was found. Its count is the total found, not only the resumed ones.
                if (activatedAlertPolicy.Count > 0)
                {
                    Tracker.UpdateUserEvent("AlertPolicy-ActivateLicense", $"Status updated for {result.Count} alert policies from OnHold to active ");
                }
            }


        }


        /// <summary>
        /// Builds the super-admin mail body from a sub-header and two text columns filled through
        /// macros. One name gives a sentence naming it with an empty second paragraph. Any other
        /// count, zero included, uses a generic sentence with the names as an HTML list.
        /// </summary>
        public static string AlertDisable_ToSuperAdmins(bool isDowngrade, bool isTrial, List<string> policies)
        {
            var macro = new Dictionary<string, string>();
            var mailTemplate = MailTemplates.MailTemplates.SubHeader.Replace("{content}", "{subject}")
                                             + MailTemplates.MailTemplates.TextColumn.Replace("{content}", "{paragraph1}")
                                             + MailTemplates.MailTemplates.TextColumn.Replace("{content}", "{paragraph2}")
                                             + MailTemplates.MailTemplates.emptyColumnHeight10;
            // Trial expiry asks the reader to buy, license expiry to renew.
            string expiryStatus = isTrial ? "trial" : "license";
            string remedyStatus = isTrial ? "buy" : "renew";
            if (policies.Count == 1)
            {
                macro["paragraph1"] = $"The alert policy <b>{policies[0]}</b> is disabled due to {expiryStatus} expiry and will not run. To resume the policy, you need to {remedyStatus} required license.";
                macro["paragraph2"] = "";
                macro["subject"] = "The alert policy '" + policies[0] + "' is on hold";
            }
            else
            {
                macro["paragraph1"] = $"The below alert policies are disabled due to {expiryStatus} expiry and will not run. To resume the below policies, you need to {remedyStatus} required license.";
                macro["paragraph2"] = HtmlUtil.UnorderedList(policies);
                macro["subject"] = "Few alert polices are on hold";
            }

            var content = MailTemplateLoader.ReplaceContents(mailTemplate, macro);
            return content;
        }


        /// <summary>
        /// Same layout and branching as AlertDisable_ToSuperAdmins, worded for the creator of the
        /// listed policies.
        /// </summary>
        public static string AlertDisable_ToAdmins(bool isDowngrade, bool isTrial, List<string> policies)
        {
            var macro = new Dictionary<string, string>();
            var mailTemplate = MailTemplates.MailTemplates.SubHeader.Replace("{content}", "{subject}")
                                             + MailTemplates.MailTemplates.TextColumn.Replace("{content}", "{paragraph1}")
                                             + MailTemplates.MailTemplates.TextColumn.Replace("{content}", "{paragraph2}")
                                             + MailTemplates.MailTemplates.emptyColumnHeight10;
            string expiryStatus = isTrial ? "trial" : "license";
            string remedyStatus = isTrial ? "buy" : "renew";
            if (policies.Count == 1)
            {
                macro["paragraph1"] = $"The alert policy <b>{policies[0]}</b> which you created is disabled due to {expiryStatus} expiry and will not run. To resume the policy, you need to {remedyStatus} required license.";
                macro["paragraph2"] = "";
                macro["subject"] = "The alert policy '" + policies[0] + "' is on hold";
            }
            else
            {
                macro["paragraph1"] = $"The below alert policies which you created are disabled due to {expiryStatus} expiry and will not run. To resume the below policies, you need to {remedyStatus} required license.";
                macro["paragraph2"] = HtmlUtil.UnorderedList(policies);
                macro["subject"] = "Few alert policies are on hold";
            }
            var content = MailTemplateLoader.ReplaceContents(mailTemplate, macro);
            return content;
        }

        /// <summary>
        /// Adds a filter on the module's main report that selects records with status 2 or 3 and
        /// the onHoldReason matching the current license state. Nothing is added when the module
        /// has no main report, and Dictionary.Add throws if that report is already present.
        /// </summary>
        public static void GetReportRuleForOnHoldPolicy(string moduleName, ScheduledReportInfo scheduledReportInfo, object item = null)
        {
            var persistentModelInfo = PersistentModelInfo.Get(moduleName);
            if (persistentModelInfo.mainReport != 0)
            {
                var licenseDetails = ComputedLicenseDetails.Get();
                scheduledReportInfo.reportsDetailsObject.Add(persistentModelInfo.mainReport, new ReportDetails()
                {
                    reportId = persistentModelInfo.mainReport,
                    unSavedFilterRules = new List<ReportRule>() {
                        ReportRule.CreateWithType(persistentModelInfo.PersistentTypeAsType,nameof(ILicenseable.status), ComparisonOperator.In, new List<int>(){ 2, 3 }.ToJsonString()),
                        ReportRule.CreateWithType(persistentModelInfo.PersistentTypeAsType,"onHoldReason", ComparisonOperator.Equal ,
                            (licenseDetails?.licenseActivated == false && licenseDetails.activeLicensePack?.startDate == default(DateTime)) ? 1 : 2)
                    }
                });
            }

        }

        /// <summary>
        /// Narrows the filter added by GetReportRuleForOnHoldPolicy to records created by the
        /// scheduled report's owner, so it must run after that method. The indexer throws if the
        /// main report entry is missing.
        /// </summary>
        public static void GetAdminReportRuleForOnHoldPolicy(string moduleName, ScheduledReportInfo scheduledReportInfo, object item = null)
        {
            var persistentModelInfo = PersistentModelInfo.Get(moduleName);
            if (persistentModelInfo.mainReport != 0)
                scheduledReportInfo.reportsDetailsObject[persistentModelInfo.mainReport].unSavedFilterRules.Add(ReportRule.CreateWithType(persistentModelInfo.PersistentTypeAsType, nameof(ILicenseable.addedBy), ComparisonOperator.Equal, scheduledReportInfo.addedBy));
        }
    }
}

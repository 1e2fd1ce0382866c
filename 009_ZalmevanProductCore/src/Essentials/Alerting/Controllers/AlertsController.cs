/*
 * Exposes the alert REST endpoints under api/alerts. They cover creating, editing, deleting,
 * pausing and resuming alert policies, running a policy now or as a temporary trial, and listing,
 * re-marking, deleting and viewing the alerts those policies raise. Most read endpoints hand their
 * arguments straight to AlertPolicyHandler. The write paths first check the policy's write access
 * and the caller's access to the policy's report through ReportAccessVerifier, then set owner and
 * timestamp fields on the server side before persisting. Runs are wrapped in a TaskInfo and passed
 * to DataSyncHub.ExecuteAsync as a closure that sets the task context, starts the task, executes
 * it and finishes it, in that order. Every mutating endpoint catches all exceptions, logs them and
 * returns an ApiResponse error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApiResponse = Zalmevan.Configurations.Entities.ApiResponse;
using Log = Zalmevan.Common.Utils.Log;
using System.Threading.Tasks;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.DataSync;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Authorization;
using Zalmevan.ProductCore.Essentials.License;
using System.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using System.Security.Cryptography;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.QueryBuilder;

namespace Zalmevan.ProductCore.Essentials.Alerting.Controllers
{
    /// <summary>
    /// The controller has no fields. Each request reads the current user from DelegationContext or
    /// AppAuthenticator and works through static handlers and TableCache, so nothing is carried
    /// between requests on the instance.
    /// </summary>
    [Route("api/alerts")]
    [ApiController]
    public class AlertsController : ControllerBase
    {
        /// <summary>
        /// Accepts both GET and POST and passes the search text, the isInternal flag (false by
        /// default) and the easy filter to the handler unchanged.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("policy/list")]
        [CancelableQuery]
        public Object GetAlertPolicies(string searchStr = null, bool isInternal = false, string easyFilter = "")
        {
            return AlertPolicyHandler.GetAlertPolicies(searchStr, isInternal, easyFilter);
        }
        
        /// <summary>
        /// Passes the search text and the selected date range to the handler. The URL comes from
        /// the Route attribute, so renaming this method does not change the endpoint.
        /// </summary>
        [HttpPost]
        [Route("policy/overview")]
        [CancelableQuery]
        public Object GetAlertPoliciesOverView(string searchStr = null, string dateComponentSelectedValue = "")
        {
            return AlertPolicyHandler.GetAlertPoliciesOverView(searchStr, dateComponentSelectedValue);
        }
        
        /// <summary>
        /// Returns the handler's recent-alert result for a single policy over the selected date
        /// range. The route is fixed by the attribute, so the method name's spelling does not
        /// affect the URL.
        /// </summary>
        [HttpGet]
        [Route("policy/recentAlerts")]
        [CancelableQuery]
        public Object GetRecenetAlertsCount(long policyId, string dateComponentSelectedValue = "")
        {
            return AlertPolicyHandler.GetRecentAlert(policyId, dateComponentSelectedValue);
        }

        /// <summary>
        /// Returns the handler's view of one policy; no access check is made in this method itself.
        /// </summary>
        [HttpGet]
        [Route("policy/{id}")]
        [CancelableQuery]
        public Object GetAlertPolicy(long id)
        {
            return AlertPolicyHandler.GetAlertPolicy(id);
        }

        /// <summary>
        /// Creates a policy. It checks for a duplicate name first, then checks report access, then
        /// overwrites the owner fields and timestamps from the server side, so values sent in the
        /// request body for those fields are ignored.
        /// </summary>
        [HttpPost]
        [Route("policy/create")]
        public ApiResponse create(AlertPolicy alertPolicy)
        {
            try
            {
                // The duplicate-name check runs before anything is stamped or stored, so a
                // rejected request leaves the cache untouched.
                if (AlertPolicyHandler.CheckIsDuplicatePolicyName(alertPolicy))
                    return ApiResponse.Error("Policy name already exists.");
                // The caller must be able to access the report that the policy watches. If
                // reportDetails is null, this line throws and the catch returns the generic
                // creation failure.
                if (!ReportAccessVerifier.Verify(alertPolicy.reportDetails.reportId))
                {
                    Log.Preview("You don't have permission to create alert policy with this report! " + alertPolicy.ToJsonString(false));
                    return ApiResponse.Error("You don't have permission to create alert policy with this report!");
                }

                // Ownership comes from the delegation context user: addedBy, scope type and scope
                // id all describe the account the request runs as.
                var user = DelegationContext.GetCurrentContext().user;
                alertPolicy.addedBy = user.id;
                alertPolicy.addedByScopeType = user.dataSourceType;
                alertPolicy.addedByScopeId = user.dataSourceTypeId;
                // Both dates get the same instant, so a freshly created policy shows a
                // modifiedDate equal to its createdDate.
                alertPolicy.createdDate = DateTime.UtcNow;
                alertPolicy.modifiedDate = alertPolicy.createdDate;
                // Forcing isInternal to false means a request body can never create an internal
                // policy through this endpoint.
                alertPolicy.isInternal = false;
                
                // The handler's response is returned unchanged. The tracked event and the usage
                // notification below read alertPolicy after AddNew has run, using the same object
                // that was passed in.
                var apiResponse = AlertPolicyHandler.AddNew(user.id, alertPolicy);
                Tracker.UpdateUserEvent("AlertPolicy-Create", $"id:{alertPolicy.id}");
                Log.Info($"Total alertPolicyCount : {TableCache.GetAll<AlertPolicy>().Count}");
                
                // Object usage monitoring is told that this policy was Added; the edit path
                // instead passes the old and new objects.
                Notify.UpdateObjectUsageMonitoring(alertPolicy, ChangeType.Added);
                
                return apiResponse;
            }
            catch (Exception e)
            {
                // Any failure, including a missing reportDetails or a handler exception, is logged
                // and turned into a single generic error message.
                Log.Exception(e);
                return ApiResponse.Error("Failed to create alert policy.");
            }
        }

        /// <summary>
        /// Updates an existing policy. The permission decision comes from the stored copy, while
        /// the new content comes from the request body.
        /// </summary>
        [HttpPost]
        [Route("policy/edit")]
        public ApiResponse Edit(AlertPolicy alertPolicy)
        {
            try
            {
                // Demo mode rejects the edit before any lookup or access check is made.
                if (AppEnvironment.AppConfig.IsDemoMode)
                    return ApiResponse.Error("This functionality is restricted in demo!");

                Log.Enabled($"EditPolicy: {alertPolicy.ToJsonString()}");
                // The stored policy is looked up by its id as a string key. Write access is
                // checked on this cached copy, so a body that claims a different owner cannot
                // grant itself access.
                var oldPolicy = TableCache.Get<AlertPolicy>(alertPolicy.id + "");
                if (!oldPolicy.VerifyWriteAccess()) return ApiResponse.Error("You don't have access!");
                if (!ReportAccessVerifier.Verify(alertPolicy.reportDetails.reportId))
                {
                    Log.Preview("You don't have permission to update alert policy with this report! " + alertPolicy.ToJsonString(false));
                    return ApiResponse.Error("You don't have permission to update alert policy with this report!");
                }

                // The duplicate-name check runs after the access checks, so a caller without
                // access gets "access" errors rather than learning that a name exists.
                if (AlertPolicyHandler.CheckIsDuplicatePolicyName(alertPolicy))
                    return ApiResponse.Error("Policy name already exists.");

                // The owner fields are copied from the stored policy, so an edit can never move a
                // policy to another owner or scope.
                alertPolicy.addedBy = oldPolicy.addedBy;
                alertPolicy.addedByScopeType = oldPolicy.addedByScopeType;
                alertPolicy.addedByScopeId = oldPolicy.addedByScopeId;
                alertPolicy.modifiedDate = DateTime.UtcNow;
                alertPolicy.isInternal = false;

                // Update runs as the original owner and receives the old policy for comparison. A
                // null result is the handler's failure signal and is turned into an error.
                var apiResponse = AlertPolicyHandler.Update(oldPolicy.addedBy, alertPolicy, oldPolicy: oldPolicy);
                if (apiResponse == null)
                    return ApiResponse.Error("Failed to update alert policy.");

                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                Tracker.UpdateUserEvent("AlertPolicy-Edit", $"id:{alertPolicy.id}");

                // The usage monitor receives both the new and the old object so it can compare the
                // two versions.
                Notify.UpdateObjectUsageMonitoring(alertPolicy, oldPolicy);
                
                // A disabled (paused) policy still saves. The response keeps the same two-element
                // shape, [policy, nextFireTime], with null in place of the fire time.
                if (alertPolicy.status == (int)AlertPolicyStatus.Disabled)
                {
                    return ApiResponse.Success("AlertPolicy updated successfully, but it's on paused state so it will not be executed!", new List<object>(){alertPolicy, null});
                }

                // For on-hold policies the handler's own response is returned, and the scheduler
                // is not asked for a fire time.
                if (alertPolicy.IsInOnHoldStatus())
                {
                    return apiResponse;    
                }
                
                // The next fire time is read from AlertScheduler after the update, so it reflects
                // the saved schedule. It goes into the second slot of the response list.
                var nextFireTime = AlertScheduler.GetNextFireTime(alertPolicy.id);
                
                return ApiResponse.Success("AlertPolicy updated successfully.", new List<object> { alertPolicy, nextFireTime });
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Failed to update alert policy.");
            }
        }

        /// <summary>
        /// Deletes a policy. It loads the policy first so that its name, description and templateId
        /// are still available for the audit entry and the template bookkeeping after the delete.
        /// </summary>
        [HttpPost]
        [Route("policy/delete/{id}")]
        public ApiResponse delete(int id)
        {
            try
            {
                var policy = AlertPolicyHandler.GetAlertPolicy(id);
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                if (!policy.VerifyWriteAccess()) { return ApiResponse.Error("Access denied!"); }
                // Delete returns null when it fails; a null result stops the method before any
                // audit or template change is made.
                var policyCount = AlertPolicyHandler.Delete(loggedInUserId, id);

                if (policyCount == null)
                    return ApiResponse.Error("Alert Policy deletion error");

                // The audit entry records the deleted policy as the old value and null as the new
                // value.
                AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.ManageAlert, SubModulesEnum.AlertPolicy, ActionName.Delete, policy.name, policy.id, policy, null, new Guid(), null);
                Tracker.UpdateUserEvent("AlertPolicy-Deleted", $"id:{policy.id}-{policy.name} - {policy.description}");
                Log.Info($"Total alertPolicyCount : {TableCache.GetAll<AlertPolicy>().Count}");
                
                Notify.UpdateObjectUsageMonitoring(policy, ChangeType.Removed);

                // A policy created from a template has templateId > 0. After the delete, the
                // method counts the cached policies with a positive id that share that template.
                // Only when none remain is the template flagged isDeployed = false and written
                // back with TableCache.Put. For example, with two policies from template 7,
                // deleting one leaves a count of 1 and the template stays deployed; deleting the
                // last one gives 0 and flips the flag.
                if (policy.templateId > 0)
                {
                    var otherListenersCount = TableCache.Get<AlertPolicy>().Count(x => x.id > 0 && x.templateId == policy.templateId);
                    if (otherListenersCount <= 0)
                    {
                        var template = TableCache.Get<AlertPolicy>(policy.templateId.ToString());
                        template.isDeployed = false;
                        TableCache.Put(template);
                    }
                }
                
                return ApiResponse.Success("Alert Policy deleted successfully.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Failed to delete alert policy");
            }
        }

        /// <summary>
        /// Returns AlertPolicyLicensing.UtilizedFreeLimit(). Any exception is logged and reported
        /// as false.
        /// </summary>
        [HttpGet]
        [Route("policy/usageStatus/{id}")]
        public bool usageStatus()
        {
            try
            {
                bool utilizedFreeLimit = AlertPolicyLicensing.UtilizedFreeLimit();
                return utilizedFreeLimit;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Pauses or resumes a policy: status 0 means resume, and any other value means pause. All
        /// the licensing checks apply only when status is 0, so pausing needs nothing beyond write
        /// access. The checks run in this order: management capability, free-use eligibility,
        /// feature checks for a partially allowed pack, then the usage limit. The first check that
        /// fails decides the error returned.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("policy/updateStatus/{id}")]
        public ApiResponse updateStatus(int id, int status)
        {
            try
            {
                var alertPolicy = TableCache.Get<AlertPolicy>(id.ToString());
                if (!alertPolicy.VerifyWriteAccess()) return ApiResponse.Error("Access denied!");
                
                // Resuming requires the "manage" capability to be active for the portal the policy
                // was added from.
                if (status == 0 &&
                    !LicenseManagement.IsCapabilityActivated("manage", alertPolicy.addedFromPortal))
                {
                    return ApiResponse.Error("Alert policies are now part of the Management capability. Start your free Management trial or upgrade to a plan with Management capabilities to enable this alert policy.");
                }
                
                var isManagePlanActivated = LicenseManagement.GetActiveProductPack().isLicensed;
                
                // When the policy cannot be used as a free one, the error text depends on whether
                // the active product pack is licensed. Both variants include the policy in the
                // response data.
                if (status == 0 && !AlertPolicyLicensing.CanUsedAsFree(alertPolicy))
                {
                    return isManagePlanActivated 
                        ? ApiResponse.Error("We couldn't enable the alert policy as it uses a report that is not included in your current edition.", new List<object>(){alertPolicy}) 
                        : ApiResponse.Error("We couldn't enable the alert policy as it contains a premium report.", new List<object>(){alertPolicy});
                }
                
                // The feature checks below apply only when the alert pack is allowed but only
                // partially. For a fully allowed pack, the status update goes ahead directly after
                // the free-use check.
                if (status == 0 && AlertPolicyLicensing.Pack.isAllowed &&
                    AlertPolicyLicensing.Pack.isPartiallyAllowed)
                {
                    // Query rules count whether they are unsaved on the report details or already
                    // present in the view; either case needs the ReportsQueryRuleFilters feature.
                    if ((alertPolicy.reportDetails.unsavedQueryRules!=null || alertPolicy.reportDetails.IsQueryRulePresentInView()) &&
                        !LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.ReportsQueryRuleFilters))
                    {
                        return ApiResponse.Error("We couldn't enable the alert policy as it requires Pro Plus edition with Management capabilities.");
                    }
                    
                    // A dynamic N-days filter needs the nested feature key
                    // Filters.DateTimeFilters.N_DaysFilter, built by joining the three names with
                    // dots.
                    if (alertPolicy.reportDetails.IsDynamicNDaysFilterApplied()&&
                        !LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.Filters + "." + FeatureNames.DateTimeFilters + "." + FeatureNames.N_DaysFilter))
                    {
                        return ApiResponse.Error("We couldn't enable the alert policy as it requires Pro Plus edition with Management capabilities.");
                    }
                    
                    // Notification-type alert settings need the OnChangeAlerts feature.
                    if (alertPolicy.alertSettings.type == AlertSettingsType.Notification)
                    {
                        if (!LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.OnChangeAlerts))
                            return ApiResponse.Error("We couldn't enable the alert policy as it requires Pro Plus edition with Management capabilities.");
                    }

                    if (status == 0 && alertPolicy.IsNotifyEnabled)
                    {
                        // The first element of the NotifyType.Teams entry is cast to bool. When it
                        // is true, the TeamsBot feature must be allowed. A value that is not a
                        // bool throws here and ends in the generic failure.
                        if ((bool)alertPolicy.NotifyStatusAndRecipientsInfo[NotifyType.Teams][0] && !LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, FeatureNames.TeamsBot))
                        {
                            return ApiResponse.Error("We couldn't enable the alert policy as it requires Pro Plus edition with Management capabilities.");
                        }

                        // The email notify info may be missing; the null-conditional calls make
                        // the check below skip in that case.
                        var alertPolicyNotifyInfo = Notify.Get(alertPolicy)?.GetNotifyInfo<EmailNotifyInfo>();

                        // The check applies only to enabled email notification with Advanced
                        // content. A custom template (an id different from the default alert
                        // policy template) needs MailEditor.CustomizeTemplate, and the default
                        // template needs MailEditor.DefaultTemplate.
                        if (alertPolicyNotifyInfo != null && alertPolicyNotifyInfo.IsEnabled && alertPolicyNotifyInfo.MailContentType == MailContentType.Advanced &&
                            !LicenseManagement.CheckIsFeatureAllowed(AlertPolicyLicensing.Pack, alertPolicyNotifyInfo.TemplateId != (int)DefaultTemplate.DefaultAlertPolicyTemplate ? FeatureNames.MailEditor + "." + FeatureNames.CustomizeTemplate : FeatureNames.MailEditor + "." + FeatureNames.DefaultTemplate))
                        {
                            return ApiResponse.Error("We couldn't enable the alert policy as it requires Pro Plus edition with Management capabilities.");
                        }
                    }

                    // A pack with a usage limit adds two more checks: the user must be entitled to
                    // a free policy, and enabling this policy must not exceed the free limit.
                    if (AlertPolicyLicensing.Pack.usageLimit != null)
                    {
                        if (!AlertPolicyLicensing.UserHasAccessToFreePolicy())
                        {
                            return ApiResponse.Error("To enable the alert policy you need to purchase Pro edition with Management capabilities.");
                        }
                        if (AlertPolicyLicensing.UtilizedFreeLimit(alertPolicy))
                        {
                            return ApiResponse.Error("To have more than one alert policy you need to purchase Pro edition with Management capabilities.");
                        }
                    }
                }
                // UpdateStatus returns false when it fails; in that case the method drops through
                // to the generic error at the end.
                var returnValue = AlertPolicyHandler.UpdateStatus(id, status);
                if (returnValue)
                {
                    var strStatus = status == 0 ? "resumed" : "paused";
                    // The policy is read again from the cache so that the response and the log
                    // show the stored state after the change, not the copy loaded before it.
                    alertPolicy = TableCache.Get<AlertPolicy>(id.ToString());
                    Log.Info(alertPolicy.ToJsonString()??"");
                    return ApiResponse.Success($"Alert policy {strStatus} successfully.", alertPolicy);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Reached when UpdateStatus returns false or when any exception was caught.
            return ApiResponse.Error("Failed to update the status!");
        }

        /// <summary>
        /// Runs a policy immediately as a background task and returns the value that ExecuteAsync
        /// returns.
        /// </summary>
        [HttpPost]
        [Route("policy/triggerNow")]
        public Object TriggerNow(int id, AlertPolicy alertPolicyInfo, bool isInWarningTrialPeriod = false)
        {
            // The request is rejected only when both the body and the id are missing.
            if (alertPolicyInfo == null && id == 0)
            {
                Log.Error($"TriggerNow expects either ScheduledReportInfo object or schduleId ");
                return new ApiResponse("Error", "Failed to execute.");
            }
            try
            {
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                // The policy is loaded by id, and the loaded object, not the request body, is what
                // the access checks, the licensing check and the run use.
                alertPolicyInfo = AlertPolicyHandler.GetAlertPolicy(id);
                if (!alertPolicyInfo.VerifyWriteAccess()) return ApiResponse.Error("You don't have access!");
                if (!ReportAccessVerifier.Verify(alertPolicyInfo.reportDetails.reportId))
                {
                    Log.Preview("You don't have permission to trigger now alert policy with this report! " + alertPolicyInfo.ToJsonString(false));
                    return ApiResponse.Error("You don't have permission to trigger now alert policy with this report!");
                }

                var licensedPack = LicenseManagement.GetActiveProductPack();
                // The run is refused only when all three conditions hold: the alert pack is not
                // fully allowed (either not allowed or only partially allowed), the licensed
                // edition is below 2, and the policy is not a free one. For example, a partially
                // allowed pack on edition 1 with a non-free policy is refused, while edition 2
                // passes this check whatever the pack state.
                if ((!AlertPolicyLicensing.Pack.isAllowed || AlertPolicyLicensing.Pack.isPartiallyAllowed) && (licensedPack.edition < 2 && !AlertPolicyLicensing.IsFreePolicy(alertPolicyInfo.id)))
                {
                    return ApiResponse.Error("This functionality is available only in Pro edition with Management capabilities!");
                }
                

                Log.Info($"Started executing the below alertPolicy: {alertPolicyInfo.id}-{alertPolicyInfo.name}");
                Log.Enabled(alertPolicyInfo.ToJsonString(false) ?? "");

                Tracker.UpdateUserEvent("Alert-TriggerNow", $"id:{alertPolicyInfo.id}-{alertPolicyInfo.name} - {alertPolicyInfo.description} {alertPolicyInfo.alertSettings.ToJsonString(false)}");
                Tracker.UpdateUserEvent("Alert-TriggerNow-Details",
                    $"id:{alertPolicyInfo.id}-{String.Join(",", new[] { alertPolicyInfo.reportDetails.ToJsonString(false) })}");
                
                // For id 0, a temporary task is created. Otherwise the existing ScheduledAlertJob
                // task for the id is reused. Either way, PrepareNew ties the task to the logged-in
                // user and the policy name.
                TaskInfo taskInfo;
                if (id == 0)
                {
                    taskInfo = TaskInfo.CreateTempTask<ScheduledAlertJob>(0).PrepareNew(loggedInUserId, alertPolicyInfo.name, 0, true, false);
                }
                else
                {
                    taskInfo = TaskInfo.Get<ScheduledAlertJob>(id, 0).PrepareNew(loggedInUserId, alertPolicyInfo.name, 0, true, false);
                }
                
                
                // The closure runs under the task's context and calls Start, the engine and then
                // Finish. Finish(Success) is reached only when AlertEngine.TriggerNow returns
                // normally.
                Func<object> fn = () =>
                {
                    using (TaskContext.SetTaskContext(taskInfo))
                    {
                        taskInfo.Start();
                        AlertEngine.TriggerNow(alertPolicyInfo, alertPolicyInfo.addedBy, isInWarningTrialPeriod);
                        taskInfo.Finish(TaskResult.Success);
                        Log.Enabled("Execution completed for " + alertPolicyInfo.name);
                        return "SUCCESS";
                    }
                };
                
                
                // The closure, the user and the task id go to DataSyncHub.ExecuteAsync. Its return
                // value becomes the data of the success response, and the audit entry is written
                // after this call returns.
                var response = DataSyncHub.ExecuteAsync(fn, loggedInUserId, taskInfo.taskId);
                AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.ManageAlert, SubModulesEnum.AlertPolicy, ActionName.TriggerNow, alertPolicyInfo.name, alertPolicyInfo.id, alertPolicyInfo, null, new Guid(), null);
                return ApiResponse.Success("Executed successfully.", response);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new ApiResponse("Error", "Failed to execute.");
            }
        }


        /// <summary>
        /// Runs a policy taken from the request body as a temporary policy and returns the run's
        /// result together with the new policy's id.
        /// </summary>
        [HttpPost]
        [Route("policy/tempTrigger")]
        public Object TempTrigger(AlertPolicy alertPolicyInfo, bool isInWarningTrialPeriod = false, string alertPeriod = "")
        {
            try
            {
                long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                if (!ReportAccessVerifier.Verify(alertPolicyInfo.reportDetails.reportId))
                {
                    Log.Preview("You don't have permission to trigger alert policy with this report! " + alertPolicyInfo.ToJsonString(false));
                    return ApiResponse.Error("You don't have permission to trigger alert policy with this report!");
                }

                var context = DelegationContext.GetCurrentContext();
                // Under impersonation, the policy is owned by the impersonated account, looked up
                // by its id; otherwise it is owned by the context user.
                var loggedInUser = (context.impersonation.isSet) ? AccountManager.GetTechnicianById(context.impersonation.accountId) : context.user;

                alertPolicyInfo.addedBy = loggedInUser.id;
                alertPolicyInfo.addedByScopeType = loggedInUser.dataSourceType;
                alertPolicyInfo.addedByScopeId = loggedInUser.dataSourceTypeId;
                alertPolicyInfo.createdDate = DateTime.UtcNow;
                alertPolicyInfo.modifiedDate = alertPolicyInfo.createdDate;

                // The isTemporary flag is set before the policy is stored, marking the stored copy
                // as a temporary one.
                alertPolicyInfo.isTemporary = true;
        
                // Write access is checked after the owner fields are stamped, so the check is made
                // against the owner assigned here.
                if (!alertPolicyInfo.VerifyWriteAccess())
                {
                    Log.Preview($"Unauthorized temp trigger call from {loggedInUserId} for alertPolicy {alertPolicyInfo.ToJsonString(false)}");
                    return ApiResponse.Error("You don't have access!");
                }
                
                // The temporary policy is stored before the run. Its id is read afterwards for the
                // task data and the response.
                AlertPolicyHandler.AddNew(loggedInUser.id, alertPolicyInfo);

                Log.Info($"Started temp executing the below alertPolicy: {alertPolicyInfo.id}-{alertPolicyInfo.name}");
                Log.Preview("Started temp executing alertPolicy " + alertPolicyInfo.ToJsonString(false));

                // The temporary task is prepared with user 0, and ExecuteAsync below also receives
                // 0 as the user.
                var taskInfo = TaskInfo.CreateTempTask<ScheduledAlertJob>(0).PrepareNew(0, alertPolicyInfo.name, 0, true, false);
                
                Func<object> fn = () =>
                {
                    using (TaskContext.SetTaskContext(taskInfo))
                    {
                        // Inside the task context the order is Queue, Start, run the engine, store
                        // the task data, then Finish. The policy id is added to the engine result
                        // before it becomes task data, so readers of the task can find the policy.
                        taskInfo.Queue(0, true);
                        taskInfo.Start();
                        var tempTriggerResult = AlertEngine.TempTriggerNow(alertPolicyInfo, alertPolicyInfo.addedBy, isInWarningTrialPeriod, alertPeriod);
                        var taskResult = new TaskResult(true, taskInfo.progressInfo);
                        tempTriggerResult.Add(AlertEngine.ALERT_POLICY_ID, alertPolicyInfo.id);
                        taskInfo.SetTaskData(tempTriggerResult);
                        taskInfo.Finish(taskResult);
                        // The raised-alert count key affects only the logging; a missing key logs
                        // an error, but the closure still reports success.
                        if (tempTriggerResult.ContainsKey(AlertEngine.RAISED_ALERT_COUNT_KEY))
                        {
                            Log.Info($"Temporary Execution completed for {alertPolicyInfo.name} and raised alert count is {tempTriggerResult[AlertEngine.RAISED_ALERT_COUNT_KEY]} and its details : {tempTriggerResult.ToJsonString()}");
                            Log.Preview($"Temporary Execution completed for {alertPolicyInfo.name} and raised alert count is {tempTriggerResult[AlertEngine.RAISED_ALERT_COUNT_KEY]} and its details : {tempTriggerResult.ToJsonString()}");
                        }
                        else
                        {
                            Log.Error($"tempTriggerResult does not contain the key '{AlertEngine.RAISED_ALERT_COUNT_KEY}'.");
                        }
                        
                        return "SUCCESS";
                    }
                };
                
                // The result of ExecuteAsync is cast to a dictionary, and the policy id is added
                // so the client can refer to the temporary policy. A result that is not a
                // dictionary, or that already has that key, throws and ends in the catch.
                var response = (Dictionary<string, object>)DataSyncHub.ExecuteAsync(fn, 0, taskInfo.taskId);
                response.Add(AlertEngine.ALERT_POLICY_ID, alertPolicyInfo.id);
            
                return ApiResponse.Success("Temp execution of alert policy executed successfully.", response);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The request body is logged on failure. This line assumes alertPolicyInfo is not
                // null, since the method dereferences it from the start.
                Log.Error("Failed to execute policy " + alertPolicyInfo.ToJsonString());
                return new ApiResponse("Error", "Failed to execute temp execution of alert policy");
            }
        }

        /// <summary>
        /// Sets a policy's last-checked time to the value supplied by the caller, after the
        /// write-access and report-access checks.
        /// </summary>
        [HttpPost]
        [Route("policy/updateLastCheckedTime")]
        public ApiResponse UpdateLastCheckedTime(int id, DateTime lastCheckedTime)
        {
            try
            {
                var policyInfo = AlertPolicyHandler.GetAlertPolicy(id);
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();

                if (!policyInfo.VerifyWriteAccess()) return ApiResponse.Error("Access denied!");

                if (!ReportAccessVerifier.Verify(policyInfo.reportDetails.reportId))
                {
                    Log.Preview("You don't have permission to update last triggered time for alert policy with this report! " + policyInfo.ToJsonString(false));
                    return ApiResponse.Error("You don't have permission to update last triggered time for alert policy with this report!");
                }

                var status = AlertPolicyHandler.UpdateLastCheckedTime(policyInfo, lastCheckedTime);
                // The time is logged and echoed in the round-trip "o" format, so the exact value
                // sent can be compared with what was stored.
                Log.Info($"{policyInfo.idForLog} updated lastCheckedTime {lastCheckedTime:o} through control board.");
                return ApiResponse.Success($"Alert Policy lastChecked time updated to {lastCheckedTime:o}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return ApiResponse.Error("Failed to udpate last checked time for alert policy");
            }
        }

        /// <summary>
        /// Returns the handler's alert overview for the selected date range and easy filter.
        /// </summary>
        [HttpPost]
        [Route("alerts/overview")]
        public Object GetAlertOverView(string searchStr = null, string dateComponentSelectedValue="", string easyFilter = "")
        {
            return AlertPolicyHandler.GetAlertsOverview(dateComponentSelectedValue, easyFilter);
        }

        [HttpPost]
        [Route("alerts/list")]
        [CancelableQuery]
        public Object AlertsList(int pageIndex, int pageSize, string dateComponentSelectedValue = "")
        {
            // Paging is passed through as given; how the index and size are interpreted is left to
            // GetAlerts.
            return AlertPolicyHandler.GetAlerts(pageIndex, pageSize, dateComponentSelectedValue);
        }

        /// <summary>
        /// Sets the given status on the listed alert ids.
        /// </summary>
        [HttpPost]
        [Route("alerts/changeStatus")]
        public Object AlertChangeStatus(List<long> alertIdList, AlertStatus alertStatus)
        {
            return AlertPolicyHandler.UpdateAlertStatus(alertIdList, alertStatus);
        }

        /// <summary>
        /// The "all" variant chooses its alerts by date range and easy filter instead of by ids,
        /// through a different UpdateAlertStatus overload.
        /// </summary>
        [HttpPost]
        [Route("alerts/changeStatusAll")]
        public Object AlertChangeStatusAll(AlertStatus alertStatus, string dateComponentSelectedValue="", string easyFilter = "")
        {
            return AlertPolicyHandler.UpdateAlertStatus(dateComponentSelectedValue, easyFilter, alertStatus);
        }

        [HttpPost]
        [Route("alerts/delete")]
        public Object AlertDelete(List<long> alertIdList)
        {
            // Deletes the listed alerts, passing false as the handler's second argument.
            return AlertPolicyHandler.DeleteAlert(alertIdList, false);
        }

        [HttpPost]
        [Route("alerts/deleteAll")]
        public Object AlertDeleteAll(string dateComponentSelectedValue="", string easyFilter = "")
        {
            // Deletes every alert that matches the date range and easy filter.
            return AlertPolicyHandler.DeleteAlertAll(dateComponentSelectedValue, easyFilter);
        }

        [HttpPost]
        [Route("alerts/alertsDetailedView")]
        [CancelableQuery]
        public Object AlertDetailedView(long alertId)
        {
            // Returns the handler's detailed view for one alert.
            return AlertPolicyHandler.GetAlertDetailedView(alertId);
        }

        /// <summary>
        /// Returns the data behind an alert. Alerts without sub-alerts are answered by rerunning
        /// the policy's report with filters taken from the alert; alerts with sub-alerts get the
        /// handler's same-view data.
        /// </summary>
        [HttpGet]
        [Route("alerts/{alertId:long}")]
        public Object GetAlertData(
            long alertId, 
            int pageIndex = 0, 
            long pageSize = 20,
            string sortOptions = null,
            bool getCount = false,
            bool sendCountInResponse = false,
            bool transform = true)
        {
            try
            {
                var loggedInUserId = AppAuthenticator.GetLoggedInUserId();
                var alert = AlertPolicyHandler.GetAlert(alertId);
                // The owning policy is read from the cache by the alert's policy id as a string
                // key; its id is used to fetch the sub-alerts.
                var alertPolicy = TableCache.Get<AlertPolicy>(alert.alertPolicyId + "");

                var subAlerts = AlertPolicyHandler.GetSubAlerts(alertId, alertPolicy.id);

                // Only positive alert ids are audited. The audit write runs inside
                // UnCancellableQueryWrapper.
                if (alertId > 0)
                {
                    using (DatabaseQueryIdContext.UnCancellableQueryWrapper(new Guid(), false))
                    {
                        AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.Dashboard, SubModulesEnum.AlertRecord, ActionName.View, alert.alertMessage, alert.alertId, alert.ToJsonString(false), null, new Guid(), null); 
                    }
                }

                // A null or empty sub-alert list takes the report path, which rebuilds the report
                // details with the filter updated from this alert.
                if (subAlerts == null || subAlerts.Count == 0)
                {
                    var reportDetailsWithUpdatedIf = AlertHandler.GetReportDetailsWithUpdatedIF(alert);
                    // Access is checked against the report in the rebuilt details, which is the
                    // report that is about to be queried.
                    if (!ReportAccessVerifier.Verify(reportDetailsWithUpdatedIf.reportId))
                    {
                        return ApiResponse.Error("You don't have permission to view reports data");
                    }
                    // Filter rules whose condition is ComparisonOperator.Is are removed before the
                    // report runs.
                    reportDetailsWithUpdatedIf.unSavedFilterRules?.RemoveAll(rule => rule.condition == (int)Zalmevan.Common.Constants.ComparisonOperator.Is);
                    if (reportDetailsWithUpdatedIf?.unsavedQueryRules != null)
                    {
                        // Simple query rules whose "condition" token equals 23 are removed as
                        // well. A token without a condition, or with a non-integer one, throws and
                        // ends in the generic error.
                        QueryGenerator.RemoveSpecificSimpleRules(reportDetailsWithUpdatedIf.unsavedQueryRules,
                            token =>
                            {
                                var conditionValue = (int)token["condition"];
                                return conditionValue == 23;
                            });
                    }

                    // Sort options are forced on the details before the query; the sortOptions
                    // argument is still passed to the report call as well.
                    AlertPolicyHandler.ForceSortOptions(reportDetailsWithUpdatedIf);
                    
                    // The report query reuses ReportsController.reports directly, passing empty
                    // strings for three of its parameters, and casts the result to ReportsResult.
                    var rptCon = new ReportsController();
                    var reportsResult = (ReportsResult)rptCon.reports(reportDetailsWithUpdatedIf.reportId, pageIndex, pageSize, reportDetailsWithUpdatedIf,
                        "", "", "", sortOptions, getCount, sendCountInResponse);
                    // The selected columns in the result are replaced with the user's profiled
                    // attributes for this report, with 1 passed as the second argument.
                    reportsResult.selectedColumnList = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(loggedInUserId, 1,
                        reportDetailsWithUpdatedIf.reportId, reportDetailsWithUpdatedIf);
                    Log.PreviewDetail($"AlertId {alertId} and ReportsResult : {reportsResult.ToJsonString(false)}");
                    return ApiResponse.Success("Successfully retrieved result.", reportsResult);
                }

                // When sub-alerts exist, the same-view data is built from the alert id alone, and
                // no report access check is made in this branch.
                var asSameViewAlertData = AlertHandler.GetAsSameViewAlertData(alertId);
                Log.PreviewDetail($"AlertId {alertId} and AsSameViewAlertData ReportsResult : {asSameViewAlertData.ToJsonString(false)}");
                return ApiResponse.Success("Successfully retrieved result.", asSameViewAlertData);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Reached only after an exception; the success paths return earlier.
            return ApiResponse.Error("There is an issue in retrieving the result");
        }

        /// <summary>
        /// Returns at once and sends the success summary and/or the sample alert on a background
        /// task. Failures in that task are only logged and never reach the caller.
        /// </summary>
        [HttpGet]
        [Route("policy/success")]
        public Object SendAlertPolicySuccessContent(long policyId, bool sendRecentAlerts, bool sendSuccessMessage, long tempPolicyId = 0, bool isEmptyReport = false, string nextFiringTime = "")
        {
            string successMessage = "Successfully executed success summary";
            // The demo note is added to the message only when sample alerts were requested in demo
            // mode.
            if (sendRecentAlerts && AppEnvironment.AppConfig.IsDemoMode)
            {
                successMessage += " but sample alert was not included due to demo restrictions!";
            }
            // No background work starts when neither flag is set; the success message is returned
            // either way.
            if (sendRecentAlerts || sendSuccessMessage)
            {
                Task.Run(() =>
                {
                    try
                    {
                        if (sendSuccessMessage)
                        {
                            AlertPolicyHandler.sendPolicySuccessSummary(policyId, nextFiringTime);
                        }

                        if (sendRecentAlerts)
                        {
                            // Demo mode is checked again inside the task, so in demo mode the
                            // sample alert is skipped while the success summary still goes out.
                            if (!AppEnvironment.AppConfig.IsDemoMode)
                            {
                                AlertHandler.SendSampleAlert(policyId, tempPolicyId, isEmptyReport);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                });
            }

            return ApiResponse.Success(successMessage);
        }
    }
}

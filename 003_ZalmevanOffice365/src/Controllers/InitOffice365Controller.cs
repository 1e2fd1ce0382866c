using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.PersistentObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Controllers
{
    /// <summary>
    /// Controller to handle Office365 initialization and configuration operations.
    /// This controller manages setup verification, audit configuration, email settings, and user interaction features.
    /// </summary>
    [Route("office365/init")]
    [ApiController]
    public class InitOffice365Controller : ControllerBase
    {
        /// <summary>
        /// Verifies if the initial Office365 setup has been completed by checking if the required Azure application is configured.
        /// </summary>
        /// <returns>True if setup is complete and the first Azure app is configured, false otherwise</returns>
        [AcceptVerbs("GET")]
        [Route("hasSetupFinished")]
        [AllowAnonymous]
        [AllowProductInitialSetupOrSuperAdminOrDevOnly]
        public bool hasSetupFinished()
        {
            try
            {
                // Setup counts as finished as soon as auth info for the first Azure app is cached.
                // A lookup failure is read as "not finished", so it never surfaces as an error.
                var auth = AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name);
                if (auth == null) return false;
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }

        /// <summary>
        /// Checks the current audit status for a specific tenant's Office365 organization.
        /// </summary>
        /// <param name="tenantId">The tenant ID to check audit status for</param>
        /// <returns>Audit status information including whether audit is enabled</returns>
        [AcceptVerbs("GET")]
        [Route("checkAuditStatus")]
        public AuditStatusInfo checkAuditStatus(int tenantId)
        {
            
            try
            {
                return AuditStatusInfo.CheckAuditStatus(tenantId);
            }
            catch (Exception exception)
            {
                // The tenant id is logged along with the error, and the client receives null.
                Log.Exception(exception,$"tenantId:{tenantId}");
                return null;
            }
        }

        /// <summary>
        /// Enables audit logging for a specific tenant and initiates audit data collection process.
        /// </summary>
        /// <param name="tenantId">The tenant ID to enable audit for</param>
        /// <returns>Audit status information after enabling audit</returns>
        [AcceptVerbs("GET")]
        [Route("enableAudit")]
        [AllowSuperAdminOnly]
        public AuditStatusInfo enableAudit(int tenantId)
        {
            
            var auditStatus = AuditStatusInfo.EnableAudit(tenantId);

            // The audit sync job starts only when enabling succeeded. It runs under the id of the
            // user who made the request.
            if (auditStatus.isEnabled)
            {
                Log.Info("Simulating the initialization of audit sync processes... ");
                Log.Enabled("Initializing the audit data collection...");
                TaskManager.Run<AuditSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId);
            }
            return auditStatus;

        }

        /// <summary>
        /// Updates the schedule email type, records the configuration change and returns the updated settings.
        /// </summary>
        /// <param name="type">The schedule email type to switch to</param>
        /// <returns>Updated mail application settings, or null if in demo mode</returns>
        [AcceptVerbs("GET")]
        [Route("mailSettings/scheduleEmailType")]
        public MailAppSettings MailSettings(ScheduleEmailType type)
        {
            // In demo mode nothing is recorded or changed, and null is returned.
            if (AppConfig.IsDemoMode)
                return null;
            // The audit record is written before the update and keeps the settings as they were
            // before the change.
            AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.ProductSettings, SubModulesEnum.Email, ActionName.UpdatedEmailSendingType, type.ToString(), (int)type, MailAppSettings.Get(), "Switched email configuration as " + ((type == ScheduleEmailType.ProductEmail) ? "\'User can use the email configured in the product\'" : "\'Users need to configure their own email\'"));
            return MailAppSettings.UpdateScheduleEmailType(type);
        }

        /// <summary>
        /// Gets the current email settings configuration and checks for any email-related errors.
        /// </summary>
        /// <returns>Mail application settings with error status information</returns>
        [AcceptVerbs("GET")]
        [Route("mailSettings/get")]
        public MailAppSettings Get()
        {
            try
            {
                var mailAppSettings = MailAppSettings.Get();
                if (mailAppSettings != null && mailAppSettings.isProductAccountSetup)
                {
                    // A failed auth check is logged but still returns the settings, just without
                    // any error status filled in.
                    try
                    {
                        var serviceAppAuthInfo = Mailer.GetAuthInfoObject(MailAppSettings.ProductAccountProfileId);
                        mailAppSettings.isError = serviceAppAuthInfo.authenticationRequired;
                        mailAppSettings.errorMsg = serviceAppAuthInfo.errorMsg;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "Error on verifying error status");
                    }
                }
                return mailAppSettings;
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Error while loading the email settings");
                return null;
            }
        }

        /// <summary>
        /// Records user query questions for analytics and notification purposes.
        /// </summary>
        /// <param name="email">The email address of the user asking the question</param>
        /// <param name="question">The question being asked by the user</param>
        /// <returns>True if the notification was successfully recorded</returns>
        [AcceptVerbs("GET")]
        [Route("query")]
        [AllowAnonymous]
        public bool query(string email, string question)
        {
            // Email and question are not validated and go straight into the notification, and the
            // call reports true however Notify turns out.
            Tracker.Notify("Welcome-Query", "\nEmail:" + email + "\nQuestion:" + question);
            return true;
        }

        /// <summary>
        /// Records feedback form queries and tracks them for analysis and follow-up.
        /// </summary>
        /// <param name="email">The email address of the feedback provider</param>
        /// <param name="source">The source form details and query context</param>
        /// <param name="data">Additional data submitted with the feedback</param>
        /// <returns>The updated feedback tracking information</returns>
        [AcceptVerbs("POST")]
        [Route("feedbackQuery")]
        public object feedbackQuery(string email, string source, [FromBody] Object data)
        {
            try
            {
                string body = $"{email}\t\n{data}\t";
                body += "\n\nRequested Query Details:\n";
                // Both "pageTitle" and "trackerCategory" must be present in source. If either is
                // missing, the lookup throws and the call returns null, after the body has already
                // been built.
                Dictionary<string, string> formDetails = source.DeserializeFromJson<Dictionary<string, string>>(true, false);
                foreach (var item in formDetails)
                {
                    // Only the values are added to the body, in dictionary order; the keys are
                    // left out.
                    body += "\t\n"+item.Value;
                }
                string subject = "Feedback Form : "+ formDetails["pageTitle"];
                Tracker.Notify(subject, body);
                return FeedbackQuery.UpdateFeedBackQueryInfo(formDetails["trackerCategory"], DateTime.UtcNow);
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return null;
            }
        }
    }
}

/*
 * Builds HTML notification emails from mail templates and sends them as Product mail, and also
 * passes trial-expiry notices on to license management. Each mail fills a dictionary of
 * placeholder values such as greetingsName, paragraphs, table rows and links.
 * MailTemplateLoader.ReplaceContents merges it into a template, and MailOperations.SendMail sends
 * the result with the product's inline images. The sender and support addresses are both read from
 * the product account's mail app auth info. RequestAccess writes to each super admin, and
 * SubscribeSchedulerResult writes to the owner of a report schedule with a summary of that
 * schedule.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Setup.Tenant;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Operations.Mailing
{

    public class SendTemplateMail
    {

        public static void ExpiryEmailForAdmin(bool isTrial)
        {
            Log.Info(" SendExpiryEmail initiated isTrial " + isTrial);
            // Trial and paid expiry are both handled by license management; only the isTrial flag
            // is passed on.
            LicenseManagement.TrialExpiredNotification(isTrial);

        }


        public static async Task<bool> RequestAccess(List<Account> superAdminsList, string requestedUserUpn, string requesterName)
        {

            // Points recipients at the administrators how-to page of the configured product
            // endpoint.
            string productURL = ProductInfo.GetConfiguredEndpoint() + "#/howto/admins.administrator";
            string machineName = Environment.MachineName;
            string subject = requesterName + " is Requesting Access to " + ProductConfig.productName + " Portal.";

            Dictionary<string, string> contents = new Dictionary<string, string>();
            // Reads userEmail from the product account's auth info without a null check, so that
            // app must be configured before either request mail is built.
            contents["by"] = Mailer.GetAuthInfoObject(MailAppSettings.ProductAccountProfileId).userEmail;
            contents["supportEmail"] = contents["by"];
            contents["machineName"] = machineName;
            // Requester-supplied names and UPNs are HTML-encoded before being placed in the
            // template markup.
            contents["paragraph1"] = WebUtility.HtmlEncode(requesterName) + " is requesting you to provide permission to access " + ProductConfig.companyName + " portal.";
            contents["paragraph2"] = "<b>Requester: " + WebUtility.HtmlEncode(requestedUserUpn) + " </b>";
            contents["paragraph3"] = @$"You shall login in to the <a style=""color: #2196f3;"" href=""{productURL}"" target=""_blank"" style=""color: #006d35""> <b> {ProductConfig.companyName} portal </b></a> and add the user with the required permission.";

            bool resultStatusTasks = false;
            // Sends one mail per super admin and reuses the same contents, changing only
            // greetingsName on each pass.
            foreach (Zalmevan.ProductCore.Authentication.Account account in superAdminsList)
            {
                // Uses the account's mail address, or its login name when mail is null.
                string email = account.mail ?? account.loginName;
                string userName = account.displayName;
                contents["greetingsName"] = userName;

                string mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.RequestAccess, contents);

                EmailMessageResponse result = MailOperations.SendMail(MailType.Product, email.ToList(','), subject, mailContent, null, 
                    ProductConfig.imageAsinlineAttachment);
                bool mailSentStatus = result.IsSuccessfullExecution;
                // Overwritten on every pass, so the returned value reflects only the last admin's
                // send. An empty admin list returns false.
                resultStatusTasks = mailSentStatus;
            }
            return resultStatusTasks;

        }

        public static async Task<EmailMessageResponse> SubscribeSchedulerResult(ScheduledReportInfo scheduledReportInfo, Account scheduleOwnerAccount, string requestedUserUpn, string requesterName, Guid subscribeRequestId)
        {
            // Carries the subscribe request id in the query so the schedules page link leads to
            // this request.
            string productURL = ProductInfo.GetConfiguredEndpoint() + $"#/schedules?subscribeRequestedId={subscribeRequestId}";

            string machineName = Environment.MachineName;
            string subject = requesterName + " requests to receive the reports scheduled in " + scheduledReportInfo.name + ".";
            List<string> reportNamesStrings = new List<string>();
            foreach (KeyValuePair<int, ReportDetails> c in scheduledReportInfo.reportsDetailsObject)
            {
                // Report names come from the report config cache in the order the schedule's
                // report dictionary enumerates them.
                reportNamesStrings.Add(ReportConfigCache.Get(c.Value.reportId).reportName);
            }

            // The count text appears only for more than one report. Example: three reports give "3
            // reports", while one report leaves paragraph2 as just the label and the name shows in
            // the list.
            string scheduledReportsCountText = reportNamesStrings.Count > 1 ? $"{reportNamesStrings.Count} reports" : "";

            string subscribersList = "-";
            if (!scheduledReportInfo.subscribersList.IsNullOrEmpty())
            {
                // Formats subscribers. One entry is shown as is, and ["a","b"] becomes "2 Users
                // (a, b)". With no subscribers the cell keeps "-".
                var tempList = scheduledReportInfo.subscribersList.Split(",".ToCharArray()).ToList();
                subscribersList = string.Join(",", tempList);
                if (tempList.Count > 1)
                    subscribersList = $"{tempList.Count} Users ({string.Join(", ", tempList)})";
            }

            string mailTo = "-";
            // Current email recipients are read only when notifications are enabled for the
            // schedule; otherwise the cell shows "-".
            if (Notify.IsNotifyEnabled(scheduledReportInfo))
            {
                NotifyExecutor executor = new NotifyExecutor(scheduledReportInfo, null);
                List<string> recipien = executor.GetNotifyObject<EmailNotifyInfo>().GetRecipientsList();
                if (!recipien.IsNullOrEmpty())
                {
                    mailTo = string.Join(",", recipien);
                    if (recipien.Count > 1)
                        mailTo = $"{recipien.Count} Users ({string.Join(", ", recipien)})";
                }
            }

            string tenantsList = "";
            // dynamicScope is JSON whose "data" value is a comma-separated list of tenant ids.
            // int.Parse throws on any non-numeric id, and id 0 is shown as "All".
            if (!scheduledReportInfo.dynamicScope.IsNullOrEmpty())
            {
                var tenantName = new List<string>();
                Dictionary<string, object> scopeObject = scheduledReportInfo.dynamicScope.DeserializeFromJson<Dictionary<string, object>>();
                List<string> tenantIds = scopeObject["data"].ToString().Split(",".ToCharArray()).ToList();
                foreach (string id in tenantIds)
                {
                    int tenantId = int.Parse(id);
                    if (tenantId == 0)
                    {
                        tenantName.Add("All");
                        continue;
                    }
                    // Tenants whose friendly name comes back empty are left out of the list.
                    string name = ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId,
                        UserScopeCache.CheckAllowed(scheduledReportInfo.addedBy,Office365DelegationControl.Tenant.id,tenantId ));
                    if (name != "")
                    {
                        tenantName.Add(name);
                    }
                }
                // One tenant name is shown alone, several become "N Tenants (...)", and none
                // become "-". With no dynamicScope at all the cell stays blank.
                tenantsList = string.Join(", ", tenantName);
                if (tenantName.Count > 1)
                    tenantsList = $"{tenantName.Count} Tenants ({string.Join(", ", tenantName)})";
                    else if (tenantName.Count == 0)
                {
                    tenantsList = "-";
                }
            }


            // Turns the schedule type, time, days, date and expressions into readable frequency
            // text for the Schedule row.
            string frequencyText = ScheduleReportOrganizer.GetScheduleTime(
                scheduledReportInfo.scheduleType,
                scheduledReportInfo.time,
                scheduledReportInfo.days,
                scheduledReportInfo.date,
                scheduledReportInfo.cronExpression,
                scheduledReportInfo.customExpression,
                scheduledReportInfo.frequencyInText);
            Dictionary<string, string> contents = new Dictionary<string, string>();
            contents["by"] = Mailer.GetAuthInfoObject(MailAppSettings.ProductAccountProfileId).userEmail;
            contents["supportEmail"] = contents["by"];
            contents["machineName"] = machineName;
            contents["paragraph1"] = WebUtility.HtmlEncode(requesterName) + " requests to receive the reports scheduled in <b>" + WebUtility.HtmlEncode(scheduledReportInfo.name) + "</b>.";
            contents["paragraph2"] = "Scheduled Reports: " + scheduledReportsCountText;
            contents["paragraph3"] = HtmlUtil.UnorderedList(reportNamesStrings);
            // Four table rows in the template's table: Tenants, Schedule, Current Recipients and
            // Current Subscribers, filled from the values built above.
            contents["table"] = @$" <tr> <td style=""padding: 3px;""> Tenants </td> <td style=""padding: 3px;"">:</td> <td style=""padding: 3px;""> {tenantsList} </td> </tr><tr> <td  style=""padding: 3px;""> Schedule </td><td style=""padding: 3px;"">:</td> <td style=""padding: 3px;""> {frequencyText} </td> </tr> <tr> <td style=""padding: 3px;""> Current Recipients </td> <td style=""padding: 3px;"">:</td><td  style=""padding: 3px;""> {mailTo} </td> </tr><tr> <td style=""padding: 3px;""> Current Subscribers </td> <td style=""padding: 3px;"">:</td> <td style=""padding: 3px;""> {subscribersList} </td> </tr>";
            contents["paragraph4"] = "Please click the below link to review the request and add " + WebUtility.HtmlEncode(requesterName) + " as a subscriber.";
            contents["buttonName"] = "Review Request";
            contents["link"] = productURL;

            // Only the schedule owner gets this mail, addressed by mail or else by login name.
            string email = scheduleOwnerAccount.mail ?? scheduleOwnerAccount.loginName;
            string userName = scheduleOwnerAccount.displayName;
            bool resultStatusTasks = false;
            contents["greetingsName"] = userName;

            string mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.SubscribeRequest, contents);

            EmailMessageResponse result = MailOperations.SendMail(MailType.Product, email.ToList(','), subject, mailContent, null, ProductConfig.imageAsinlineAttachment);

            bool mailSentStatus = result.IsSuccessfullExecution;
            // Returns the full send response rather than a bool, so callers can inspect why
            // sending failed.
            return result;

        }
    }


}

/*
 * Moves stored scheduled reports and alert policies off deprecated report ids, using a map from
 * each deprecated id to its replacement, where 0 means there is no replacement. Each affected item
 * gets a status code: 1 when the id is swapped, 4 when filters or customizations block the swap,
 * and 2 when no replacement exists. Both migration methods collect these outcomes and pass them to
 * a mail method. That method renders one HTML list per status code and sends it to the enabled
 * admins.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Deprecated
{
    public static class DeprecatedReportsHandler
    {
        /// <summary>
        /// Walks every stored scheduler and groups the outcomes as scheduler name -&gt; status code
        /// -&gt; deprecated ids. The mail method reads these groups back by the same codes 1, 2 and
        /// 4.
        /// </summary>
        public static void ReplaceDeprecatedReportsInSchedulers(Dictionary<int, int> newWithDeprecatedReportIds)
        {
            Dictionary<string, Dictionary<int, List<int>>> schedulersWithD_reports = new Dictionary<string, Dictionary<int, List<int>>>();
            foreach (var scheduler in DBService.FetchDatabaseItems<ScheduledReportInfo>())
            {
                // Each scheduler is saved at most once, after all its reports are processed, and
                // only when at least one deprecated entry was removed from it.
                bool isUpdated = false;
                // The keys are copied first because entries are removed from the dictionary inside
                // the loop.
                var d_reportIds = scheduler.reportsDetailsObject.Keys.ToList();
                foreach(var d_reportId in d_reportIds)
                {
                    if (newWithDeprecatedReportIds.ContainsKey(d_reportId))
                    {
                        // A mapped value of 0 means there is no replacement, so the report stays
                        // in the scheduler and is only recorded with status 2.
                        if (newWithDeprecatedReportIds[d_reportId] == 0)
                        {
                            schedulersWithD_reports.AddD_reportId(scheduler.name, 2, d_reportId); continue;
                        }

                        ReportDetails reportDetail = scheduler.reportsDetailsObject[d_reportId];
                        // A customized report is left in place and recorded with status 4, so the
                        // mail can ask an admin to act on it.
                        if (HasAnyfilterOrCustomizedColumns(reportDetail))
                        {
                            schedulersWithD_reports.AddD_reportId(scheduler.name, 4, d_reportId); continue;
                        }
                        if (!isUpdated) isUpdated = true;
                        // The deprecated entry is removed even when the new id is already present.
                        // In that case the existing entry for the new id is kept, the old details
                        // are dropped, and the scheduler is still listed as replaced.
                        scheduler.reportsDetailsObject.Remove(d_reportId);
                        if (!scheduler.reportsDetailsObject.ContainsKey(newWithDeprecatedReportIds[d_reportId]))
                        {
                            reportDetail.reportId = newWithDeprecatedReportIds[d_reportId];
                            // The moved details get the new report id and have their
                            // easyFilterForServer cleared.
                            reportDetail.easyFilterForServer = null;
                            scheduler.reportsDetailsObject[newWithDeprecatedReportIds[d_reportId]] = reportDetail;
                        }
                        schedulersWithD_reports.AddD_reportId(scheduler.name, 1, d_reportId);
                    }
                }
                //Save the modified scheduler
                if (isUpdated)
                    DBService.Update(scheduler);
            }

            // Mail goes out only if at least one scheduler held a mapped id. A missing sender
            // falls back to an empty string, and the returned task is discarded.
            if (schedulersWithD_reports.Count > 0)
            {
                string mailSend = MailOperations.GetMailSendingUser();
                _= MailReportsInfoForDeprecatedScheduledReports(newWithDeprecatedReportIds, schedulersWithD_reports, mailSend ?? "");
            }
            // The scheduler organizer is reinitialized on every call, even when nothing changed.
            ScheduleReportOrganizer.Initialize();
        }

        /// <summary>
        /// Applies the same three outcomes to alert policies with an id above 0. A blocked policy
        /// is put on hold with a Deprecated reason instead of being left as it was. Only successful
        /// saves are added to the mail list; failures are only logged.
        /// </summary>
        public static void ReplaceDeprecatedReportsInAlertPolicies(Dictionary<int, int> newWithDeprecatedReportIds)
        {
            List<DeprecatedAlertPolicy> alertPolicies = new List<DeprecatedAlertPolicy>(); 
           foreach(var policy in DBService.GetSession().CreateCriteria<AlertPolicy>().Add(Restrictions.Gt("id", 0L)).List<AlertPolicy>())
            {
                if (newWithDeprecatedReportIds.ContainsKey(policy.reportId))
                {
                    if (newWithDeprecatedReportIds[policy.reportId] == 0) 
                    {
                        //Keeping the report onhold as reports is deprecated and no equivalent new report.
                        Log.Info($"Keeping onhold the policy \"{policy.name}\" as the report:{policy.reportId} is deprecated and does not have new equivalent report.");
                        // Status and reason are set on the object and then persisted through the
                        // table cache. If Put returns false, the policy is left out of the mail.
                        policy.status = (int)AlertPolicyStatus.EnabledOnHold;
                        policy.onHoldReason = (int)OnHoldReason.Deprecated;
                        if (TableCache.Put(policy))
                        {
                            Log.Info($"\"{policy.name}\" is kept onhold successfully.");
                            // The new report name is empty because status 2 has no replacement.
                            alertPolicies.Add(new DeprecatedAlertPolicy(policy.name, 2, ReportConfigCache.Get(policy.reportId).reportName, ""));
                        }
                        else
                            Log.Info($"Failed to onhold \"{policy.name}\".");
                    }
                    else
                    {
                        //Keeping the report onhold if filetersavailable or anyotheror serverside.
                        if (HasAnyfilterOrCustomizedColumns(policy.reportDetails) || policy.ContainsScopeColumn())
                        {
                            // Besides report customizations, a scope column, meaning non-null
                            // group-by attributes in the alert settings, also blocks the swap
                            // here.
                            Log.Info($"Keeping onhold the policy \"{policy.name}\" as the report:{policy.reportId} is deprecated and having filter customization or scope column.");
                            policy.status = (int)AlertPolicyStatus.EnabledOnHold;
                            policy.onHoldReason = (int)OnHoldReason.Deprecated;
                            if (TableCache.Put(policy))
                            {
                                
                                Log.Info($"\"{policy.name}\" is kept onhold successfully.");
                                // Both names are stored so the mail can show which report the
                                // policy would have moved to.
                                alertPolicies.Add(new DeprecatedAlertPolicy(policy.name, 4,ReportConfigCache.Get(policy.reportId).reportName, ReportConfigCache.Get(newWithDeprecatedReportIds[policy.reportId]).reportName));
                            }
                            else
                                Log.Info($"Failed to onhold \"{policy.name}\".");
                        }
                        else//replace the reportId in the policy.
                        {
                            Log.Info($"Replacing report:{policy.reportId} with new equivalent report:{newWithDeprecatedReportIds[policy.reportId]} in \"{policy.name}\" as the report is deprecated.");
                            // The deprecated id is kept in a local so the mail entry can still
                            // name the old report after reportDetails points at the new one.
                            var dreportId = policy.reportId;
                            policy.reportDetails.reportId = newWithDeprecatedReportIds[dreportId];
                            // Only reportDetails.reportId changes before the update, and the
                            // update counts as successful when it returns a non-null result.
                            if (AlertPolicyHandler.Update(0L,policy, policy) != null)
                            {
                                Log.Info($"\"{policy.name}\" is updated successfully.");
                                alertPolicies.Add(new DeprecatedAlertPolicy(policy.name, 1, ReportConfigCache.Get(dreportId).reportName, ReportConfigCache.Get(newWithDeprecatedReportIds[dreportId]).reportName));
                            }
                            else
                                Log.Info($"Failed to update \"{policy.name}\".");
                        }
                            
                    }
                }
            }

            if (alertPolicies.Count > 0)
            {
                string mailSend = MailOperations.GetMailSendingUser();
                _ = MailReportsInfoForDeprecatedAlertPolicies(newWithDeprecatedReportIds, alertPolicies, mailSend ?? "");
            }
        }

        /// <summary>
        /// Builds three HTML sections, one per status code, each opening with a heading and an
        /// unclosed ul. Every scheduler found under a code adds a nested list of report names: old
        /// name --&gt; new name for codes 1 and 4, and the old name alone for code 2. Names are
        /// looked up by id through ReportConfigCache.
        /// </summary>
        public static async Task MailReportsInfoForDeprecatedScheduledReports(Dictionary<int, int> newIdByDeprecatedId, Dictionary<string, Dictionary<int, List<int>>> schedulers, string mailSendAppConfiguredEmail)
        {
            var email = string.Join(",", AccountManager.GetEnabledAdminEmails());
            var by = mailSendAppConfiguredEmail;
            var machineName = System.Environment.MachineName;
            string schedulers_replaced = "Schedulers in which the deprecated reports are replaced with new equivalent reports:<br><ul>";
            string schedulers_notReplaced_hasFilter = "Schedulers in which the deprecated reports are not replaced as it contains filter customizations:<br><ul>";
            string schedulers_notreplaced_noEquivalentReports = "Schedulers in which the deprecated reports are not replaced as there are no equivalent reports:<br><ul>";
            foreach (var scheduler in schedulers) 
            {
                if (scheduler.Value.ContainsKey(1)) {
                    schedulers_replaced += $"<li>{scheduler.Key}</li><ul>";
                    foreach (var d_reportId in scheduler.Value[1]) schedulers_replaced += $"<li>{ReportConfigCache.Get(d_reportId).reportName} --> {ReportConfigCache.Get(newIdByDeprecatedId[d_reportId]).reportName}</li>";
                    schedulers_replaced += $"</ul>";}
                if (scheduler.Value.ContainsKey(4))
                {
                    schedulers_notReplaced_hasFilter += $"<li>{scheduler.Key}</li><ul>";
                    foreach (var d_reportId in scheduler.Value[4]) schedulers_notReplaced_hasFilter += $"<li>{ReportConfigCache.Get(d_reportId).reportName} --> {ReportConfigCache.Get(newIdByDeprecatedId[d_reportId]).reportName}</li>";
                    schedulers_notReplaced_hasFilter += $"</ul>";
                }
                if (scheduler.Value.ContainsKey(2)) 
                {
                    schedulers_notreplaced_noEquivalentReports += $"<li>{scheduler.Key}</li><ul>";
                    foreach (var d_reportId in scheduler.Value[2])
                    {
                        schedulers_notreplaced_noEquivalentReports += $"<li>{ReportConfigCache.Get(d_reportId).reportName}</li>";
                    }
                    schedulers_notreplaced_noEquivalentReports += $"</ul>";
                }
            }
            var contents = new Dictionary<string, string>();
            contents["by"] = by;
            string subject = "Action on the Deprecated Mail Traffic, Spam and Malware reports in your Schedulers";
            contents["paragraph1"] = "Recently Microsoft deprecated the command-lets which were used to retrieve the email traffic, spam, and malware based data in your ZalmeVan reports and dashboards. As a result of which, "
              + "those reports and dashboards have stopped exposing the recent data." +
              "<br><br>" +
              "However, ZalmeVan is now updated with the new command-lets based data which will show you the latest data in your reports and dashboards." +
              "<br><br>" +
              "As some of your configured scheduled reports contains the deprecated reports, some of them have been modified and some requires your action. Following are the schedulers which requires attention:";
            // A section that still ends with its opening ul got no entries and is dropped. Any
            // other section is wrapped in li ... /ul /li, which closes that ul. For example, if
            // only code 2 occurred, the ordered list holds just the no-equivalent section.
            contents["paragraph2"] = String.Format("<ol>{0}{1}{2}</ol>", schedulers_replaced.EndsWith("<ul>")? "" : $"<li>{schedulers_replaced}</ul></li>", schedulers_notReplaced_hasFilter.EndsWith("<ul>") ? "" : $"<li>{schedulers_notReplaced_hasFilter}</ul></li>",schedulers_notreplaced_noEquivalentReports.EndsWith("<ul>") ? "" : $"<li>{schedulers_notreplaced_noEquivalentReports}</ul></li>");
            contents["paragraph3"] = "So, kindly review the above schedulers and take necessary actions as per your requirements.";
            contents["paragraph4"] = $"{MailTemplates.NotesContent.FormatWith(by)}";
            contents["machineName"] = machineName;
            // The filled values replace the placeholders in the template that serves both the
            // alert mail and the scheduler mail.
            var mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.MailInfoForDeprecatedAlertsAndScheduledReports, contents);
            // Recipients are the enabled admin addresses, joined with commas and split back into a
            // list.
            MailOperations.SendMail(MailType.NOTIFICATION, email.ToList(','), subject, mailContent, inlineAttachments: ProductConfig.imageAsinlineAttachment);
       }

        /// <summary>
        /// Renders the same way as the scheduler mail, except each policy adds one entry to the
        /// section for its own replacementStatus. A status other than 1, 2 or 4 adds nothing.
        /// </summary>
        public static async Task MailReportsInfoForDeprecatedAlertPolicies(Dictionary<int, int> newIdByDeprecatedId, List<DeprecatedAlertPolicy> policies, string mailSendAppConfiguredEmail)
        {
            var email = string.Join(",", AccountManager.GetEnabledAdminEmails());
            var by = mailSendAppConfiguredEmail;
            var machineName = System.Environment.MachineName;
            string policy_replaced = "Alert Policies in which the deprecated reports are replaced with new equivalent reports:<br><ul>";
            string policy_notReplaced_hasFilter = "Alert Policies that are kept hold in which the deprecated reports are not replaced as they contain filter customizations or scope columns:<br><ul>";
            string policy_notreplaced_noEquivalentReports = "Alert Policies that are kept hold in which the deprecated reports are not replaced as there are no equivalent reports:<br><ul>";
            foreach (var policy in policies)
            {
                // Each policy carries a single report, so each entry lists one old name and, for
                // codes 1 and 4, one new name.
                if (policy.replacementStatus.Equals(1))
                    policy_replaced += $"<li>{policy.name}</li><ul><li>{policy.oldReportName} --> {policy.newReportName}</li></ul>";
                else if (policy.replacementStatus.Equals(4))
                    policy_notReplaced_hasFilter += $"<li>{policy.name}</li><ul><li>{policy.oldReportName} --> {policy.newReportName}</li></ul>";
                else if (policy.replacementStatus.Equals(2))
                    policy_notreplaced_noEquivalentReports += $"<li>{policy.name}</li><ul><li>{policy.oldReportName}</li></ul>";
            }
            var contents = new Dictionary<string, string>();
            contents["by"] = by;
            string subject = "Action on the Deprecated Mail Traffic, Spam and Malware reports in your ZalmeVan Alert Policies.";
            contents["paragraph1"] = "Recently Microsoft deprecated the comand-lets which were used to retrieve the email traffic, spam, and malware based data in your ZalmeVan reports and dashboards. As a result of which, " +
              "those reports and dashboards have stopped exposing the recent data." +
              "<br><br>" +
              "However, ZalmeVan is now updated with the new command-lets based data which will show you the latest data in your reports and dashboards." +
              "<br><br>" +
              "As some of your configured alert policies contains the deprecated reports, some of them have been modified and some requires your action. Following are the default and configured alert policies which requires attention:";
            contents["paragraph2"] = String.Format("<ol>{0}{1}{2}</ol>", policy_replaced.EndsWith("<ul>") ? "" : $"<li>{policy_replaced}</ul></li>", policy_notReplaced_hasFilter.EndsWith("<ul>") ? "" : $"<li>{policy_notReplaced_hasFilter}</ul></li>", policy_notreplaced_noEquivalentReports.EndsWith("<ul>") ? "" : $"<li>{policy_notreplaced_noEquivalentReports}</ul></li>");
            contents["paragraph3"] = "So, kindly review the above alert policies and take necessary actions as per your requirements.";
            contents["paragraph4"] = $"{MailTemplates.NotesContent.FormatWith(by)}";
            contents["machineName"] = machineName;
            var mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.MailInfoForDeprecatedAlertsAndScheduledReports, contents);
            MailOperations.SendMail(MailType.NOTIFICATION, email.ToList(','), subject, mailContent, inlineAttachments: ProductConfig.imageAsinlineAttachment);
        }
        /// <summary>
        /// True when the report has any view columns, a nonzero filterId, filters found by
        /// SchedulerOperation, group-by columns, aggregate columns, or a non-empty
        /// tempPeristentModel. Any one of these blocks a swap.
        /// </summary>
        static bool HasAnyfilterOrCustomizedColumns(this ReportDetails  reportDetails) => (reportDetails.viewColumns != null && reportDetails.viewColumns.Count > 0) || reportDetails.filterId != 0 || SchedulerOperation.CheckIsAnyFiltersAvailable(reportDetails) || (reportDetails.groupBy!=null && reportDetails.groupBy.Count>0) || (reportDetails.aggreagateColumns!=null && reportDetails.aggreagateColumns.Count>0) || !string.IsNullOrEmpty(reportDetails.tempPeristentModel);

        /// <summary>
        /// Counts as having a scope column as soon as groupByAttributes is non-null, even if it is
        /// empty.
        /// </summary>
        static bool ContainsScopeColumn(this AlertPolicy policy) => policy.alertSettings!=null && policy.alertSettings.groupByAttributes!=null;

        /// <summary>
        /// Adds a report id under a scheduler name and status, creating the inner dictionary and
        /// list on first use. For example, adding ("Weekly", 1, 7) and then ("Weekly", 1, 9) yields
        /// Weekly -&gt; {1: [7, 9]}, and a later ("Weekly", 2, 3) adds the key 2 beside it.
        /// </summary>
        static void AddD_reportId(this Dictionary<string, Dictionary<int, List<int>>> schedulersWithD_reports, string schedulerName,int replacementStatus, int reportId)
        {
            if (!schedulersWithD_reports.ContainsKey(schedulerName)) schedulersWithD_reports[schedulerName] = new Dictionary<int, List<int>>() { {replacementStatus,new List<int>() { reportId } }};
            else if (!schedulersWithD_reports[schedulerName].ContainsKey(replacementStatus)) schedulersWithD_reports[schedulerName][replacementStatus] = new List<int>() { reportId};
            else schedulersWithD_reports[schedulerName][replacementStatus].Add(reportId);
        }
    }
}

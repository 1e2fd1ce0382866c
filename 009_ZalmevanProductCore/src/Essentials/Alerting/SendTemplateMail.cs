/*
 * Turns report and alert data into HTML mail fragments, sheet-style row lists and chat message
 * lines, and sends policy summaries and invitations through the notification layer. Scheduled
 * report mails go through GetReportTableTemplate(schedule). It reads export counts from the
 * current task's ReportExport log, fetches each report again as the schedule's creator and joins
 * rows, headers and a report list using templates from MailTemplateLoader. Alert mails go through
 * GetAlertNotificationTemplate, which takes its rows from GetAlertTableData and then fills
 * placeholders such as {policyName} and {alertCountWithDuration}. Daily summaries are built per
 * notify type and recipient by GetAlertSummaryContent and sent by
 * TriggerSummaryForLimitExceededPolicies. All methods are static and the class has no fields.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Alerting.PolicyExecution;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Exporter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.TeamsBot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Holder of static helpers only; each method builds its output from its arguments plus caches,
    /// mail templates and the current task and delegation contexts.
    /// </summary>
    public class SendTemplateMail
    {
        /// <summary>
        /// Returns the HTML body for a scheduled report mail: one table per report that exported
        /// rows, preceded by a linked list of reports when more than one is listed. It must run
        /// inside a task whose progress info has a ReportExport execution log, because export
        /// counts are read from that log and not recomputed.
        /// </summary>
        public static string GetReportTableTemplate(ScheduledReportInfo schedule)
        {
            Log.Preview($"Preparing report template for schedule -> {schedule.id}");
            // reports collects the per-report tables, reportsList collects one list item per
            // listed report, and reportsCount counts those list items, not the tables.
            string reports = "";
            string reportsList = "";
            var reportsCount = 0;
            // The schedule stores its global filters as JSON; they are copied onto every report's
            // details before fetching, so all reports in the schedule are filtered alike. A null
            // or empty string gives null filters.
            List<ReportRule> globalFilters = !string.IsNullOrEmpty(schedule.globalFilters) ? JsonConvert.DeserializeObject<List<ReportRule>>(schedule.globalFilters) : null;
            try
            {
                TaskInfo currentTask = TaskContext.GetCurrent();
                // Only the first ReportExport log is used, and its sub-logs are matched to reports
                // by ReportId below. If the task has no such log, exportLogs is null, the first
                // access throws and the catch returns an empty string.
                InternalTaskExecutionLog exportLogs = currentTask.progressInfo.GetExecutionLogsByType(ExecutionLogType.ReportExport).FirstOrDefault();
                foreach (KeyValuePair<int, ReportDetails> entry in schedule.reportsDetailsObject)
                {
                    // A report the caller may not access is skipped completely: it gets neither a
                    // table nor a list entry.
                    if (!ReportAccessVerifier.Verify(entry.Value.reportId))
                    {
                        continue;
                    }

                    // A report without a matching export sub-log counts as 0 exported rows. It
                    // then gets no table, and no list entry when doNotMailEmptyReports is set.
                    ReportExportLog exportLog = exportLogs.SubExecutionLogs.Values.OfType<ReportExportLog>().FirstOrDefault(log => log.ReportId == entry.Value.reportId);
                    ReportConfig reportConfig = ReportConfigCache.Get(entry.Value.reportId);
                    int ExportedDataCount = exportLog != null ? exportLog.ExportedDataCount : 0;
                    string reportName = reportConfig.reportName;

                    // Only reports that exported at least one row are fetched again for the mail
                    // table. The total shown in the header is the exported count, not the number
                    // of rows fetched here.
                    if (ExportedDataCount > 0)
                    {
                        ReportsResult reportsResult = null;
                        entry.Value.globalFilters = globalFilters;
                        // The schedule's own dynamic scope is used when ParseScopeString yields
                        // one; a null result falls back to the scope of the current delegation
                        // context.
                        var scope = DynamicScopeManager.ParseScopeString(schedule.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;

                        // The fetch runs as the schedule's creator, under the portal product the
                        // schedule was added from, so the rows follow that user's access and
                        // scope.
                        using (MicroserviceContext.ForProduct(new[] { schedule.addedFromPortal }))
                        using (DelegationContext.User(schedule.addedBy, scope))
                        {
                            reportsResult = AlertHandler.GetReport(entry.Value, 0, 1, 50);
                        }

                        // pagedList is read by reflection, so the result type only needs public
                        // CompactItems and RawCompactItems properties of type List<Dictionary<int,
                        // object>>. If a property is missing, GetProperty returns null and the
                        // GetValue call throws into the catch.
                        List<Dictionary<int, object>> compactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("CompactItems").GetValue(reportsResult.pagedList, null);
                        List<Dictionary<int, object>> rawCompactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("RawCompactItems").GetValue(reportsResult.pagedList, null);
                        // These column definitions for the schedule's creator drive both the
                        // header cells and the attribute ids that are read from each row.
                        List<Dictionary<string, object>> profiledAttributeList = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(schedule.addedBy, 1, entry.Value.reportId, entry.Value);

                        // The list overload renders at most 50 data rows. The header row is then
                        // put in front, and SetReportHeaderInfo wraps the block with the report
                        // name and the exported total.
                        string reportTableTemplate = GetReportTableTemplate(compactItems, rawCompactItems, profiledAttributeList);
                        string columnDetailsTemplate = MailTemplateLoader.Get(MailTemplates.MailTemplates.TableRow).Replace("{value}", GetReportColumnTemplate(profiledAttributeList, entry.Key));
                        reportTableTemplate = columnDetailsTemplate + reportTableTemplate;
                        reportTableTemplate = SetReportHeaderInfo(entry.Key, ExportedDataCount, reportTableTemplate);

                        // An empty padded row separates consecutive report tables.
                        reports = reports + reportTableTemplate + "<tr><td style=\"padding:5px\"></td></tr>";
                    }

                    // With doNotMailEmptyReports off, every accessible report is listed, even one
                    // with 0 rows. With it on, only reports that exported rows are listed.
                    if (!schedule.doNotMailEmptyReports || ExportedDataCount > 0)
                    {
                        reportsCount = reportsCount + 1;
                        // A report with rows links to #name-without-spaces, the id that
                        // SetReportHeaderInfo puts on its table row; a report with 0 rows has no
                        // table and is listed as plain text. The unit is the plural display name
                        // above one row and the singular one otherwise, with Rows and Row as
                        // fallbacks. With no names configured, 37 gives "(37 Rows)", while 1 and 0
                        // both give the singular "Row".
                        var reportTitle = ExportedDataCount != 0 ? $"<a href=#{reportName.Replace(" ", "")} style=\"text-decoration:none\">{reportName} <span style=\"color: gray; font-size: 11px;\">({ExportedDataCount} {(ExportedDataCount > 1 ? (reportConfig.displayPersistentModelName.IsNullOrEmpty() ? "Rows" : reportConfig.displayPersistentModelName) : (reportConfig.displayPersistentModelNameSingular.IsNullOrEmpty() ? "Row" : reportConfig.displayPersistentModelNameSingular))})</span></a>" : $"{reportName} <span style=\"color: gray; font-size: 11px;\">({ExportedDataCount} {(ExportedDataCount > 1 ? (reportConfig.displayPersistentModelName.IsNullOrEmpty() ? "Rows" : reportConfig.displayPersistentModelName) : (reportConfig.displayPersistentModelNameSingular.IsNullOrEmpty() ? "Row" : reportConfig.displayPersistentModelNameSingular))})</span>";
                        reportsList = reportsList + "<li style=\"padding-bottom: 5px\"> " + reportTitle + "</li>";
                    }
                }

                // With only one listed report the list is dropped; with two or more it goes into
                // the ScheduleHeader template together with the number of listed reports.
                if (reportsCount > 1)
                {
                    reportsList = MailTemplateLoader.Get(MailTemplates.MailTemplates.ScheduleHeader).Replace("{ReportsList}", reportsList);
                    reportsList = reportsList.Replace("{exportReportsCount}", reportsCount.ToString());
                }

                // The wrapping is skipped when no report had rows, so a schedule whose reports are
                // all empty returns either an empty string or only the report list.
                if (reports != "")
                {
                    reports = "<tr id=\"one\"><td><table>" + reports + "</table></td></tr>";
                    reports = MailTemplateLoader.Get(MailTemplates.MailTemplates.ExternalLayer).Replace("{content}", reports);
                    // Removes every width="640" attribute from the assembled HTML, both in the
                    // outer layout and in any report table.
                    reports = reports.Replace("width=\"640\"", "");
                }

                if (reportsCount > 1)
                {
                    // The report list goes before the tables, after a line break.
                    reports = "<br>" + reportsList + reports;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and whatever was built so far is returned. A
                // failure inside the loop therefore returns rows without the outer layout.
                Log.Exception(e);
            }

            return reports;
        }

        /// <summary>
        /// Produces, for each accessible report id, the rows for a sheet attachment: first an
        /// ObjectTitle followed by one ObjectHeader per column, then one list of cell values per
        /// fetched row. A report with no exported rows still gets an entry, holding an empty list.
        /// Preconditions are the same as for the HTML variant: a current task that has a
        /// ReportExport log.
        /// </summary>
        public static Dictionary<int, List<List<object>>> GetReportObject(ScheduledReportInfo schedule)
        {
            Dictionary<int, List<List<object>>> reportObject = new Dictionary<int, List<List<object>>>();
            List<ReportRule> globalFilters = !string.IsNullOrEmpty(schedule.globalFilters) ? JsonConvert.DeserializeObject<List<ReportRule>>(schedule.globalFilters) : null;
            try
            {
                TaskInfo currentTask = TaskContext.GetCurrent();
                InternalTaskExecutionLog exportLogs = currentTask.progressInfo.GetExecutionLogsByType(ExecutionLogType.ReportExport).FirstOrDefault();
                foreach (KeyValuePair<int, ReportDetails> entry in schedule.reportsDetailsObject)
                {
                    // Created before the access check, so a skipped report adds nothing, while a
                    // report with 0 exported rows adds this empty list.
                    var reportAndCellValues = new List<List<object>>();
                    if (!ReportAccessVerifier.Verify(entry.Value.reportId))
                    {
                        continue;
                    }

                    var exportLog = exportLogs.SubExecutionLogs.Values.OfType<ReportExportLog>().FirstOrDefault(log => log.ReportId == entry.Value.reportId);
                    var reportConfig = ReportConfigCache.Get(entry.Value.reportId);
                    int ExportedDataCount = exportLog != null ? exportLog.ExportedDataCount : 0;
                    string reportName = reportConfig.reportName;

                    if (ExportedDataCount > 0)
                    {
                        ReportsResult reportsResult = null;
                        entry.Value.globalFilters = globalFilters;
                        var scope = DynamicScopeManager.ParseScopeString(schedule.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;
                        using (MicroserviceContext.ForProduct(new[] { schedule.addedFromPortal }))
                        using (DelegationContext.User(schedule.addedBy, scope))
                        {
                            reportsResult = AlertHandler.GetReport(entry.Value, 0, 1, 50);
                        }

                        List<Dictionary<int, object>> compactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("CompactItems").GetValue(reportsResult.pagedList, null);
                        List<Dictionary<int, object>> rawCompactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("RawCompactItems").GetValue(reportsResult.pagedList, null);
                        List<Dictionary<string, object>> profiledAttributeList = ProfiledReportAttributesCache.GetProfiledAttributesProcessed(schedule.addedBy, 1, entry.Value.reportId, entry.Value);


                        //Sheet report header Objects
                        var rows = new List<object>();
                        // Unlike the HTML list, the unit here comes from AlertHandler for the
                        // exported count, and an empty result falls back to Rows.
                        var persisentModelName = AlertHandler.GetPersistentModelDisplayName(entry.Value.reportId, ExportedDataCount);
                        persisentModelName = persisentModelName == "" ? "Rows" : persisentModelName;

                        rows.Add(new ObjectTitle() { reportName = reportName, count = ExportedDataCount, persistentModelDisplayName = persisentModelName });

                        //Excel Header objects
                        foreach (Dictionary<string, object> dic in profiledAttributeList)
                        {
                            // Here attributeId is unboxed as a long, while the row loop below uses
                            // Convert.ToInt32, so this cast needs the stored value to be a boxed
                            // long.
                            dic.TryGetValue("attributeId", out object attributeId);
                            var attId = (long)attributeId;
                            dic.TryGetValue("width", out object width);
                            // A missing width or a width of 0 becomes 150. A width that is present
                            // must be a boxed int for the cast to succeed.
                            rows.Add(new ObjectHeader() { title = AttributesCache.GetAttributeDisplayName((int)attId, entry.Value.reportId), width = (width != null && (int)width != 0) ? (int)width : 150 });
                        }
                        reportAndCellValues.Add(rows);
                        // Rows are not capped here; every row the fetch returned is added after
                        // the header row.
                        foreach (Dictionary<int, object> compactItem in compactItems)
                        {
                            List<object> listRow = new List<object>();
                            foreach (Dictionary<string, object> dic in profiledAttributeList)
                            {
                                dic.TryGetValue("attributeId", out object attributeId);
                                int attributeID = Convert.ToInt32(attributeId);
                                // An attribute missing from a row is left out rather than padded,
                                // so that row is shorter than the header row.
                                if (compactItem.ContainsKey(attributeID))
                                {
                                    listRow.Add(compactItem[attributeID]);
                                }
                            }

                             reportAndCellValues.Add(listRow);
                        }
                        
                    }
                    // If the same report id appears twice, Add throws, and the catch returns the
                    // reports collected up to that point.
                    reportObject.Add(entry.Value.reportId, reportAndCellValues);                
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return reportObject;
        }

        /// <summary>
        /// Builds the HTML alert mail from the AlertNotification template and gathers the same
        /// facts as plain key/value pairs in the returned dictionary. The table rows come from
        /// GetAlertTableData. Threshold and compare alerts also get a block describing counts and
        /// the time range. subAlerts must be non-empty for compare alerts and for grouped threshold
        /// alerts, because their first entry is read.
        /// </summary>
        public static Dictionary<string, object> GetAlertNotificationTemplate(AlertPolicy alertPolicy, Alerts alert, List<SubAlerts> subAlerts = null, List<List<long>> resultCount = null, bool includeLink = true)
        {
            Dictionary<string, object> output = new Dictionary<string, object>();
            bool isDisplayInfoText = false;

            // The profile id passed first is the policy creator's, so columns follow that user's
            // profile.
            Dictionary<string, object> reportAndAlertTable = GetAlertTableData(alertPolicy.addedBy, alertPolicy, alert, subAlerts, includeLink);

            // reportDetails is the sheet-style row data from GetAlertReportTableData, not the
            // HTML.
            output["reportDetails"] = reportAndAlertTable["reportDetails"];
            if (reportAndAlertTable.ContainsKey("filtersInfo"))
                output["filtersInfo"] = reportAndAlertTable["filtersInfo"];

            string template = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertNotification);

            // Text from the first '(' onward is shown separately as a sub-message. "Disk full (3
            // servers)" gives the message "Disk full " and the sub-message "(3 servers)"; only the
            // part up to a second '(' is kept in the sub-message.
            string[] messageBreakDown = alert.alertMessage.Split('(');
            string alertSubMessage = "";

            string starImgCode = "";
            string starInfoMessage = "";
            // Link to this policy's edit page, used in the login note appended at the end and in
            // output["alertUrl"].
            string alertlink = $"{ProductInfo.GetConfiguredEndpoint()}#/product/alerts/edit/{alertPolicy.id}";

            if (messageBreakDown.Length > 1)
            {
                alertSubMessage = "(" + messageBreakDown[1];
            }

            // Free text from the policy and the alert is HTML-encoded before it enters the
            // template; the severity and time are enum and date strings.
            template = template.Replace("{policyName}", WebUtility.HtmlEncode(alertPolicy.name));
            // A negative alert id is shown as "-", any other id as "#" followed by the id.
            template = template.Replace("{alertId}", alert.alertId >= 0 ? $"#{alert.alertId}" : "-");
            template = template.Replace("{severity}", ((AlertSeverity)alert.severity).ToString());
            template = template.Replace("{alertGenerationTime}", alert.generatedTimeLocal.ToString());
            template = template.Replace("{alertMessage}", WebUtility.HtmlEncode(messageBreakDown[0]));
            template = template.Replace("{alertSubMessage}", WebUtility.HtmlEncode(alertSubMessage));


            output["name"] = alertPolicy.name;
            output["alertId"] = alert.alertId >= 0 ? $"#{alert.alertId}" : "-";
            output["severity"] = $"{AlertPolicyHandler.GetSeverityEmoji(alert.severity)} {(AlertSeverity)alert.severity}";
            output["alertmessage"] = messageBreakDown[0];
            output["severityLabel"] = ((AlertSeverity)alert.severity).ToString();
            // GetSeverityColorForMail returns a list read by index: 0 is the top border colour, 1
            // the background and 2 the bell colour. The same indices fill {severityColor},
            // {severityBgColor} and {severityBellColor} further down.
            output["alertbgcolor"] = AlertPolicyHandler.GetSeverityColorForMail(alert.severity)[1];
            output["alertbellcolor"] = AlertPolicyHandler.GetSeverityColorForMail(alert.severity)[2];
            output["alertbordertop"] = AlertPolicyHandler.GetSeverityColorForMail(alert.severity)[0];
            output["alertGenerationTime"] = alert.generatedTimeLocal.ToString();
            output["alertSubMessage"] = alertSubMessage;
            output["alertType"] = alert.alertSettings.type;
            output["alertUrl"] = alertlink;
            // tenantName holds the display text of the policy's dynamic scope, and category holds
            // the label, or an empty string when there is none.
            output["tenantName"] = DynamicScopeManager.GetDisplayText(alertPolicy.dynamicScope);
            output["category"] = alertPolicy.label ?? "";
            output["emptyValue"] = ' '; // As Andriod not display empty string, hence added one space character

            // Without links, the href attributes themselves are removed, the alert link is hidden
            // with display:none, and the portal caption built from productName is deleted. The
            // template text must contain these exact strings for the removal to work.
            if (includeLink)
            {
                template = template.Replace("{alertIdLink}", AlertHandler.GetAlertLink(alert.alertId));
                template = template.Replace("{alertLink}", AlertHandler.GetAlertLink(alert.alertId));
                output["alertIdLink"] = AlertHandler.GetAlertLink(alert.alertId);
            }
            else
            {
                template = template.Replace("href={alertIdLink}", "");
                template = template.Replace("href={alertLink}", "style=\"display:none\"");
                template = template.Replace($"View in {ProductConfig.productName} Portal", "");
                output["alertIdLink"] = "";
            }


            // Only threshold and compare alerts get the {alertCountWithDuration} block; Default
            // and Notification alerts get an empty string there.
            if (alert.alertSettings.type != AlertSettingsType.Default && alert.alertSettings.type != AlertSettingsType.Notification)
            {
                AlertSettings alertSetting = alert.alertSettings;
                string alertRaisedInfo = "";
                if (alert.alertSettings.type == AlertSettingsType.Threshold)
                {
                    alertRaisedInfo = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertCountWithDuration);
                    string thresholdCountStr = "";
                    string eventsCount = "";
                    // Ungrouped threshold: the distance from the threshold is the absolute
                    // difference between the configured count and the alert's count. Threshold 100
                    // with 130 events under GreaterThan gives "30 <name> over the threshold"; 80
                    // events under any other operator gives "20 <name> below the threshold".
                    if (alert.alertSettings.groupByAttributes == null)
                    {
                        thresholdCountStr = $"{Math.Abs(alertSetting.count - alert.count)} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, Math.Abs(alertSetting.count - alert.count))} {(alertSetting.comparison == AlertSettingsComparisonOperator.GreaterThan ? "over" : "below")} the threshold";
                        eventsCount = $"{alert.count} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, alert.count)}";
                    }
                    else
                    {
                        // Grouped threshold: the unit is the display name requested for a count of
                        // 2, and the events count is the number of sub-alerts. It is named after
                        // the group-by attribute when there is exactly one, otherwise "item" or
                        // "items".
                        thresholdCountStr = AlertHandler.GetPersistentModelDisplayName(alert.reportId, 2) + " " + (alertSetting.comparison == AlertSettingsComparisonOperator.GreaterThan ? "over" : "below") + " the threshold";
                        eventsCount = $"{subAlerts.Count} {(alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportId)[0] : subAlerts.Count > 1 ? "items" : "item")}";
                        // Grouped thresholds show an asterisk and a note that the time is
                        // approximate; isDisplayInfoText tells consumers of the returned
                        // dictionary to show that note.
                        starImgCode = "*";
                        starInfoMessage = " Showing approximate time in nearest accuracy.";
                        isDisplayInfoText = true;
                        // With one alert per group, the first sub-alert's count replaces the group
                        // count, and the distance from the threshold is put in front. Threshold 10
                        // and a sub-alert count of 14 give "4 <name> over the threshold".
                        if(alertSetting.alertRaiseMethod == AlertRaiseMethod.Multiple)
                        {
                            thresholdCountStr = $"{Math.Abs(alertSetting.count - subAlerts[0].count)} {thresholdCountStr}";
                            eventsCount = $"{subAlerts[0].count} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, subAlerts[0].count)}";
                        }
                    }

                    alertRaisedInfo = alertRaisedInfo.Replace("{thresholdCount}", thresholdCountStr);
                    alertRaisedInfo = alertRaisedInfo.Replace("{eventsCount}", eventsCount);

                    // Event times are looked up using the report details rebuilt for this alert.
                    // Each of start and end is a two-item list: the date first, then the time.
                    Dictionary<string, List<string>> eventTime = AlertHandler.GetEventDurationForAlertNotification(alert, AlertHandler.GetReportDetailsWithUpdatedIF(alert));
                    alertRaisedInfo = alertRaisedInfo.Replace("{startDate}", eventTime["start"][0]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{startTime}", eventTime["start"][1]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{endDate}", eventTime["end"][0]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{endTime}", eventTime["end"][1]);

                    // The same strings that fill the HTML also go into the returned dictionary
                    // under matching keys.
                    output["thresholdCount"] = thresholdCountStr;
                    output["eventsCount"] = eventsCount;
                    output["startDate"] = eventTime["start"][0];
                    output["startTime"] = eventTime["start"][1];
                    output["endDate"] = eventTime["end"][0];
                    output["endTime"] = eventTime["end"][1];
                }
                else
                {
                    // Compare alerts: displayName1 belongs to the current (end) count and
                    // displayName2 to the previous (start) count, and difference describes the
                    // change between the two.
                    string displayName1 = "";
                    string displayName2 = "";
                    alertRaisedInfo = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertCompareTo);

                    long startCount = 0;
                    long endCount = 0;
                    string difference = "";

                    // With no compared-to operator the direction is read from the data. With more
                    // than one sub-alert no single direction applies, so it is written as
                    // "increased/decreased".
                    if (alertSetting.comparedToOperator == AlertCompareToComparisonOperator.None)
                    { 
                        string readOperator = subAlerts.Count == 1 ? ((subAlerts[0].count > subAlerts[0].previousCount) ? "increased" : "decreased") : "increased/decreased";
                        // Ungrouped: both counts come from the first sub-alert. A previousCount of
                        // 8 and a count of 12 give "4 <name> increased".
                        if (alertSetting.groupByAttributes == null)
                        {
                            startCount = subAlerts[0].previousCount;
                            endCount = subAlerts[0].count;
                            displayName1 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, endCount);
                            displayName2 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, startCount);
                            difference = $"{Math.Abs(endCount - startCount)} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, Math.Abs(endCount - startCount))} {readOperator}";

                        }
                        else
                        {
                            // Grouped: the counts come from the alert itself, that is, how many
                            // groups matched now compared with before.
                            endCount = alert.count;
                            startCount = alert.prevCount;
                            // In Single mode the direction is recomputed from the alert counts.
                            // When the counts are equal, difference stays empty and only the names
                            // are filled.
                            if (alertSetting.alertRaiseMethod == AlertRaiseMethod.Single)
                            {
                                if (endCount != startCount)
                                {
                                    readOperator = endCount > startCount ? "increased" : "decreased";
                                    // Names use the single group-by attribute, pluralised for the
                                    // count, or "item"/"items" when there are several group-by
                                    // attributes. Five groups before and two now give "3 ...
                                    // decreased".
                                    string endCountDisplayName = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], Math.Abs(endCount - startCount)) : (Math.Abs(endCount - startCount) > 1 ? "items" : "item"));
                                    difference = $"{Math.Abs(endCount - startCount)} {endCountDisplayName} {readOperator}";
                                    displayName1 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], endCount) : (endCount > 1 ? "items" : "item"));
                                    displayName2 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], startCount) : (startCount > 1 ? "items" : "item"));
                                }
                                else
                                {
                                    difference = "";
                                    displayName1 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], endCount) : (endCount > 1 ? "items" : "item"));
                                    displayName2 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], startCount) : (startCount > 1 ? "items" : "item"));
                                }
                            }
                            else
                            {
                                // In Multiple mode the first sub-alert supplies both counts, while
                                // readOperator keeps the value worked out from the sub-alert list
                                // above.
                                endCount = subAlerts[0].count;
                                startCount = subAlerts[0].previousCount;
                                displayName1 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, endCount);
                                displayName2 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, startCount);
                                difference = $"{Math.Abs(endCount - startCount)} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, Math.Abs(endCount - startCount))} {readOperator}";
                            }
                        }
                    }
                    else if (alert.alertSettings.groupByAttributes == null)
                    {
                        // With an explicit operator and no grouping, the direction word comes from
                        // the operator, not from the counts, and the counts come from the first
                        // sub-alert.
                        endCount = subAlerts[0].count;
                        startCount = subAlerts[0].previousCount;
                        displayName1 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, endCount);
                        displayName2 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, startCount);
                        difference = $"{Math.Abs(endCount - startCount)} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, Math.Abs(endCount - startCount))} {(alertSetting.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom ? "increased" : "decreased")}";
                    }
                    else
                    {
                        // With an explicit operator and grouping, the word again comes from the
                        // operator. Multiple mode then takes its counts from the first sub-alert,
                        // and Single mode from the alert.
                        endCount = alert.count;
                        startCount = alert.prevCount;
                        string readOperator = alertSetting.comparedToOperator == AlertCompareToComparisonOperator.IncreasedFrom ? "increased" : "decreased" ?? "";
                        difference = readOperator;
                        if (alertSetting.alertRaiseMethod == AlertRaiseMethod.Multiple)
                        {
                            endCount = subAlerts[0].count;
                            startCount = subAlerts[0].previousCount;
                            displayName1 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, endCount);
                            displayName2 = AlertHandler.GetPersistentModelDisplayName(alert.reportId, startCount);
                            difference = $"{Math.Abs(endCount - startCount)} {AlertHandler.GetPersistentModelDisplayName(alert.reportId, Math.Abs(endCount - startCount))} {difference}";
                        }
                        else
                        {
                            string endCountDisplayName = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], Math.Abs(endCount - startCount)) : (Math.Abs(endCount - startCount) > 1 ? "items" : "item"));
                            difference = $"{Math.Abs(endCount - startCount)} {endCountDisplayName} {difference}";
                            displayName1 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], endCount) : (endCount > 1 ? "items" : "item"));
                            displayName2 = (alertSetting.groupByAttributes != null && alertSetting.groupByAttributes.Count == 1 ? AlertHandler.CheckAndGetPluralizedStr(alert.alertSettings.GetGroupByAttributesDisplayName(alertPolicy.reportDetails.reportId)[0], startCount) : (startCount > 1 ? "items" : "item"));
                        }
                    }

                    // Both header arrays are built from the first sub-alert; index 0 fills the day
                    // placeholders and index 2 the date placeholders.
                    string[] startDayStr = ComparePolicy.HeaderDynamicArr(alert, subAlerts[0], AlertHandler.GetPersistentModelDisplayName(alert.reportId, 0), false);
                    string[] endDayStr = ComparePolicy.HeaderDynamicArr(alert, subAlerts[0], AlertHandler.GetPersistentModelDisplayName(alert.reportId, 0), true);

                    // Each value fills the HTML block and is also copied into the returned
                    // dictionary under the same name.
                    alertRaisedInfo = alertRaisedInfo.Replace("{startDate}", startDayStr[2]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{endDate}", endDayStr[2]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{startDay}", startDayStr[0]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{endDay}", endDayStr[0]);
                    alertRaisedInfo = alertRaisedInfo.Replace("{displayName1}", displayName1);
                    alertRaisedInfo = alertRaisedInfo.Replace("{displayName2}", displayName2);
                    alertRaisedInfo = alertRaisedInfo.Replace("{startCount}", startCount.ToString());
                    alertRaisedInfo = alertRaisedInfo.Replace("{endCount}", endCount.ToString());
                    alertRaisedInfo = alertRaisedInfo.Replace("{differences}", difference);

					Log.Info($"Counts:{startCount}:{endCount}:{difference}");

					output["startDate"] = startDayStr[2];
					output["endDate"] = endDayStr[2];
					output["startDay"] = startDayStr[0];
					output["endDay"] = endDayStr[0];
					output["displayName1"] = displayName1;
					output["displayName2"] = displayName2;
					output["startCount"] = startCount.ToString();
					output["endCount"] = endCount.ToString();
					output["differences"] = difference;

				}

                // The filled block replaces {alertCountWithDuration}; the else branch clears that
                // placeholder for other alert types.
                template = template.Replace("{alertCountWithDuration}", alertRaisedInfo);
            }
            else
            {
                template = template.Replace("{alertCountWithDuration}", "");
            }


            // The colour list is fetched again here for the HTML placeholders, with the same index
            // meaning as in the dictionary above.
            List<string> colorInfo = AlertPolicyHandler.GetSeverityColorForMail(alert.severity);
            template = template.Replace("{severityColor}", colorInfo[0]);
            template = template.Replace("{severityBgColor}", colorInfo[1]);
            template = template.Replace("{severityBellColor}", colorInfo[2]);
            // The rows from GetAlertTableData are first put into the Table template, then placed
            // at {alertTable}.
            string table = MailTemplateLoader.Get(MailTemplates.MailTemplates.Table).Replace("{value}", reportAndAlertTable["template"].ToString());
            template = template.Replace("{alertTable}", table);
            template = template.Replace("{starIcon}", starImgCode);
            template = template.Replace("{starInfo}", starInfoMessage);

            // Every alert mail ends with a note linking to this policy's edit page, naming the
            // company from product config.
            string removeAlertPolicyLimitReachedMessage = $"<br><div style=\"color: gray;font-size:14px;\">Note: Please <a href=\" {alertlink}\" style=\"color: #006d35\"> <b>login</b></a> to the {ProductConfig.companyName} application if you want to change the alert policy settings.</div><br>";
            template += removeAlertPolicyLimitReachedMessage;

            reportAndAlertTable["template"] = template;
            // isDisplayInfoText is true only for grouped threshold alerts.
            output["isDisplayInfoText"] = isDisplayInfoText;

            return output;
        }

        /// <summary>
        /// Returns only the columns with a positive "priority", ordered by it. A missing priority
        /// converts to 0, so such columns are dropped, as are those with 0 or a negative value.
        /// When two columns share a priority the first wins, because SortedList.Add throws on a
        /// duplicate key and that exception is ignored. Priorities 3, 0, 1, 3 keep the third column
        /// and then the first. A value Convert.ToInt32 cannot convert reaches the outer catch,
        /// which returns the input list unchanged.
        /// </summary>
        private static List<Dictionary<string, object>> SortColumnsByPriorityOrder(List<Dictionary<string, object>> columns)
        {
            try
            {
                SortedList<int, Dictionary<string, object>> priorityColumns = new SortedList<int, Dictionary<string, object>>();
                foreach (Dictionary<string, object> dic in columns)
                {
                    dic.TryGetValue("priority", out object priorityObj);

                    int priority = Convert.ToInt32(priorityObj);
                    if (priority > 0)
                    {
                        try
                        {
                            priorityColumns.Add(priority, dic);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return priorityColumns.Values.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }
            return columns;
        }

        /// <summary>
        /// Gets the rows, raw rows and columns for an alert table and returns "template" (the HTML
        /// header and data rows) and "reportDetails" (sheet row data), plus "filtersInfo" when the
        /// same-view data has it. It also sets alertPolicy.includeAttachments.
        /// </summary>
        private static Dictionary<string, object> GetAlertTableData(long profileId, AlertPolicy alertPolicy, Alerts alert, List<SubAlerts> subAlerts = null, bool includeLink = false)
        {
            Dictionary<string, object> output = new Dictionary<string, object>();
            List<Dictionary<int, object>> compactItems = new List<Dictionary<int, object>>();
            List<Dictionary<int, object>> rawCompactItems = new List<Dictionary<int, object>>();
            List<Dictionary<string, object>> profiledAttributeList = new List<Dictionary<string, object>>();
            Dictionary<string, object> reportDetails = new Dictionary<string, object>();

            // Plain alerts, with no grouping and not Compare, run the report again. Grouped and
            // compare alerts use the same-view data that AlertHandler builds from the sub-alerts.
            if (alert.alertSettings.groupByAttributes == null && alert.alertSettings.type != AlertSettingsType.Compare)
            {
                int pageIndex = 1;
                // Passed by ref to GetReport; its value after the call is not read here.
                long matchingRecordsCount = 51;
                int reportId = alert.reportId;
                ReportsResult reportsResult = null;
                var scope = DynamicScopeManager.ParseScopeString(alertPolicy.dynamicScope) ?? DelegationContext.GetCurrentContext().scopeData;

                // The report runs as the policy's creator, in the policy's scope, with the report
                // details rebuilt for this alert; pageIndex - 1 passes 0 as the page argument.
                using (DelegationContext.User(alertPolicy.addedBy, scope))
                    reportsResult = (ReportsResult)ReportHelper.GetReport(pageIndex - 1, ref matchingRecordsCount, reportId, null, profileId, AlertHandler.GetReportDetailsWithUpdatedIF(alert), null, null, -1, true);
                compactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("CompactItems").GetValue(reportsResult.pagedList, null);
                rawCompactItems = (List<Dictionary<int, object>>)reportsResult.pagedList.GetType().GetProperty("RawCompactItems").GetValue(reportsResult.pagedList, null);
                // Gives reportDetails the same keys, pagedList.CompactItems and
                // selectedColumnList, that the other branch gets from GetAsSameViewAlertData.
                reportDetails = new Dictionary<string, object>() { { "pagedList", new Dictionary<string, object>() { { "CompactItems", compactItems } } }, { "selectedColumnList", reportsResult.selectedColumnList } };
                // Only columns with a positive priority are kept, in priority order; see
                // SortColumnsByPriorityOrder.
                profiledAttributeList = SortColumnsByPriorityOrder(ProfiledReportAttributesCache.GetProfiledAttributes(profileId, 1, alert.reportId, alertPolicy.reportDetails));
                alertPolicy.includeAttachments = true;
            }
            else
            {
                // Both branches start with attachments on; only Compare policies can turn them off
                // below.
                alertPolicy.includeAttachments = true;
                Log.Info("from sendtemplatemail alert --> " + alert.ToJsonString(true));
                reportDetails = AlertHandler.GetAsSameViewAlertData(alert, subAlerts, true);
                // Here the column list comes from the same-view data itself, not from the
                // profile's attribute settings, so no priority sorting is applied.
                profiledAttributeList = (List<Dictionary<string, object>>)reportDetails["selectedColumnList"];
                Dictionary<string, object> pagedList = (Dictionary<string, object>)reportDetails["pagedList"];
                compactItems = (List<Dictionary<int, object>>)pagedList["CompactItems"];
                rawCompactItems = (List<Dictionary<int, object>>)pagedList["RawCompactItems"];
                if (reportDetails.ContainsKey("filtersInfo"))
                    output["filtersInfo"] = reportDetails["filtersInfo"];

				Log.Preview("As Same view data -> " + reportDetails.ToJsonString());
                
                // For Compare policies, attachments depend on the value under key 7 in the first
                // raw row, parsed as an integer, where a value above zero includes them. That row
                // must exist and the value must parse, or the exception leaves this method.
                if (alertPolicy.alertSettings.type == AlertSettingsType.Compare)
                {
                    if ((int)alertPolicy.alertSettings.alertRaiseMethod == 0 && compactItems.Count == 1)
                    {
                        alertPolicy.includeAttachments = (int.Parse(rawCompactItems[0][7].ToString()) > 0) ? true : false;
                    }
                    else
                    {
                        alertPolicy.includeAttachments = (int.Parse(rawCompactItems[0][7].ToString()) > 0) ? true : false;
                    }
                }
            }

            // Both log lines write the final table data and columns, tagged with the policy's log
            // id.
            Log.PreviewDetail(alertPolicy.idForLog + " Final Alert table Data " + reportDetails.ToJsonString());
            Log.PreviewDetail(alertPolicy.idForLog + " Included columns " + profiledAttributeList?.ToJsonString());

            // Header cells use the same column list and hidden flags as the data rows, so headers
            // and cells line up.
            string columnsHeader = MailTemplateLoader.Get(MailTemplates.MailTemplates.TableRow).Replace("{value}", GetReportColumnTemplate(profiledAttributeList, alert.reportId));
            // The sheet data and the HTML rows are built from the same inputs, and both stop at 50
            // rows.
            Dictionary<int, List<List<object>>> reportObject = GetAlertReportTableData(compactItems, rawCompactItems, profiledAttributeList, alert.alertId, alert.reportId, includeLink);        
            string template = GetReportTableTemplate(compactItems, rawCompactItems, profiledAttributeList, alert.alertId, includeLink);
            template = columnsHeader + template;

            // Above 50 rows, the table is wrapped and followed by a note that only the top 50 are
            // attached. The note uses the report's plural display name without any choice based on
            // the count.
            if (compactItems.Count > 50)
            {
                string persisntModelDisplayName = ReportConfigCache.Get(alert.reportId).displayPersistentModelName;
                template = $"<tr><td><table cellspacing=0 cellpadding=10px>{template}" + $"</table></td></tr><tr><td>{GetTableSizeRestrcitedMessage(50, persisntModelDisplayName)}</td></tr>";
            }

            output["template"] = template;
            output["reportDetails"] = reportObject;

            return output;
        }

        /// <summary>
        /// Renders one header cell per visible column; a column marked hidden is skipped. A width
        /// of "0" or "" becomes 150, and a missing or empty attributeDisplayName falls back to the
        /// name from AttributesCache for this report. A column with a "title" or "showTooltip" key,
        /// whatever its value, uses the header template with an asterisk. The "attributeId" and
        /// "width" keys must exist, or the indexer throws.
        /// </summary>
        public static string GetReportColumnTemplate(List<Dictionary<string, object>> columns, int reportId = 0)
        {
            string columnValues = "";
            foreach (Dictionary<string, object> dic in columns)
            {
                if (dic.ContainsKey("hidden") && (bool)dic["hidden"])
                    continue;

                int attributeId = Convert.ToInt32(dic["attributeId"].ToString());
                string width = dic["width"].ToString();
                width = (width == "0" || width == "") ? "150" : width;
                string attributeDisplayName = dic.ContainsKey("attributeDisplayName") ? dic["attributeDisplayName"].ToString() : "";
                attributeDisplayName = (attributeDisplayName == "") ? AttributesCache.GetAttributeDisplayName(attributeId, reportId) : attributeDisplayName;
                string column = (dic.ContainsKey("title") || dic.ContainsKey("showTooltip")) ? MailTemplateLoader.Get(MailTemplates.MailTemplates.TableHeaderCellWithAsterisk) : MailTemplateLoader.Get(MailTemplates.MailTemplates.TableHeaderCell);
                column = column.Replace("{value}", attributeDisplayName);
                column = column.Replace("{width}", width);
                columnValues += column;
            }

            return columnValues;
        }

        /// <summary>
        /// Renders up to 50 data rows, one cell per visible column, in the same column order as
        /// GetReportColumnTemplate. Every visible attribute must exist in each row, since
        /// compactItem[attributeId] is read directly, and rawCompactItems needs at least as many
        /// rows. Any exception is logged and the rows built so far are returned.
        /// </summary>
        public static string GetReportTableTemplate(List<Dictionary<int, object>> compactItems, List<Dictionary<int, object>> rawCompactItems, List<Dictionary<string, object>> columns, long alertId = 0, bool includeLink = true)
        {
            string allItems = "";
            try
            {
                int cutOff = compactItems.Count;
                cutOff = (cutOff > 50) ? 50 : cutOff;
                for (int i = 0; i < cutOff; i++)
                {
                    Dictionary<int, object> compactItem = compactItems[i];
                    string columnValues = "";
                    for (int j = 0; j < columns.Count; j++)
                    {
                        if (columns[j].ContainsKey("hidden") && (bool)columns[j]["hidden"])
                            continue;

                        int attributeId = Convert.ToInt32(columns[j]["attributeId"].ToString());

                        string width = columns[j]["width"].ToString();
                        width = (width == "0" || width == "") ? "150" : width;

                        string column = MailTemplateLoader.Get(MailTemplates.MailTemplates.TableCellWithGrayText);

                        // The display value is HTML-encoded before it is placed in the cell.
                        string value = WebUtility.HtmlEncode(compactItem[attributeId].ToString());
                        // If the raw row lacks the attribute, the display value is used instead
                        // for the comparison with "0" below.
                        string rawValue = rawCompactItems[i].ContainsKey(attributeId) ? rawCompactItems[i][attributeId]?.ToString() : value; // Raw value can be null
                        // A cell becomes a link only when its column has showLink true, links are
                        // enabled and the raw value is not "0", so zero counts stay plain text.
                        // The link is built from the alert id, the row index and the attribute id.
                        if (((columns[j].ContainsKey("showLink") && (bool)columns[j]["showLink"])) && includeLink && rawValue != "0")
                        {
                            value = $"<a href={AlertHandler.GetSubAlertCountLink(alertId, i, attributeId)}>{value}</a>";
                        }

                        // A bracketed suffix is shown as gray text: "12 (40%)" gives the value "12
                        // " and the gray text "(40%)", and a value without '(' has no gray part.
                        // The split runs on the encoded value, after any link has been wrapped
                        // around it.
                        string[] strs = value.Split('(');
                        string grayValue = "";
                        if (strs.Length > 1)
                        {
                            grayValue = "(" + strs[1];
                        }

                        column = column.Replace("{value}", strs[0]);
                        column = column.Replace("{grayText}", grayValue);
                        column = column.Replace("{width}", width);

                        columnValues += column;
                    }

                    // Each row's cells go into the TableRow template, and rows are joined with no
                    // separator.
                    string item = MailTemplateLoader.Get(MailTemplates.MailTemplates.TableRow).Replace("{value}", columnValues);

                    allItems += item;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return allItems;
        }

        /// <summary>
        /// Builds the sheet form of an alert table under the key reportId. It starts with a header
        /// row of one ObjectTitle and one ObjectHeader per visible column, followed by up to 50
        /// rows of values. The ObjectTitle has an empty report name, the total row count and the
        /// plural display name, or Rows when that is empty. Its count is the full
        /// compactItems.Count, so it can exceed the number of rows attached. The dictionary entry
        /// is added last, so any exception yields an empty dictionary.
        /// </summary>
        public static Dictionary<int, List<List<object>>> GetAlertReportTableData(List<Dictionary<int, object>> compactItems, List<Dictionary<int, object>> rawCompactItems, List<Dictionary<string, object>> columns, long alertId = 0, int reportId = 0, bool includeLink = true)
        {
            Dictionary<int, List<List<object>>> allItems = new Dictionary<int, List<List<object>>>();
            try
            {
                int cutOff = compactItems.Count;
                cutOff = (cutOff > 50) ? 50 : cutOff;

                // columnValue is the header row and columnValues the whole sheet, header first.
                List<object> columnValue = new List<object>();
                List<List<object>> columnValues =  new List<List<object>>();


                //Excel Header objects
                columnValue.Add(new ObjectTitle() { reportName = "", count = compactItems.Count ,persistentModelDisplayName = ReportConfigCache.Get(reportId).displayPersistentModelName == ""? "Rows": ReportConfigCache.Get(reportId).displayPersistentModelName});

                foreach (Dictionary<string, object> dic in columns)
                {
                    if (dic.ContainsKey("hidden") && (bool)dic["hidden"])
                        continue;

                    int attributeId = Convert.ToInt32(dic["attributeId"].ToString());
                    // width must be a boxed int when present; a missing width or 0 gives 150.
                    dic.TryGetValue("width", out object width);

                    string attributeDisplayName = dic.ContainsKey("attributeDisplayName") ? dic["attributeDisplayName"].ToString() : "";
                    attributeDisplayName = (attributeDisplayName == "") ? AttributesCache.GetAttributeDisplayName(attributeId, reportId) : attributeDisplayName;
                    // Columns with a "title" or "showTooltip" key get the same gray asterisk as
                    // the HTML header, as inline HTML inside the title text.
                    attributeDisplayName = (dic.ContainsKey("title") || dic.ContainsKey("showTooltip")) ? attributeDisplayName + $"<span style=\"font-size:14px; color:gray; vertical-align:middle; padding-left:3px\">*</span>" : attributeDisplayName;

                    //Excel objects add
                    columnValue.Add(new ObjectHeader() { title = attributeDisplayName, width = (width != null && (int)width != 0) ? (int)width : 150 });

                }
                columnValues.Add(columnValue);


                // Data rows follow the header in the same column order, and hidden columns are
                // skipped just as in the header.
                for (int i = 0; i < cutOff; i++)
                {
                    Dictionary<int, object> compactItem = compactItems[i];
                    List<object> listObj = new List<object>();

                    for (int j = 0; j < columns.Count; j++)
                    {
                        if (columns[j].ContainsKey("hidden") && (bool)columns[j]["hidden"])
                            continue;

                        int attributeId = Convert.ToInt32(columns[j]["attributeId"].ToString());

                        string width = columns[j]["width"].ToString();
                        width = (width == "0" || width == "") ? "150" : width;

                        // Values are not HTML-encoded here, unlike the HTML table, but linked
                        // cells still get an anchor tag.
                        string value = compactItem[attributeId].ToString();
                        string rawValue = rawCompactItems[i].ContainsKey(attributeId) ? rawCompactItems[i][attributeId]?.ToString() : value; // Raw value can be null
                        if (((columns[j].ContainsKey("showLink") && (bool)columns[j]["showLink"])) && includeLink && rawValue != "0")
                        {
                            value = $"<a href={AlertHandler.GetSubAlertCountLink(alertId, i, attributeId)}>{value}</a>";
                        }


                        listObj.Add(value);
                    }

                  


                    //Prepare to send as SheetReport
                    columnValues.Add(listObj);
                }
                // A single entry is added, under reportId, which defaults to 0.
                allItems.Add(reportId, columnValues);

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return allItems;
        }

        /// <summary>
        /// Wraps one report's rendered rows in a white card with a "Report" and a "Total" line. The
        /// outer row's id is the report name without spaces, which the anchors in the list link to.
        /// The total uses the exported count, so 120 exported rows show "Total : 120 &lt;name&gt;"
        /// above 50 rendered rows and the size note.
        /// </summary>
        private static string SetReportHeaderInfo(int reportId, int count, string reportTableTemplate)
        {
            bool isExceeded = (count > 50) ? true : false;

            string reportName = ReportConfigCache.Get(reportId).reportName;
            string persisntModelDisplayName = AlertHandler.GetPersistentModelDisplayName(reportId, count);
            persisntModelDisplayName = persisntModelDisplayName == "" ? "Rows" : persisntModelDisplayName;

            // Above 50 the rows are wrapped once more and followed by the note from
            // GetTableSizeRestrcitedMessage.
            if (isExceeded)
            {
                reportTableTemplate = $"<tr><td style=padding-left:0><table cellspacing=0 cellpadding=10px>{reportTableTemplate}</table></td></tr>" + $"<tr><td style=padding-left:0>{GetTableSizeRestrcitedMessage(50, persisntModelDisplayName)}</td></tr>";
            }
            string tableContent = $"<tr><td><table bgcolor=\"white\" cellspacing=0 cellpadding=\"10px\" style=\"padding:3px 20px 20px 20px\">" + reportTableTemplate + "</table></td></tr>";
            string report = "<tr><td>Report</td><td>:</td><td style=\"font-weight:bold\">" + reportName + "</td></tr>";
            string total = $"<tr><td>Total</td><td>:</td><td style=\"font-weight:bold\">{count} {persisntModelDisplayName}</td></tr>";
            string tableHeader = "<tr><td style=\"font-size:14px;padding: 10px 20px 0 20px\"><table>" + report + total + "</table></td></tr>";
            // Spaces are removed from the name for the id; other characters stay as they are.
            return "<tr id=" + reportName.Replace(" ", "") + "><td><table bgcolor=\"white\" width=100%>" + tableHeader + tableContent + "</table></td></tr>";
        }

        public static string GetTableSizeRestrcitedMessage(int count = 50, string persistentModelDisplayName = "Rows")
        {
            // Note text saying that only the first count items are attached; callers in this class
            // pass 50.
            return $"<table><tr><td>Top <b>{count} {persistentModelDisplayName}</b> only attached. Refer attachment(s) for more details.<td></tr></table>";
        }

        /// <summary>
        /// Sends a one-off "Alert Policy Creation Summary" for a policy through the policy's own
        /// notification settings, inside a ScheduledAlertJob task keyed by the policy id. The email
        /// carries the filled AlertSuccessSummary template. The Teams message keeps its name with a
        /// prefix, and its messages are replaced by severity, report and tenant lines.
        /// </summary>
        public static void SendAlertPolicySuccessSummary(AlertPolicy policy)
        {
            string template = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertSuccessSummary);
            string labelTemplate = "";
            // The report config supplies the report name for both the email and the Teams message.
            Reporting.Configuration.ReportConfig reportConfig = Reporting.Configuration.ReportConfigCache.Get(policy.reportDetails.reportId);
            string alertPolicyLink = $"{AppEnvironment.ProductInfo.GetConfiguredEndpoint()}#/product/alerts/edit/{policy.id}";
            // Throws if the AlertSeverity enum config has no entry for the policy's severity; its
            // colour fills {SeverityColor}.
            EnumConfig enumConfig = Reporting.Configuration.CommonEnums.enumsObjectByEnumName["AlertSeverity"][(long)policy.severity];

            template = template.Replace("{PolicyName}", WebUtility.HtmlEncode(policy.name));
            template = template.Replace("{PolicyDescription}", WebUtility.HtmlEncode(policy.description));
            template = template.Replace("{Severity}", ((AlertSeverity)policy.severity).ToString());
            template = template.Replace("{SeverityColor}", enumConfig.color);
            template = template.Replace("{ReportName}", reportConfig.reportName);
            template = template.Replace("{Tenants}", DynamicScopeManager.GetDisplayText(policy.dynamicScope));
            template = template.Replace("{AlertMessage}", WebUtility.HtmlEncode(policy.alertSettingsInfo));
            // {AlertPolicyLink} gets the general policy page link, while alertPolicyLink, the edit
            // link for this policy, is used in the note at the end.
            template = template.Replace("{AlertPolicyLink}", AlertHandler.GetAlertPolicyPageLink());

            if (policy.label != "" && policy.label != null)
            {
                List<Label> labels = new List<Label>();
                if (labels != null && labels.Count > 0)
                {
                    string allLabels = "";
                    for (int i = 0; i < labels.Count; i++)
                    {
                        Label label = labels[i];
                        string labelList = Zalmevan.ProductCore.Essentials.MailTemplates.MailTemplateLoader.Get(Zalmevan.ProductCore.Essentials.MailTemplates.MailTemplates.AlertPolicyLabel);
                        labelList = labelList.Replace("{LabelName}", label.name);
                        labelList = labelList.Replace("{LabelColor}", label.color);
                        if (i == 0)
                        {
                            labelList = "<td>" + labelList + "</td>";
                        }
                        else
                        {
                            labelList = "<td style=padding - left: 5px>" + labelList + "</td>";
                        }

                        allLabels += labelList;
                    }

                    labelTemplate = Zalmevan.ProductCore.Essentials.MailTemplates.MailTemplateLoader.Get(Zalmevan.ProductCore.Essentials.MailTemplates.MailTemplates.AlertPolicyLabelExternalLayer).Replace("{AlertLabels}", allLabels);
                }
            }

            // Whatever labelTemplate holds here replaces {AlertLabels}.
            template = template.Replace("{AlertLabels}", labelTemplate);

            // The same subject names both the task and the email.
            string subject = "Alert Policy Creation Summary: " + policy.name;
            string removeAlertPolicyLimitReachedMessage = $"<br><div style=\"color: gray;font-size:14px;\">Note: Please <a href=\" {alertPolicyLink}\" style=\"color: #006d35\"> <b>login</b></a> to the {ProductConfig.companyName} application if you want to change the alert policy settings.</div><br>";
            template += removeAlertPolicyLimitReachedMessage;



            // The task is prepared with the current user and the subject before it becomes the
            // context task, and Start comes before the notify, so the notification runs between
            // Start and Finish.
            TaskInfo currentTask = TaskInfo.Get<ScheduledAlertJob>((int)policy.id);
            currentTask.PrepareNew(DelegationContext.GetCurrentContext().user.id, subject);
            using (TaskContext.SetTaskContext(currentTask))
            {
                currentTask.Start();
                // The notification runs as the policy's creator.
                using (DelegationContext.User(policy.addedBy, true, true))
                {
                    // NotifyExecutor takes its recipients and channels from the policy; only the
                    // content of the email and Teams notify objects is changed here.
                    NotifyExecutor notifyExecutor = new Zalmevan.ProductCore.Essentials.Notification.Execution.NotifyExecutor(policy, new InternalTaskExecutionLogInfo());
                    EmailNotifyInfo emailNotify = notifyExecutor.GetNotifyObject<EmailNotifyInfo>();
                    emailNotify.SetContent(new Zalmevan.ProductCore.Essentials.EmailHandler.Notify.EmailContent(subject, template));
                    // The product's inline images are attached to the email.
                    emailNotify.SetInlineAttachments(ProductConfig.imageAsinlineAttachment);
                    TeamsNotifyInfo teamsNotify = notifyExecutor.GetNotifyObject<TeamsNotifyInfo>();
                    teamsNotify.Content.Name = "Alert Policy Creation Summary: " + teamsNotify.Content.Name;
                    // Existing messages are cleared first, so only the three summary lines below
                    // are sent.
                    teamsNotify.Content.ClearAllMessages();
                    teamsNotify.Content.AddMessage($"Severity : {AlertPolicyHandler.GetSeverityEmoji(policy.severity)} {(AlertSeverity)policy.severity}");
                    teamsNotify.Content.AddMessage("Reports Used For Alert : " + reportConfig.reportName);
                    teamsNotify.Content.AddMessage("Tenants : " + DynamicScopeManager.GetDisplayText(policy.dynamicScope));
                    // Execute sends over the channels the policy enables, with the content changed
                    // above.
                    notifyExecutor.Execute();
                }
                // The task finishes with a success result once Execute returns; an exception from
                // Execute leaves the method before Finish.
                currentTask.Finish(new TaskResult(true, currentTask.progressInfo));
            }
        }

        /// <summary>
        /// Sends the alert summary to the recipients of the configured alert policies.
        /// </summary>
        /// <param name="value">Duration of the summary</param>
        /// <param name="includeOnlyExceeded">Include only the policies that reached the notification limit</param>
        /// <returns></returns>
        public static async Task<bool> TriggerSummaryForLimitExceededPolicies(string value = "", bool includeOnlyExceeded = false)
        {
            // The method contains no await, so all work runs synchronously before the returned
            // task completes. It returns true in every path, including skips and logged failures.
            try
            {
                // Demo mode and the disableAlertSummaryEmail setting both stop before any query or
                // send.
                if (AppConfig.IsDemoMode)
                {
                    Log.Info("Not executed trigger summary as its in demo mode");
                    return true;
                }

                if (AppConfig.ReadConfig<bool>("disableAlertSummaryEmail"))
                {
                    Log.Info("Not executed as Daily Alert Summary Email Notification is disabled.");
                    return true;
                }


                // An empty duration becomes "1", and that same value goes to
                // GetAlertSummaryContent and to ParseDateTimeValue below, so both work on one
                // window.
                value = value == "" ? "1" : value;
                // The filter receives every recipient and policy pair together with the parsed
                // window and returns the pairs to keep.
                Dictionary<NotifyType, Dictionary<string, dynamic>> recipientAndAlertPolicySummaryContentWithNotifyTypesAsKey = GetAlertSummaryContent("", value, (alertPolicyToRecipient, dateValue) =>
                {
                    Log.Preview($"Checking limit exceeded policies for preparing summary includeOnlyExceeded:{includeOnlyExceeded}");
                    List<AlertPolicyToRecipient> queriedRecipientObjects = new List<AlertPolicyToRecipient>();
                    Conjunction conjunction = new Conjunction();
                    // Both bounds are exclusive: generatedDate must lie strictly between startDate
                    // and endDate.
                    conjunction.Add(ReportHelper.GetRestriction(AlertNotificationCount.Fields.generatedDate, ComparisonOperator.GreaterThan, dateValue["startDate"], null));
                    conjunction.Add(ReportHelper.GetRestriction(AlertNotificationCount.Fields.generatedDate, ComparisonOperator.LesserThan, dateValue["endDate"], null));
                    if (includeOnlyExceeded)
                    {
                        // In this mode a pair is kept only if its policy has a limit-reached count
                        // row in the window; at most 1000 rows are read.
                        conjunction.Add(ReportHelper.GetRestriction(AlertNotificationCount.Fields.isLimitReached, ComparisonOperator.Equal, true, null));
                        Dictionary<long, AlertNotificationCount> limitexceededPolicies = new Dictionary<long, AlertNotificationCount>();
                        // Set limit to 1000 for safeguard.
                        IEnumerable<AlertNotificationCount> exceededAlertNotificationPolicies = DBService.FetchDatabaseItems<AlertNotificationCount>(conjunction, null, 1000);
                        foreach(AlertNotificationCount alertNotification in exceededAlertNotificationPolicies)
                        {
                            // policyId is the dictionary key, so a second row for the same policy
                            // makes Add throw. That exception leaves the filter, and
                            // GetAlertSummaryContent's catch then returns an empty result, so
                            // nothing is sent.
                            limitexceededPolicies.Add(alertNotification.policyId, alertNotification);
                        }

                        foreach (AlertPolicyToRecipient policyToRecipient in alertPolicyToRecipient)
                        {
                            if (limitexceededPolicies.ContainsKey(policyToRecipient.alertPolicyId))
                            {
                                queriedRecipientObjects.Add(policyToRecipient);
                            }
                        }

                        // Logs the restriction and the kept pairs.
                        Log.Preview($"Limit Exceeded Policies -- {conjunction} -- {queriedRecipientObjects.ToJsonString()}");
                        return queriedRecipientObjects;
                    }
                    else
                    {
                        // Otherwise the choice is all or nothing: if any count row exists in the
                        // window, every pair is kept, and if none exists, the empty list removes
                        // every pair.
                        AlertNotificationCount anyOccuranceOfAlertsGeneratedByPolicy = DBService.FetchDatabaseFirstItem<AlertNotificationCount>(conjunction);
                        if (anyOccuranceOfAlertsGeneratedByPolicy == null)
                        {
                            Log.Preview($"No Alert Triggered Policies available for Preparing Summary {conjunction}");
                            return queriedRecipientObjects; 
                        }
                        else
                        {
                            Log.Preview($"Alert Triggered Policies -- {conjunction} -- {alertPolicyToRecipient.ToJsonString()}");
                            return alertPolicyToRecipient;
                        }
                    }
                });

                if (recipientAndAlertPolicySummaryContentWithNotifyTypesAsKey != null)
                {
                    // Only to notify date & time
                    Dictionary<string, DateTime> dateValue = AlertPolicyHandler.ParseDateTimeValue(value);
                    // The subject date is the humanised end date with its last five characters
                    // removed; a string shorter than five characters makes Remove throw.
                    string date = ValueTransformer.ValueTransformer.DateTransformer_dateHumanizeWithMonthName(dateValue["endDate"], null);
                    date = date.Remove(date.Length - 5);

                    foreach (KeyValuePair<NotifyType, Dictionary<string, dynamic>> recipientAndAlertPolicySummaryContentWithNotifyTypeAsKey in recipientAndAlertPolicySummaryContentWithNotifyTypesAsKey)
                    {
                        // Email entries are keyed by address and carry an HTML string, so the
                        // dynamic value becomes the body through ToString.
                        if (recipientAndAlertPolicySummaryContentWithNotifyTypeAsKey.Key == NotifyType.Email)
                        {
                            foreach (KeyValuePair<string, dynamic> recipientsAndAlertPolicyContent in recipientAndAlertPolicySummaryContentWithNotifyTypeAsKey.Value)
                            {
                                Log.Preview("Sending alert summary email to - " + recipientsAndAlertPolicyContent.Key);
                                // A fixed greeting is placed before the summary HTML.
                                string mailBody = "<div style=\"font-size:13px;\">Hello Admin,<br/><br/> Please find yesterday's summary of Alerts triggered in " + ProductConfig.companyName + " along with the Alert Policies that triggered those alerts.</div>" + recipientsAndAlertPolicyContent.Value.ToString();
                                // Each address gets its own Simple user mail with the inline
                                // images, sent through a Notify object that enables only the Email
                                // type.
                                EmailNotifyInfo emailNotifyInfo = new EmailNotifyInfo
                                {
                                    MailContentType = MailContentType.Simple,
                                    IsEnabled = true,
                                    MailType = MailType.User,
                                    Recipients = new EmailRecipients
                                    {
                                        ToRecipients = new HashSet<RecipientIdentity>
                                        {
                                            new RecipientIdentity
                                            {
                                                Email = recipientsAndAlertPolicyContent.Key,
                                            }
                                        }
                                    },
                                    Content = new Zalmevan.ProductCore.Essentials.EmailHandler.Notify.EmailContent(ProductConfig.companyName + " Alert Summary - " + date, mailBody),
                                    Attachments = new EmailAttachments
                                    {
                                        InlineAttachments = ProductConfig.imageAsinlineAttachment
                                    }
                                };

                                // A separate Notify and executor per address means each recipient
                                // gets an individual message.
                                Notification.Config.Notify notify = new Notification.Config.Notify();

                                notify.Notifies = new Dictionary<NotifyType, dynamic>
                                {
                                    { NotifyType.Email,  emailNotifyInfo }
                                };

                                notify.SendNotifyOn = new HashSet<NotifyType>
                                {
                                    NotifyType.Email
                                };

                                var notifyExecutor = new Notification.Execution.NotifyExecutor(notify, new Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.InternalTaskExecutionLogInfo());
                                notifyExecutor.Execute();
                            }
                        }

                        if (recipientAndAlertPolicySummaryContentWithNotifyTypeAsKey.Key == NotifyType.Teams)
                        {
                            foreach (KeyValuePair<string, dynamic> recipientsAndAlertPolicyContent in recipientAndAlertPolicySummaryContentWithNotifyTypeAsKey.Value)
                            {
                                Log.Preview("Sending alert summary teams message to - " + recipientsAndAlertPolicyContent.Key);
                                // Teams keys were built in GetAlertSummaryContent as tenant id,
                                // recipient type, email and object id joined with '|', and are
                                // split back here. A '|' inside any part would shift the fields.
                                List<string> recipientsDetails = recipientsAndAlertPolicyContent.Key.Split('|').ToList();
                                HashSet<TeamsRecipientsInfo> teamsRecipientsInfos = new HashSet<TeamsRecipientsInfo>
                                {
                                    new TeamsRecipientsInfo
                                    {
                                        // The tenant id must parse as an int, and an unparsable
                                        // recipient type becomes None.
                                        TenantId = int.Parse(recipientsDetails[0]),
                                        RecipientType = EnumUtil.EnumParser<TeamsRecipientType>(recipientsDetails[1], TeamsRecipientType.None),
                                        Recipients = new HashSet<RecipientIdentity>
                                        {
                                            new RecipientIdentity
                                            {
                                                Email = recipientsDetails[2],
                                                ObjectId = recipientsDetails[3],
                                            }
                                        }
                                    }
                                };

                                // The Teams value is the list of message lines built for this
                                // recipient.
                                List<string> messages = recipientsAndAlertPolicyContent.Value;
                                TeamsNotifyInfo teamsNotifyInfo = new TeamsNotifyInfo
                                {
                                    IsEnabled = true,
                                    Recipients = new TeamsRecipients
                                    {
                                        RecipientsInfo = teamsRecipientsInfos
                                    },
                                    Content = new TeamsContent
                                    {
                                        Messages = messages
                                    },
                                    TemplateId = 3
                                };

                                // As with email, each recipient gets its own Notify that enables
                                // only the Teams type.
                                Notification.Config.Notify notify = new Notification.Config.Notify();
                                notify.Notifies = new Dictionary<NotifyType, dynamic>
                                {
                                    { NotifyType.Teams,  teamsNotifyInfo }
                                };

                                notify.SendNotifyOn = new HashSet<NotifyType>
                                {
                                    NotifyType.Teams
                                };

                                var notifyExecutor = new Notification.Execution.NotifyExecutor(notify, new Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.InternalTaskExecutionLogInfo());
                                notifyExecutor.Execute();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }

        /// <summary>
        /// Generic method which can be used for triggering summary of all alert policies
        /// </summary>
        /// <param name="email">Email to which summary has to be triggered</param>
        /// <param name="value">Duration of the summary</param>
        /// <param name="policyFilter">Filter for the policy recipients</param>
        /// <returns>Returns dictionary with notify type as key and recipients with summary content to be notified as value</returns>
        private static Dictionary<NotifyType, Dictionary<string, dynamic>> GetAlertSummaryContent(string email = "", string value = "", Func<List<AlertPolicyToRecipient>, Dictionary<string, DateTime>, List<AlertPolicyToRecipient>> policyFilter = null)
        {
            // Returns, for each notify type, a dictionary from recipient key to content: HTML for
            // email addresses and a list of message lines for Teams recipients. A recipient whose
            // policies produced no alerts is left out. Any exception is logged and the partly
            // filled result is returned.
            Dictionary<NotifyType, Dictionary<string, dynamic>> reportSummaryBasedOnNotifyType = new Dictionary<NotifyType, Dictionary<string, dynamic>>();
            try
            {
                Log.Preview("Preparing to send alert summary for " + email);
                // All templates are loaded once and reused for every recipient.
                string statusWise = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertPercentageIncrement);
                string statusWiseDecrease = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertPercentageDecrement);
                string AlertCountTemplate = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertCount);
                string alertPolicyRow = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertPolicyRow);

                string alertPolicyCountTemplate = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertPolicyRowCount);

                string alertCountHeaderRow = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertSummaryHeaderCount);
                string statusTemplate = MailTemplateLoader.Get(MailTemplates.MailTemplates.AlertSummary);
                // Status images keyed by label. Labels for statuses 0 and 1 come from AlertStatus
                // names, so those names must match the keys here for the lookup further down to
                // succeed.
                Dictionary<string, string> imageMagesCode = new Dictionary<string, string>()
                {
                    {"Total", MailTemplateLoader.Get(MailTemplates.MailTemplates.TotalAlertImage) },
                    { AlertStatus.Open.ToString(), MailTemplateLoader.Get(MailTemplates.MailTemplates.OpenAlertImage) },
                    { AlertStatus.Investigating.ToString(), MailTemplateLoader.Get(MailTemplates.MailTemplates.InvestigatingAlertImage) },
                };
                // Parsed once and used for the current window, the previous window, the links and
                // the heading.
                Dictionary<string, DateTime> dateValue = AlertPolicyHandler.ParseDateTimeValue(value);

                // Recipient has multiple policy mapping
                Dictionary<string, List<long>> emailToAlertIds = new Dictionary<string, List<long>>();
                // Both maps go from a recipient key to the ids of the policies that notify that
                // recipient.
                Dictionary<string, List<long>> teamsToAlertIds = new Dictionary<string, List<long>>();

                Dictionary<long, AlertPolicy> alertPolicyDict = new Dictionary<long, AlertPolicy>();
                // Only policies with ids at or above CUSTOM_ALERT_POLICY_START_RANGE are read, at
                // most 1000 of them. A policy whose Notify config is missing or has notifications
                // off is ignored entirely.
                foreach (AlertPolicy alertPolicy in DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.Ge(AlertPolicy.Fields.id, AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE), top: 1000))
                {
                    Notification.Config.Notify notify = Notification.Config.Notify.Get(alertPolicy);
                    if (notify != null && notify.SendNotication)
                    {
                        if (notify.SendNotifyOn.Contains(NotifyType.Email))
                        {
                            // The stored notify entry is dynamic, so a JSON round trip turns it
                            // into a typed object.
                            EmailNotifyInfo emailNotifyInfo = (notify.Notifies[NotifyType.Email] as object).ToJsonString().DeserializeFromJson<EmailNotifyInfo>(true, false);
                            if (emailNotifyInfo != null)
                            {
                                // A recipient on several policies collects all their ids; a policy
                                // listing the same address twice adds its id twice.
                                foreach (var notifyEmail in emailNotifyInfo.Recipients.RecipientsList)
                                {
                                    if (emailToAlertIds.NotContainsKey(notifyEmail))
                                        emailToAlertIds.Add(notifyEmail, new List<long>());
                                    emailToAlertIds[notifyEmail].Add(alertPolicy.id);
                                }
                            }
                        }
                        if (notify.SendNotifyOn.Contains(NotifyType.Teams))
                        {
                            TeamsNotifyInfo teamsNotifyInfo = (notify.Notifies[NotifyType.Teams] as object).ToJsonString().DeserializeFromJson<TeamsNotifyInfo>(true, false);
                            if (teamsNotifyInfo != null)
                            {
                                foreach (var notifyTeams in teamsNotifyInfo.Recipients.RecipientsInfo)
                                {
                                    foreach (var recipientIdentity in notifyTeams.Recipients)
                                    {
                                        // Each Teams recipient is identified by tenant, recipient
                                        // type, email and object id joined with '|'; the sender
                                        // splits this key back into those four parts.
                                        string key = $"{notifyTeams.TenantId}|{notifyTeams.RecipientType}|{recipientIdentity.Email}|{recipientIdentity.ObjectId}";
                                        if (teamsToAlertIds.NotContainsKey(key))
                                            teamsToAlertIds.Add(key, new List<long>());
                                        teamsToAlertIds[key].Add(alertPolicy.id);
                                    }
                                }
                            }
                        }
                        // Only policies with notifications on enter alertPolicyDict, and only
                        // their alerts are counted below.
                        if (alertPolicyDict.NotContainsKey(alertPolicy.id))
                            alertPolicyDict.Add(alertPolicy.id, alertPolicy);
                    }
                }

                // Only the recipient and policy pairs that the filter keeps are summarised
                if (policyFilter != null)
                {
                    // All pairs from both channels go through the filter at once. Pairs it does
                    // not return are removed from the recipients' lists, so a recipient can end up
                    // with an empty list. Membership depends on how AlertPolicyToRecipient defines
                    // equality, since new instances are compared.
                    HashSet<AlertPolicyToRecipient> keptPolicyToRecipients = new HashSet<AlertPolicyToRecipient>(policyFilter(emailToAlertIds.Concat(teamsToAlertIds).SelectMany(entry => entry.Value.Select(alertPolicyId => new AlertPolicyToRecipient(alertPolicyId, entry.Key))).ToList(), dateValue));
                    foreach (KeyValuePair<string, List<long>> recipientToAlertIds in emailToAlertIds.Concat(teamsToAlertIds))
                        recipientToAlertIds.Value.RemoveAll(alertPolicyId => !keptPolicyToRecipients.Contains(new AlertPolicyToRecipient(alertPolicyId, recipientToAlertIds.Key)));
                }

                // -1 stands for the total across statuses, while 0 and 1 are cast to AlertStatus.
                // This order sets the order of the counters in the summary.
                List<int> indexList = new List<int>() { -1, 0, 1 };

                // Both maps go from policy id to status index to its stats; the previous-window
                // map stays empty when no duration applies.
                Dictionary<long, Dictionary<int, AlertStatProps>> statusWiseData = new Dictionary<long, Dictionary<int, AlertStatProps>>();
                Dictionary<long, Dictionary<int, AlertStatProps>> statusWisePrevData = new Dictionary<long, Dictionary<int, AlertStatProps>>();

                Log.Preview("Configured Alert policeis are -- " + alertPolicyDict?.ToJsonString());

                // Both channels are processed by one loop below, keyed by notify type.
                Dictionary<NotifyType, Dictionary<string, List<long>>> recipientsToAlertIds = new Dictionary<NotifyType, Dictionary<string, List<long>>>();
                recipientsToAlertIds.Add(NotifyType.Email, emailToAlertIds);
                recipientsToAlertIds.Add(NotifyType.Teams, teamsToAlertIds);

                Log.Preview("recipientsToAlertIds -> " + recipientsToAlertIds.ToJsonString(true));

                Conjunction policyInClauseFilter = new Conjunction();
                // With no policies, no policy restriction is added, so the queries below are not
                // limited to any policy ids.
                if (alertPolicyDict.Count > 0)
                    policyInClauseFilter.Add(ReportHelper.GetRestriction(Alerts.Fields.alertPolicyId, ComparisonOperator.In, alertPolicyDict.Keys.ToList().Cast<object>().ToArray()));

                // Time windows apply only to a non-empty duration other than "-1". Otherwise no
                // previous-window data is fetched and the current query has no time bounds.
                if (value != "" && value != "-1" && value != null)
                {
                    // Fetch for yesterdays count 
                    Conjunction conj = new Conjunction();
                    // conj holds a reference to policyInClauseFilter itself, not a copy of its
                    // restrictions.
                    conj.Add(policyInClauseFilter);
                    DateTime startDate = dateValue["startDate"];
                    // The previous window ends where the current one starts. With a start at
                    // midnight of day D and an end at midnight of D+1, start minus end is -1 day.
                    // One more second makes it -1 day -1 s, Days truncates that to -1, and the
                    // previous window becomes D-1 to D.
                    TimeSpan diffValue = startDate.Subtract(dateValue["endDate"]);
                    diffValue = diffValue.Add(new TimeSpan(0, 0, 0, -1));
                    int days = diffValue.Days;
                    conj.Add(ReportHelper.GetRestriction(Alerts.Fields.generatedTime, ComparisonOperator.GreaterThan, dateValue["startDate"].AddDays(days), null));
                    conj.Add(ReportHelper.GetRestriction(Alerts.Fields.generatedTime, ComparisonOperator.LesserThan, dateValue["startDate"], null));
                    // Only alerts with ids at or above CUSTOM_ALERT_START_RANGE are counted, in
                    // both windows.
                    conj.Add(ReportHelper.GetRestriction(nameof(Alerts.alertId), ComparisonOperator.GreaterThanEqualTo, AlertEngine.CUSTOM_ALERT_START_RANGE));
                    // Ordering passed in: the status count descending, then the summed severity
                    // ascending.
                    statusWisePrevData = AlertSummaryHelper.PolicyWiseByStatus(conj, alertPolicyDict, false, new List<Order>()
                    {
                        Order.Desc(Projections.Count(Alerts.Fields.status)), Order.Asc(Projections.Sum(Alerts.Fields.severity))
                    });

                    // The current-window bounds are added only after the previous-window query has
                    // run. Because conj holds this same Conjunction, adding them earlier would
                    // also have restricted that query.
                    policyInClauseFilter.Add(ReportHelper.GetRestriction(Alerts.Fields.generatedTime, ComparisonOperator.GreaterThan, dateValue["startDate"], null));
                    policyInClauseFilter.Add(ReportHelper.GetRestriction(Alerts.Fields.generatedTime, ComparisonOperator.LesserThan, dateValue["endDate"], null));
                    policyInClauseFilter.Add(ReportHelper.GetRestriction(nameof(Alerts.alertId), ComparisonOperator.GreaterThanEqualTo, AlertEngine.CUSTOM_ALERT_START_RANGE));
                }

                // After this query, policies are reordered by their total (-1) count ascending;
                // every entry must have a -1 status, or that lookup throws.
                statusWiseData = AlertSummaryHelper.PolicyWiseByStatus(policyInClauseFilter, alertPolicyDict, false, new List<Order>()
                {
                     Order.Desc(Projections.Count(Alerts.Fields.status)), Order.Asc(Projections.Sum(Alerts.Fields.severity))
                });

                // ordering Alert policies with the count key
                statusWiseData = statusWiseData.OrderBy(entry => entry.Value[-1].count).ToDictionary(pair => pair.Key, pair => pair.Value);
                Log.Preview($"Current and prev stats are fetched {statusWiseData?.ToJsonString(true)} -- {statusWisePrevData?.ToJsonString(true)}");

                foreach (var recipientEntries in recipientsToAlertIds)
                {
                    Dictionary<string, dynamic> statusWiseRowsBasedOnRecipients = new Dictionary<string, dynamic>();
                    foreach (var recipientEntry in recipientEntries.Value)
                    {
                        Log.Preview($"Processing for recipient - {recipientEntry.Key} - Total Policy Count:{recipientEntry.Value.Count} Policies:{recipientEntry.Value.ToJsonString()}");
                        Dictionary<long, Dictionary<int, AlertStatProps>> currStatusWiseByPolicy = new Dictionary<long, Dictionary<int, AlertStatProps>>();
                        Dictionary<long, Dictionary<int, AlertStatProps>> prevStattusWiseByPolicy = new Dictionary<long, Dictionary<int, AlertStatProps>>();
                        // The JSON round trip gives each recipient its own copy, so whatever
                        // UpdateDifference does to these dictionaries does not carry over to the
                        // next recipient.
                        Dictionary<long, Dictionary<int, AlertStatProps>> statusWiseDataTemp = statusWiseData.ToJsonString().DeserializeFromJson<Dictionary<long, Dictionary<int, AlertStatProps>>>(true, false);
                        Dictionary<long, Dictionary<int, AlertStatProps>> statusWisePrevDataTemp = statusWisePrevData.ToJsonString().DeserializeFromJson<Dictionary<long, Dictionary<int, AlertStatProps>>>(true, false);

                        // Keeps only the policies this recipient receives, in both windows.
                        currStatusWiseByPolicy = statusWiseDataTemp.Where(kvp => recipientEntry.Value.Contains(kvp.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
                        prevStattusWiseByPolicy = statusWisePrevDataTemp.Where(kvp => recipientEntry.Value.Contains(kvp.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
                        Log.Preview($"Recipient:{recipientEntry.Key} Count:{currStatusWiseByPolicy.Keys.Count} Policies:{currStatusWiseByPolicy.Keys.ToJsonString()}");

                        // The previous window's stats are passed alongside the current ones for
                        // this recipient's policies.
                        AlertSummaryHelper.UpdateDifference(currStatusWiseByPolicy, prevStattusWiseByPolicy, true);
                        Log.Preview("Current => " + currStatusWiseByPolicy.ToJsonString(true));

                        // A -1 entry is expected in currStatusWiseByPolicy after UpdateDifference,
                        // holding totals per status, and a zero total skips the recipient. Because
                        // of this check the -1 status below is never skipped, so statusList always
                        // starts with -1.
                        if (currStatusWiseByPolicy[-1][-1].count == 0) // If the alerts are not generated by policy for particular recipient (email/teams), continue for other policies
                            continue;

                        // List later can be used for teams
                        List<string> forTeams = new List<string>();
                        // Plain lines collected for Teams; bold text uses ** markers.
                        forTeams.Add("Hello Admin,");
                        forTeams.Add("Please find yesterday's summary of Alerts triggered in ZalmeVan along with the Alert Policies that triggered those alerts.");
                        forTeams.Add("**" + AlertHandler.GetDateDuration(dateValue) + " Alert Summary**");

                        string stsTemplate = "";

                        int index = 0;
                        List<int> statusList = new List<int>();
                        do
                        {
                            // Walks -1, 0 and 1. Status 1 is skipped when absent, and any present
                            // status with count 0 is skipped. A missing -1 or 0 is shown with an
                            // empty AlertStatProps.
                            int statusIndex = indexList[index];
                            index++;
                            Log.Info($"Checking StatusId:{statusIndex}");
                            // Skip & continue if new alerts not found
                            if (currStatusWiseByPolicy[-1].NotContainsKey(statusIndex) && statusIndex == indexList[2])
                                continue;

                            if (currStatusWiseByPolicy[-1].ContainsKey(statusIndex) && currStatusWiseByPolicy[-1][statusIndex].count == 0)
                            {
                                Log.Preview($"No Alerts found for status:{statusIndex}:{((AlertStatus)statusIndex).ToString()}");
                                continue;
                            }

                            // statusList records the statuses shown in the header, so every policy
                            // row below shows the same columns.
                            statusList.Add(statusIndex);
                            AlertStatProps statusInfo = (currStatusWiseByPolicy[-1].ContainsKey(statusIndex)) ? currStatusWiseByPolicy[-1][statusIndex] : new AlertStatProps();
                            // -1 is labelled Total, and the label also picks the status image and
                            // the Teams line.
                            string label = statusIndex == -1 ? "Total" : ((AlertStatus)statusIndex).ToString();

                            // HTML template generation
                            string alertCountHeaderItem = AlertCountTemplate.Replace("{alertCount}", statusInfo.count.ToString());
                            alertCountHeaderItem = alertCountHeaderItem.Replace("{alertType}", label);
                            // Zero counts lose their href and are dimmed to opacity 0.5. Other
                            // counts link to the alert list for this status, this recipient's
                            // policies and the duration.
                            alertCountHeaderItem = statusInfo.count == 0 ? alertCountHeaderItem.Replace("href={alertLink}", "") : alertCountHeaderItem.Replace("{alertLink}", AlertHandler.GetAlertSummaryCountLink(value, statusIndex, currStatusWiseByPolicy.Keys.ToList(), alertPolicyDict, true));
                            // The header counters reuse the per-policy AlertCount template with
                            // its font sizes enlarged by plain string replacement, so the template
                            // must contain these exact style strings.
                            alertCountHeaderItem = alertCountHeaderItem.Replace("font-size:33px", "font-size:40px");
                            alertCountHeaderItem = alertCountHeaderItem.Replace("font-size:17px", "font-size:20px");
                            alertCountHeaderItem = alertCountHeaderItem.Replace("font-size:11px", "font-size:14px");
                            alertCountHeaderItem = (statusInfo.count == 0) ? alertCountHeaderItem.Replace("opacity:unset", "opacity:0.5") : alertCountHeaderItem;
                            // Increase and decrease use different templates, and the percentage is
                            // inserted as it is.
                            string percentage = statusInfo.isIncrement ? statusWise : statusWiseDecrease;
                            percentage = percentage.Replace("{percentage}", statusInfo.percentage.ToString());
                            percentage = statusInfo.count == 0 ? percentage.Replace("opacity:unset", "opacity:0.5") : percentage;
                            // Each status yields a header cell with its count, percentage and
                            // image, appended in walk order.
                            string aletCountHeader = alertCountHeaderRow.Replace("{alertCount}", alertCountHeaderItem);
                            aletCountHeader = aletCountHeader.Replace("{alertPercentage}", percentage);
                            aletCountHeader = aletCountHeader.Replace("{statusImage}", imageMagesCode[label]);
                            stsTemplate = stsTemplate + aletCountHeader;

                            forTeams.Add($"{label} Alerts: {statusInfo.count}, ({statusInfo.percentage}%)");
                        }
                        while (index < indexList.Count);


                        forTeams.Add("**Triggered Alert Policies**");

                        string alertPolicyTemplates = "";

                        // Minus one because the -1 totals entry is among the keys.
                        forTeams.Add($"{currStatusWiseByPolicy.Keys.Count - 1} Alert Polices");
                        foreach (KeyValuePair<long, Dictionary<int, AlertStatProps>> alertPolicyEntry in currStatusWiseByPolicy)
                        {
                            // The -1 totals entry was already shown in the header.
                            if (alertPolicyEntry.Key == -1)
                                continue;

                            // Each policy row gets the policy's HTML-encoded name and the colour
                            // of its severity from the AlertSeverity enum config.
                            string requiredItem = alertPolicyRow.Replace("{alertPolicyName}", WebUtility.HtmlEncode(alertPolicyDict[alertPolicyEntry.Key].name));
                            forTeams.Add($"**{alertPolicyDict[alertPolicyEntry.Key].name}**");
                            long severity = alertPolicyDict[alertPolicyEntry.Key].severity;
                            EnumConfig enumConfig = Reporting.Configuration.CommonEnums.enumsObjectByEnumName["AlertSeverity"][severity];
                            requiredItem = requiredItem.Replace("{severitycolor}", enumConfig.color);
                            string alertPolicyCountHtml = "";
                            // Per-policy counters use the same statuses as the header, including
                            // statuses where this policy has 0, which are dimmed and not linked.
                            foreach (int statusIndex in statusList)
                            {
                                AlertStatProps statusInfo = (alertPolicyEntry.Value.ContainsKey(statusIndex)) ? alertPolicyEntry.Value[statusIndex] : new AlertStatProps();
                                string label = statusIndex == -1 ? "Total" : ((AlertStatus)statusIndex).ToString();
                                // HTML template generation
                                string alertCountHeaderItem = AlertCountTemplate.Replace("{alertType}", label);
                                alertCountHeaderItem = alertCountHeaderItem.Replace("{alertCount}", statusInfo.count.ToString());
                                // These links are limited to this one policy.
                                alertCountHeaderItem = statusInfo.count == 0 ? alertCountHeaderItem.Replace("href={alertLink}", "") : alertCountHeaderItem.Replace("{alertLink}", AlertHandler.GetAlertSummaryCountLink(value, statusIndex, new List<long>() { alertPolicyEntry.Key }, new Dictionary<long, AlertPolicy> { { alertPolicyEntry.Key, alertPolicyDict[alertPolicyEntry.Key] } }, true));
                                alertCountHeaderItem = (statusInfo.count == 0) ? alertCountHeaderItem.Replace("opacity:unset", "opacity:0.5") : alertCountHeaderItem;
                                string percentage = statusInfo.isIncrement ? statusWise : statusWiseDecrease;
                                percentage = percentage.Replace("{percentage}", statusInfo.percentage.ToString());
                                percentage = (statusInfo.count == 0) ? percentage.Replace("opacity:unset", "opacity:0.5") : percentage;
                                string alertPolicyCount = alertPolicyCountTemplate.Replace("{alertCount}", alertCountHeaderItem);
                                alertPolicyCount = alertPolicyCount.Replace("{alertPercentage}", percentage);
                                alertPolicyCountHtml = alertPolicyCountHtml + alertPolicyCount;

                                // Rows alert policy name, alert status, alert count
                                forTeams.Add($"{label} Alerts: {statusInfo.count}, ({statusInfo.percentage}%)");

                                Log.Preview($"Policy Row : {alertPolicyEntry.Key} : {label} : {statusInfo.ToJsonString()}");
                            }

                            // Each policy row gets its counters and is appended to the policy
                            // list.
                            requiredItem = requiredItem.Replace("{alertPolicyCount}", alertPolicyCountHtml);
                            alertPolicyTemplates = alertPolicyTemplates + requiredItem;
                        }

                        // The header counters, policy rows and count fill the AlertSummary
                        // template.
                        string summaryHTML = statusTemplate.Replace("{headerCount}", stsTemplate);
                        summaryHTML = summaryHTML.Replace("{alertPoicyInfo}", alertPolicyTemplates);
                        summaryHTML = summaryHTML.Replace("{alertPolicyCount}", (currStatusWiseByPolicy.Keys.Count - 1).ToString());// As includes Overall summary record
                        // The overall link uses statusList[0], which is -1 as shown above.
                        summaryHTML = summaryHTML.Replace("{alertPolicyCountLink}", AlertHandler.GetAlertSummaryCountLink(value, statusList[0], currStatusWiseByPolicy.Keys.ToList(), alertPolicyDict, true));
                        summaryHTML = summaryHTML.Replace("{duration}", AlertHandler.GetDateDuration(dateValue));
                        // The summary is placed in the header layout before {alertLink} is
                        // replaced, so any {alertLink} left in that layout gets the all-status
                        // link for this recipient's policies.
                        summaryHTML = MailTemplateLoader.Get(MailTemplates.MailTemplates.ZalmeVanHeader).Replace("{content}", summaryHTML);
                        summaryHTML = summaryHTML.Replace("{alertLink}", AlertHandler.GetAlertSummaryCountLink(value, -1, currStatusWiseByPolicy.Keys.ToList(), alertPolicyDict, true));

                        // Token type used for indicating, how the notification is triggered
                        if (recipientEntries.Key == NotifyType.Email)
                            statusWiseRowsBasedOnRecipients.Add(recipientEntry.Key, summaryHTML);
                        // Token type used for indicating, how the notification is triggered
                        else if (recipientEntries.Key == NotifyType.Teams)
                            statusWiseRowsBasedOnRecipients.Add(recipientEntry.Key, forTeams);
                    }
                    // Email recipients get the HTML and Teams recipients the list of lines; each
                    // recipient key occurs once per notify type, so the Add above cannot collide.
                    reportSummaryBasedOnNotifyType.Add(recipientEntries.Key, statusWiseRowsBasedOnRecipients);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return reportSummaryBasedOnNotifyType;
        }

        /// <summary>
        /// Sends invitaion mails to user when Add Admin actions is performed.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="accountWhoIsSendingMail"></param>
        /// <param name="templateId"></param>
        /// <returns></returns>
        public static async Task<bool> Invite(Account account, Account accountWhoIsSendingMail, int templateId)
        {
            // Sends an invitation mail to a newly added admin. An account without a mail address,
            // null or "-", is invited at its login name.
            string email = account.mail;

            if (email == "-" || email == null)
            {
                email = account.loginName;
            }

            string userName = account.displayName;
            string by = accountWhoIsSendingMail.displayName;
            // The sender's address shown in the invitation falls back to the login name when mail
            // is null or empty.
            string supportEmail = accountWhoIsSendingMail.mail.IsNullOrEmpty() ? accountWhoIsSendingMail.loginName : accountWhoIsSendingMail.mail;

            // The configured product endpoint is used as both link targets in the first paragraph.
            string productURL = ProductInfo.GetConfiguredEndpoint();

            string machineName = Environment.MachineName;

            Dictionary<string, string> contents = new Dictionary<string, string>();

            // Each key fills the matching placeholder of the InvitingAdmin template.
            contents["greetingsName"] = userName;
            contents["by"] = by;
            contents["supportEmail"] = supportEmail;
            string subject = by + "’s invite to access " + ProductConfig.productName + ".";
            contents["paragraph1"] = $"You’re granted access to {ProductConfig.productName} by {by}({supportEmail}). You can login using <a style=\"color: #2196f3;\" href=\"{productURL}\" target=\"_blank\" style=\"color: #006d35\"> <b> this link </b></a> or by entering <a style=\"color: #006d35\" href=\"{productURL}\" target=\"_blank\" > <b>{productURL}</b> </a> in your browser.";
            contents["paragraph2"] = $"<i>Note: This email was sent by {by} using {ProductConfig.productName}.</i>";
            contents["machineName"] = machineName;

            // ReplaceContents fills the InvitingAdmin template's placeholders from contents by
            // key.
            string mailContent = MailTemplateLoader.ReplaceContents(MailTemplates.MailTemplates.InvitingAdmin, contents);

            Dictionary<string, dynamic> Obj = new Dictionary<string, dynamic>();

            // The invited account is passed under its persistent model name from
            // PersistentModelInfo and the sender under "sender", for the template given by
            // templateId.
            Obj.Add(Reporting.Configuration.PersistentModelInfo.Items[typeof(Account).FullName].name, account);
            Obj.Add("sender", accountWhoIsSendingMail);

            // Sent as a user mail to the resolved address; the method returns true without
            // awaiting anything.
            EmailTemplateHandler.SendMail(MailType.User, email, templateId, Obj);
            return true;
        }
    }

}

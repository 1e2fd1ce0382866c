/*
 * Migrates notification data during an upgrade patch. Custom email templates are split out of one
 * legacy table into content, info and attachment rows. Scheduled-report export paths are rewritten
 * to use a macro. The mail settings stored as plain columns on scheduled reports and on
 * non-internal alert policies become Notify configurations through the shared CreateNotify helper.
 * The old mail columns are then dropped. The scheduled-report migration reads mail_to,
 * mail_subject and mail_body through raw SQL, so it has to run before
 * RemoveScheduledReportInfoUnwantedColumnsInDB, or nothing is left to migrate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Transform;
using Constants = Zalmevan.Common.Constants.ProductConstants;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Patch for Email Content Columns. To copy all Email Template content columns to separate module. 
        /// </summary>

        private static bool PatchForEmailContentColumns()
        {
            // Unlike the other methods here, a failure is swallowed without logging and only
            // reported as false.
            try
            {
                // The migration runs only while the legacy table still has its content column, and
                // the table is dropped at the end, so a second run finds nothing and returns true.
                if (DBService.CheckTableExists("templatemanagement") && DbPatchHelper.CheckColumnExists("templatemanagement", "content"))
                {
                    // Only custom templates are selected, using strict comparisons against the
                    // range start on both sides. Taking the start as 100 for illustration, profile
                    // ids 101 and -101 qualify, while 100, -100 and 50 do not.
                    var customTemplate = DBService.FetchDatabaseItems<TemplateManagement>(NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.Gt("profileId", ConfigurationProfile.ConfigurationProfileInfo.CustomProfileIdStartRange),
                        NHibernate.Criterion.Restrictions.Lt("profileId", ConfigurationProfile.ConfigurationProfileInfo.CustomProfileIdStartRange * -1)));
                    // The same list is walked three times: content rows first, then info rows,
                    // then attachments. Every new row reuses the template's profileId as its key
                    // or templateId, which links the three tables.
                    foreach (TemplateManagement template in customTemplate)
                    {
                        EmailTemplateContent emailTemplateContent = new EmailTemplateContent();
                        emailTemplateContent.templateId = template.profileId;
                        emailTemplateContent.content = template.content;
                        emailTemplateContent.contentCode = template.contentCode;
                        emailTemplateContent.contentCss = template.contentCss;
                        DBService.Insert(emailTemplateContent);
                    }

                    // Each info row copies the template's metadata but none of its content
                    // columns, which went into the separate content rows above.
                    foreach (TemplateManagement template in customTemplate)
                    {
                        EmailTemplateInfo emailTemplateInfo = new EmailTemplateInfo
                        {
                            profileId = template.profileId,
                            profileType = template.profileType,
                            name = template.name,
                            description = template.description,
                            version = template.version,
                            isDefault = template.isDefault,
                            isInternal = template.isInternal,
                            createdBy = template.createdBy,
                            creationTime = template.creationTime,
                            updateTime = template.updateTime,
                            lastUsedTime = template.lastUsedTime,
                            numberOfTimesUsed = template.numberOfTimesUsed,
                            subject = template.subject,
                            type = template.type,
                            baseId = template.baseId,
                            copyType = template.copyType,
                            isSaved = template.isSaved,
                            beginType = template.beginType,
                            adminName = template.adminName,
                            inlineImages = template.inlineImages
                        };
                        DBService.Insert(emailTemplateInfo);
                    }

                    foreach (TemplateManagement template in customTemplate)
                    {
                        // Attachments are kept as one comma-separated string, and templates whose
                        // string is null add no rows.
                        if (template.attachments != null)
                        {
                            // The pieces are not trimmed or filtered, so each one becomes a row,
                            // including an empty piece between two adjacent commas.
                            string[] urls = template.attachments.Split(',');
                            foreach (string attachment in urls)
                            {
                                EmailTemplateAttachments emailTemplateAttachment = new EmailTemplateAttachments();
                                emailTemplateAttachment.templateId = template.profileId;
                                // A new attachment id is requested for every single row rather
                                // than once per template.
                                emailTemplateAttachment.attachmentId = EmailTemplateAttachments.GetNextAttachmentId();
                                emailTemplateAttachment.type = (int)AttachmentType.Url;
                                emailTemplateAttachment.urlPath = attachment;
                                // GetFileName keeps the text after the last path separator, so
                                // "files/report.pdf" is stored with the file name "report.pdf".
                                emailTemplateAttachment.fileName = System.IO.Path.GetFileName(attachment);
                                DBService.Insert(emailTemplateAttachment);
                            }
                        }
                    }
                    // The drop happens only after all three loops finish. If an insert throws, the
                    // catch returns false first, so the legacy table survives, but any rows
                    // already inserted stay in place.
                    DBService.DropTable("templatemanagement");
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Replaces the installed root in the export location of each scheduled report with the installed root macro.
        /// </summary>
        public static bool UpdateScheduledReportExportLocationByInstalledRootMacro()
        {
            try
            {
                // Every scheduled report is fetched, with no filter, and each one is rewritten in
                // turn.
                foreach (var scheduledReport in DBService.FetchDatabaseItems<ScheduledReportInfo>(null))
                {
                    // Replace is ordinal and case-sensitive, so a path whose root is spelled in a
                    // different case is left as it is. A null exportLocation throws, which ends
                    // the loop with false, and the reports updated before it keep their change.
                    scheduledReport.exportLocation =scheduledReport.exportLocation.Replace(ProductFolder.installedRoot, ProductFolder.installedRootMacro);
                    DBService.Update(scheduledReport);
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }
        /// <summary>
        /// Turns each scheduled report's mail settings into a Notify configuration and stores the
        /// result on the report.
        /// </summary>
        public static bool MoveNotifyRelatedDataToNotifyModuleInScheduledReport()
        {
            try
            {

                string query = "SELECT * FROM productcore_scheduled_report_info";

                var result = DBService.GetSession().CreateSQLQuery(query).SetResultTransformer(Transformers.AliasToEntityMap).List();
                // Raw SQL is used because the mail_to, mail_subject and mail_body columns may no
                // longer be mapped on the entity. Each column is cast directly, so a NULL in id, a
                // flag or append_report_in_mail throws, and the whole method returns false.
                List<ScheduledReportInfo> scheduledReports = result.Cast<IDictionary>()
                                 .Select(x => new ScheduledReportInfo { 
                                     id = (int)x["id"],
                                     mailTo = x["mail_to"] as string,
                                     mailSubject = x["mail_subject"] as string,
                                     mailBody = x["mail_body"] as string,
                                     exportLocation = x["export_location"] as string,
                                     appendReportInMail = (bool)x["append_report_in_mail"],
                                 }).ToList();
                foreach (var scheduleReport in scheduledReports)
                {

                    // Recipients are gathered per report, and a report with an empty mail_to ends
                    // up with an empty recipient set.
                    HashSet<RecipientIdentity> recipients = new HashSet<RecipientIdentity>();

                    if (!scheduleReport.mailTo.IsNullOrEmpty())
                    {
                        // Addresses are split on commas and empty pieces are skipped. Trimming
                        // happens after that check, so " a@x , b@x" gives "a@x" and "b@x".
                        var emailIds = scheduleReport.mailTo.Split(',');
                        foreach (var emailId in emailIds)
                        {
                            if (!emailId.IsNullOrEmpty())
                            {
                                var email = emailId.Trim();
                                
                                // The recipient starts out built only from the address. It stays
                                // that way when no user matches.
                                RecipientIdentity recipient = new RecipientIdentity(email);
                                // A user matches when either the principal name or the mail equals
                                // the address, and the user is not marked as deleted.
                                var queryFilter = NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.UserPrincipalName), email)
                                    || NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.Mail), email);
                                queryFilter = queryFilter && NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.IsDeleted), false);

                                var users = DBService.FetchDatabaseItems<ProductUser>(queryFilter);
                                if (users?.Any() == true)
                                {
                                    // With exactly one match, that user is taken. With several
                                    // matches, only a user with an empty mail whose principal name
                                    // fits the shared pattern is taken. If none fits, user is null
                                    // and the recipient stays address-only.
                                    var user = users.Count() == 1 ? users.First() : users.FirstOrDefault(x => x.Mail.IsNullOrEmpty() && Regex.IsMatch(x.UserPrincipalName, Constants.Patterns.shared));
                                    if (user != null)
                                    {
                                        // A resolved recipient is no longer custom and carries the
                                        // user's ids, tenant and display name.
                                        recipient.IsCustom = false;
                                        recipient.DroidId = user.DroidId;
                                        recipient.ObjectId = user.ObjectId.ToString();
                                        recipient.TenantId = user.DataSourceTypeId;
                                        recipient.DisplayName = user.DisplayName;
                                    }
                                }
                                
                                recipients.Add(recipient);
                            }
                        }
                    }

                    // appendReportInMail picks the format. True puts the report data in the body
                    // with template 5000, and false sends it as an attachment with template 0.
                    // Subject and body come straight from the old columns.
                    EmailNotifyInfo emailNotifyConfig = new EmailNotifyInfo()
                    {
                        MailContentType = scheduleReport.appendReportInMail ? MailContentType.HtmlWithReportData : MailContentType.HtmlWithReportAttachment,
                        TemplateId = scheduleReport.appendReportInMail ? 5000 : 0,
                        IsEnabled = true,
                        MailType = MailType.Scheduled,
                        Recipients = new EmailRecipients() { ToRecipients = recipients },
                        Content = new EmailContent(scheduleReport.mailSubject, scheduleReport.mailBody),
                    };

                    Notify notify = new Notify(scheduleReport.name, scheduleReport.description);

                    // Only mail is switched on, yet Teams still gets an empty config entry, so
                    // both channels exist in the stored Notify.
                    HashSet<NotifyType> sendNotifyOn = new HashSet<NotifyType>() {
                    NotifyType.Mail
                    };
                    Dictionary<NotifyType, object> notifies = new Dictionary<NotifyType, object>() {
                    { NotifyType.Mail, emailNotifyConfig },
                    { NotifyType.Teams, new TeamsNotifyInfo() }
                };

                    // The result of CreateNotify is what the report takes its notify properties
                    // from.
                    var notifyInfo = CreateNotify(notify, sendNotifyOn, notifies);
                    // The mapped entity is loaded again by id because the projected object holds
                    // only the few columns read above. Updating the projected object would write
                    // back the rest of its fields empty.
                    var schedulerInDB = DBService.FetchDatabaseFirstItem<ScheduledReportInfo>(NHibernate.Criterion.Restrictions.Eq(nameof(ScheduledReportInfo.id), scheduleReport.id));
                    schedulerInDB.UpdateNotifyPropsUsingNotifyBasicInfo(notifyInfo);

                    DBService.Update(schedulerInDB);
                }

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }



        /// <summary>
        /// Does the same conversion for alert policies, reading name, description, severity and the
        /// send flag from the raw row.
        /// </summary>
        public static bool MoveNotifyRelatedDataToNotifyModuleInAlert()
        {
            try
            {

                // Internal policies are left out, so only user-defined alert policies get a Notify
                // configuration.
                string query = "SELECT * FROM productcore_alert_policy WHERE is_internal  = false;";

                var result = DBService.GetSession().CreateSQLQuery(query).SetResultTransformer(Transformers.AliasToEntityMap).List();
                // As with scheduled reports, the columns are cast directly. A NULL in id, severity
                // or send_notification throws, and the method returns false.
                List<AlertPolicy> alertPolicies = result.Cast<IDictionary>()
                                 .Select(x => new AlertPolicy
                                 {
                                     id = (int)x["id"],
                                     description = x["description"] as string,
                                     recipients = x["recipients"] as string,
                                     severity = (int)x["severity"],
                                     sendNotification = (bool)x["send_notification"],
                                     name = x["name"] as string
                                 }).ToList();
                foreach (var alertPolicy in alertPolicies)
                {

                    HashSet<RecipientIdentity> recipients = new HashSet<RecipientIdentity>();
                    if (!alertPolicy.recipients.IsNullOrEmpty())
                    {
                        var emailIds = alertPolicy.recipients.Split(',');
                        foreach (var emailId in emailIds)
                        {
                            if (!emailId.IsNullOrEmpty())
                            {
                                var email = emailId.Trim();

                                RecipientIdentity recipient = new RecipientIdentity(email);

                                var queryFilter = NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.UserPrincipalName), email)
                                    || NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.Mail), email);
                                queryFilter = queryFilter && NHibernate.Criterion.Restrictions.Eq(nameof(ProductUser.IsDeleted), false);

                                var users = DBService.FetchDatabaseItems<ProductUser>(queryFilter);
                                if (users?.Any() == true)
                                {
                                    var user = users.Count() == 1 ? users.First() : users.FirstOrDefault(x => x.Mail.IsNullOrEmpty() && Regex.IsMatch(x.UserPrincipalName, Constants.Patterns.shared));
                                    if (user != null)
                                    {
                                        recipient.IsCustom = false;
                                        recipient.DroidId = user.DroidId;
                                        recipient.ObjectId = user.ObjectId.ToString();
                                        recipient.TenantId = user.DataSourceTypeId;
                                        recipient.DisplayName = user.DisplayName;
                                    }
                                }
                                recipients.Add(recipient);
                            }
                        }
                    }

                    // Every alert uses template 6000 with the data in the body. IsEnabled follows
                    // the old send flag, so a policy that did not send keeps its recipients but
                    // stays disabled.
                    EmailNotifyInfo emailNotifyConfig = new EmailNotifyInfo()
                    {
                        MailContentType = MailContentType.HtmlWithReportData,
                        TemplateId = 6000,
                        IsEnabled = alertPolicy.sendNotification,
                        MailType = MailType.Scheduled,
                        Recipients = new EmailRecipients() { ToRecipients = recipients },
                        Content = new EmailContent(
                            $"{EmailTemplateHandler.MACRO_SEPARATOR}{{severity}}{EmailTemplateHandler.MACRO_SEPARATOR} :# {EmailTemplateHandler.MACRO_SEPARATOR}{{alertId}}{EmailTemplateHandler.MACRO_SEPARATOR} - {EmailTemplateHandler.MACRO_SEPARATOR}{{name}}{EmailTemplateHandler.MACRO_SEPARATOR} - {EmailTemplateHandler.MACRO_SEPARATOR}{{alertmessage}}{EmailTemplateHandler.MACRO_SEPARATOR}",
                            "Please find the Alerts report file(s) as you requested."),
                    };

                    Notify notify = new Notify(alertPolicy.name, alertPolicy.description);

                    HashSet<NotifyType> sendNotifyOn = new HashSet<NotifyType>() {
                    NotifyType.Mail
                    };
                    Dictionary<NotifyType, object> notifies = new Dictionary<NotifyType, object>() {
                    { NotifyType.Mail, emailNotifyConfig },
                    { NotifyType.Teams, new TeamsNotifyInfo() }
                };

                    var notifyInfo = CreateNotify(notify, sendNotifyOn, notifies);
                    // The policy is loaded again by id so that the update keeps the fields the raw
                    // query did not read.
                    var policyInDB = DBService.FetchDatabaseFirstItem<AlertPolicy>(NHibernate.Criterion.Restrictions.Eq(nameof(AlertPolicy.id), alertPolicy.id));
                    policyInDB.UpdateNotifyPropsUsingNotifyBasicInfo(notifyInfo);
                    DBService.Update(policyInDB);
                }

                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }


        /// <summary>
        /// Sets the channel map and the enabled channels on the Notify object passed in, which
        /// changes the caller's instance, then returns what PreserveObject gives back for it.
        /// </summary>
        private static NotifyBasicInfo CreateNotify(Notify notify, HashSet<NotifyType> sendNotifyOn, Dictionary<NotifyType, object> notifies)
        {
            notify.Notifies = notifies;
            notify.SendNotifyOn = sendNotifyOn;
            return ConfigurationProfile.ConfigurationProfileInfo.PreserveObject(notify);
        }



        /// <summary>
        /// Removes unwanted columns in ScheduledReportInfo. Because these columns have been migrated to the Notify module.
        /// </summary>
        public static bool RemoveScheduledReportInfoUnwantedColumnsInDB()
        {
            try
            {
                // Column names come from the property names, so mailTo becomes mail_to, the same
                // names the raw scheduled-report query reads.
                DbPatchHelper.DropColumn(typeof(ScheduledReportInfo), Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ScheduledReportInfo.mailTo)));
                DbPatchHelper.DropColumn(typeof(ScheduledReportInfo), Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ScheduledReportInfo.mailSubject)));
                DbPatchHelper.DropColumn(typeof(ScheduledReportInfo), Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ScheduledReportInfo.mailBody)));
                // The columns are dropped one after another. If a later drop throws, the earlier
                // ones stay dropped and the method returns false.
                return true;
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }
    }
}

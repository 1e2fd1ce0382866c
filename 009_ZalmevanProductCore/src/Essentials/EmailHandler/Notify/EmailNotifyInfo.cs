/*
 * Defines an email notification: it holds recipients, content, attachments, mail and message type
 * and an optional template id, and Execute passes it to MailOperations.TriggerMail. Callers fill
 * it through the setters or UpdateBasedOnSimpleEmailInfo, may call SetTemplateContent to swap in
 * rendered template content and merge its attachments, then call Execute. The status and summary
 * methods check configuration for the current MailType, so changing MailType can change what they
 * report. GetMetaData flattens the current state into an EmailMetaData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    public class EmailNotifyInfo : INotifyInfo<EmailContent, EmailRecipients, EmailAttachments, EmailMetaData, EmailMessageResponse>
    {
        public int NotifyId { get; set; }
        public NotifyType Type => NotifyType.Email;
        public bool IsEnabled { get; set; }

        public MailContentType MailContentType { get; set; } = MailContentType.Simple;

        public MailType MailType { get; set; } = MailType.User;
        public int TemplateId { get; set; }
        /// <summary>
        /// Stored as an int, so SetMessageType and SetMailAndMessageType cast a MailMessageType
        /// into it; it starts at 1.
        /// </summary>
        public int MessageType { get; set; } = 1;
        public string MessageId { get; set; } = string.Empty;
        public EmailRecipients Recipients { get; set; } = new();
        public EmailContent Content { get; set; } = new();
        public EmailAttachments Attachments { get; set; } = new();
        /// <summary>
        /// The answer depends on the current MailType, so it follows the last SetMailType,
        /// SetMailAndMessageType or UpdateBasedOnSimpleEmailInfo call.
        /// </summary>
        public bool GetConfiguredStatus()
        {
            return MailOperations.IsEmailConfigured(MailType);
        }

        public void Enable()
        {
            IsEnabled = true;
        }

        public void SetMailType(MailType mailType)
        {
            MailType = mailType;
        }

        public void SetMessageType(MailMessageType messageType)
        {
            MessageType = (int)messageType;
        }

        public void SetMailAndMessageType(MailType mailType, MailMessageType messageType)
        {
            MailType = mailType;
            MessageType = (int)messageType;
        }

        public void SetMessageId(string messageId)
        {
            MessageId = messageId;
        }

        public void SetContent(EmailContent content)
        {
            Content = content;
        }

        public void SetRecipients(EmailRecipients recipients)
        {
            Recipients = recipients;
        }

        public void SetAttachments(EmailAttachments attachments)
        {
            Attachments = attachments;
        }
        /// <summary>
        /// Merges rather than replaces: each incoming set is unioned into the matching existing
        /// set, and the argument's sets are not modified.
        /// </summary>
        public void AddRecipients(EmailRecipients recipients)
        {
            Recipients.ToRecipients.UnionWith(recipients.ToRecipients);
            Recipients.CcRecipients.UnionWith(recipients.CcRecipients);
            Recipients.BccRecipients.UnionWith(recipients.BccRecipients);
        }
        /// <summary>
        /// Wraps each address in a new RecipientIdentity and adds it to the set for recipientType;
        /// any other type adds nothing.
        /// </summary>
        public void AddRecipientsByRecipientsType(List<string> emails, EmailRecipientsType recipientType)
        {
            foreach (var mail in emails)
            {
                if(recipientType == EmailRecipientsType.To)
                    Recipients.ToRecipients.Add(new RecipientIdentity(mail));
                else if (recipientType == EmailRecipientsType.Cc)
                    Recipients.CcRecipients.Add(new RecipientIdentity(mail));
                else if (recipientType == EmailRecipientsType.Bcc)
                    Recipients.BccRecipients.Add(new RecipientIdentity(mail));
           }
        }
        /// <summary>
        /// Content is replaced only when the argument is an EmailTemplateRequest, TemplateId is
        /// non-zero, and either the request forces advanced mail or MailContentType is Advanced;
        /// otherwise nothing changes.
        /// </summary>
        public void SetTemplateContent(object templateContent = null)
        {
            if (templateContent is not EmailTemplateRequest mailContent) return;
            if (TemplateId == 0) return;
            if (!mailContent.ForceAdvancedMail && MailContentType!=MailContentType.Advanced) return;
            // The loaded template is stored on the request before rendering, because
            // GetTemplateContent receives only the request.
            mailContent.Template = EmailTemplateHandler.GetById(TemplateId, false);
            var templateEmail = EmailTemplateHandler.GetTemplateContent(mailContent);
            this.Content = templateEmail.Content;
            if (templateEmail.Attachments != null)
            {
                // Each current map is passed with the template's map to the AddRange extension,
                // and its result is assigned back.
                this.Attachments.FileAttachments = this.Attachments.FileAttachments.AddRange(templateEmail.Attachments.FileAttachments);
                this.Attachments.InlineAttachments = this.Attachments.InlineAttachments.AddRange(templateEmail.Attachments.InlineAttachments);
                this.Attachments.ReferenceAttachments = this.Attachments.ReferenceAttachments.AddRange(templateEmail.Attachments.ReferenceAttachments);
            }
        }

        public EmailTemplateInfo GetAdvancedTemplateInfo()
        {
            // Unlike SetTemplateContent, there is no force flag here: null means there is no
            // template id or the content type is not Advanced.
            if (TemplateId == 0 || MailContentType != MailContentType.Advanced) return null;
            return EmailTemplateHandler.GetById(TemplateId, false);
        }

        public string GetAdvancedTemplateContentsString()
        {
            string allTemplateContent =null;
            var templateinfo = GetAdvancedTemplateInfo();
            if (templateinfo != null)
            {
                // Joins content, subject and attachments in that order; a null part adds nothing,
                // because string concatenation treats null as empty. Returns null when
                // GetAdvancedTemplateInfo does.
                allTemplateContent = templateinfo.content?.ToString() + templateinfo.subject?.ToString() + templateinfo.attachments?.ToString();
            }
            return allTemplateContent;
        }

        public EmailRecipients GetRecipients()
        {
            return Recipients;
        }

        public List<string> GetRecipientsDisplayNames()
        {
            return Recipients.RecipientsDisplayNames;
        }
        public List<string> GetRecipientsList()
        {
            return Recipients.RecipientsList;
        }
        public int TotalRecipients()
        {
            return Recipients.TotalRecipients;
        }

        public void SetFileAttachements(Dictionary<string, byte[]> fileAttachements)
        {
            Attachments.FileAttachments = fileAttachements;
        }

        public void SetInlineAttachments(Dictionary<string, byte[]> inlineAttachments)
        {
            Attachments.InlineAttachments = inlineAttachments;
        }

        public void SetReferenceAttachments(Dictionary<string, string> referenceAttachements)
        {
            Attachments.ReferenceAttachments = referenceAttachements;
        }

        public void SetSubject(string subject)
        {
            Content.Subject = subject;
        }
        public void SetBodyContent(string body)
        {
            Content.Body = body;
        }

        /// <summary>
        /// Renames inside the in-memory subject. When a template is set, it also rewrites the
        /// stored template's subject and name and saves it through DBService.
        /// </summary>
        public void UpdateNameBasedContent(string currentName, string updatedName)
        {
            Content.Subject = Content.Subject.Replace(currentName, updatedName);
            if (TemplateId != 0)
            {
                var templateinfo = EmailTemplateHandler.GetById(TemplateId, false);
                templateinfo.subject=templateinfo.subject.Replace(currentName, updatedName);
                templateinfo.name = updatedName;
                DBService.Update(templateinfo, true);
            }
        }
        /// <summary>
        /// A null argument is ignored. Addresses are appended to the existing sets, MailType is
        /// always overwritten by sendMailAs, and the current subject or body stays when the
        /// incoming value fails the IsNullOrEmpty check.
        /// </summary>
        public void UpdateBasedOnSimpleEmailInfo(SimpleEmailInfo simpleEmailInfo)
        {
            if (simpleEmailInfo != null)
            {
                this.AddRecipientsByRecipientsType(simpleEmailInfo.to, EmailRecipientsType.To);
                this.AddRecipientsByRecipientsType(simpleEmailInfo.cc, EmailRecipientsType.Cc);
                this.AddRecipientsByRecipientsType(simpleEmailInfo.bcc, EmailRecipientsType.Bcc);
                this.MailType = simpleEmailInfo.sendMailAs;
                if (!simpleEmailInfo.subject.IsNullOrEmpty())
                    this.Content.Subject = simpleEmailInfo.subject;
                if (!simpleEmailInfo.body.IsNullOrEmpty())
                    this.Content.Body = simpleEmailInfo.body;
            }
        }
        public EmailContent GetContent()
        {
            return Content;
        }

        public string GetRecipientsString()
        {
            return Recipients.GetRecipientsString();
        }

        /// <summary>
        /// Checks run in the order configured, enabled, then count, so an unconfigured notify
        /// reports that even when it has recipients; e.g. 1 gives "1 Email Recipient Configured"
        /// and 3 gives "3 Email Recipients Configured".
        /// </summary>
        public string GetSimpleRecipientsString()
        {
            if (!GetConfiguredStatus())
            {
                return "Email Notify Not Configured";
            }
            else if (!IsEnabled)
            {
                return "Email Notify Disabled";
            }
            else if (Recipients.TotalRecipients == 0)
            {
                return "No Email Recipients Configured";
            }
            else
            {
                var recipientsText = Recipients.TotalRecipients == 1 ? "Email Recipient" : "Email Recipients";
                return $"{Recipients.TotalRecipients} {recipientsText} Configured";
            }
        }

        /// <summary>
        /// Same order as GetSimpleRecipientsString, but it passes a label, a status word and a
        /// count to the shared HTML helper; the count is null except in the last branch.
        /// </summary>
        public string GetSimpleRecipientsStringAsHtml()
        {
            if (!GetConfiguredStatus())
            {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml("Email Notify", "Not Configured", null);
            }
            else if (!IsEnabled)
            {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml("Email Notify", "Disabled", null);
            }
            else if (Recipients.TotalRecipients == 0)
            {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml("No Email Recipients", "Configured", null);
            }
            else
            {
                var recipientsText = Recipients.TotalRecipients == 1 ? "Email Recipient" : "Email Recipients";
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml(recipientsText, "Configured", Recipients.TotalRecipients.ToString());
            }
        }

        public EmailMetaData GetMetaData()
        {
            // Passes only each set's email addresses, the subject and the three attachment maps;
            // EmailMetaData keeps just the attachment names.
            return new EmailMetaData(Recipients.ToRecipients.Select(x => x.Email).ToList(), Recipients.CcRecipients.Select(x => x.Email).ToList(), Recipients.BccRecipients.Select(x => x.Email).ToList(), Content.Subject, Attachments.FileAttachments, Attachments.InlineAttachments, Attachments.ReferenceAttachments);
        }

        public EmailMessageResponse Execute()
        {
            return MailOperations.TriggerMail(this);
        }
    }
}

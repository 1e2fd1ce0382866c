/*
 * Static entry point for email sending that forwards each call to one MailOperationsHandler
 * subclass registered at startup. Each forwarding method first checks that a handler is
 * registered. If none is, it logs an error and returns null, or false for the boolean checks,
 * instead of throwing. TriggerMail turns an EmailNotifyInfo into a send, reply or reply-all call.
 * It wraps that call in a NotifyExecutionLog that is started before dispatch and ended with the
 * response. The abstract MailOperationsHandler defines the operations a subclass must provide.
 */
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using SendMessageStatusEnum = Zalmevan.ProductCore.Essentials.EmailHandler.DataContract.SendMessageStatusEnum;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Collections.Generic;
using System.Net.Mail;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.EmailHandler
{
    /// <summary>
    /// Registry of Email Handler to Trigger Email Operations
    /// </summary>
    public class MailOperations
    {
        /// <summary>
        /// Only one handler is held at a time, and all forwarding methods share it.
        /// </summary>
        private static MailOperationsHandler _mailOperationsHandler;
        /// <summary>
        /// Register an Email operation handler class on application startup
        /// </summary>
        /// <param name="mailOperationsHandler">Mail Handler Wrapper used by this class to handle all email operations</param>
        public static void RegisterMailOperationsHandler(MailOperationsHandler mailOperationsHandler)
        {
            // Replaces any handler registered earlier; registering null makes every later call
            // fail the registration check.
            _mailOperationsHandler = mailOperationsHandler;
        }
        private static bool IsMailOperationsHandlerRegistered()
        {
            // Called by each forwarding method, so an unregistered handler logs one error per
            // call.
            if (_mailOperationsHandler == null)
            {
                Log.Error("ERROR: _mailOperationsHandler is not registered. Call MailOperations.RegisterMailOperationsHandler(mailOperationsHandler) method.");
                return false;
            }
            return true;
        }
        public static string GetMailSendingUser()
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.GetMailSendingAccount();
            else
                return null;
        }
        public static EmailMessageResponse TriggerMail(EmailNotifyInfo emailNotifyInfo)
        {
            // The log is started before the enabled check, so disabled and unknown-type
            // notifications are recorded as well.
            NotifyExecutionLog executionLog = new NotifyExecutionLog(NotifyType.Email, emailNotifyInfo);
            executionLog.Start();
            executionLog.Update("Sending email");

            // This initial value is replaced in every branch below.
            EmailMessageResponse response = new EmailMessageResponse();

            if (emailNotifyInfo.IsEnabled)
            {
                // MessageType is cast to MailMessageType; any value other than Send, Reply or
                // ReplyAll falls to the default case.
                switch ((MailMessageType)emailNotifyInfo.MessageType)
                {
                    case MailMessageType.Send:
                        // Recipient objects are reduced to their Email strings, and a new list is
                        // built for each of To, Cc and Bcc.
                        response = SendMail(
                                emailNotifyInfo.MailType,
                                emailNotifyInfo.Recipients.ToRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Recipients.CcRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Recipients.BccRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Content.Subject,
                                emailNotifyInfo.Content.Body,
                                emailNotifyInfo.Attachments.FileAttachments,
                                emailNotifyInfo.Attachments.InlineAttachments,
                                emailNotifyInfo.Attachments.ReferenceAttachments);
                        break;
                    case MailMessageType.Reply:
                        // Same as Send, but also passes MessageId so the handler can find the
                        // message being answered.
                        response = ReplyToMail(
                                emailNotifyInfo.MailType, 
                                emailNotifyInfo.MessageId, 
                                emailNotifyInfo.Recipients.ToRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Recipients.CcRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Recipients.BccRecipients.Select(x => x.Email).ToList(),
                                emailNotifyInfo.Content.Subject,
                                emailNotifyInfo.Content.Body,
                                emailNotifyInfo.Attachments.FileAttachments,
                                emailNotifyInfo.Attachments.InlineAttachments,
                                emailNotifyInfo.Attachments.ReferenceAttachments);
                        break;
                    case MailMessageType.ReplyAll:
                        // Reply-all passes no recipient lists, only the message id, content and
                        // attachments.
                        response = ReplyAllToMail(
                                emailNotifyInfo.MailType,
                                emailNotifyInfo.MessageId,
                                emailNotifyInfo.Content.Subject,
                                emailNotifyInfo.Content.Body,
                                emailNotifyInfo.Attachments.FileAttachments,
                                emailNotifyInfo.Attachments.InlineAttachments,
                                emailNotifyInfo.Attachments.ReferenceAttachments);
                        break;
                    default:
                        // Unknown types get a NotSent response rather than an exception, so the
                        // execution log is still ended.
                        response = new EmailMessageResponse() { Status = SendMessageStatusEnum.NotSent, StatusMessage = "Wrong message type" }; break;
                }
            }
            else
                response = new EmailMessageResponse() { Status = SendMessageStatusEnum.NotSent, StatusMessage = "Email notify not enabled" };
            
            // The response may be null here when no handler is registered, because the SendMail
            // and reply wrappers return null in that case.
            executionLog.End(response);
            return response;
        }       

        /// <summary>
        /// Checks configuration by mail type; the overload below checks it by profile id.
        /// </summary>
        public static bool IsEmailConfigured(MailType mailType)
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.IsEmailConfigured(mailType);
            else
                return false;
        }

        public static bool IsEmailConfigured(long profileId)
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.IsEmailConfigured(profileId);
            else
                return false;
        }
        /// <summary>
        /// Returns the boolean false boxed as object when no handler is registered, so callers
        /// receive either the handler's data or false.
        /// </summary>
        public static object GetEmailConfigData(bool isProduct)
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.GetEmailConfigData(isProduct);
            else
                return false;
        }

        /// <summary>
        /// Convenience overload that passes null Cc and Bcc lists to the full profile-id overload.
        /// </summary>
        public static EmailMessageResponse SendMail(
            long profileId,
            List<string> toRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            return SendMail(profileId, toRecipients, null, null, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        /// <summary>
        /// Sends from the account chosen by profile id; the MailType overloads below choose the
        /// account by mail type instead.
        /// </summary>
        public static EmailMessageResponse SendMail(
            long profileId,
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.SendMail(
                    profileId,
                    toRecipients,
                    ccRecipients,
                    bccRecipients,
                    subject,
                    body,
                    fileAttachments,
                    inlineAttachments,
                    referenceAttachments
                    );
            else
                return null;
        }

        /// <summary>
        /// Convenience overload that passes null Cc and Bcc lists to the full mail-type overload.
        /// </summary>
        public static EmailMessageResponse SendMail(
            MailType mailType,
            List<string> toRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            return SendMail(mailType, toRecipients, null, null, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        public static EmailMessageResponse SendMail(
            MailType mailType,
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.SendMail(
                  mailType,
                  toRecipients,
                  ccRecipients,
                  bccRecipients,
                  subject,
                  body,
                  fileAttachments,
                  inlineAttachments,
                  referenceAttachments
                  );
            else
                return null;
        }
        /// <summary>
        /// Forwards to the handler's ReplyMail; messageId identifies the message being answered.
        /// </summary>
        public static EmailMessageResponse ReplyToMail(
            MailType mailType,
            string messageId,
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.ReplyMail(
                    mailType,
                    messageId,
                    toRecipients,
                    ccRecipients,
                    bccRecipients,
                    subject,
                    body,
                    fileAttachments,
                    inlineAttachments,
                    referenceAttachments
                    );
            else
                return null;
        }
        /// <summary>
        /// Forwards to the handler's ReplyAllMail, which receives no recipients from this layer.
        /// </summary>
        public static EmailMessageResponse ReplyAllToMail(
            MailType mailType,
            string messageId,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            )
        {
            if (IsMailOperationsHandlerRegistered())
                return _mailOperationsHandler.ReplyAllMail(
                    mailType,
                    messageId,
                    subject,
                    body,
                    fileAttachments,
                    inlineAttachments,
                    referenceAttachments
                    );
            else
                return null;
        }

    }

    /// <summary>
    /// Contract for the backend that MailOperations forwards to; a subclass instance is passed to
    /// RegisterMailOperationsHandler.
    /// </summary>
    public abstract class MailOperationsHandler
    {
        /// <summary>
        /// Its result is what MailOperations.GetMailSendingUser returns.
        /// </summary>
        public abstract string GetMailSendingAccount();
        public abstract bool IsEmailConfigured(MailType mailType);
        public abstract bool IsEmailConfigured(long profileId);
        /// <summary>
        /// Its result is returned as is by MailOperations.GetEmailConfigData.
        /// </summary>
        public abstract object GetEmailConfigData(bool isProduct);

        public abstract EmailMessageResponse SendMail(
            long profileId, 
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject, 
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            );

        public abstract EmailMessageResponse SendMail(
            MailType mailType,
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject, 
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            );

        public abstract EmailMessageResponse ReplyMail(
            MailType mailType, string messageId,
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            );

        public abstract EmailMessageResponse ReplyAllMail(
            MailType mailType,
            string messageId,
            string subject,
            string body,
            Dictionary<string, byte[]> fileAttachments = null,
            Dictionary<string, byte[]> inlineAttachments = null,
            Dictionary<string, string> referenceAttachments = null
            );
    }
}

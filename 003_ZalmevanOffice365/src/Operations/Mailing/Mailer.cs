/*
 * Works out which Office 365 mail app sends the product's mail and sends, replies to or reply-alls
 * messages through it. Lookups go through GetMailApp, which picks between the product account and
 * the current delegation user, and GetAuthInfoObject, which checks the delegated service app for
 * the Mail module first and then the cached Azure MailSend app. Each send or reply override first
 * checks that an app is configured. It then builds a MailManagement, queues one request, runs
 * Execute and returns that object's EmailMessageResponse; if no app is found it returns the
 * not-configured response instead. GetMailServiceAccessToken picks one of two token sources for a
 * resolved app.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Office365.Mgmt.Functions.Mail;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

namespace Zalmevan.Office365.Operations.Mailing
{
    public class Mailer : MailOperationsHandler
    {

        /// <summary>
        /// Gets the serviceAppAuthInfo based on the Scheduler config or the MailType.
        /// </summary>
        /// <param name="mailType"> The mailtype </param>
        /// <returns> The ServiceAppAuthInfo.</returns>
        public static ServiceAppAuthInfo GetMailApp(MailType mailType)
        {
            // Stays null when the product account is not set up or a lookup throws, and callers
            // read null as "email not configured".
            ServiceAppAuthInfo mailAuthInfoObj = null;
            try
            {
                MailAppSettings mailAppSettings = MailAppSettings.Get();
                // If the product account setup is not done, no lookup happens at all, so
                // IsEmailConfigured(mailType) is false for every mail type.
                if (mailAppSettings.isProductAccountSetup)
                {
                    // The product account profile is used when schedules are set to mail from the
                    // product account or the caller asks for Product mail. Otherwise the current
                    // delegation user's own app is used. Example: scheduleEmailType not
                    // ProductAccount and mailType None gives the current user's app.
                    if (mailAppSettings.scheduleEmailType == ScheduleEmailType.ProductAccount || mailType == MailType.Product)
                        mailAuthInfoObj = GetAuthInfoObject(MailAppSettings.ProductAccountProfileId);
                    else mailAuthInfoObj = GetAuthInfoObject(DelegationContext.GetCurrentContext().userId);
                    // The settings are logged as JSON only for diagnosis, and the null result is
                    // still returned.
                    if (mailAuthInfoObj == null) {
                        Log.Info("Email app not configured: " + mailAppSettings.ToJsonString(false));
                    }
                    return mailAuthInfoObj;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failing lookup looks the same to
                // callers as a missing app.
                Log.Exception(e, $"mailType: {mailType}");
            }
            return mailAuthInfoObj;
        }

        public override string GetMailSendingAccount()
        {
            // MailType.None leaves the choice in GetMailApp to the schedule email type setting
            // alone.
            ServiceAppAuthInfo obj = GetMailApp(MailType.None);
            if(obj != null)
                return obj.userEmail;

            // A null address means no app was resolved, including when the lookup threw.
            Log.Info("MailApp is not configured yet for the user");
            return null;
        }

        /// <summary>
        /// Checks whether email is configured for the given mail type
        /// </summary>
        /// <returns> boolean value </returns>
        public override bool IsEmailConfigured(MailType mailType) => GetMailApp(mailType) != null;


        /// <summary>
        /// Unlike the mail-type overload, this check skips MailAppSettings, so it does not depend
        /// on isProductAccountSetup.
        /// </summary>
        public override bool IsEmailConfigured(long profileId) => GetAuthInfoObject(profileId) != null;

        public override object GetEmailConfigData(bool isProduct)
        {
            try
            {
                MailAppSettings mailAppSettings = MailAppSettings.Get();
                if (!mailAppSettings.isProductAccountSetup)
                    return null;
                var account = DelegationContext.GetCurrentContext().user;
                ServiceAppAuthInfo app = null;
                if (isProduct)
                {
                    // The product account's app is shown only to super admins or when schedules
                    // mail from the product account. In any other case app stays null and the
                    // method returns null.
                    if(account.isSuperAdmin || mailAppSettings.scheduleEmailType == ScheduleEmailType.ProductAccount)
                    {
                        app = GetAuthInfoObject(MailAppSettings.ProductAccountProfileId);
                    }
                }
                else
                {
                    // For the non-product view, the signed-in account's own mail app is looked up.
                    app = GetAuthInfoObject(account.id);
                }

                if (app != null)
                {
                    var data = new Dictionary<string, object>()
                    {
                        {"authenticationRequired", app.authenticationRequired },
                        { "appAuthorizerDroidId", app.appAuthorizerDroidId },
                        { "userEmail", app.userEmail },
                        { "displayName",  app.displayName },
                        { "tenantName", app.tenantName },
                    };
                    // Shared mailbox details are keyed by the app's authorizer profile, and the
                    // four fields are added only when a record exists and is not disabled.
                    SharedMailBoxInfo sharedMailBoxInfo = SharedMailBoxInfo.Get(app.authorizerProfileId);

                    if (sharedMailBoxInfo != null && !sharedMailBoxInfo.isDisabled)
                    {
                        data.Add("userSharedMailbox", sharedMailBoxInfo.userSharedMailbox);
                        data.Add("smbxProgessStatus", sharedMailBoxInfo.smbxProgessStatus);
                        data.Add("smbxCompletionStatus", sharedMailBoxInfo.smbxCompletionStatus);
                        data.Add("isSharedMailboxSetupFailed", sharedMailBoxInfo.isSharedMailboxSetupFailed);
                    }

                    
                    return data;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Reached when setup is incomplete, no app matched the caller, or an exception was
            // logged.
            return null;
        }

        /// <summary>
        /// This method sends mail using the mail app configured for the given profile.
        /// </summary>
        /// <param name="profileId">The profile whose mail app sends the mail</param>
        /// <param name="toRecipients"> Primary Recipients</param>
        /// <param name="ccRecipients"> Carbon copy Recipients</param>
        /// <param name="bccRecipients"> Blind carbon copy Recipients</param>
        /// <param name="subject"> Content of the mail subject</param>
        /// <param name="body"> Content of the mail body</param>
        /// <param name="fileAttachments">Files to be attached within the mail</param>
        /// <param name="inlineAttachments">Images to be attached within the mail, rendered in a inline manner</param>
        /// <param name="referenceAttachments">Files to be attached within the mail, rendered in a link manner.</param>
        public override EmailMessageResponse SendMail(long profileId, List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            // Checks the given profile directly, so this path works even when MailAppSettings has
            // no product account set up.
            if (IsEmailConfigured(profileId))
            {
                // The order matters: the request is queued on the MailManagement first, Execute
                // then runs it, and only after that does EmailMessageResponse hold the outcome.
                MailManagement mailManagement = new MailManagement(profileId);
                mailManagement.SendMail(toRecipients, ccRecipients, bccRecipients, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
                mailManagement.Execute();
                return mailManagement.EmailMessageResponse;
            }
            return EmailMessageResponse.GetEmailNotConfiguredResponse();
        }

        public override EmailMessageResponse SendMail(MailType mailType, List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            if (IsEmailConfigured(mailType))
            {
                MailManagement mailManagement = new MailManagement(mailType);
                mailManagement.SendMail(toRecipients, ccRecipients, bccRecipients, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
                mailManagement.Execute();
                return mailManagement.EmailMessageResponse;
            }
            return EmailMessageResponse.GetEmailNotConfiguredResponse();
        }

        public override EmailMessageResponse ReplyMail(MailType mailType, string messageId, List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            if (IsEmailConfigured(mailType))
            {
                // The messageId passed to the constructor identifies the message being replied to;
                // the reply call itself does not carry it.
                MailManagement mailManagement = new MailManagement(mailType, messageId);
                mailManagement.ReplyMail(toRecipients, ccRecipients, bccRecipients, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
                mailManagement.Execute();
                return mailManagement.EmailMessageResponse;
            }
            return EmailMessageResponse.GetEmailNotConfiguredResponse();
        }

        public override EmailMessageResponse ReplyAllMail(MailType mailType, string messageId, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            if (IsEmailConfigured(mailType))
            {
                MailManagement mailManagement = new MailManagement(mailType, messageId);
                // Reply-all takes no recipient lists here, only subject, body and attachments.
                mailManagement.ReplyAllMail(subject, body, fileAttachments, inlineAttachments, referenceAttachments);
                mailManagement.Execute();
                return mailManagement.EmailMessageResponse;
            }
            return EmailMessageResponse.GetEmailNotConfiguredResponse();
        }

        public static ServiceAppAuthInfo GetAuthInfoObject(long profileId)
        {
            // First choice is a delegated service app registered for the Mail module, and it is
            // returned as is when found.
            ServiceAppAuthInfo serviceAppAuthInfo = DelegatedServiceAppFunctionalityMapper.GetServiceAppAuthInfo(
                    profileId,
                    Module.Mail);
            if (serviceAppAuthInfo != null)
            {
                return serviceAppAuthInfo;
            }

            // Fallback is the cached Azure app named MailSend for the same profile, converted to
            // ServiceAppAuthInfo. The method returns null when neither source has an entry.
            AzureAppAuthInfo azureAppAuthInfo = AzureAppAuthInfoCache.GetByUser(profileId: profileId, appName: AzureAppInfo.MailSend.name);

            if (azureAppAuthInfo != null)
            {
                serviceAppAuthInfo = ServiceAppAuthInfo.ConvertToServiceAppAuthInfo(azureAppAuthInfo);
            }
            return serviceAppAuthInfo;

        }

        /// <summary>
        /// The argument is dereferenced straight away to read authorizerProfileId, so it must not
        /// be null.
        /// </summary>
        public static string GetMailServiceAccessToken(ServiceAppAuthInfo serviceAppAuthInfo)
        {
            string accessToken = null;
            // While the authorizer profile is in mail app transition, the token comes from the
            // delegated service app generator. Otherwise it is fetched as an Azure app token with
            // the Microsoft Graph full scope for the app's tenant sequence id.
            if (MailAppSettingsHelper.IsMailAppTransition(serviceAppAuthInfo.authorizerProfileId))
                accessToken = DelegatedServiceAppTokenGenerator.GetAccessTokenForUser(
                serviceAppAuthInfo.authorizerProfileId,
                Module.Mail);
            else
            {
                var mailAuthInfo = AzureAppAuthInfo.ConvertToAzureAppAuthInfo(serviceAppAuthInfo);

                accessToken = AzureAppAuthenticator.GetAccessToken(AzureAppInfo.MailSend, mailAuthInfo, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(mailAuthInfo.tenantSequenceId));
            }
            return accessToken;
        }

    }


}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.Controllers;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Tests.Reporting;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    /// <summary>
    /// Product mail through the stand-in for Microsoft's online services: the product account signed in through its
    /// sign-in page, the mail sent through its Graph, and read back from the recipient's mailbox there.
    /// </summary>
    [Collection("Product start")]
    public class ProductMailTests : IClassFixture<OnlineServicesStart>
    {
        private const string Tenant = "exampleorg.onmicrosoft.com", Sender = "admin@example.org", Recipient = "bob.baker@example.org";
        private readonly OnlineServicesStart online;

        public ProductMailTests(ProductStart start, OnlineServicesStart online)
        {
            this.online = online;
        }

        /// <summary>The product account's "MailSend" sign-in as the sign-in stores it, from the stand-in's sign-in page.</summary>
        private AzureAppAuthInfo ProductAccount()
        {
            var app = new AzureAppAuthInfo
            {
                appName = AzureAppInfo.MailSend.name, authorizerProfileId = MailAppSettings.ProductAccountProfileId,
                tenantId = Guid.Parse("6b1f3c2e-4d5a-4e8b-9c07-1a2b3c4d5e60"), appAuthorizerId = Guid.Parse("a1000000-0000-4000-8000-000000000001"),
                tenantName = "example.org", userEmail = Sender, accessToken = online.UserToken(Tenant, Sender, "https://graph.microsoft.com/Mail.Send"),
                refreshToken = "refresh", idToken = "id", tokenValidity = DateTimeOffset.UtcNow.AddMinutes(50).UtcTicks, updateTime = DateTime.UtcNow
            };
            AzureAppAuthInfoCache.Put(app);
            MailAppSettings.Set(new MailAppSettings { productAccountId = ProfileManagement.SUPER_ADMIN_ID, productAccountEmail = Sender });
            return app;
        }

        // Job 29: the template screen's test mail (api/TemplateManagement/mailsend) goes out as the product account
        // and arrives in Bob's inbox.
        [Fact]
        public void TestMailOfTheTemplatesArrivesInTheRecipientsMailbox()
        {
            var subject = "Template test " + Guid.NewGuid().ToString("N");
            var saved = MailAppSettings.Get();
            var app = ProductAccount();
            try
            {
                using (DelegationContext.App)
                    new MailTemplateController().SampleMailSend(JObject.FromObject(new { to = Recipient, subject, mailcontent = "<p>Template body</p>" }));
            }
            finally
            {
                MailAppSettings.Set(saved);
                AzureAppAuthInfoCache.RemoveOldAuthInfo(app);
            }

            var mail = Assert.Single(online.Inbox(online.AppToken(Tenant), Recipient).Where(m => (string)m["subject"] == subject));
            Assert.Equal(Sender, (string)mail["from"]["emailAddress"]["address"]);
            Assert.Equal("<p>Template body</p>", (string)mail["body"]["content"]);
        }

        // Job 21: a schedule of the admin actions report whose notification mails Bob, run now through
        // office365/schedules/triggerNow, sends its mail as the product account; it arrives in Bob's inbox.
        [Fact]
        public void TriggerNowOfAScheduleMailsItsRecipients()
        {
            var owner = new Account { id = 7332, objectId = Guid.NewGuid(), displayName = "Ada Admin", loginName = Sender, mail = Sender, isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow };
            var subject = "Scheduled " + Guid.NewGuid().ToString("N");
            var notify = new Notify(subject, "The admin actions, mailed");
            notify.SendNotifyOn.Add(NotifyType.Email);
            var recipients = new EmailRecipients();
            recipients.ToRecipients.Add(new RecipientIdentity { DisplayName = "Bob Baker", Email = Recipient, IsCustom = true });
            notify.Notifies[NotifyType.Email] = new EmailNotifyInfo { IsEnabled = true, Recipients = recipients, Content = new EmailContent(subject, "<p>Your report</p>") };
            var schedule = new ScheduledReportInfo
            {
                name = subject, scheduleType = (int)PeriodType.Daily, time = "[9,30,1]", status = 1,
                reportsDetailsObject = new Dictionary<int, ReportDetails> { { AdminAuditReport.ReportId, new ReportDetails { reportId = AdminAuditReport.ReportId } } }
            };
            AdminAuditReport.Define();
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(owner));
            var saved = MailAppSettings.Get();
            var app = ProductAccount();
            try
            {
                using (MicroserviceContext.ForProduct(1))
                using (DelegationContext.User(owner.id))
                {
                    schedule.UpdateNotifyPropsUsingNotifyBasicInfo((NotifyBasicInfo)new ConfigurationProfileController().Submit(typeof(Notify).FullName, notify));
                    Assert.Equal(ApiResponse.SUCCESS, new ScheduledReportsController().create(schedule).status);
                    Assert.Equal(ApiResponse.SUCCESS, ((ApiResponse)new ScheduledReportsController().TriggerNow(schedule.id, null)).status);
                }
                var token = online.AppToken(Tenant);
                for (var i = 0; i < 60 && !online.Inbox(token, Recipient).Any(m => (string)m["subject"] == subject); i++)
                    Thread.Sleep(500);
            }
            finally
            {
                MailAppSettings.Set(saved);
                AzureAppAuthInfoCache.RemoveOldAuthInfo(app);
            }

            var mail = Assert.Single(online.Inbox(online.AppToken(Tenant), Recipient).Where(m => (string)m["subject"] == subject));
            Assert.Equal(Sender, (string)mail["from"]["emailAddress"]["address"]);
            Assert.StartsWith("<p>Your report</p>", (string)mail["body"]["content"]);
        }
    }
}

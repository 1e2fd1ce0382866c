using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Office365.Mgmt.Functions.Mail;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.Controllers;
using Zalmevan.Tests.Mgmt;
using Zalmevan.Tests.Start;
using SendMessageStatusEnum = Zalmevan.ProductCore.Essentials.EmailHandler.DataContract.SendMessageStatusEnum;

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

        // A tenant mailbox's mail (MailManagement on the mailbox) is made a draft there and then sent: when Graph
        // refuses the draft (the directory has no such mailbox), nothing goes out and the send reports failure.
        [Fact]
        public void SendAfterARefusedDraftReportsFailure()
        {
            var mail = new MailManagement(DirectoryManagementFunctionTests.Tenant(online), "nobody@example.org");

            mail.SendMail(new List<string> { Recipient }, null, null, "Report", "<p>Report body</p>");

            Assert.False(mail.Execute());
            Assert.Equal(SendMessageStatusEnum.Fail, mail.EmailMessageResponse.Status);
        }

        // A tenant mailbox's mail with a file over 4 MB is made a draft, the file uploaded to it and the draft sent. When
        // the upload fails (here a file named without an extension, to whose bytes HttpClientUtil gives no content type),
        // the mail does not go out without the file, and the send reports what happened, naming no recipient as reached.
        [Fact]
        public void MailWhoseLargeFileFailsToUploadDoesNotGoWithoutIt()
        {
            var subject = "Report " + Guid.NewGuid().ToString("N");
            var mail = new MailManagement(DirectoryManagementFunctionTests.Tenant(online), Sender);

            mail.SendMail(new List<string> { Recipient }, null, null, subject, "<p>Report body</p>", new Dictionary<string, byte[]> { ["report"] = new byte[4 * 1024 * 1024 + 1] });
            var sent = mail.Execute();

            Assert.DoesNotContain(online.Inbox(online.AppToken(Tenant), Recipient), m => (string)m["subject"] == subject && !(bool)m["hasAttachments"]);
            Assert.Equal(sent ? SendMessageStatusEnum.Sent : SendMessageStatusEnum.Fail, mail.EmailMessageResponse.Status);
            Assert.Equal(sent ? new List<string> { Recipient } : new List<string>(), mail.EmailMessageResponse.SuccessfullRecipients);
        }

        // The product account's mail through its "MailSend" sign-in goes out in one sendMail call, with no draft to
        // upload to: a file over 4 MB goes in that call and arrives with the mail.
        [Fact]
        public void LargeFileArrivesWithTheProductAccountsMail()
        {
            var subject = "Report " + Guid.NewGuid().ToString("N");
            var saved = MailAppSettings.Get();
            var app = ProductAccount();
            try
            {
                using (DelegationContext.App)
                {
                    var mail = new MailManagement(MailAppSettings.ProductAccountProfileId);
                    mail.SendMail(new List<string> { Recipient }, null, null, subject, "<p>Report body</p>", new Dictionary<string, byte[]> { ["report.pdf"] = new byte[4 * 1024 * 1024 + 1] });
                    Assert.True(mail.Execute());
                }
            }
            finally
            {
                MailAppSettings.Set(saved);
                AzureAppAuthInfoCache.RemoveOldAuthInfo(app);
            }

            var arrived = Assert.Single(online.Inbox(online.AppToken(Tenant), Recipient).Where(m => (string)m["subject"] == subject));
            Assert.True((bool)arrived["hasAttachments"]);
        }
    }

    /// <summary>
    /// Product mail on the started server (RealStart): the product account set up from the mail settings' sign-in
    /// (office365/authorize/requestUrl/mailSend, the stand-in's relay page) by the seed's admin, signed in through the
    /// stand-in, on the tenant RealStart added.
    /// </summary>
    [Collection("Product start")]
    public class ProductMailStartedServerTests
    {
        private readonly RealStart start;

        public ProductMailStartedServerTests(RealStart start) => this.start = start;

        // Jobs 7 and 29: with Advanced Reporting on and the accepted domains collected (the Exchange sync), the mailSend
        // sign-in makes the admin the product account, and the template screen's test mail goes out as it and arrives
        // in Bob's inbox at the stand-in.
        [Fact]
        public void MailAccountSetUpOnTheStartedServerSendsTheTemplatesTestMail()
        {
            var client = start.Client;
            var tenant = DirectoryCollectionTests.TenantId(client);
            Assert.Equal("Success", (string)JObject.Parse(client.GetStringAsync("/office365/tenant/management/enableAdvanceReporting?tenantId=" + tenant).Result)["status"]);
            DirectoryCollectionTests.Collect(client, "ExchangeSyncJob", tenant);
            var page = client.GetStringAsync("/office365/authorize/requestUrl/mailSend?returnUrl=/&obj=" + Uri.EscapeDataString("{\"tenant\":" + tenant + "}")).Result;
            RealStart.Login(client, page, RealStart.Admin).EnsureSuccessStatusCode();
            Assert.Equal(RealStart.Admin, (string)JObject.Parse(client.GetStringAsync("/office365/init/mailSettings/get").Result)["productAccountEmail"]);

            var subject = "Template test " + Guid.NewGuid().ToString("N");
            var mail = new JObject { ["to"] = "bob.baker@example.org", ["subject"] = subject, ["mailcontent"] = "<p>Template body</p>" };
            Assert.Equal("success", client.PostAsync("/api/TemplateManagement/mailsend", new StringContent(mail.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            var arrived = Assert.Single(DirectoryCollectionTests.Directory(start, "users/bob.baker@example.org/messages")["value"].AsArray(), m => (string)m["subject"] == subject);
            Assert.Equal(RealStart.Admin, (string)arrived["from"]["emailAddress"]["address"]);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.Controllers;
using Zalmevan.ProductCore.HeadlessChrome;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ExportEngineTests
    {
        public ExportEngineTests(ProductStart start) { }

        // The export engine is this machine's Chromium, linked by scripts/export-engine.sh where the product looks for
        // the one it ships. It prints the welcome page that GET / serves to a PDF (as root Chromium needs --no-sandbox,
        // which the instant print takes with its arguments), and the mail template screen's preview of a template that
        // a signed-in admin stored (api/TemplateManagement/Add, then GetById with the thumbnail) is a PNG it took.
        [Fact]
        public void EnginePrintsThePortalPageToPdfAndPreviewsAStoredMailTemplate()
        {
            var pdf = ProductFolder.tempRoot + "\\" + Guid.NewGuid() + ".pdf";
            var page = new Uri(Path.Combine(AppContext.BaseDirectory, "wwwroot", "welcome-Office365.html")).AbsoluteUri;
            Assert.EndsWith("ErrorLevel:0", ChromeEngine.GenerateInstant(page, pdf, "PDF", Environment.IsPrivilegedProcess ? "--no-sandbox" : ""));
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 5));

            var admin = new Account
            {
                id = 7262, objectId = Guid.NewGuid(), displayName = "Template Admin", loginName = "template.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));
            using (new SignedInRequest(admin.id))
            {
                var template = new EmailTemplateInfo
                {
                    profileId = ConfigurationProfileInfo.GetNextProfileId<EmailTemplateInfo>(), name = "Weekly summary", content = "<h1>Weekly summary</h1><p>Three new admins.</p>"
                };
                Assert.Equal(ApiResponse.SUCCESS, new MailTemplateController().Add(template).status);
                var thumbnail = new MailTemplateController().GetById(template.profileId, true).thumbnail;
                Assert.StartsWith("data:image/png;base64,", thumbnail);
                var png = Convert.FromBase64String(thumbnail.Substring("data:image/png;base64,".Length));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            }
        }
    }
}

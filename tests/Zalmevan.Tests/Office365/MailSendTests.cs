using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management.Controllers;
using SendMessageStatusEnum = Zalmevan.ProductCore.Essentials.EmailHandler.DataContract.SendMessageStatusEnum;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class MailSendTests
    {
        private const string sender = "reports@contoso.example";

        // The Office 365 plugin's start registers the Mailer as the product's mail handler.
        public MailSendTests(ProductStart start) { }

        /// <summary>
        /// The requests that leave for Microsoft Graph, as the HTTP handler announces them; each is kept and stopped at
        /// its start, so nothing goes out.
        /// </summary>
        private class GraphRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
        {
            public readonly List<(HttpMethod method, string uri, string authorization, string body)> sent = new();
            private readonly List<IDisposable> subscriptions = new();
            public GraphRequests() => subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") subscriptions.Add(listener.Subscribe(this));
            }
            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key != "System.Net.Http.HttpRequestOut.Start") return;
                var request = (HttpRequestMessage)e.Value.GetType().GetProperty("Request").GetValue(e.Value);
                if (request.RequestUri.Host != "graph.microsoft.com") return;
                sent.Add((request.Method, request.RequestUri.ToString(), request.Headers.Authorization?.ToString(), request.Content?.ReadAsStringAsync().Result));
                throw new HttpRequestException("stopped by the test");
            }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void Dispose() => subscriptions.ForEach(s => s.Dispose());
        }

        /// <summary>The product account's "MailSend" app as a sign-in stores it, with a token still valid.</summary>
        private static AzureAppAuthInfo StoreMailApp(string accessToken)
        {
            var app = new AzureAppAuthInfo
            {
                appName = AzureAppInfo.MailSend.name, authorizerProfileId = MailAppSettings.ProductAccountProfileId,
                tenantId = Guid.NewGuid(), appAuthorizerId = Guid.NewGuid(), tenantName = "contoso.example", userEmail = sender,
                accessToken = accessToken, refreshToken = "refresh", idToken = "id", tokenValidity = DateTimeOffset.UtcNow.AddHours(1).UtcTicks, updateTime = DateTime.UtcNow
            };
            AzureAppAuthInfoCache.Put(app);
            return app;
        }

        // Job 29's test mail: the template screen's "mailsend" goes out through the Mailer as one Graph sendMail of the
        // product account's mailbox, carrying its stored token, the recipients, the subject and the body.
        [Fact]
        public void TestMailIsOneGraphSendMailFromTheProductAccount()
        {
            var saved = MailAppSettings.Get();
            var app = StoreMailApp("mail-token");
            MailAppSettings.Set(new MailAppSettings { productAccountId = ProfileManagement.SUPER_ADMIN_ID, productAccountEmail = sender });
            using var graph = new GraphRequests();
            try
            {
                using (DelegationContext.App)
                    new MailTemplateController().SampleMailSend(JObject.FromObject(new { to = "ann@contoso.example, bob@contoso.example", subject = "Test mail", mailcontent = "<p>Hello</p>" }));
            }
            finally
            {
                MailAppSettings.Set(saved);
                AzureAppAuthInfoCache.RemoveOldAuthInfo(app);
            }

            var request = Assert.Single(graph.sent);
            Assert.Equal(HttpMethod.Post, request.method);
            Assert.Equal($"https://graph.microsoft.com/beta/users/{sender}/sendMail", request.uri);
            Assert.Equal("Bearer mail-token", request.authorization);
            var message = JObject.Parse(request.body)["message"];
            Assert.Equal(new[] { "ann@contoso.example", "bob@contoso.example" }, message["toRecipients"].Select(r => (string)r["emailAddress"]["address"]));
            Assert.Equal("Test mail", (string)message["subject"]);
            Assert.Equal("<p>Hello</p>", (string)message["body"]["content"]);
        }

        // A stored mail app alone sends nothing: until the product account is set up, no mail type resolves a sender.
        [Fact]
        public void NoMailLeavesBeforeTheProductAccountIsSetUp()
        {
            var app = StoreMailApp("mail-token");
            using var graph = new GraphRequests();
            EmailMessageResponse response;
            try
            {
                response = MailOperations.SendMail(MailType.Product, new List<string> { "ann@contoso.example" }, "Report", "<p>Hi</p>");
            }
            finally
            {
                AzureAppAuthInfoCache.RemoveOldAuthInfo(app);
            }

            Assert.Empty(graph.sent);
            Assert.Equal(SendMessageStatusEnum.Fail, response.Status);
            Assert.Equal("Email not configured yet", response.StatusMessage);
        }
    }
}

using System;
using System.Net.Http;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class ModuleConsentTests
    {
        private readonly RealStart start;

        public ModuleConsentTests(RealStart start) => this.start = start;

        // Job 6: a module's consent goes from its link through the stand-in's Microsoft sign-in page back to the product,
        // which redeems the code through the proxy (MSAL, RefreshTokenExtractionHandler) and stores the delegated sign-in;
        // an account that the sign-in page refuses comes back as the error and ends on the product's error page.
        [Fact]
        public void AModulesConsentIsStoredAndARefusedOneEndsOnTheErrorPage()
        {
            var browser = start.ProxiedBrowser();
            var tenant = DirectoryCollectionTests.TenantId(browser);
            var link = browser.GetStringAsync($"/office365/authorize/getDelegatedServiceAppAuthorizeEndpointForModule?tenantId={tenant}&module=5").Result;
            var page = browser.GetAsync(link).Result.RequestMessage.RequestUri;
            Assert.Equal("login.microsoftonline.com", page.Host);
            Assert.Equal("/", SignInOn(browser, page, RealStart.Admin).AbsolutePath);
            Assert.Equal("true", browser.GetStringAsync($"/office365/authorize/getDelegatedAppAuthStatus?id={tenant}&module=FullAccess").Result);

            page = browser.GetAsync($"/office365/authorize/authorizeserviceapp?tenantId={tenant}&resource=https://graph.microsoft.com/.default&serviceAppNameInt=0").Result.RequestMessage.RequestUri;
            Assert.Equal("/error?title=access_denied", SignInOn(browser, page, "nobody@example.org").PathAndQuery);
        }

        // The account given on Microsoft's sign-in page; its answer goes back from HTTPS to the relay's plain HTTP, which
        // HttpClient doesn't follow by itself: the address where the browser ends.
        private static Uri SignInOn(HttpClient browser, Uri page, string account) =>
            browser.GetAsync(RealStart.Login(browser, page.AbsoluteUri, account).Headers.Location).Result.RequestMessage.RequestUri;
    }
}

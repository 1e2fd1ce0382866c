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
            var (browser, manual) = start.ConsentBrowser();
            var tenant = DirectoryCollectionTests.TenantId(browser);
            var link = browser.GetStringAsync($"/office365/authorize/getDelegatedServiceAppAuthorizeEndpointForModule?tenantId={tenant}&module=5").Result;
            Assert.Equal("/", start.Consent(browser, manual, link, RealStart.Admin).RequestMessage.RequestUri.AbsolutePath);
            Assert.Equal("true", browser.GetStringAsync($"/office365/authorize/getDelegatedAppAuthStatus?id={tenant}&module=FullAccess").Result);

            var refused = start.Consent(browser, manual, $"/office365/authorize/authorizeserviceapp?tenantId={tenant}&resource=https://graph.microsoft.com/.default&serviceAppNameInt=0", "nobody@example.org");
            Assert.Equal("/error?title=access_denied", refused.RequestMessage.RequestUri.PathAndQuery);
        }

        // Job 6: a module that the tenant never consented to has nothing to authenticate again.
        [Fact]
        public void AModuleNeverConsentedToNeedsNoReauthentication()
        {
            var (browser, _) = start.ConsentBrowser();
            var tenant = DirectoryCollectionTests.TenantId(browser);
            Assert.Equal("false", browser.GetStringAsync($"/office365/authorize/getDelegatedAppReauthStatus?id={tenant}&module=SkypeTeamsAPI").Result);
        }
    }
}

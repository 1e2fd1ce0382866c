using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.MailTemplates
{
    [Collection("Product start")]
    public class MailTemplateRenderTests
    {
        public MailTemplateRenderTests(ProductStart start) { }

        // Macros sit between two '\a' separators; a "|filter" after the name runs through DotLiquid, an
        // object's member is read as "object.member", and a value the mail doesn't carry shows as "-".
        [Fact]
        public void MacrosTakeTheMailValuesTheirFiltersAndADashWhenMissing()
        {
            var values = new Dictionary<string, dynamic>
            {
                { "userName", "ann" },
                { "sender", new { email = "reports@example.com" } }
            };

            var body = EmailTemplateHandler.DynamicContentChange(
                "<p>Hi \auserName|capitalize\a, from \asender.email\a about \apolicyName\a</p>", values);

            Assert.Equal("<p>Hi Ann, from reports@example.com about -</p>", body);
        }

        // A date filter reads its value as "dd-MM-yyyy HH:mm:ss" on the 24-hour clock, so an afternoon time is
        // printed in the filter's format rather than as "-".
        [Fact]
        public void DateFilterPrintsAnAfternoonValueInItsFormat()
        {
            var values = new Dictionary<string, dynamic> { { "dueDate", "15-12-2026 13:45:00" } };

            var body = EmailTemplateHandler.DynamicContentChange("<p>Due \adueDate|newdate_function:\"DD/MM/YYYY\"\a</p>", values);

            Assert.Equal("<p>Due 15/12/2026</p>", body);
        }

        // The mail that tells an admin a policy went on hold is put together from the templates the start
        // loads from config\essentials/MailTemplates (sub-header, text columns), its placeholders filled.
        [Fact]
        public void OnHoldMailFillsTheLoadedTemplatesWithThePolicy()
        {
            var mail = AlertPolicyLicensing.AlertDisable_ToAdmins(false, true, new List<string> { "Admin actions" });

            Assert.Equal("<h3>The alert policy 'Admin actions' is on hold</h3>"
                + "<p>The alert policy <b>Admin actions</b> which you created is disabled due to trial expiry and will not run."
                + " To resume the policy, you need to buy required license.</p><p></p><div style=\"height:10px\"></div>", mail);
        }
    }
}
